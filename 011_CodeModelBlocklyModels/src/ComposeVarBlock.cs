/*
 * Heads a composition. Its name comes from the composeName field, and the ComposeLayerBlocks
 * chained after it are its layers. TryCalculateValues evaluates that chain and flags the selected
 * model as dirty when this block is that model. CreateLayers turns each layer block into a runtime
 * layer, and GetLayerBlocks lists layer blocks, including those of nested compositions. Both walks
 * stop at the first sibling that is not a layer block, and both end when a composition reaches
 * itself again.
 */
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models._3d;
using CodeModel.Blockly.Models.Blocks;
using CodeModel.Blockly.Models.Compose;
using SandboxLib.Foundations;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class ComposeVarBlock : BlocklyBlock, IBlockVariable
    {
        public string Name { get; set; } = "";

        public ComposeVarBlock(BlocklyTree tree, XmlNode node)
            : base(tree, null, null, node, 1)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            foreach (var field in Fields)
            {
                var result = field.GetValue();
                if (!result.Success)
                    return FailurePoint_NoMsg();

                switch (field.Name)
                {
                    case "composeName":
                        Name = (string)result.Result;
                        break;
                }
            }

            // The chain gets null rather than a shared list. A failure in the first sibling fails
            // this block and skips the dirty flag.
            if (NextSibling != null && !NextSibling.TryCalculateValues(null))
                return FailurePoint_NoMsg();

            if (this == UserSelection.SelectedModelBlock)
                UserSelection.SetSelectedModelIsDirty();

            return true;
        }

        public IEnumerable<ComposeRuntimeLayer> CreateLayers(ImmutableHashSet<ComposeVarBlock> processed = null)
        {
            // processed holds the compositions on the current nesting path. Because the set is
            // immutable, each call works on its own copy.
            processed = (processed ?? ImmutableHashSet<ComposeVarBlock>.Empty).Add(this);

            var next = NextSibling;
            while (next != null)
            {
                var layerBlock = (next as ComposeLayerBlock);
                if (layerBlock == null)
                    break;

                // Each sibling layer starts from the same set, so two layers that both use
                // composition B are allowed. Only a path that returns to a composition already on
                // it counts as recursion. For example, if A uses B and B uses A, building B's
                // layers with {A, B} finds A and reports the error.
                var localProcessed = processed;
                var layer = (layerBlock?.layer?.GetBlock() as ComposeVarBlock);
                if (layer != null)
                {
                    if (processed.Contains(layer))
                    {
                        BProject.Instance.DispatchError(new BlockErrorItem(layerBlock, BlockErrorType.Error, "Recursion Detected. Blocks can not reference themselves in a composition.", "Remove this layer or make a clone."));
                        // Stops the whole walk, so layers after the recursive one are not built.
                        break;
                    }
                    localProcessed = processed.Add(layer);
                }

                // Layers whose source is not a composition go through with the unchanged set. A
                // null result from CreateLayer is skipped rather than yielded.
                var composeLayer = ComposeRuntimeLayer.CreateLayer(layerBlock, localProcessed, true);
                if (composeLayer != null)
                    yield return composeLayer;

                next = layerBlock.NextSibling;
            }
        }

        public IEnumerable<ComposeLayerBlock> GetLayerBlocks(ImmutableHashSet<ComposeLayerBlock> processed = null)
        {
            // Here processed tracks layer blocks rather than compositions, and meeting one again
            // ends the walk. In the cycle A to B to A, the walk stops when A's first layer block
            // comes round again, and no error is reported.
            processed = processed ?? ImmutableHashSet<ComposeLayerBlock>.Empty;

            var next = NextSibling;
            while (next != null)
            {
                var layerBlock = (next as ComposeLayerBlock);
                if (layerBlock == null || processed.Contains(layerBlock))
                    break;
                yield return layerBlock;

                var localProcessed = processed.Add(layerBlock);
                var layer = (layerBlock?.layer?.GetBlock() as ComposeVarBlock);
                if (layer != null)
                {
                    // Nested layers are yielded right after the layer that references them, which
                    // gives depth-first order.
                    foreach (var result in layer.GetLayerBlocks(localProcessed))
                        yield return result;
                }
                next = layerBlock.NextSibling;
            }

        }       

        public override Err<object> GetValue()
        {
            return new Err<object>(null);
        }
    }
}
