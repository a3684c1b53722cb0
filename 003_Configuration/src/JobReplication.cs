/*
 * Whether stored jobs are copied to a shared folder; None is the enum default.
 */
namespace Configuration
{
    public enum JobReplication
    {
        None,
        SharedFolder
    }
}
