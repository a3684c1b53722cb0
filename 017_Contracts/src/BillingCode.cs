/*
 * Immutable node of a billing-code tree. Each node holds its own code and description, its
 * ancestry as parallel id, code and description paths, and its child nodes.
 */
using Newtonsoft.Json;

namespace Contracts
{
	public class BillingCode
	{
		public const long Default = 0;

		public long Id { get; }

		public long ParentId { get; }

		public long[] IdPath { get; }

		public string[] CodePath { get; }

		public string[] DescriptionPath { get; }

		public string Code { get; }

		public string Description { get; }

		public BillingCode[] Children { get; }

		public bool Leaf { get; }

		/// <summary>
		/// Derived from Leaf and excluded from JSON, so only Leaf is written and read.
		/// </summary>
		[JsonIgnore]
		public bool HasChildren => !Leaf;

		public BillingCode(
			long id,
			long parentId,
			long[] idPath,
			string[] codePath,
			string[] descriptionPath,
			string code,
			string description,
			BillingCode[] children,
			bool leaf)
		{
			Id = id;
			ParentId = parentId;
			IdPath = idPath;
			CodePath = codePath;
			DescriptionPath = descriptionPath;
			Code = code;
			Description = description;
			Children = children;
			Leaf = leaf;
		}
	}
}
