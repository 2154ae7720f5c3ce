using System.Linq;

namespace Common.ExtensionMethods
{
    using System.Threading.Tasks;

    /// <summary>
    /// http://blogs.msdn.com/b/pfxteam/archive/2012/12/20/tasks-constructors-and-the-nuances-behind-them.aspx
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public static class TaskExtensions
    {
        /// <summary>
        /// The task runs unobserved; its exceptions are not surfaced through this call.
        /// </summary>
        public static void SuppressAwaitWarning(this Task unused)
        {
            // This is a no-op - the "purpose" of this method is so
            // that callers won't get the warning from the compiler
            // about not awaiting the result of the method returning
            // a task.
        }
    }
}
