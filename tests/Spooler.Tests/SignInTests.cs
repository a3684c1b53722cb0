/*
 * Starts the spooler fixture with AzureActiveDirectory as its HTTP authentication method and
 * checks that ping is still answered. A forwarded route carrying a bearer token that cannot be
 * checked must be refused with 401, and a Base64 Authentication-Configuration header must name the
 * method.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Spooler.Tests
{
    public class AzureSignInSpoolerFixture : SpoolerFixture
    {
        /// <summary>
        /// The text starts with a comma because the fixture inserts it after the last property of
        /// spooler.config.
        /// </summary>
        protected override string ExtraSettings => @", ""httpAuthenticationMethod"": ""AzureActiveDirectory""";
    }

    public class SignInTests : IClassFixture<AzureSignInSpoolerFixture>
    {
        readonly AzureSignInSpoolerFixture spooler;

        public SignInTests(AzureSignInSpoolerFixture spooler)
        {
            this.spooler = spooler;
        }

        [Fact]
        public async Task OnlyPingAnswersWhenNoTokenCanBeChecked()
        {
            var http = new HttpClient();
            var ping = await http.PostAsync($"http://127.0.0.1:{spooler.HttpPort}/ping", new StringContent("true"));
            Assert.Equal(HttpStatusCode.OK, ping.StatusCode);

            var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{spooler.HttpPort}/UserService.checkUserExists") { Content = new StringContent("\"alice\"") };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer not-a-checked-token");
            var refused = await http.SendAsync(request);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            // The header value is Base64 and is decoded with the Common extension before searching
            // it.
            Assert.Contains("AzureActiveDirectory", refused.Headers.GetValues("Authentication-Configuration").Single().Base64Decode());
        }
    }
}
