/*
 * Carries a job's finishing settings as read-only fields: color forcing, sides, watermark, copies,
 * PJL replacements, stapling, punching, folding, binding and page range. Extension helpers
 * classify the side setting.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Contracts
{
	public class FinishingOptions
	{
		public readonly bool ForceBw;
		public readonly SideFinishingOption Side;
		public readonly Watermark Watermark;
		public readonly int? CopiesCount;
		public readonly List<PjlReplace> PjlReplace;
		public readonly Stapling Stapling;
		public readonly Punching Punching;
		public readonly Folding Folding;
		public readonly Binding Binding;
		public readonly PageRange PageRange;

		/// <summary>
		/// True when ForceBw is set, a copy count is given, or any side is set; Side=Duplex alone
		/// makes it true. Not serialized.
		/// </summary>
		[JsonIgnore]
		public bool ForceBasic => ForceBw || CopiesCount != null || Side.ForceNeeded();

		public FinishingOptions(
			bool forceBw = false, 
			SideFinishingOption side = SideFinishingOption.Unset,
			Watermark watermark = null,
			int? copiesCount = null,
			List<PjlReplace> pjlReplace = null,
			Stapling stapling = Stapling.Unset,
			Punching punching = Punching.Unset,
			Folding folding = Folding.Unset,
			Binding binding = Binding.Unset,
			PageRange pageRange = null)
		{
			ForceBw = forceBw;
			Side = side;
			Watermark = watermark;
			CopiesCount = copiesCount;
			PjlReplace = pjlReplace;
			Stapling = stapling;
			Punching = punching;
			Folding = folding;
			Binding = binding;
			PageRange = pageRange;
		}

		public override string ToString()
		{
			// PjlReplace may be null, which prints as empty brackets.
			var pjlString = PjlReplace != null ? string.Join(", ", PjlReplace) : "";
			return $"ForceBw=[{ForceBw}], Side=[{Side}], PageRange=[{PageRange}], " +
				   $"Watermark=[{Watermark}], CopiesCount=[{CopiesCount}], " +
				   $"PjlReplace=[{pjlString}], Stapling=[{Stapling}], Punching=[{Punching}], Folding=[{Folding}], Binding=[{Binding}].";
		}
	}

	public static class FinishingOptionsExtension
	{
		/// <summary>
		/// Any of the three duplex variants counts; Unset and Simplex do not.
		/// </summary>
		public static bool IsDuplex(this SideFinishingOption side)
		{
			return side == SideFinishingOption.Duplex ||
				   side == SideFinishingOption.DuplexLongEdge ||
				   side == SideFinishingOption.DuplexShortEdge;
		}

		public static bool IsSimplex(this SideFinishingOption side)
		{
			return side == SideFinishingOption.Simplex;
		}
		
		/// <summary>
		/// Any side other than Unset, Simplex included, requires forcing.
		/// </summary>
		public static bool ForceNeeded(this SideFinishingOption side)
		{
			return side != SideFinishingOption.Unset;
		}
	}
}
