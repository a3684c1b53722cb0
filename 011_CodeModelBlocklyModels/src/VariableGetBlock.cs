/*
 * Looks up a variable by name through AddOrUpdateVariable and, when it is found, appends it to a
 * path list that it passes down its NextSibling chain, so consecutive get blocks build up one
 * path.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SandboxLib.Foundations;

namespace CodeModel.Blockly.Models
{
	public class VariableGetBlock : BlocklyBlock
	{
		public VariableGetBlock(BlocklyTree tree, BlocklyBase parent, XmlNode node)
            : base(tree, null, null, node, 1)
		{
		}

		public override bool TryCalculateValues(Object prevData)
		{
		    String varName = null;

			// Convert
			foreach (var field in Fields) {
				var result = field.GetValue ();
				if (!result.Success) return FailurePoint_NoMsg ();

				switch (field.Name) {
				case "varName":

					varName = (String)result.Result;

					break;
				default:
					throw new NotSupportedException ();
				}
			}

			var variable = this.AddOrUpdateVariable<BlocklyBase>(0, varName);
			if (variable != null)
			{
			    List<BlocklyBase> path;
				// A list arriving as prevData is extended in place, so the caller's list grows
				// too; blocks a then b yield one list [a, b].
				if (prevData is List<BlocklyBase>)
				{
					path = prevData as List<BlocklyBase>;
				}
				else
				{
					path = new List<BlocklyBase>();
				}

                path.Add(variable);

                // Calculate Next
                if (NextSibling != null)
                    NextSibling.TryCalculateValues(path);
			}
            else
            {
                return WarningPoint("Variable not found", "Check block exists");
            }
            return true;
		}

        public override Err<Object> GetValue()
        {
            TryCalculateValues(null);
            return new Err<object>(null);
        }
	}
}
