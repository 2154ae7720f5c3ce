/*
 * Lets an exception object be thrown by calling Throw on it.
 */
using System;

namespace Common.ExtensionMethods
{
    public static class ExceptionExtensions
    {
        public static void Throw(this Exception ex)
        {
            throw ex;
        }

    }
}
