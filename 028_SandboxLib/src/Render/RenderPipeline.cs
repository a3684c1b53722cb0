using System;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;

namespace SandboxLib.Render
{
	/// <summary>
	/// Runs several renderers in sequence. Each renderer's Render returns true once its own stages
	/// are finished.
	/// </summary>
	public abstract class RenderPipeline
	{
		public IMessageRenderer[] renderers;
		int activeRenderer;
		protected int totalRenderStage;
		protected int relativeRenderStage;

		public GraphicsDevice Device { get; set; }

		public int UserStagesCount { get; private set; }

		public RenderPipeline(GraphicsDevice device)
		{
			this.Device = device;
			this.renderers = CreatePipeline();
			this.UserStagesCount = this.renderers.Select(r => r.UserStagesCount).Sum();
		}

		public bool Render(int stage, Action<IMessageRenderer> renderAction)
		{
			if (this.renderers[this.activeRenderer].Render(this.relativeRenderStage, renderAction))
			{
				// let's increment the render sequence
				while (true)
				{
					this.activeRenderer++;

					// past the last renderer
					if (this.activeRenderer >= this.renderers.Length)
						break;

					// A finished renderer used relativeRenderStage + 1 stages. Stopping at
					// relative stage 2, for example, adds 3.
					this.totalRenderStage += this.relativeRenderStage + 1;
					this.relativeRenderStage = 0;

					// when there are no stages, just keep going
					if (this.renderers[this.activeRenderer].UserStagesCount != 0)
						break;

					// the render sequence may need to draw dummy information, so let's do that.
					this.renderers[this.activeRenderer].Render(0, null);
				}

				// True is returned only once per full pass, after every counter has been reset for
				// the next pass.
				if (this.activeRenderer >= this.renderers.Length)
				{
					this.activeRenderer = 0;
					this.totalRenderStage = 0;
					this.relativeRenderStage = 0;
					return true;
				}

				return false;
			}

			this.relativeRenderStage++;
			return false;
		}

		public abstract IMessageRenderer[] CreatePipeline();
    }
}
