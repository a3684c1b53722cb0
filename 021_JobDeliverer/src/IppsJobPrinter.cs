/*
 * Runs the same IPP delivery flow over HTTPS by overriding the scheme, so built URIs use https and
 * queues given as https URIs are taken unchanged; each request keeps the base method, content
 * type, chunking and timeout.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace JobDeliverer
{
    public class IppsJobPrinter : IppJobPrinter
    {
        protected override string TransportProtocol => "https";

        public IppsJobPrinter(Configuration.IDeliveryConfiguration deliveryConfiguration) : base(deliveryConfiguration)
        {
        }

        protected override HttpWebRequest CreateWebRequest(string printerUri)
        {
            var request = base.CreateWebRequest(printerUri);
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    return true;
                };
            return request;
        }
    }
}
