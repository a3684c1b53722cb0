namespace RemoteProxies
{
    /// <summary>
    /// Wraps the single parameter of a controller request in an object.
    /// </summary>
    public class ParameterObject<T>
    {
        public T Parameter { get; }

        public ParameterObject(T parameter)
        {
            Parameter = parameter;
        }
    }
}
