/*
 * Marks a print request as 3D by its type alone; it goes through the JSON constructor, so Offline
 * is always false.
 */
using System.Collections.Generic;

namespace Contracts
{
    public class PrintRequest3D : PrintRequest
    {
        public PrintRequest3D(string requestId, PrintJob printJob, User user, Printer
            printer, Queue<string> pathToPrintingSpooler = null) : base(requestId, printJob, user, printer, pathToPrintingSpooler)
        {
        }
    }
}
