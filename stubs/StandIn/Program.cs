// Stand-in for every outside server the program calls: Facturama (api / apisandbox.facturama.mx) and the
// program's own online services (*.example hosts). One process, TLS on 127.0.0.1:443; the hosts file points
// the names here. State lives in the folder given as the first argument (default: ./state).
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace StandIn;

public static class Program
{
    public static string StateDir { get; private set; }

    public static void Main(string[] args)
    {
        StateDir = Path.GetFullPath(args.Length > 0 ? args[0] : "state");
        Directory.CreateDirectory(StateDir);
        var cert = X509Certificate2.CreateFromPemFile(Path.Combine(StateDir, "standin.crt"), Path.Combine(StateDir, "standin.key"));
        cert = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 443, l =>
            l.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificate = cert,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            })));
        var app = builder.Build();
        Facturama.Map(app);
        AccessService.Map(app);
        ReportsService.Map(app);
        CloudService.Map(app);
        TransfersService.Map(app);
        app.Run();
    }

    /// <summary>Appends one JSON line to the outbox that stands in for e-mail.</summary>
    public static void Outbox(object line)
    {
        lock (typeof(Program))
            File.AppendAllText(Path.Combine(StateDir, "outbox.jsonl"), System.Text.Json.JsonSerializer.Serialize(line) + "\n");
    }
}
