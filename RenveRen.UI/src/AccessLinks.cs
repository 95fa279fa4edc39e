/*
 * Parses a custom-scheme confirmation URL into a request id and code, and passes it from a
 * secondary process to a listening one over a named pipe that is specific to the current Windows
 * user. A secondary instance calls Forward, which writes the link's canonical Url. The primary
 * instance's Start thread reads at most 512 bytes per connection, parses them again and stores the
 * result with Set. The single pending link is shared state guarded by one lock. Consumers read it
 * with Peek and remove it with Clear, which compares by reference, so a newer link that arrives in
 * between is kept.
 */
#nullable enable

using Dalrarel.Access;
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace RenveRen.UI
{
    public sealed class AccessLink
    {
        private const string Prefix = "renveren-acceso://confirmar?";

        /// <summary>Solicitud a confirmar.</summary>
        public string RequestId { get; set; } = "";
        /// <summary>Código de confirmación.</summary>
        public string Code { get; set; } = "";

        /// <summary>Convierte de forma estricta una URL exclusiva.</summary>
        public static AccessLink? Parse(string? raw)
        {
            // The 512-character limit matches the 512-byte cap in the pipe reader, so an accepted
            // link always fits through Forward.
            if (string.IsNullOrWhiteSpace(raw) || raw!.Length > 512)
                return null;
            // Only the exact scheme and host are accepted, with no user info, explicit port or
            // fragment, and no path other than empty or "/".
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "renveren-acceso" ||
                uri.Host != "confirmar" || !string.IsNullOrEmpty(uri.UserInfo) || uri.Port != -1 ||
                uri.Fragment.Length > 0 || (uri.AbsolutePath != "" && uri.AbsolutePath != "/"))
                return null;

            string? id = null, code = null;
            // Each piece must be exactly key=value, and each known key may appear only once. An
            // unknown key, a repeated key, an empty piece (for example from a trailing '&') or an
            // empty query makes the whole link null. Values are taken as they appear in the query
            // and are not percent-decoded.
            foreach (var kvp in uri.Query.TrimStart('?').Split('&'))
            {
                var p = kvp.Split('=');
                if (p.Length != 2) return null;
                if (p[0] == "solicitud" && id == null) id = p[1];
                else if (p[0] == "codigo" && code == null) code = p[1];
                else return null;
            }
            // The "N" format requires 32 hex digits with no hyphens. The code must be exactly 43
            // characters long, and the loop below limits it to letters, digits, '_' and '-'.
            if (!Guid.TryParseExact(id, "N", out _) || code == null || code.Length != 43)
                return null;
            foreach (var ch in code)
                if (!((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-'))
                    return null;
            return new AccessLink { RequestId = id!, Code = code! };
        }

        /// <summary>URL canónica validada.</summary>
        public string Url => Prefix + "solicitud=" + RequestId + "&codigo=" + Code;
    }

    /// <summary>Transporta un enlace a la única instancia.</summary>
    public static class AccessLinkChannel
    {
        private static readonly object gate = new object();
        private static AccessLink? pending;
        private static string PipeName => "Dalrarel.RenveRen.Access." +
            AccessTokens.Hash(Environment.UserDomainName + "\\" + Environment.UserName).Substring(0, 16);

        /// <summary>Último enlace pendiente o null.</summary>
        public static AccessLink? Peek { get { lock (gate) return pending; } }

        /// <summary>Reemplaza el enlace pendiente; el más reciente gana.</summary>
        public static void Set(AccessLink? link)
        {
            // A null from a failed Parse is ignored, so bad input never erases a link that is
            // still pending.
            if (link == null) return;
            lock (gate) pending = link;
        }

        /// <summary>Limpia sólo si el enlace procesado sigue vigente.</summary>
        public static void Clear(AccessLink link)
        {
            // If Set stored a newer link after the caller peeked, the references differ and the
            // newer link stays pending.
            lock (gate) if (ReferenceEquals(pending, link)) pending = null;
        }

        /// <summary>Entrega el enlace a la instancia principal esperando hasta 2 s la conexión.</summary>
        public static bool Forward(AccessLink link)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // If no listener accepts within 2000 ms, Connect throws. That error, like any
                    // other, is turned into false by the catch.
                    client.Connect(2000);
                    var bytes = Encoding.UTF8.GetBytes(link.Url);
                    client.Write(bytes, 0, bytes.Length);
                    client.Flush();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>Escucha enlaces de instancias secundarias.</summary>
        public static void Start()
        {
            // The background thread does not keep the process alive. The loop serves one
            // connection per pipe instance and never exits.
            new Thread(() =>
            {
                while (true)
                    try
                    {
                        // Only one server instance is allowed. If creating it or any later step
                        // throws, the catch waits 100 ms and the loop listens again.
                        using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                            PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            server.WaitForConnection();
                            using (var ms = new System.IO.MemoryStream())
                            {
                                var buffer = new byte[512]; int n;
                                bool tooLarge = false;
                                // One 2-second token covers the whole read. A client that connects
                                // but does not finish writing in time cancels the read, and the
                                // message is dropped through the catch.
                                using (var limit = new System.Threading.CancellationTokenSource(2000))
                                while ((n = server.ReadAsync(buffer, 0, buffer.Length, limit.Token).GetAwaiter().GetResult()) > 0)
                                {
                                    // Worked example: after 512 bytes have been read, one more
                                    // byte gives 513 > 512, so the whole message is discarded. A
                                    // message of exactly 512 bytes is accepted.
                                    if (ms.Length + n > 512) { tooLarge = true; break; }
                                    ms.Write(buffer, 0, n);
                                }
                                if (!tooLarge)
                                    Set(AccessLink.Parse(Encoding.UTF8.GetString(ms.ToArray())));
                            }
                        }
                    }
                    catch { Thread.Sleep(100); }
            })
            { IsBackground = true, Name = "RenveRen.AccessLinks" }.Start();
        }
    }
}
