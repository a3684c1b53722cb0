/*
 * Statement blocks that build an extrude pattern process. The variable block is the root of a
 * chain: it creates a PatternProcess named from its processName field and passes it as prevData
 * down its NextSibling chain. Each following block casts prevData back to PatternProcess, appends
 * one item to Items and hands the same object on, so the items end up in block order. A block that
 * finds no PatternProcess stops with a warning. A failure further down makes each earlier block,
 * and the root, report failure.
 */
using System;
using System.Xml;
using static CodeModel.Blockly.BProject;
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SandboxLib;
using SandboxLib.Foundations;

namespace CodeModel.Blockly.Models
{
	public class PatternExtrudeProcessVarBlock : BlocklyBlock, IBlockVariable
	{
        public String Name { get; set; } = "";
        public PatternProcess process = null;

        /// <summary>
        /// Chain root, so the parent and previous sibling passed to the base are always null.
        /// </summary>
        public PatternExtrudeProcessVarBlock(BlocklyTree tree, XmlNode node)
					: base(tree, null, null, node, 0)
		{
		}

		public override bool TryCalculateValues(Object prevData)
		{
			process = null;

			// Convert
			foreach (var field in Fields) {
				var result = field.GetValue ();
				if (!result.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "processName":
					Name = (String)result.Result;
					break;
				// The comment field is accepted and ignored so that it does not reach the
				// NotSupportedException below.
				case "comment":
					break;
				default:
					throw new NotSupportedException ();
				}
			}

			process = new PatternProcess (this, Name);

			if (NextSibling != null) {
				if (NextSibling.TryCalculateValues (process) == false) {
					return FailurePoint_NoMsg ();
				}
			}

			// After the whole chain has been recalculated, the user's selected model is marked
			// dirty if it is this block.
			if (this == UserSelection.SelectedModelBlock) {
				UserSelection.SetSelectedModelIsDirty ();
			}

			return true;
		}

		public override Err<object> GetValue ()
		{
			return new Err<object> (null);
		}
	}

	public class PatternSetExtrudeSurfaceBlock : BlocklyBlock, IHasRightConnection 
	{
		public PatternSetExtrudeSurfaceBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
		             : base(tree, parent, prevSibling, node, 0)
		{
		}

		public override bool TryCalculateValues(Object prevData)
		{
			var pattern = (prevData as PatternProcess);
			if (pattern == null)
				return WarningPoint_NoMsg ();

			IHasCurve surface = null;

			// Convert
			foreach (var field in Fields) {
				var result = field.GetValue ();
				if (!result.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "surface":
					if (result.Result is IHasCurve) surface = (IHasCurve)result.Result;
					break;
				default:
					throw new NotSupportedException ();
				}
			}

			// A surface input that is empty or not an IHasCurve leaves surface null. That gives a
			// warning with a hint, and no item is added.
			if (surface == null)
				return WarningPoint("Missing surface definition", "Attach a [Surface] block to the right hand side connection");

			// Create a new item
			var item = new SetExtrudeSurfaceProcessItem (surface);
			pattern.Items.Add (item);

			// Calculate Next
			if (NextSibling != null)
				if (NextSibling.TryCalculateValues (prevData) == false) return FailurePoint_NoMsg ();

			return true;
		}

		public override Err<object> GetValue ()
		{
			return new Err<object>(null, false);
		}

        public void InsertRightConnection(BlocklyBlock block)
        {
			InsertValueChild("surface", block);
        }
    }


    public class PatternExtrudeIterateByBlock : BlocklyBlock, IHasRightConnection 
	{
        public PatternExtrudeIterateByBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node, 0)
        {
        }

        public override bool TryCalculateValues(Object prevData)
        {
            var pattern = (prevData as PatternProcess);
            if (pattern == null)
                return WarningPoint_NoMsg();

            string command = null;
			IHasPercentageCurve blend = null;

            // Convert
            foreach (var field in Fields) {
                var result = field.GetValue();
                if (!result.Success) return FailurePoint_NoMsg();

                // Unlike the other blocks here, unknown field names are skipped instead of
                // throwing. Both command and blend can stay null when their inputs are absent.
                switch (field.Name) {
                    case "command":
                        command = (String)result.Result;
                        break;
					case "rhsBlend":
						if (result.Result is IHasPercentageCurve) blend = (IHasPercentageCurve)result.Result;
						break;
                }
            }

			// Assign
			var item = new ExtrudeIterateProcessItem (command, blend);
			pattern.Items.Add (item);

            // Calculate Next
            if (NextSibling != null)
                if (NextSibling.TryCalculateValues(prevData) == false) return FailurePoint_NoMsg();

			return true;
		}

        public override Err<object> GetValue ()
        {
			return new Err<object>(null, false);
        }

		public void InsertRightConnection(BlocklyBlock block)
		{
			InsertValueChild("rhsBlend", block);
		}
    }
}
