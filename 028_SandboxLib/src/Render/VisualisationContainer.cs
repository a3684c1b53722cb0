/*
 * Two cycling galleries of debug visualisations, each stepped with next/previous and drawn with a
 * caption, or with "Nothing to Show." when empty. TransformVisualisation holds items that carry
 * sets of transforms. After each selection change it blends from the previously selected item's
 * transforms to the current item's over one second of accumulated time. It draws axis arrows for
 * each blended transform and passes the blended matrices to the item's render action.
 * VisualisationContainer holds message and action pairs and caches the caption text whenever an
 * item is added or the selection moves. Both take the sprite renderer from DI for the caption.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

using SandboxLib.Render._2D;
using SandboxLib.Foundations;
using Microsoft.Xna.Framework;
using SandboxLib.Input.Keyboard;
using Microsoft.Xna.Framework.Input;
using SandboxLib.Shapes._3D;

namespace SandboxLib.Render
{
	public class TransformVisualisation
	{
		public object tag;
		public readonly List<TransformVisualisationItem> items;
		int lastIndex;
		int selectedIndex;
		/// <summary>
		/// Seconds since the last selection change, clamped to 0..1 and used as the blend factor,
		/// so each transition lasts one second.
		/// </summary>
		float deltaTime;

		public TransformVisualisation(object tag)
		{
			this.tag = tag;
			this.items = new List<TransformVisualisationItem>();
		}

		public void Update(SandboxLib.Input.Keyboard.Keyboard keyb)
		{
			// The else-if means at most one step per call, even if both keys were pressed.
			if (keyb.WasPressed(Keys.OemPeriod))
				this.MoveNext();
			else if (keyb.WasPressed(Keys.OemComma))
				this.MovePrev();
		}

		public void MoveNext()
		{
			if (this.items.Count == 0)
				return;
			// Saving the old index and resetting the timer restarts the blend from the old pose.
			// For example, with 3 items and index 2, MoveNext wraps to 0 and sets lastIndex to 2.
			this.lastIndex = this.selectedIndex;
			this.deltaTime = 0f;
			this.selectedIndex++;
			if (this.selectedIndex >= this.items.Count)
				this.selectedIndex = 0;
		}

		public void MovePrev()
		{
			if (this.items.Count == 0)
				return;
			this.lastIndex = this.selectedIndex;
			this.deltaTime = 0f;
			this.selectedIndex--;
			if (this.selectedIndex < 0)
				this.selectedIndex = this.items.Count - 1;
		}

		public void Render(IMessageRenderer r, SpriteFont font)
		{
			SpriteRenderer sprite = DI.Import<SpriteRenderer>();

			// items is a public list, so the selection can be left past its end if entries are
			// removed from outside.
			if (this.items.Count == 0 || this.selectedIndex >= this.items.Count)
			{
				sprite.DrawSection(SpriteEffectState.Default, () =>
					sprite.Batch.DrawString(font, "Nothing to Show.", new Vector2(12f, 80f), Color.Red));
				return;
			}

			this.deltaTime += Atom.ElapsedSecs;
			// Before any move, lastIndex and selectedIndex are both 0, so the item is blended with
			// itself.
			this.deltaTime = MathHelper.Clamp(this.deltaTime, 0f, 1f);

			TransformVisualisationItem lastItem = this.items[this.lastIndex];
			TransformVisualisationItem currentItem = this.items[this.selectedIndex];

			r.WithStates(BlendState.Opaque, DepthStencilState.Default, RasterizerState.CullNone, () =>
				{
					// World axes, drawn 20000 units long from the origin.
					LineArrowVis.RenderWithArrowHead(r, Vector3.Zero, Vector3.UnitX * 20000, Color.Red);
					LineArrowVis.RenderWithArrowHead(r, Vector3.Zero, Vector3.UnitY * 20000, Color.Green);
					LineArrowVis.RenderWithArrowHead(r, Vector3.Zero, Vector3.UnitZ * 20000, Color.Blue);

					// Sized from the current item. Transforms the last item lacks start from the
					// current pose.
					Matrix[] transforms = new Matrix[currentItem.transforms.Length];

					for (int i = 0; i < transforms.Length; i++)
					{
						Matrix current = currentItem.transforms[i].Transform.Value;
						Matrix last = i < lastItem.transforms.Length ? lastItem.transforms[i].Transform.Value : current;
						MatrixExt.SlerpMatrix(ref last, ref current, this.deltaTime, out Matrix target);
						transforms[i] = target;

						// Arrow endpoints below are already computed in world space, so World is
						// reset to identity.
						r.ShaderGlobal_World = Matrix.Identity;

						// Transforming the origin yields the transform's translation, which is
						// where its arrows start.
						Vector3 location = Vector3.Transform(Vector3.Zero, transforms[i]);
						LineArrowVis.RenderWithArrowHead(r, location, location + Vector3.UnitX * 30, Color.Red);
						LineArrowVis.RenderWithArrowHead(r, location, location + Vector3.UnitY * 30, Color.Green);
						LineArrowVis.RenderWithArrowHead(r, location, location + Vector3.UnitZ * 30, Color.Blue);
						// These 60-unit arrows point along the transformed axes, so they show the
						// blended rotation and scale. The 30-unit ones above stay aligned to the
						// world axes for comparison.
						LineArrowVis.RenderWithArrowHead(r, location, Vector3.Transform(Vector3.UnitX * 60, transforms[i]), Color.Red);
						LineArrowVis.RenderWithArrowHead(r, location, Vector3.Transform(Vector3.UnitY * 60, transforms[i]), Color.Green);
						LineArrowVis.RenderWithArrowHead(r, location, Vector3.Transform(Vector3.UnitZ * 60, transforms[i]), Color.Blue);
					}

					// The render action receives the blended matrices, not the item's raw
					// transforms.
					currentItem.renderAction(r, transforms);
				});

			sprite.DrawSection(SpriteEffectState.Default, () =>
				sprite.Batch.DrawString(font, $"({this.selectedIndex + 1}/{this.items.Count}) {this.tag}\n{currentItem.msg}", new Vector2(12f, 100f), Color.Black));
        }
	}

	public class VisualisationContainer
	{
		public readonly object UpdateRenderLock;
		public readonly Texture2D BlueTex, WhiteTex;

		readonly List<VisRenderInfo> items;

		int selectedIndex;
		/// <summary>
		/// Cached caption, rebuilt only by UpdateTextMessage, so Render does no string formatting.
		/// </summary>
		string selectedMessage;

		public VisualisationContainer(object updateRenderLock, Texture2D blueTex, Texture2D whiteTex)
		{
			this.UpdateRenderLock = updateRenderLock;
			this.BlueTex = blueTex;
			this.WhiteTex = whiteTex;

			this.items = new List<VisRenderInfo>();
			this.selectedIndex = 0;
		}

		public void MoveNext()
		{
			if (this.items.Count == 0)
				return;

			this.selectedIndex++;
			if (this.selectedIndex >= this.items.Count)
				this.selectedIndex = 0;

			UpdateTextMessage();
		}

		public void MovePrev()
		{
			if (this.items.Count == 0)
				return;

			this.selectedIndex--;
			if (this.selectedIndex < 0)
				this.selectedIndex = this.items.Count - 1;

			UpdateTextMessage();
		}

		public void Add(string message, Action<IMessageRenderer> func)
		{
			this.items.Add(new VisRenderInfo(message, func));
			// The selection is unchanged, but the total in the caption grows. For example, adding
			// a third item while on the first gives "(1/3) …".
			UpdateTextMessage();
		}

		void UpdateTextMessage()
		{
			if (this.items.Count == 0)
				return;

			this.selectedMessage = $"({this.selectedIndex + 1}/{this.items.Count}) {this.items[this.selectedIndex].message}";
		}

		public void Render(IMessageRenderer r, SpriteFont font)
		{
			SpriteRenderer sprite = DI.Import<SpriteRenderer>();

			if (this.items.Count == 0 || this.selectedIndex >= this.items.Count)
			{
				sprite.DrawSection(SpriteEffectState.Default, () =>
					sprite.Batch.DrawString(font, "Nothing to Show.", new Vector2(12f, 80f), Color.Red));
				return;
			}

			var info = this.items[this.selectedIndex];

			// The scene is drawn before the caption, so the text lands on top.
			info.func(r);

			sprite.DrawSection(SpriteEffectState.Default, () =>
				sprite.Batch.DrawString(font, this.selectedMessage, new Vector2(12f, 80f), Color.Black));
        }
	}

	public class VisRenderInfo
	{
		public readonly string message;
		public readonly Action<IMessageRenderer> func;

		public VisRenderInfo(string message, Action<IMessageRenderer> func)
		{
			this.message = message;
			this.func = func;
		}
	}
}
