/*
 * Outcome of an external process run. The outputs default to empty strings and the exception
 * defaults to null.
 */
using System;

namespace Common
{
    public class ProcessResult
    {
        public readonly bool IsSuccess;

        public readonly string StandardOutput;

        public readonly string ErrorOutput;

        public readonly Exception Exception;

        public ProcessResult(bool isSuccess, string standardOutput = "", string errorOutput = "", Exception exception = null)
        {
            IsSuccess = isSuccess;
            StandardOutput = standardOutput;
            ErrorOutput = errorOutput;
            Exception = exception;
        }
    }
}
