using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace RenveRen.Licensing
{
    /// <summary>Datos de una llave de licencia auténtica.</summary>
    public sealed class LicenseData
    {
        public byte[] MachineHash { get; set; }
        public bool EsPerpetua { get; set; }
        public DateTime? FechaExpiracion { get; set; }
        public string LicenseId { get; set; }
        public DateTime EmitidaUtc { get; set; }
    }

    /// <summary>
    /// Llaves "RRL1.&lt;payload&gt;.&lt;firma&gt;". Solo comprueba autenticidad y forma; el equipo y el
    /// vencimiento los comparan quienes llaman.
    /// </summary>
    public static class LicenseManager
    {
        private const string Producto = "renveren-pos";
        private const string KeyId = "rrl-1";

        [DataContract]
        private sealed class Payload
        {
            [DataMember(Name = "v")] public int V { get; set; }
            [DataMember(Name = "product")] public string Product { get; set; }
            [DataMember(Name = "keyId")] public string KeyId { get; set; }
            [DataMember(Name = "machineHash")] public string MachineHash { get; set; }
            [DataMember(Name = "perpetual")] public bool Perpetual { get; set; }
            [DataMember(Name = "expires")] public string Expires { get; set; }
            [DataMember(Name = "issuedUtc")] public string IssuedUtc { get; set; }
            [DataMember(Name = "licenseId")] public string LicenseId { get; set; }
        }

        public static bool Verificar(string llave, out LicenseData data, out string error)
        {
            data = null;
            string texto = SignedText.SinEspacios(llave);
            if (texto.Length == 0) { error = "Escribe la llave de licencia."; return false; }
            // Length and shape are checked before any decoding: exactly three dot-separated parts
            // behind the "RRL1." prefix.
            if (texto.Length > SignedText.MaxLength || texto.Split('.').Length != 3 || !texto.StartsWith("RRL1.", StringComparison.Ordinal))
            { error = "El formato de la llave de licencia no es válido."; return false; }
            byte[] payload = SignedText.Abrir(texto, "RRL1");
            // A null result from Abrir is reported as a key that is not authentic.
            if (payload == null) { error = "La llave de licencia no es auténtica."; return false; }
            Payload p = SignedText.Leer<Payload>(payload);
            // The hash must be 32 bytes, the size of the SHA-256 from
            // MachineFingerprint.ObtenerHash.
            byte[] hash = SignedText.Base64(p?.MachineHash);
            DateTime emitida, expira = default(DateTime);
            // Version, product and key id are fixed values. Because && binds tighter than ||, an
            // expiry date is required only for non-perpetual keys.
            if (p == null || p.V != 1 || p.Product != Producto || p.KeyId != KeyId || hash == null || hash.Length != 32
                || !DateTime.TryParse(p.IssuedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out emitida)
                || !p.Perpetual && !DateTime.TryParseExact(p.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expira))
            { error = "La llave de licencia no corresponde a este producto."; return false; }
            data = new LicenseData
            {
                MachineHash = hash,
                EsPerpetua = p.Perpetual,
                FechaExpiracion = p.Perpetual ? (DateTime?)null : expira,
                LicenseId = p.LicenseId,
                EmitidaUtc = emitida
            };
            error = null;
            return true;
        }
    }
}
