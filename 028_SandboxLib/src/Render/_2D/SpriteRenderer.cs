/*
 * Lets nested draw sections each ask for their own SpriteBatch settings. The outermost section
 * opens the batch. A nested section with different settings ends the batch and begins a new one,
 * and when it closes, the batch restarts with the enclosing settings. When the last section
 * closes, the device blend, depth, rasterizer and first sampler states are restored to what they
 * were before the first Begin. SpriteEffectState bundles the Begin parameters and has three
 * presets. StartDraw and EndDraw must be paired, which DrawSection does.
 */
using Microsoft.Xna.Framework.Graphics;
using SandboxLib.Foundations;
using System.Collections.Generic;
using SandboxLib.Textures;
using System;
using Microsoft.Xna.Framework;

namespace SandboxLib.Render._2D
{
	/// <summary>
	/// Sections are compared with the default struct Equals, field by field, so a preset equals any
	/// copy of itself.
	/// </summary>
	public struct SpriteEffectState
	{
		public SpriteSortMode SpriteSortMode;
		public BlendState BlendState;
		public SamplerState SamplerState;
		public DepthStencilState DepthStencilState;
		public RasterizerState RasterizerState;
		public Effect Effect;
		public Matrix? Transform;

		public static readonly SpriteEffectState Default = new SpriteEffectState
		{
			SpriteSortMode = SpriteSortMode.Deferred,
			BlendState = BlendState.AlphaBlend,
			SamplerState = SamplerState.LinearClamp,
			DepthStencilState = DepthStencilState.None,
			RasterizerState = RasterizerState.CullCounterClockwise,
			Effect = null,
			Transform = Matrix.Identity,
		};

		public static readonly SpriteEffectState Opaque = new SpriteEffectState
		{
			SpriteSortMode = SpriteSortMode.Deferred,
			BlendState = BlendState.Opaque,
			SamplerState = SamplerState.LinearClamp,
			DepthStencilState = DepthStencilState.None,
			RasterizerState = RasterizerState.CullCounterClockwise,
			Effect = null,
			Transform = Matrix.Identity,
		};

		public static readonly SpriteEffectState DepthRead = new SpriteEffectState
		{
			SpriteSortMode = SpriteSortMode.Deferred,
			BlendState = BlendState.AlphaBlend,
			SamplerState = SamplerState.LinearClamp,
			DepthStencilState = DepthStencilState.DepthRead,
			RasterizerState = RasterizerState.CullNone,
			Effect = null,
			Transform = Matrix.Identity,
		};
	}

	public class SpriteRenderer
	{
		public readonly GraphicsDevice Device;
		public readonly SpriteBatch Batch;
		public readonly BlankTexture BlankTexture;

		/// <summary>
		/// Each section pushes its state, whether it began a batch or joined the batch
		/// already open.
		/// </summary>
		Stack<SpriteEffectState?> activeStates;
		/// <summary>
		/// Current nesting depth of open sections; 0 means no batch is open.
		/// </summary>
		int drawSectionsOpen;
		/// <summary>
		/// Device states captured by Begin at depth 0 and put back by End.
		/// </summary>
		BlendState prevBlend;
		DepthStencilState prevDepth;
		RasterizerState prevRaster;
		SamplerState prevSampler;

		public SpriteRenderer()
		{
			this.Device = DI.Import<GraphicsDevice>();
			this.Batch = new SpriteBatch(Device);
			this.BlankTexture = DI.Import<BlankTexture>();
			this.activeStates = new Stack<SpriteEffectState?>();
		}

		public void StartDraw(SpriteEffectState state)
		{
			if (drawSectionsOpen == 0)
			{
				// Begin runs while the depth is still 0, so it captures the device states before
				// the batch changes them.
				this.Begin(state);
				this.activeStates.Push(state);
			}
			else if (this.activeStates.Peek().HasValue && !this.activeStates.Peek().Value.Equals(state))
			{
				// Ending the batch flushes the enclosing section's sprites before the new settings
				// take effect.
				this.Batch.End();
				this.Begin(state);
				this.activeStates.Push(state);
			}
			else
				this.activeStates.Push(state);

			this.drawSectionsOpen++;
		}

		public void EndDraw(SpriteEffectState state)
		{
			this.drawSectionsOpen--;
			// Popping first makes Peek return the enclosing section's state.
			this.activeStates.Pop();

			if (this.drawSectionsOpen > 0)
			{
				var next = this.activeStates.Peek();
				if (next.HasValue)
				{
					// The batch restarts only if the closing state differs. For example, Default
					// nested in Opaque ends the Default batch and begins Opaque again.
					if (!next.Value.Equals(state))
					{
						this.Batch.End();
						this.Begin(next.Value);
					}
				}
			}
			else
				this.End();
		}

		public void DrawSection(SpriteEffectState state, Action action)
		{
			this.StartDraw(state);
			action();
			this.EndDraw(state);
		}

		void Begin(SpriteEffectState state)
		{
			// Restarts inside a nesting skip the capture, so the saved states stay those from
			// before the outermost Begin.
			if (this.drawSectionsOpen == 0)
			{
				this.prevBlend = this.Batch.GraphicsDevice.BlendState;
				this.prevDepth = this.Batch.GraphicsDevice.DepthStencilState;
				this.prevRaster = this.Batch.GraphicsDevice.RasterizerState;
				this.prevSampler = this.Batch.GraphicsDevice.SamplerStates[0];
			}
			this.Batch.Begin(state.SpriteSortMode, state.BlendState, state.SamplerState, state.DepthStencilState, state.RasterizerState, state.Effect, state.Transform);
		}

		void End()
		{
			this.Batch.End();
			// The batch applies its own states to the device, so the saved ones are written back
			// here.
			this.Batch.GraphicsDevice.BlendState = prevBlend;
			this.Batch.GraphicsDevice.DepthStencilState = prevDepth;
			this.Batch.GraphicsDevice.RasterizerState = prevRaster;
			this.Batch.GraphicsDevice.SamplerStates[0] = prevSampler;
		}

		/// <summary>
		/// Draws four black copies offset by one pixel as an outline, then the text on top. It
		/// calls Batch directly, so it must run inside an open section.
		/// </summary>
		public void DrawStringShadowed(SpriteFont font, string text, Vector2 pos, Color brush)
		{
			this.Batch.DrawString(font, text, pos + new Vector2(-1, 0), Color.Black);
			this.Batch.DrawString(font, text, pos + new Vector2(1, 0), Color.Black);
			this.Batch.DrawString(font, text, pos + new Vector2(0, -1), Color.Black);
			this.Batch.DrawString(font, text, pos + new Vector2(0, 1), Color.Black);

			this.Batch.DrawString(font, text, pos, brush);
		}
	}
}
