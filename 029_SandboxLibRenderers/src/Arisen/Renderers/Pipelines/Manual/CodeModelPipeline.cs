/*
 * Builds a two-renderer pipeline with a skinned-effect renderer first and a forward renderer
 * second. The skinned renderer is also kept in a public field, which stays null until
 * CreatePipeline runs. ResetStage zeroes both stage counters inherited from the base pipeline.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Render;
using SandboxLib.Renderers.Renderers.Manual;
using SandboxLib.Renderers.Renderers.Autogen;

namespace Arisen.Renderers.Pipelines.Manual
{
    public class CodeModelPipeline : RenderPipeline
    {
        public SkinnedEffectRenderer skinnedRenderer;

        public CodeModelPipeline(GraphicsDevice device)
            : base(device)
        {
        }

        public override IMessageRenderer[] CreatePipeline()
        {
            skinnedRenderer = new SkinnedEffectRenderer(Device);
            var autoForRenderer = new ForwardRenderer(Device);
            return new IMessageRenderer[] { skinnedRenderer, autoForRenderer };
        }

        public void ResetStage()
        {
            totalRenderStage = 0;
            relativeRenderStage = 0;
        }
    }
}
