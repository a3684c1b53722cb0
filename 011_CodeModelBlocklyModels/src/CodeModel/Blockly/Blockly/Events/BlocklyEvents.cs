/*
 * Property bags that BrowserNativeHandler.OnChange fills with JToken.ToObject from Blockly event
 * JSON, one subclass per event type it dispatches.
 */
namespace CodeModel.Blockly.Blockly.Events
{
	public class BlocklyEventsAbstract
	{
		public string blockId { get; set; }
		public string workspaceId { get; set; }
		public string group { get; set; }
		public bool recordUndo { get; set; }
	}

	public class BlocklyEventsCreate : BlocklyEventsAbstract
	{
		public string xml { get; set; }
		public string[] ids { get; set; }
	}

	public class BlocklyEventsDelete : BlocklyEventsAbstract
	{
		public string[] ids { get; set; }
	}

	public class BlocklyEventsChange : BlocklyEventsAbstract
	{
		public string element { get; set; }
		public string name { get; set; }
		public string newValue { get; set; }
	}

	public class BlocklyEventsMove : BlocklyEventsAbstract
	{
		public string newParentId { get; set; }
		public string newParentXml { get; set; }
		public string newInputName { get; set; }
		public string newCoordinate { get; set; }

		/// <summary>
		/// Parses the "x,y" text on each read, so "12.5,40" gives (12.5, 40); float.Parse uses the
		/// current culture.
		/// </summary>
		public Microsoft.Xna.Framework.Vector2 newCoordinateVec2
		{
			get
			{
				var split = newCoordinate.Split(',');
				return new Microsoft.Xna.Framework.Vector2(float.Parse(split[0]), float.Parse(split[1]));
			}
		}
	}

	/// <summary>
	/// OnChange builds a BlockSelectedEvent only when element is "selected", and newValue then
	/// carries the selected block id.
	/// </summary>
	public class BlocklyEventsUI : BlocklyEventsAbstract
	{
		public string element { get; set; }
		public string newValue { get; set; }
	}
}
