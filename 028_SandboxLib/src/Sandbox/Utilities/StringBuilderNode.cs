/*
 * Holds a tree of text blocks that renders as indented, bracketed source text. Each node has
 * header text and child nodes. ToString walks the tree depth first, writing the header, an open
 * bracket, each child one level deeper, and then a close bracket. The Brackets setting decides the
 * bracket strings and whether children are indented.
 */
using SandboxLib;
using System.Collections.Generic;
using System.Text;

namespace Sandbox.Utilities
{
	public class StringBuilderNode
	{
		public StringBuilder Header;
		public StringBuilder Footer;
		public List<StringBuilderNode> Children;

		public string Tag;

		/// <summary>
		/// Chooses the bracket pair written around children; None writes no brackets and Region
		/// turns the header into the "#region" line.
		/// </summary>
		public StringBlockBrackets Brackets = StringBlockBrackets.Curly;
		/// <summary>
		/// Appends ';' after the last header line.
		/// </summary>
		public bool SemiColonEnd;
		/// <summary>
		/// Drops the newline after the last header line, but only when the node has no children.
		/// </summary>
		public bool RemoveNewLineEnding;

		public StringBuilderNode()
		{
			Header = new StringBuilder();
			Footer = new StringBuilder();
			Children = new List<StringBuilderNode>();
		}

		/// <summary>
		/// Without args the text is appended raw, so braces in it are not read as format items.
		/// </summary>
		public StringBuilderNode(string format, params object[] args)
			: this()
		{
			if (args.Length > 0)
				Header.AppendFormat(format, args);
			else
				Header.Append(format);
		}

        public StringBuilderNode AddNode_NF(string namedFormat, params object[] args)
        {
            // The formatted result goes to AddNode with no args, so it is stored literally.
            return AddNode(namedFormat.NamedFormat(args));
        }

        public StringBuilderNode AddNode(string format, params object[] args)
		{
			StringBuilderNode node = new StringBuilderNode();
			if (args.Length > 0)
				node.Header.AppendFormat(format, args);
			else
				node.Header.Append(format);

			Children.Add(node);

			return node;
		}

		/// <summary>
		/// Stores the given instance itself, so later changes to it show in this tree.
		/// </summary>
		public void AddNode(StringBuilderNode node)
		{
			Children.Add(node);
		}

		public override string ToString()
		{
			return ToSingleString();
		}

		/// <summary>
		/// Example: header "class A" with one child "int x" that has SemiColonEnd renders as "class
		/// A", "{", "    int x;", "}", each on its own line.
		/// </summary>
		string ToSingleString(string indent = "")
		{
			StringBuilder str = new StringBuilder();

			if (Brackets != StringBlockBrackets.Region)
			{
				// Splitting on both CRLF and LF lets every header line receive the indent.
				var headerLines = Header.ToString().Split(new [] { "\r\n", "\n" }, System.StringSplitOptions.None);
				for (int i = 0; i < headerLines.Length; i++)
				{
					str.Append(indent);

					str.Append(headerLines[i]);
					if (i == headerLines.Length - 1)
					{
						if (SemiColonEnd)
							str.Append(';');

						if (RemoveNewLineEnding && Children.Count == 0)
							break;
					}
					str.AppendLine();
				}
			}

			if (Children.Count > 0)
			{
				if (Brackets != StringBlockBrackets.None)
				{
					str.Append(indent);
					str.AppendLine(OpenBracket());
				}

				for (int c = 0; c < Children.Count; c++)
				{
					var child = Children[c];

					// Children of None and Region nodes keep the parent's indent; the other
					// bracket kinds add four spaces.
					str.Append(child.ToSingleString(indent + (Brackets == StringBlockBrackets.None || Brackets == StringBlockBrackets.Region ? "" : "    ")));
				}

				if (Brackets != StringBlockBrackets.None)
				{
					str.Append(indent);
					str.AppendLine(CloseBracket());
				}
			}

			return str.ToString();
		}

		/// <summary>
		/// Recurses through all descendants but changes only Header text.
		/// </summary>
		public void PropagateHeaderReplace(string original, string replacement)
		{
			Header.Replace(original, replacement);

			foreach (var child in Children)
			{
				child.PropagateHeaderReplace(original, replacement);
			}
		}
		string OpenBracket()
		{
			string result = string.Empty;

			switch (Brackets)
			{
				case StringBlockBrackets.Curly:
				case StringBlockBrackets.CurlyWithSemiColonEnd:
					result = "{";
					break;
				case StringBlockBrackets.Commented:
					result = "/*";
					break;
				case StringBlockBrackets.Region:
					// Region headers appear only here, because the header loop above skips Region
					// nodes.
					result = "#region " + Header.ToString();
					break;
			}

			return result;
		}

		string CloseBracket()
		{
			string result = string.Empty;

			switch (Brackets)
			{
				case StringBlockBrackets.Curly:
					result = "}";
					break;
				case StringBlockBrackets.CurlyWithSemiColonEnd:
					result = "};";
					break;
				case StringBlockBrackets.Commented:
					result = "*/";
					break;
				case StringBlockBrackets.Region:
					result = "#endregion";
					break;
			}

			return result;
		}
	}
}
