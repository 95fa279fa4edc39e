/*
 * Sends JSON-encoded requests to a remote email and password-reset service and returns its decoded
 * replies; it also declares the data classes used by that flow. The constructor fixes the base
 * address and the transport limits. Send accepts only five relative paths, encodes the value with
 * WireJson, posts it, and decodes an AccessResponse. Failed connections, timeouts, undecodable
 * bodies and error statuses all become InvalidOperationException with a user-facing Spanish
 * message. Dispose releases the shared HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Dalrarel.Access;

namespace RenveRen.Services
{
    public sealed class EmailAccessClient : IDisposable
    {
        private readonly HttpClient client;
        public EmailAccessClient(string baseUrl = "https://recuperacion.example/local-acceso/api/v1/")
        {
            var uri = new Uri(baseUrl);
            // Accepts HTTPS, or plain HTTP only when the host is loopback; any other scheme or
            // remote HTTP address throws.
            if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                    throw new ArgumentException("La recuperación requiere una conexión segura.");
            // Redirects are not followed, so a 3xx reply reaches Send as a non-success status
            // instead of being re-posted elsewhere.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            client = new HttpClient(handler) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32 * 1024 };
        }
        public async Task<AccessResponse> Send<T>(string path, T value)
        {
            // The paths are resolved against BaseAddress, so only these five operations can be
            // reached through this client.
            if (path != "email/start" && path != "email/confirm" && path != "reset/start" &&
                    path != "reset/confirm" && path != "reset/receipt")
                throw new ArgumentException("Operación de recuperación no válida.");
            try
            {
                using (var content = new ByteArrayContent(WireJson.Encode(value)))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var response = await client.PostAsync(path, content).ConfigureAwait(false))
                    {
                        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        AccessResponse decoded;
                        // The body is decoded before the status is checked, so an error reply can
                        // supply its own Message; a body that cannot be decoded gets the generic
                        // "unavailable" text.
                        try { decoded = WireJson.Decode<AccessResponse>(bytes); }
                        catch { throw new InvalidOperationException("El servicio de recuperación no está disponible. Inténtalo más tarde."); }
                        // A non-success status whose Message is null falls back to a fixed text.
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(decoded.Message ?? "No fue posible completar la solicitud.");
                        return decoded;
                    }
                }
            }
            catch (HttpRequestException) { throw new InvalidOperationException("No hay conexión con el servicio de correo. Tus accesos siguen sin cambios."); }
            catch (TaskCanceledException) { throw new InvalidOperationException("El servicio tardó demasiado. Puedes volver a intentarlo; tus accesos siguen sin cambios."); }
        }
        public void Dispose() { client.Dispose(); }
    }
    public sealed class AccessAccount
    {
        public int UserId { get; set; }
        public string AccountId { get; set; }
        public string Certificate { get; set; }
        public string DeferUntil { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public override string ToString()
        {
            return Username;
        }
    }
    public sealed class LocalAccessRequest
    {
        public string Id { get; set; }
        public int UserId { get; set; }
        public string Kind { get; set; }
        public string ContextJson { get; set; }
        public string Email { get; set; }
        public string Credential { get; set; }
        public string Certificate { get; set; }
        public long Expires { get; set; }
        public string Machine { get; set; }
        public AccessContext Context
        {
            // Decoded again on each read; a null ContextJson makes GetBytes throw.
            get { return WireJson.Decode<AccessContext>(Encoding.UTF8.GetBytes(ContextJson)); }
        }
    }
    public sealed class AccessSaved
    {
        public string Username { get; set; }
        public string Backup { get; set; }
        public string[] EmergencyCodes { get; set; }
        public bool NeedsNewEmailCode { get; set; }
    }
}
