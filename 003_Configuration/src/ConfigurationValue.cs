/*
 * Holds one setting's value from the local file and from the remote provider; either of them may
 * be null.
 */
namespace Configuration
{
    public class ConfigurationValue
    {
        public object Remote { get; set; }
        public object Local { get; set; }
        public bool HasRemote => Remote != null;
        public bool HasLocal => Local != null;
    }
}
