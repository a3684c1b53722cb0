/*
 * Declares a factory that creates legacy-client handlers and releases them after use.
 */
namespace JobListener
{
    public interface ILegacyClientHandlerFactory
    {
        LegacyClientHandler Create();
        void Release(IHandler component);
    }
}
