/*
 * Kinds of debug transform item: none, plus matrix, scale, rotation, inversion, clone and chain
 * steps.
 */
namespace SandboxLib.GameMath
{
    public enum DebugTransformItemType
    {
        None,
        InitialMatrix,
        ConcatMatrix,
        ConcatScale,
        ConcatRotateX,
        ConcatRotateY,
        ConcatRotateZ,
        ConcatNormScale,
        ToInvert,
        Cloned,
        Chain,
        FinalChain,
        ConcatTransform
    }
}
