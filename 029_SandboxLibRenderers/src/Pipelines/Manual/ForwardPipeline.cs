/*
 * Builds the forward pipeline: each CreatePipeline call makes a new ForwardRenderer on the
 * inherited device and returns it as the pipeline's only renderer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Render;

namespace SandboxLib.Renderers.Pipelines.Manual
{
    public class ForwardPipeline:RenderPipeline
    {
        public ForwardPipeline(GraphicsDevice device):base(device)
        {
            
        }

        public override IMessageRenderer[] CreatePipeline()
        {
            var fr=new Renderers.Manual.ForwardRenderer(base.Device);
            return new IMessageRenderer[]{fr};
        }
}
}
