/*
 * Sends transfer requests to a remote HTTP service and decodes its replies. The constructor fixes
 * the base address, timeout and size caps once for the client. RequestAsync checks the token and
 * the route against an allow-list and turns the typed request into a JSON body. It then sends a
 * GET or POST with a bearer token and returns a decoded TransferReply. Error statuses become a
 * TransferRequestException that carries the server's message and code when the body could be
 * decoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dalrarel.Access.Transfers;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Data.Repositories;
using RenveRen.Services.Security;

namespace RenveRen.Services
{
    public sealed class TransferClient : ITransferClient, IDisposable
    {
        private readonly HttpClient http;
        public TransferClient(HttpMessageHandler handler = null, string baseUrl = "https://pos.example/local-traspasos/api/v1/")
        {
            var uri = new Uri(baseUrl);
            // Only https is accepted, except plain http to a loopback host; any non-loopback http
            // base URL throws here.
            if (uri.Scheme != "https" && !(uri.IsLoopback && uri.Scheme == "http")) throw new ArgumentException("Los traspasos requieren HTTPS.");
            var effective = handler;
            // A client-owned handler turns automatic redirects off, so a 3xx reply comes back as
            // is and, being non-success, ends as TransferRequestException. A supplied handler is
            // used unchanged and, with this HttpClient constructor, is disposed along with the
            // client.
            if (handler == null) { var owned = new HttpClientHandler(); owned.AllowAutoRedirect = false; effective = owned; }
            // The buffer cap is 8 * 1024 * 1024 = 8,388,608 bytes. Relative routes are resolved
            // against BaseAddress, so the base needs its trailing slash or its last segment is
            // replaced.
            http = new HttpClient(effective) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 8 * 1024 * 1024 };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("RenveRen/" + typeof(TransferClient).Assembly.GetName().Version.ToString(3));
        }
        public async Task<TransferReply> RequestAsync(string route, string token, object data, string epoch = null, CancellationToken cancellation = default(CancellationToken))
        {
            if (String.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Vincula la cuenta de nube de la computadora principal antes de usar traspasos.");
            // GET is used only for "directory" or "returns/options/" plus a 32-hex-digit GUID in
            // "N" form; a hyphenated GUID fails TryParseExact and is rejected by the next check.
            var getRoute = route == "directory" || (route.StartsWith("returns/options/", StringComparison.Ordinal) && Guid.TryParseExact(route.Substring("returns/options/".Length), "N", out _));
            if (!getRoute && route != "returns/reserve" && route != "returns/cancel" && route != "enable" && route != "context" && route != "sync" && route != "dispatch" && route != "receipts/reserve" && route != "operations/ack") throw new ArgumentException("Ruta de traspasos no permitida.");
            byte[] body;
            // The body encoder is picked by the runtime type of data alone; null or any other type
            // throws before anything is sent.
            if (getRoute) body = new byte[0];
            else if (data is TransferReturnRequest ret) body = TransfersJson.Encode(ret);
            else if (data is TransferGrantRequest grant) body = TransfersJson.Encode(grant);
            else if (data is TransferContextRequest context) body = TransfersJson.Encode(context);
            else if (data is TransferDispatchRequest dispatch) body = TransfersJson.Encode(dispatch);
            else if (data is TransferReceiptRequest receipt) body = TransfersJson.Encode(receipt);
            else if (data is TransferAckRequest ack) body = TransfersJson.Encode(ack);
            else throw new ArgumentException("Solicitud de traspasos inválida.");
            // The 256 * 1024 = 262,144 byte limit applies to the encoded JSON.
            if (body.Length > 256 * 1024) throw new ArgumentException("El documento supera el tamaño permitido.");
            using (var request = new HttpRequestMessage(getRoute ? HttpMethod.Get : HttpMethod.Post, route))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The epoch header is sent only when a non-empty value is given.
                if (!String.IsNullOrEmpty(epoch)) request.Headers.Add("X-Transfers-Epoch", epoch);
                if (!getRoute) { request.Content = new ByteArrayContent(body); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
                using (var response = await http.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    // The body is read before the status is checked, so error replies can still
                    // supply a message and code.
                    var raw = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (raw.Length > 8 * 1024 * 1024) throw new InvalidDataException("La respuesta de traspasos supera el límite permitido.");
                    TransferReply reply = null;
                    // Only serialization and format errors are swallowed, leaving reply null;
                    // other exceptions propagate.
                    try { reply = TransfersJson.Decode<TransferReply>(raw, 8 * 1024 * 1024); } catch (Exception ex) when (ex is SerializationException || ex is FormatException) { }
                    // When the body gave no message, a fixed fallback text is used and the code
                    // stays null.
                    if (!response.IsSuccessStatusCode) throw new TransferRequestException((int)response.StatusCode, reply?.Message ?? "No se pudo confirmar la operación con la nube. Conserva el documento y vuelve a sincronizar.", reply?.Code);
                    // A success status whose body did not decode still fails, so callers never
                    // receive null.
                    return reply ?? throw new InvalidDataException("El servicio no devolvió una respuesta de traspasos válida.");
                }
            }
        }
        public void Dispose() => http.Dispose();
    }
    public sealed class TransferConnection { public string DeviceToken { get; set; } public TransferContext Context { get; set; } }
    /// <summary>
    /// Peers starts as an empty list, so it is not null unless a caller sets it.
    /// </summary>
    public sealed class TransferStatus { public TransferContext Context { get; set; } public bool IsPrimary { get; set; } public bool Linked { get; set; } public bool Enabled { get; set; } public string BlockedReason { get; set; } public int Pending { get; set; } public DateTime? LastSyncUtc { get; set; } public string LastError { get; set; } public List<TransferPeer> Peers { get; set; } = new List<TransferPeer>(); }
}
