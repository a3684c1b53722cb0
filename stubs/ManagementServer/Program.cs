// Stand-in for the management/update server (outside the repo) that spoolers register with,
// report to and take updates from, over HTTPS on loopback with a certificate made at start. It
// offers one spooler version: the package given on the command line. It records and prints what
// spoolers send, and answers 401 to a spooler that has not registered. It decides nothing else.
//   ManagementServer <port> <version> <package.zip>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var version = args[1];
var package = File.ReadAllBytes(args[2]);
var checkSum = Convert.ToHexString(MD5.HashData(package)).ToLowerInvariant();
var tag = $"spooler-{version}";
var registered = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

using var key = RSA.Create(2048);
var certificateRequest = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
certificateRequest.CertificateExtensions.Add(names.Build());
using var created = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.Use(async (context, next) =>
{
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    context.Items["body"] = body;
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} {body}");
    var token = context.Request.Headers["TorleTec-Auth-Token"].ToString();
    if (!context.Request.Path.Value.EndsWith("/register") && !registered.ContainsKey(token))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});
app.MapPost("/system/v1/register", (HttpContext context) =>
{
    var spooler = (string)JsonNode.Parse((string)context.Items["body"])?["agent"]?["guid"];
    registered[spooler ?? ""] = true;
    return Results.Ok();
});
app.MapPut("/system/v1/heartbeat", () => Results.Text(tag));
app.MapPut("/system/v1/actual-state", () => Results.Ok());
app.MapPost("/system/v1/event", () => Results.Ok());
app.MapGet("/system/v1/expected-state", () => Results.Json(new
{
    id = tag,
    transition = new { type = "Immediate" },
    applications = new[] { new { image = new { name = "fsp", version } } }
}));
app.MapGet("/system/v1/artifacts/applications/fsp/{requested}", (string requested) =>
    requested == version ? Results.Bytes(package, "application/zip") : Results.NotFound());
app.MapGet("/system/v1/artifacts/applications/fsp/{requested}/metadata", (string requested) =>
    requested == version ? Results.Json(new { size = package.Length, CheckSum = checkSum }) : Results.NotFound());

Console.WriteLine($"Management server listening on https://127.0.0.1:{port}, offering spooler version {version}.");
app.Run();
