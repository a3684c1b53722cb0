/*
 * Holds one layer of a composition: the layer source, plus optional target, source, scale,
 * rotation, bone-parent and option inputs. Each of these is read from the block's value inputs and
 * cached in a public field. ComposeVarBlock walks these blocks to build runtime layers from the
 * cached values. When a marker under this block changes, OnBlockTransformUpdated re-reads the
 * inputs without warnings. It then pushes the new placement into the matching runtime layer and
 * the render models.
 */
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using Sandbox.Visualisation;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using System;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class ComposeLayerBlock : BlocklyBlock
    {
        /// <summary>
        /// The only required input. The others stay null when their inputs are empty or hold a
        /// block of another type.
        /// </summary>
        public IComposeGetLayer layer;
        public ITransform targetPosMarker;
        public ITransform sourcePosMarker;
        public ITransform scale;
        public ITransform rotation;
        public IComposeSetBoneParent bone;
        public IComposeOption options;

        public ComposeLayerBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            // Validation fails only on a missing layer. In that case the chain stops here and
            // later layer blocks are not recalculated.
            if (!InternalTryCalculateValues_CreateLayer(true))
                return false;

            if (NextSibling != null)
                NextSibling.TryCalculateValues(prevData);

            return true;
        }

        public bool InternalTryCalculateValues_CreateLayer(bool showWarning)
        {
            // GetValues for all fields
            this.layer = null;
            // Every cached input is cleared first, so an input that has been disconnected since
            // the last pass does not keep its old block.
            this.targetPosMarker = null;
            this.sourcePosMarker = null;
            this.scale = null;
            this.rotation = null;
            this.bone = null;
            this.options = null;
            foreach (var field in Fields)
            {
                // Success is not checked here. A failed or empty result simply fails the type test
                // below and leaves the field null.
                var result = field.GetValue();

                switch (field.Name)
                {
                    case "layer":
                        if (result.Result is IComposeGetLayer)
                            this.layer = (IComposeGetLayer)result.Result;
                        break;

                    case "target":
                        if (result.Result is ITransform)
                            this.targetPosMarker = (ITransform)result.Result;
                        break;

                    case "source":
                        if (result.Result is ITransform)
                            this.sourcePosMarker = (ITransform)result.Result;
                        break;

                    case "scale":
                        if (result.Result is ITransform)
                            this.scale = (ITransform)result.Result;
                        break;

                    case "rotation":
                        if (result.Result is ITransform)
                            this.rotation = (ITransform)result.Result;
                        break;

                    case "bone":
                        if (result.Result is IComposeSetBoneParent)
                            this.bone = (IComposeSetBoneParent)result.Result;
                        break;

                    case "options":
                        if (result.Result is IComposeOption)
                            this.options = (IComposeOption)result.Result;
                        break;


                    default:
                        throw new NotSupportedException();
                }
            }

            if (layer == null)
            {
                // showWarning is false when this is called from transform updates, so marker edits
                // do not raise the invalid-layer warning.
                if (showWarning)
                    WarningPoint("Invalid layer", "Select a valid pattern or compose block");
                return false;
            }

            return true;
        }

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }

        public override string ToString()
        {
            // Shows the cached layer tag next to the tag of the block now in the layer input,
            // which reveals a cache that no longer matches.
            return $"{GetType().Name}, cached tagName: {this.layer?.GetTagName()}, child tagName: {((Child("layer") as BlocklyValue)?.ActiveBlock as IComposeGetLayer)?.GetTagName()}";
        }

        public bool OnBlockTransformUpdated(CodeModel.Blockly.Models.Compose.ComposeRuntimeLayer rootLayer)
        {
            // Finds the runtime layer built from this block. Returns false if the root is null or
            // this block produced no layer.
            var layer = rootLayer?.AllDescendantLayers.FirstOrDefault(d => d.Block == this);
            if (layer == null)
                return false;

            if (BProject.EnableCSG)
            {
                // With CSG enabled, a layer whose subtree adds or subtracts geometry is left
                // unchanged, and false is returned before any view update.
                if (layer.SelfAndDescendantLayers.Any(d => d.booleanOp == BooleanOp.Add || d.booleanOp == BooleanOp.Subtract))
                    return false;
            }

            // Re-reads the inputs so the cached markers, scale and rotation reflect the field
            // change before the view is updated.
            InternalTryCalculateValues_CreateLayer(false);

            // Update view
            layer.ModModelWorld(Microsoft.Xna.Framework.Vector3.One, Microsoft.Xna.Framework.Vector3.Zero);
            // Every render model recomputes its absolute transforms, not only the one holding this
            // layer.
            foreach (var model in UserSelection.RenderModels)
                model.odeModel.PopulateAbsoluteTransforms();
            return true;
        }
    }
}
