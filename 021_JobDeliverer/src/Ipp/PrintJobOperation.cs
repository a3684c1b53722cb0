/*
 * Builds the Print-Job request header: the common operation attributes from the base class
 * followed by the requesting user name, the job name and the document format. Only the header is
 * produced here; the caller writes the document bytes after it on the same request stream.
 */
using System.Text;
using IppConverter;
using IppCore;
using IppCore.Core;

namespace JobDeliverer.Ipp
{
    internal class PrintJobOperation : IppOperation
    {
        internal static IppMessage CreateIppMessage(string printerUri, string userName, string jobName, string documentMimeType, string ippVersion)
        {
            var message = BaseIppMessage(printerUri, OperationId.PrintJob, ippVersion);
            message.AddAttribute(IppTag.OperationGroup, new IppAttribute(IppTag.NameWithoutLanguage, "requesting-user-name", new[] { Encoding.UTF8.GetBytes(userName) }));
            message.AddAttribute(IppTag.OperationGroup, new IppAttribute(IppTag.NameWithoutLanguage, "job-name", new[] { Encoding.UTF8.GetBytes(jobName) }));
            message.AddAttribute(IppTag.OperationGroup, new IppAttribute(IppTag.MimeType, "document-format", new[] { Encoding.UTF8.GetBytes(documentMimeType) }));
            return message;
        }
    }
}
