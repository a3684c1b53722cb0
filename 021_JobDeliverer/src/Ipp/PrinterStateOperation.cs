/*
 * Builds a Get-Printer-Attributes request that asks only for printer-state, and turns the state in
 * the reply into a PrinterState, or null when it cannot be read.
 */
using System;
using System.Text;
using IppConverter;
using IppCore;
using IppCore.Core;
using IppCore.Printers.Enums;

namespace JobDeliverer.Ipp
{
    internal class PrinterStateOperation : IppOperation
    {
        internal static IppMessage CreateIppMessage(string printerUri, string ippVersion)
        {
            var message = BaseIppMessage(printerUri, OperationId.GetPrinterAttributes, ippVersion);
            message.AddAttribute(IppTag.OperationGroup, new IppAttribute(IppTag.Keyword, "requested-attributes", new []{Encoding.UTF8.GetBytes("printer-state")}));
            return message;
        }

        internal static PrinterState? ParsePrinterState(IppMessage message)
        {
            var stateInt = ParseIntegerAttribute(message.PrinterAttributes, "printer-state");
            // Guards against casting an undeclared number into the enum; a missing attribute or an
            // unknown state comes back as null.
            if (!Enum.IsDefined(typeof(PrinterState), stateInt))
                return null;
            return (PrinterState)stateInt;
        }
    }
}
