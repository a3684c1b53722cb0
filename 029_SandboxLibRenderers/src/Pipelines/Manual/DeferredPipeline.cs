/*
 * Builds the deferred pipeline from one stage: each CreatePipeline call makes a new
 * DeferredRenderer on the base class's device and returns it as the array's only entry.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Render;

namespace SandboxLib.Renderers.Pipelines.Manual
{
    public class DeferredPipeline:RenderPipeline
    {
        public DeferredPipeline(GraphicsDevice device):base(device)
        {
            
        }

        public override IMessageRenderer[] CreatePipeline()
        {
            var dr = new Renderers.Manual.DeferredRenderer(base.Device);

            return new IMessageRenderer[]{dr};
        }
    }
}
