using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace RenveRen.Licensing
{
    public sealed class PasswordRecoveryRequest
    {
        public string Usuario { get; set; }
        public byte[] MachineHash { get; set; }
        public DateTime CreadaUtc { get; set; }
    }

    /// <summary>
    /// Recuperación firmada por soporte: solicitud "RRQ1.&lt;json&gt;" sin firma y autorización
    /// "RRA1.&lt;payload&gt;.&lt;firma&gt;" ligada a esa solicitud, al usuario y al equipo.
    /// </summary>
    public static class PasswordRecoveryManager
    {
        /// <summary>
        /// Because it starts with "~", EsNombreReservado keeps any real account from taking this
        /// name.
        /// </summary>
        private const string ConsultaCuentas = "~CONSULTA-CUENTAS~";
        private const string KeyId = "rra-1";

        [DataContract]
        private sealed class Solicitud
        {
            [DataMember(Name = "usuario")] public string Usuario { get; set; }
            [DataMember(Name = "machineHash")] public string MachineHash { get; set; }
            [DataMember(Name = "createdUtc")] public string CreatedUtc { get; set; }
            [DataMember(Name = "nonce")] public string Nonce { get; set; }
        }

        [DataContract]
        private sealed class Autorizacion
        {
            [DataMember(Name = "v")] public int V { get; set; }
            [DataMember(Name = "keyId")] public string KeyId { get; set; }
            [DataMember(Name = "requestSha256")] public string RequestSha256 { get; set; }
            [DataMember(Name = "usuario")] public string Usuario { get; set; }
            [DataMember(Name = "machineHash")] public string MachineHash { get; set; }
            [DataMember(Name = "issuedUtc")] public string IssuedUtc { get; set; }
            [DataMember(Name = "expiresUtc")] public string ExpiresUtc { get; set; }
        }

        public static bool EsNombreReservado(string nombreUsuario)
        {
            if (string.IsNullOrWhiteSpace(nombreUsuario)) return false;
            string n = nombreUsuario.Trim();
            // Any name starting with "~" is reserved, not just the sentinel.
            return string.Equals(n, ConsultaCuentas, StringComparison.OrdinalIgnoreCase) || n.StartsWith("~", StringComparison.Ordinal);
        }

        public static bool EsConsultaCuentas(PasswordRecoveryRequest r)
        {
            // Exact ordinal match, unlike the case-insensitive check in EsNombreReservado.
            return r?.Usuario == ConsultaCuentas;
        }

        public static string CrearSolicitud(string usuario, byte[] machineHash, DateTime utc)
        {
            if (usuario == null) throw new ArgumentException("Falta el usuario.", nameof(usuario));
            if (machineHash == null) throw new ArgumentException("Falta el Machine ID.", nameof(machineHash));
            // A random nonce makes every request text distinct. An authorization bound to one
            // request's hash cannot be reused on a later one.
            byte[] nonce = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            var s = new Solicitud { Usuario = usuario, MachineHash = Convert.ToBase64String(machineHash), CreatedUtc = Fecha(utc), Nonce = Convert.ToBase64String(nonce) };
            // The request is not signed. It is tied to the authorization only through its SHA-256
            // inside the signed payload.
            return "RRQ1." + SignedText.Url(SignedText.Escribir(s));
        }

        public static bool VerificarAutorizacion(string autorizacion, string solicitud, byte[] machineHash,
            DateTime utc, out PasswordRecoveryRequest request, out string error)
        {
            request = null;
            // Any exception while decoding or comparing ends as a plain "not valid" result instead
            // of propagating.
            try
            {
                string texto = SignedText.SinEspacios(solicitud);
                // Parsed only when the prefix and the length limit hold; otherwise it stays null
                // and is rejected as invalid.
                Solicitud s = texto.StartsWith("RRQ1.", StringComparison.Ordinal) && texto.Length <= SignedText.MaxLength
                    ? SignedText.Leer<Solicitud>(SignedText.Unurl(texto.Substring(5))) : null;
                byte[] hashSolicitud = SignedText.Base64(s?.MachineHash);
                DateTime creada;
                if (s == null || s.Usuario == null || hashSolicitud == null || !LeerFecha(s.CreatedUtc, out creada))
                { error = "La solicitud de recuperación guardada no es válida. Genere una nueva."; return false; }
                if (SignedText.SinEspacios(autorizacion).Length == 0) { error = "Escriba la autorización de soporte."; return false; }
                byte[] payload = SignedText.Abrir(autorizacion, "RRA1");
                if (payload == null) { error = "La autorización no es válida o no fue emitida por soporte."; return false; }
                Autorizacion a = SignedText.Leer<Autorizacion>(payload);
                DateTime emitida, vence;
                if (a == null || a.V != 1 || a.KeyId != KeyId || !LeerFecha(a.IssuedUtc, out emitida) || !LeerFecha(a.ExpiresUtc, out vence))
                { error = "La autorización no es válida o no fue emitida por soporte."; return false; }
                // The request text is hashed with HuellaAutorizacion and compared as hex without
                // regard to case. The user name must match exactly.
                if (!string.Equals(a.RequestSha256, HuellaAutorizacion(texto), StringComparison.OrdinalIgnoreCase) || a.Usuario != s.Usuario)
                { error = "La autorización corresponde a otra solicitud."; return false; }
                // Both the signed machine hash and the one in the request must equal this
                // machine's hash.
                if (!SignedText.Iguales(SignedText.Base64(a.MachineHash), machineHash) || !SignedText.Iguales(hashSolicitud, machineHash))
                { error = "La autorización es para otro equipo."; return false; }
                // ToUniversalTime treats a value of Unspecified kind as local time.
                DateTime ahora = utc.ToUniversalTime();
                // Up to 2 minutes of future issuance is allowed for clock skew. The window must be
                // positive, unexpired and at most 24 hours. Example: issued 10:00, expiring 10:00
                // the next day passes; 10:01 the next day fails.
                if (emitida > ahora.AddMinutes(2) || vence <= ahora || vence <= emitida || vence > emitida.AddHours(24))
                { error = "La autorización venció (vence en 24 horas). Genere una nueva solicitud."; return false; }
                request = new PasswordRecoveryRequest { Usuario = s.Usuario, MachineHash = hashSolicitud, CreadaUtc = creada };
                error = null;
                return true;
            }
            catch
            {
                error = "La autorización no es válida.";
                return false;
            }
        }

        /// <summary>Hex en mayúsculas del SHA-256 del texto sin espacios.</summary>
        public static string HuellaAutorizacion(string autorizacion)
        {
            // Whitespace is stripped before hashing, so a re-wrapped paste gives the same 64
            // upper-case hex characters.
            return BitConverter.ToString(SignedText.Sha256(SignedText.SinEspacios(autorizacion))).Replace("-", "");
        }

        private static string Fecha(DateTime utc)
        {
            // Second precision with a literal Z, the only form LeerFecha accepts.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static bool LeerFecha(string texto, out DateTime utc)
        {
            return DateTime.TryParseExact(texto, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }
    }
}
