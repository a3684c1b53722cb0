namespace SandboxLib.Foundations
{
    /// <summary>
    /// [Sandbox.lib] The very hardest errors that always cause a behaviour abortion or a crash
    /// </summary>
    public struct Err : IErr
    {
        /// <summary>
        /// These are shared fields that can be reassigned, not readonly constants.
        /// </summary>
        public static Err SuccessResult = new Err(true, null);
        public static Err FailResult = new Err(false, "Failure");

        /// <summary>Set to true if operation was a success</summary>
        public readonly bool Success;
        /// <summary>Set to null unless Success = false then hold some sort of error</summary>
        public readonly string Error;

        public bool IsSuccess => Success;
        public string ErrorStr => Error;

        public Err(bool success, string error)
        {
            Success = success;
            Error = error;
        }

        /// <summary>
        /// A failed result prints its Error text, which may be null if the error was constructed
        /// with null.
        /// </summary>
        public override string ToString()
        {
            if (!Success)
            {
                return Error;
            }
            return "SUCCESS";
        }

    }
}
