namespace SandboxLib.Foundations
{
    /// <summary>
    /// [Sandbox.lib] The very hardest errors that always cause a behaviour abortion or a crash
    /// </summary>
    public struct Err<T> : IErr
    {
        /// <summary>If success = true then holds a result otherwise is null</summary>
        public readonly T Result;

        /// <summary>Set to true if operation was a success</summary>
        public readonly bool Success;

        /// <summary>Set to null unless Success = false then hold some sort of error</summary>
        public readonly string Error;

        public bool IsSuccess => Success;
        public string ErrorStr => Error;

        public Err(T result)
        {
            Result = result;
            Success = true;
            Error = null;
        }
        public Err(T result, string error)
        {
            Result = result;
            Success = false;
            Error = error;
        }
        /// <summary>
        /// Success and error are taken as given, so a success with an error message, or a failure
        /// with null, can be built.
        /// </summary>
        public Err(T result, bool success, string error = null)
        {
            Result = result;
            Success = success;
            Error = error;
        }

        /// <summary>
        /// Success is inferred from the error: a null error means success, anything else including
        /// an empty string means failure.
        /// </summary>
        public static Err<T> Create(T result, string error)
        {
            return new Err<T>(result, error == null, error);
        }



        /// <summary>
        /// A success with a null Result prints a fixed marker instead of throwing.
        /// </summary>
        public override string ToString()
        {
            if (!Success)
            {
                return Error;
            }
            return Result?.ToString() ?? "SUCCESS BUT NULL";
        }
    }
}
