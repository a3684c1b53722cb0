/*
 * An exception type carrying a message, optionally wrapping the exception that caused it.
 */
using System;

namespace JobListener
{
    public class LprException : Exception
    {
        public LprException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The causing exception stays available through InnerException.
        /// </summary>
        public LprException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
