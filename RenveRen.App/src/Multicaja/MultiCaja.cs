/*
 * Carries point-of-sale requests between machines on a local network as length-prefixed JSON
 * messages inside TLS over TCP. A Client stamps each Request with its device credentials and
 * session token, connects to the host, and accepts the server only if the SHA-256 hash of its
 * certificate matches a stored fingerprint. It then exchanges exactly one Request and one Response
 * per connection. Server accepts connections with at most 16 handlers at once, passes each decoded
 * Request to a Hub and writes back the result. A parallel UDP loop on the same port answers
 * discovery probes that Client.Find broadcasts. LocalState keeps values, including a self-signed
 * server certificate, as user-protected files under the data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using RenveRen.Data;

namespace RenveRen.App.Multicaja
{
    /// <summary>
    /// One message shape serves every action; fields an action does not use stay at their defaults.
    /// Public read/write properties are serialized by name through DataContractJsonSerializer.
    /// </summary>
    public sealed class Request
    {
        public string Action { get; set; }
        public string Device { get; set; }
        public string DeviceToken { get; set; }
        public string Session { get; set; }
        public string License { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Search { get; set; }
        public string Operation { get; set; }
        public int Box { get; set; }
        /// <summary>
        /// Nullable so that "no pending ticket" is distinct from an id of zero.
        /// </summary>
        public int? PendingId { get; set; }
        public int SaleId { get; set; }
        public int ClientId { get; set; }
        public decimal Amount { get; set; }
        public decimal Discount { get; set; }
        public List<VentaLinea> Lines { get; set; }
        public List<PagoInput> Payments { get; set; }
        public int Version { get; set; } = 1;
    }

    public sealed class SaleContent
    {
        public int Box { get; set; }
        public decimal Discount { get; set; }
        public List<VentaLinea> Lines { get; set; }
        public List<PagoInput> Payments { get; set; }
        public int? PendingId { get; set; }
    }

    public sealed class LegacySaleContent
    {
        public string Action { get; set; }
        public string Device { get; set; }
        public string DeviceToken { get; set; }
        public string Session { get; set; }
        public string License { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Search { get; set; }
        public string Operation { get; set; }
        public int Box { get; set; }
        public decimal Amount { get; set; }
        public decimal Discount { get; set; }
        public List<VentaLinea> Lines { get; set; }
        public List<PagoInput> Payments { get; set; }
        public int Version { get; set; } = 1;
    }

    /// <summary>
    /// When Ok is false, Client.Send throws using Error as the message, so callers only ever see
    /// successful responses.
    /// </summary>
    public sealed class Response
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Token { get; set; }
        public string Name { get; set; }
        public string Revision { get; set; }
        public int UserId { get; set; }
        public List<Producto> Products { get; set; }
        public List<Pendiente> Tickets { get; set; }
        public Pendiente PendingTicket { get; set; }
        public int SavedPendingId { get; set; }
        public CajaSesion Box { get; set; }
        public ResumenCorte Summary { get; set; }
        public CorteCaja Cut { get; set; }
        public Venta Sale { get; set; }
        public TicketData Ticket { get; set; }
        public decimal Change { get; set; }
        public DevolucionResultado Refund { get; set; }
        public FiscalNetworkStatus Fiscal { get; set; }
    }

    /// <summary>
    /// Returned in Response.Fiscal by the fiscal-status and fiscal-prepare calls on Client.
    /// </summary>
    public sealed class FiscalNetworkStatus
    {
        public bool Exists { get; set; }
        public int SaleId { get; set; }
        public int InvoiceId { get; set; }
        public string LocalFolio { get; set; }
        public string Status { get; set; }
        public string Uuid { get; set; }
        public decimal Total { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }

    public static class Wire
    {
        /// <summary>
        /// Shared by the TCP listener, the UDP discovery socket, client connects and the discovery
        /// broadcast.
        /// </summary>
        public const int Port = 47831;
        /// <summary>
        /// 512 KiB (524288 bytes) caps frame lengths on read, encoded responses on write, and any
        /// payload given to Decode.
        /// </summary>
        public const int Limit = 512 * 1024;

        public static byte[] Encode<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static T Decode<T>(byte[] bytes)
        {
            // Decode checks the limit itself because Client.Find calls it directly on UDP
            // datagrams, not only through Read.
            if (bytes.Length > Limit) throw new InvalidDataException("Solicitud demasiado grande.");
            using (var stream = new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static void Write<T>(Stream stream, T value)
        {
            var bytes = Encode(value);
            if (bytes.Length > Limit) throw new InvalidDataException("Respuesta demasiado grande. Acota la búsqueda.");
            // Frames are a 4-byte big-endian length followed by the JSON; for example, a 300-byte
            // body is prefixed 00 00 01 2C.
            var n = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length));
            stream.Write(n, 0, 4);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        public static T Read<T>(Stream stream)
        {
            var n = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadBytes(stream, 4), 0));
            // A header with the high bit set converts to a negative n, so n < 1 rejects it along
            // with zero before any buffer is allocated.
            if (n < 1 || n > Limit) throw new InvalidDataException("Tamaño de mensaje no válido.");
            return Decode<T>(ReadBytes(stream, n));
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive; a
        /// zero-byte read means the peer closed mid-frame and raises EndOfStreamException.
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            var total = 0;
            while (total < count)
            {
                var next = stream.Read(bytes, total, count - total);
                if (next == 0) throw new EndOfStreamException();
                total += next;
            }
            return bytes;
        }

        /// <summary>
        /// Produces uppercase hex without dashes, 64 characters for the 32-byte digest, which is
        /// the length Client.Find requires of discovered fingerprints.
        /// </summary>
        public static string Hash(byte[] value)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "");
        }

        /// <summary>
        /// 32 random bytes encode to a 44-character Base64 string.
        /// </summary>
        public static string RandomToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Every byte is compared and the XOR differences are accumulated, so the running time does
        /// not reveal where the first mismatch is. Differing lengths and null inputs return false
        /// early. The comparison is case-sensitive, so a stored fingerprint must be uppercase to
        /// match Hash output.
        /// </summary>
        public static bool EqualsSecret(string a, string b)
        {
            if (a == null || b == null) return false;
            var x = Encoding.UTF8.GetBytes(a); var y = Encoding.UTF8.GetBytes(b);
            if (x.Length != y.Length) return false;
            var diff = 0; for (int i = 0; i < x.Length; i++) diff |= x[i] ^ y[i];
            return diff == 0;
        }
    }
    public sealed class Server : IDisposable
    {
        readonly Hub hub; readonly X509Certificate2 certificate; readonly TcpListener listener; readonly UdpClient discovery;
        /// <summary>
        /// Wait(0) on the 16 slots never queues: a 17th concurrent connection is closed at once.
        /// The stopped flag is volatile because both background loops poll it.
        /// </summary>
        readonly SemaphoreSlim slots = new SemaphoreSlim(16); volatile bool stopped;
        public event Action<Exception> ConnectionError;
        /// <summary>
        /// Hash of the DER certificate bytes; this is the same value the client computes from
        /// GetRawCertData during its handshake check.
        /// </summary>
        public string Fingerprint { get { return Wire.Hash(certificate.RawData); } }
        public string Name { get; private set; }
        public Server(Hub hub, X509Certificate2 certificate, string name, IPAddress address = null, int port = Wire.Port)
        {
            this.hub = hub; this.certificate = certificate; Name = string.IsNullOrWhiteSpace(name) ? "RenveRen" : name;
            // The 80-character cap matches the name check in Client.Find, so a long name is
            // truncated rather than ignored by clients.
            if (Name.Length > 80) Name = Name.Substring(0, 80);
            listener = new TcpListener(address ?? IPAddress.Any, port); listener.Start(16);
            try
            {
                discovery = new UdpClient(new IPEndPoint(address ?? IPAddress.Any, port));
                // The 500 ms receive timeout wakes Discover regularly so it can notice stopped.
                discovery.Client.ReceiveTimeout = 500;
            }
            catch { listener.Stop(); throw; }
            // Both loops start inside the constructor, so the server is live as soon as it is
            // constructed.
            Task.Run((Action)Accept); Task.Run((Action)Discover);
        }
        void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                // After Dispose, Stop makes AcceptTcpClient throw and stopped ends the loop; any
                // other accept failure is skipped.
                try { client = listener.AcceptTcpClient(); } catch { if (stopped) break; continue; }
                if (!slots.Wait(0)) { client.Close(); continue; }
                // Each accepted connection carries one request and one reply under 10-second
                // timeouts. Disposing the SslStream also closes the underlying network stream.
                Task.Run(() => { try { using (client) using (var ssl = new SslStream(client.GetStream(), false)) {
                    client.NoDelay = true; client.ReceiveTimeout = 10000; client.SendTimeout = 10000; ssl.ReadTimeout = 10000; ssl.WriteTimeout = 10000;
                    // TLS 1.2 only, with no client certificate and no revocation check.
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    // Any failure here goes to ConnectionError if it has a subscriber, and the
                    // slot is released in finally. This covers the handshake, an oversized or
                    // malformed request, and a response over the limit. In these cases no reply is
                    // written, so the client fails reading.
                    var request = Wire.Read<Request>(ssl); Wire.Write(ssl, hub.Execute(request));
                } } catch (Exception ex) { var handler = ConnectionError; if (handler != null) handler(ex); } finally { slots.Release(); } });
            }
        }
        /// <summary>
        /// Only the exact ASCII probe is answered. The reply carries Name and Fingerprint but no
        /// Address, which the receiver takes from the datagram source.
        /// </summary>
        void Discover()
        {
            while (!stopped)
            {
                try
                {
                    var source = new IPEndPoint(IPAddress.Any, 0); var data = discovery.Receive(ref source);
                    if (Encoding.ASCII.GetString(data) != "RENVEREN-DISCOVER-1") continue;
                    data = Wire.Encode(new FoundServer { Name = Name, Fingerprint = Fingerprint });
                    discovery.Send(data, data.Length, source);
                }
                catch { if (stopped) break; }
            }
        }
        /// <summary>
        /// stopped is set before closing the sockets so the exceptions this causes in both loops
        /// are read as shutdown, not retried.
        /// </summary>
        public void Dispose() { stopped = true; listener.Stop(); discovery.Close(); }
    }

    /// <summary>
    /// Address is filled in by Find from the reply's source endpoint, not sent by the server.
    /// </summary>
    public sealed class FoundServer
    {
        public string Address { get; set; }
        public string Name { get; set; }
        public string Fingerprint { get; set; }
        public override string ToString() { return Name + " — " + Address; }
    }

    public sealed class Connection
    {
        public string Host { get; set; }
        public string Fingerprint { get; set; }
        public string Device { get; set; }
        public string DeviceToken { get; set; }
        public string Name { get; set; }
        public bool Server { get; set; }
    }

    /// <summary>
    /// The session token lives only in this instance and is attached to every request.
    /// </summary>
    public sealed class Client
    {
        readonly Connection connection;
        public string Session { get; private set; }
        public Client(Connection connection) { this.connection = connection; }
        public Response Send(Request r)
        {
            // A login never carries a previous session.
            if (r.Action == "login") Session = null;
            r.Device = connection.Device; r.DeviceToken = connection.DeviceToken; r.Session = Session;
            using (var client = new TcpClient())
            {
                // The connect attempt is abandoned after 4 seconds.
                if (!client.ConnectAsync(connection.Host, Wire.Port).Wait(4000)) throw new IOException("No se encuentra el servidor. El ticket se conserva; revisa que esté encendido y en la misma red.");
                client.NoDelay = true; client.ReceiveTimeout = 10000; client.SendTimeout = 10000;
                using (var ssl = new SslStream(client.GetStream(), false,
                    delegate(object sender, X509Certificate cert, X509Chain ch, SslPolicyErrors errors) {
                        return cert != null && Wire.EqualsSecret(Wire.Hash(cert.GetRawCertData()), connection.Fingerprint);
                    }))
                {
                    ssl.ReadTimeout = 10000; ssl.WriteTimeout = 10000;
                    ssl.AuthenticateAsClient("RenveRen", null, SslProtocols.Tls12, false);
                    Wire.Write(ssl, r);
                    var response = Wire.Read<Response>(ssl);
                    // Because this throws before the session updates below, a failed login or
                    // logout leaves Session as it was; after a failed login it is null.
                    if (!response.Ok) throw new InvalidOperationException(response.Error ?? "El servidor rechazó la operación.");
                    if (r.Action == "login") Session = response.Token;
                    if (r.Action == "logout") Session = null;
                    return response;
                }
            }
        }
        public FiscalNetworkStatus GetFiscalStatus(int saleId)
        { return Send(new Request { Action = "fiscal-status", SaleId = saleId }).Fiscal; }

        public FiscalNetworkStatus PrepareInvoice(int saleId, int clientId)
        { return Send(new Request { Action = "fiscal-prepare", SaleId = saleId, ClientId = clientId }).Fiscal; }
        /// <summary>
        /// Sends one broadcast probe, then collects replies for 3 seconds. The 300 ms receive
        /// timeout returns control to the deadline check, and the resulting SocketException is
        /// swallowed.
        /// </summary>
        public static List<FoundServer> Find()
        {
            var list = new List<FoundServer>();
            using (var udp = new UdpClient(0))
            {
                udp.EnableBroadcast = true; udp.Client.ReceiveTimeout = 300;
                var data = Encoding.ASCII.GetBytes("RENVEREN-DISCOVER-1");
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, Wire.Port));
                var deadline = DateTime.UtcNow.AddSeconds(3);
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        var source = new IPEndPoint(IPAddress.Any, 0); var bytes = udp.Receive(ref source);
                        // Oversized datagrams are dropped before decoding.
                        if (bytes.Length > 2048) continue;
                        var found = Wire.Decode<FoundServer>(bytes);
                        // Replies without a 64-character fingerprint, or with an empty name or one
                        // over 80 characters, are discarded.
                        if (found.Fingerprint == null || found.Fingerprint.Length != 64 || string.IsNullOrWhiteSpace(found.Name) || found.Name.Length > 80) continue;
                        found.Address = source.Address.ToString();
                        // Servers are deduplicated by address, keeping the first reply.
                        if (!list.Exists(delegate(FoundServer x) { return x.Address == found.Address; })) list.Add(found);
                    } catch (SocketException) {}
                    catch (System.Runtime.Serialization.SerializationException) {}
                }
            }
            return list;
        }
    }

    public static class LocalState
    {
        public static string DirectoryPath
        {
            get { return Path.Combine(AppPaths.DataDirectory, "multicaja"); }
        }

        /// <summary>
        /// Returns null when the file does not exist. Data is unprotected with CurrentUser scope,
        /// so files written under another Windows account cannot be read.
        /// </summary>
        public static T Read<T>(string name) where T:class
        {
            var path = Path.Combine(DirectoryPath, name);
            if (!File.Exists(path)) return null;
            return Wire.Decode<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Writes to a .tmp file, flushes it through to disk, then swaps it into place, so a crash
        /// leaves either the old file or the complete new one. The swap uses Replace when the
        /// target exists and Move otherwise.
        /// </summary>
        public static void Save<T>(string name, T value)
        {
            Directory.CreateDirectory(DirectoryPath);
            var bytes = ProtectedData.Protect(Wire.Encode(value), null, DataProtectionScope.CurrentUser);
            var destination = Path.Combine(DirectoryPath, name);
            var temp = destination + ".tmp";
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            if (File.Exists(destination)) File.Replace(temp, destination, null);
            else File.Move(temp, destination);
        }

        /// <summary>
        /// Generates the certificate once and reuses the stored copy afterwards, keeping the
        /// fingerprint stable across restarts for clients that pinned it.
        /// </summary>
        public static X509Certificate2 Certificate()
        {
            var certificateState = Read<CertificateState>("server.cert");
            if (certificateState == null)
            {
                using (var rsa = RSA.Create())
                {
                    // A 3072-bit RSA key, self-signed with SHA-256 and marked as not a CA, with
                    // critical key usage limited to signing and key encipherment.
                    rsa.KeySize = 3072;
                    var request = new CertificateRequest("CN=RenveRen", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                    // Validity starts 5 minutes in the past to tolerate small clock differences,
                    // and runs 5 years.
                    using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(5)))
                    {
                        certificateState = new CertificateState { Pfx = cert.Export(X509ContentType.Pfx) };
                        Save("server.cert", certificateState);
                    }
                }
            }

            // A fresh certificate object is built from the stored PFX on every call, with no
            // password and the key placed in the user key store.
            return new X509Certificate2(certificateState.Pfx, (string)null, X509KeyStorageFlags.UserKeySet);
        }

        public sealed class CertificateState
        {
            public byte[] Pfx { get; set; }
        }
    }
}
