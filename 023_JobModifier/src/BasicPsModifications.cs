/*
 * Builds one PostScript resource block that forces duplex, simplex, grayscale and collation. It
 * stores the block as a single modification with no pattern, placed by the %%BeginProlog prefix.
 * The block first applies each forced setting. It then wraps setpagedevice so that later
 * page-device requests in the job cannot undo those settings.
 */
using System.Collections.Generic;
using System.Text;
using Contracts;

namespace JobModifier
{
    public class BasicPsModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "%%BeginProlog";

        public BasicPsModifications(PrintRequest request)
        {
            Modifications = new List<HeaderModification>();

            StringBuilder builder = new StringBuilder();
            FinishingOptions options = request.PrintJob.FinishingOptions;
            
            builder.Append("\n%%BeginResource: Forcing options \n");
            // bool.ToString gives True or False, and lowercasing turns these into the PostScript
            // literals true and false.
            builder.Append($"/NNForceDuplex {options.Side.IsDuplex().ToString().ToLowerInvariant()} def \n");
            builder.Append($"/NNForceSimplex {options.Side.IsSimplex().ToString().ToLowerInvariant()} def \n");
            builder.Append($"/NNForceGray {options.ForceBw.ToString().ToLowerInvariant()} def \n");
            // Collation is forced whenever any copy count is set, whatever its value.
            builder.Append($"/NNForceCollate {(options.CopiesCount != null).ToString().ToLowerInvariant()} def \n");
            builder.Append("   NNForceCollate { <</Collate true>> setpagedevice } if\n");
            builder.Append("   NNForceGray { <</ProcessColorModel /DeviceGray>> setpagedevice } if\n");
            builder.Append("   NNForceSimplex { <</Duplex false>> setpagedevice } if\n");
            builder.Append("   NNForceDuplex { <</Duplex true>> setpagedevice } if\n");
            // Saves the original setpagedevice in NoahDict before the name is redefined, so the
            // wrapper can still reach it.
            builder.Append
            (
                "                /NoahDict 5 dict def \n"
                + "    NoahDict /setpagedevice /setpagedevice load put \n"
                + "   /setpagedevice { \n"
            );
            builder.Append("       /tempDict exch def \n");
            // Each forced key is deleted from the job's own request dictionary. For example, with
            // NNForceSimplex true, a request of << /Duplex true >> loses /Duplex.
            builder.Append("       NNForceGray tempDict /ProcessColorModel known and { tempDict /ProcessColorModel undef } if \n");
            builder.Append("       NNForceSimplex tempDict /Duplex known and { tempDict /Duplex undef } if\n");
            builder.Append("       NNForceDuplex tempDict /Duplex known and { tempDict /Duplex undef } if\n");
            builder.Append("       NNForceCollate tempDict /Collate known and { tempDict /Collate undef } if\n");
            // The original operator is called only if at least one key survives, so an emptied
            // dictionary like the one above is dropped. Beginning NoahDict makes the inner
            // setpagedevice resolve to the saved original rather than to this procedure.
            builder.Append("       tempDict length 1 ge { NoahDict begin tempDict setpagedevice end} if\n"
                           + "   } bind def\n"
                           + "   %%EndResource\n");

            Modifications.Add(builder.ToString());
        }
    }
}
