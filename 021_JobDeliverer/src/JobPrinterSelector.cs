/*
 * Chooses by name the printer component that IJobPrinterFactory.Create returns. A PrintRequest3D
 * maps to JobDeliverer.RawJobPrinter; other requests map to the printer's DeliveryMethod followed
 * by JobPrinter, so a DeliveryMethod of Ipp gives JobDeliverer.IppJobPrinter. Returning null
 * leaves Windsor to select by type.
 */
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Contracts;
using NLog;

namespace JobDeliverer
{
    public class JobPrinterSelector : DefaultTypedFactoryComponentSelector
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected override string GetComponentName(MethodInfo method, object[] arguments)
        {
            if(arguments.Length != 1 || !(arguments[0] is PrintRequest))
            {
                logger.Error("Problem occured when selecting printer. Argument is not PrintRequest. Default Printer will be used.");
                return null;
            }
            var jobPrinter = arguments[0] is PrintRequest3D
                ? "RawJobPrinter"
                : $"{((PrintRequest)arguments[0]).Printer.DeliveryMethod}JobPrinter";
            return $"JobDeliverer.{jobPrinter}";
        }
    }
}
