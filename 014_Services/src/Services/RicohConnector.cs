/*
 * Asks a printer for a user id by posting a form-encoded job description over HTTP and returning
 * the response body as text. GetUserId builds the request with CreateRequest, writes the body with
 * SendRequest, then reads the reply with GetResponseText. The body has to be written before the
 * response is requested. Any exception along that path is logged and replaced by the fallback id,
 * so it never reaches the caller.
 */
using System;
using System.IO;
using System.Net; // httpwebrequest
using System.Threading.Tasks;
using Configuration;
using Contracts;

namespace Services
{
    using NLog;

    public class RicohConnector
    {
        private readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// GetUserId returns this whenever building, sending or reading the request throws, so
        /// callers always get a string.
        /// </summary>
        private const string defaultUserId = "0";

        public RicohConnector(IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
        }
        public async Task<string> GetUserId(JobTicket jobTicket, Printer printer)
        {
            try
            {
                var request = CreateRequest(printer);
                // jobId is always sent as 0. The user name and title are URL-encoded so that an &
                // or = in them cannot split the form into extra fields; for example, "A&B" is sent
                // as "A%26B".
                var requestBody = string.Format("jobId=0&username={0}&jobTitle={1}",
                    WebUtility.UrlEncode(jobTicket.UserName),
                    WebUtility.UrlEncode(jobTicket.JobTitle));

                // The body has to be written and its stream closed before GetResponseAsync is
                // called on the same HttpWebRequest.
                await SendRequest(request, requestBody).ConfigureAwait(false);

                return await GetResponseText(request).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                // The configuration's DumpMemoryOnCrash flag is passed along with the exception
                // and the ticket's text.
                logger.ErrorWithDump(ex, $"Error during requesting userId for printRequest [{jobTicket}].", deliveryConfiguration.DumpMemoryOnCrash);
            }

            return defaultUserId;
        }

        private static async Task SendRequest(HttpWebRequest request, string requestBody)
        {
            var requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false);

            // Disposing the writer flushes the body and closes the request stream, which
            // HttpWebRequest needs before the response can be fetched.
            using (var requestData = new StreamWriter(requestStream))
                await requestData.WriteAsync(requestBody).ConfigureAwait(false);
        }

        static HttpWebRequest CreateRequest(Printer printer)
        {
            var builder = new UriBuilder
            {
                Host = printer.HostName,
                Port = 8080,
                Path = @"/sqet/OfflinePrintServlet",
                Scheme = "http"
            };

            var request = (HttpWebRequest)WebRequest.Create(builder.Uri);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";

            return request;
        }

        private static async Task<string> GetResponseText(HttpWebRequest request)
        {
            var response1 = await request.GetResponseAsync().ConfigureAwait(false);
            using (var response = (HttpWebResponse)response1)
            {
                // Only a 200 response is read. Any other status that reaches here falls through,
                // the response is disposed, and the exception below is thrown, which GetUserId
                // turns into the default id.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // response1 and response are the same object, so the outer using disposes it
                    // after the body is read.
                    using (var responseData = new StreamReader(response1.GetResponseStream()))
                        return await responseData.ReadToEndAsync().ConfigureAwait(false);
                }
            }

            throw new InvalidDataException(
                $"Http response from MFP on address [{request.Address}] is in invalid state.");
        }
    }
}
