/*
 * Chooses, from the printer's vendor and the job's content, which header modification groups apply
 * to a print request, and returns them in a fixed order. A vendor-specific group comes first, then
 * the basic forcing groups when ForceBasic is set, then an RBE group when PjlReplace is given.
 * Each PJL group is added only if the job will contain PJL, and each PostScript group only if the
 * job languages include PostScript. The delivery configuration is passed to the groups that take
 * it.
 */
using System.Collections.Generic;
using Configuration;
using Contracts;
using NLog;

namespace JobModifier
{
    public class HeaderModificationFactory : IHeaderModificationFactory
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDeliveryConfiguration deliveryConfiguration;

        public HeaderModificationFactory(IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
        }

        public List<IHeaderModificationGroup> Create(PrintRequest request)
        {
            List<IHeaderModificationGroup> modifications = new List<IHeaderModificationGroup>();
            // Vendors that share an implementation fall through to the same case. Each group is
            // constructed before the guard runs, so its constructor executes even when the group
            // is then left out.
            switch (request.Printer.Vendor)
            {
                case PrinterVendor.KonicaMinolta:
                case PrinterVendor.TriumphAdler:
                    modifications.AddPjlModification(request, new KonicaPjlModifications(request));
                    break;

                case PrinterVendor.Xerox:
                    modifications.AddPjlModification(request, new XeroxPjlModifications(request));
                    modifications.AddPostScriptModification(request, new XeroxPsModifications(request));
                    break;

                case PrinterVendor.FujiXerox:
                case PrinterVendor.Develop:
                    modifications.AddPjlModification(request, new FujiXeroxPjlModifications(request));
                    break;

                case PrinterVendor.Toshiba:
                case PrinterVendor.Olivetti:
                case PrinterVendor.NakaKodex:
                    // One object supplies both groups: itself as the PJL group and its
                    // PsModifications property as the PostScript group.
                    var toshibaModifications = new ToshibaPjlModifications(deliveryConfiguration, request);
                    modifications.AddPjlModification(request, toshibaModifications);
                    modifications.AddPostScriptModification(request, toshibaModifications.PsModifications);
                    break;

                case PrinterVendor.Sharp:
                    modifications.AddPjlModification(request, new SharpPjlModifications(request));
                    break;

                case PrinterVendor.Ricoh:
                    modifications.AddPjlModification(request, new RicohPjlModifications(request));
                    modifications.AddPostScriptModification(request, new RicohPsModifications(request));
                    break;

                case PrinterVendor.Samsung:
                    modifications.AddPjlModification(request, new SamsungPjlModifications(request));
                    break;

                case PrinterVendor.Lexmark:
                    modifications.AddPjlModification(request, new LexmarkPjlModifications(request));
                    break;

                case PrinterVendor.HP:
                    modifications.AddPjlModification(request, new HpPjlModifications(deliveryConfiguration, request));
                    break;

                case PrinterVendor.Epson:
                    modifications.AddPjlModification(request, new EpsonPjlModifications(request));
                    break;

                // Unknown and unlisted vendors get no vendor group, only an info log entry; the
                // basic and RBE groups below can still be added.
                case PrinterVendor.Unknown:
                default:
                    logger.Info("Printer vendor [{0}] - no vendor specific PJL modifications will be applied.", request.Printer.Vendor);
                    break;
            }

            // For a PJL job with ForceBasic on a listed vendor, the list becomes the vendor group
            // followed by the basic PJL group. A job that also contains PostScript gets the basic
            // PostScript group as well.
            if (request.PrintJob.FinishingOptions.ForceBasic)
            {
                modifications.AddPjlModification(request, new BasicPjlModifications(request));
                modifications.AddPostScriptModification(request, new BasicPsModifications(request));
            }
            
            // Only whether PjlReplace is present is checked here.
            if (request.PrintJob.FinishingOptions.PjlReplace != null)
            {
                modifications.AddPjlModification(request, new RbePjlModifications(request));
            }

            // The list may be empty, for example for an unknown vendor with neither option set, or
            // for a job with neither PJL nor PostScript.
            return modifications;
        }
    }
}
