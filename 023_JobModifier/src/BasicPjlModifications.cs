/*
 * Translates a request's finishing options into PJL SET-line modifications that force simplex or
 * duplex, grayscale output and a copy count. Each is added only when its option is set. The
 * constructor runs the three steps in a fixed order, collects the results in Modifications and
 * names @PJL ENTER as its insertion line prefix.
 */
using System.Collections.Generic;
using Common;
using Contracts;

namespace JobModifier
{
    public class BasicPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public BasicPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();

            var finishingOptions = printRequest.PrintJob.FinishingOptions;
            if (finishingOptions.Side != SideFinishingOption.Unset)
            {
                ApplySide(finishingOptions.Side);
            }
            if (finishingOptions.ForceBw)
            {
                ApplyForceBw();
            }
            // Copies are skipped when no count is given, and also when the request reports that
            // the job will contain XCPT, even if a count is set.
            if (finishingOptions.CopiesCount != null && !printRequest.JobWillContainXcpt())
            {
                ApplyCopies(finishingOptions.CopiesCount.Value, printRequest.Printer.Vendor);
            }
        }

        private void ApplySide(SideFinishingOption sideModification)
        {
            if (sideModification == SideFinishingOption.Simplex)
            {
                Modifications.ReplaceValue("DUPLEX", "OFF");
            }
            else if (sideModification.IsDuplex())
            {
                Modifications.ReplaceValue("DUPLEX", "ON");
                
                // Only the two named duplex values choose a BINDING; any other duplex value turns
                // DUPLEX on and adds no binding entry.
                if (sideModification == SideFinishingOption.Duplex)
                {
                    Modifications.ReplaceValue("BINDING", "LONGEDGE");
                }
                else if (sideModification == SideFinishingOption.DuplexShortEdge)
                {
                    Modifications.ReplaceValue("BINDING", "SHORTEDGE");
                }
            }
        }

        private void ApplyForceBw()
        {
            Modifications.ReplaceValue("PLANESINUSE", "1");
            Modifications.ReplaceValue("RENDERMODE", "GRAYSCALE");
            Modifications.ReplaceValue("COLORMODE", "BW");
        }

        private void ApplyCopies(int copies, PrinterVendor vendor)
        {
            Modifications.ReplaceValue("COPIES", $"{copies}");
            
            // COPIES is always written, and QTY is written too for every vendor except the one
            // excluded here. For 3 copies this gives @PJL SET COPIES=3 and @PJL SET QTY=3.
            if (vendor != PrinterVendor.Lexmark)
            {
                Modifications.ReplaceValue("QTY", $"{copies}");
            }
        }
    }
}
