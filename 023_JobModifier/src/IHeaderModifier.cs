/*
 * Streaming header rewriter: call Initialize, then Modify for each chunk, then GetRestOfBuffer.
 */
namespace JobModifier
{
    using Contracts;

    public interface IHeaderModifier
    {
        bool ModificationNeeded { get; }

        void Initialize(PrintRequest request);

        byte[] Modify(byte[] inputBuffer);

        byte[] GetRestOfBuffer();
    }
}
