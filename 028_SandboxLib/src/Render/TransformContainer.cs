using Microsoft.Xna.Framework;

namespace SandboxLib.Render
{
    /// <summary>
    /// A recorded transform for TransformVisualisations; null until one is recorded.
    /// </summary>
    public class TransformContainer
    {
        public Matrix? Transform;
    }
}
