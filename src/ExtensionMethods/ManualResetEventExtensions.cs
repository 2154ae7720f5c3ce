namespace Common.ExtensionMethods
{
    public static class ManualResetEventExtensions
    {
        /// <summary>
        /// returns true if the current ManualResetEvent is Set
        /// </summary>
        /// <param name="mre"></param>
        /// <returns></returns>
        public static bool IsSet(this System.Threading.ManualResetEvent mre)
        {
            // A zero timeout checks the state without blocking; for a ManualResetEvent this does
            // not reset it.
            return mre.WaitOne(0);
        }

    }
}
