/*
 * Sends signed JSON requests to a remote reports service and turns non-success replies into
 * ReportRequestException, whose Permanent flag tells callers whether to retry. It also decides
 * whether a data directory is on this machine, tracing UNC paths and mapped network drives back to
 * their server.
 */
using Dalrarel.Access;
using Dalrarel.Access.Reports;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace RenveRen.Services;

public sealed class ReportRequestException : InvalidOperationException
{
    public int StatusCode { get; }
    public ReportRequestException(int statusCode, string message) : base(message) => StatusCode = statusCode;
    /// <summary>
    /// These codes mean a retry would fail the same way; any other code, such as 503, leaves
    /// Permanent false.
    /// </summary>
    public bool Permanent => StatusCode is 400 or 401 or 403 or 409 or 413 or 422;
}

public sealed class EmailReportClient
{
    private readonly HttpClient http;

    public EmailReportClient(string baseUrl = "https://informes.example/local-informes/api/v1/")
    {
        var uri = new Uri(baseUrl);
        // Plain http is allowed only for loopback hosts.
        if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new ArgumentException("Los informes requieren HTTPS.");
        var handler = new HttpClientHandler();
        // With redirects off, a 3xx reply reaches Post as a non-success status and is raised as
        // ReportRequestException.
        handler.AllowAutoRedirect = false;
        http = new HttpClient(handler) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32 * 1024 };
    }

    public async Task<ReportResponse> Post(string route, SignedRequest request)
    {
        // Only these four relative routes are accepted, and the check runs before any network
        // call.
        if (route is not ("enroll/start" or "enroll/confirm" or "reports" or "status")) throw new ArgumentException("Operación de informes inválida.");
        using var body = new StringContent(Encoding.UTF8.GetString(WireJson.Encode(request)), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(route, body).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        ReportResponse? result = null;
        // The body is decoded even on error statuses so the service's own Message can be shown. A
        // decode failure leaves result null, which falls back to the default text.
        try { result = WireJson.Decode<ReportResponse>(bytes); }
        catch (SerializationException) { } catch (FormatException) { }
        if (!response.IsSuccessStatusCode) throw new ReportRequestException((int)response.StatusCode, result?.Message ?? "El servicio de informes no está disponible. Se volverá a intentar más tarde.");
        // A success status with an undecodable body throws a plain InvalidOperationException,
        // which carries no status code.
        return result ?? throw new InvalidOperationException("El servicio devolvió una respuesta de informes inválida.");
    }
}

public static class EmailReportLocation
{
    [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, System.Text.StringBuilder remoteName, ref int length);

    public static bool IsLocalData(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        try
        {
            // UNC paths skip the drive checks and are judged by their server name alone.
            if (directory.StartsWith(@"\\", StringComparison.Ordinal)) return IsOwnShare(directory);
            var root = Path.GetPathRoot(Path.GetFullPath(directory))!;
            if (new DriveInfo(root).DriveType != DriveType.Network) return true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            var length = 4096;
            var remote = new System.Text.StringBuilder(length);
            // A root such as "Z:\" is passed as "Z:". A return of 0 means the mapping was found,
            // and the remote UNC name is then checked like any other share.
            return WNetGetConnection(root.TrimEnd('\\'), remote, ref length) == 0 && IsOwnShare(remote.ToString());
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
        catch (System.Net.NetworkInformation.NetworkInformationException) { return false; }
    }

    private static bool IsOwnShare(string path)
    {
        var parts = path.TrimStart('\\').Split('\\');
        // "\\host\share\dir" splits into host, share and dir. A bare "\\host" with no share is
        // rejected.
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1])) return false;
        var server = parts[0].TrimEnd('.');
        if (server.Equals("localhost", StringComparison.OrdinalIgnoreCase) || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        var domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        if (!string.IsNullOrWhiteSpace(domain) && server.Equals(Environment.MachineName + "." + domain, StringComparison.OrdinalIgnoreCase)) return true;
        // Any other host name must be a literal IP address, otherwise it counts as remote.
        if (!IPAddress.TryParse(server, out var remoteAddress)) return false;
        if (IPAddress.IsLoopback(remoteAddress)) return true;
        // The address is local if any interface holds it as a unicast address.
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
                if (address.Address.Equals(remoteAddress)) return true;
        return false;
    }
}
