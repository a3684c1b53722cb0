namespace SandboxLib.GUI
{
    /// <summary>
    /// Holds a value so it can be used for async tasks that need to return a value
    /// as well as changing values once the task has been complete (mainly for use)
    /// in BackgroundWorker.RunWorkerCompleted
    /// </summary>
    public class Obj<T>
    {
        /// <summary>
        /// A public field, so a completion handler can replace the value after the job finishes and
        /// other holders of this Obj see the change.
        /// </summary>
        public T Value;

        public Obj(T val)
        {
            Value = val;
        }
    }
}
