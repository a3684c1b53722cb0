/*
 * Declares a factory that creates LPR handlers and releases them after use.
 */
namespace JobListener
{
    public interface ILprHandlerFactory
    {
        LprHandler Create();
        void Release(IHandler component);
    }
}
