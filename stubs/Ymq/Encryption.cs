// Stand-in for the Ymq message bus (not in the repo, not served): how a connection is secured.
namespace Ymq
{
    public enum Encryption
    {
        None,
        Plain
    }
}
