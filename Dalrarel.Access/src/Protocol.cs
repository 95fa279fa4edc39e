/*
 * Contracts for an access exchange, plus the JSON and token routines that carry them. Sign
 * serializes an AccessPermit through WireJson and RSA-signs those exact bytes into a three-part
 * token. Verify checks that signature over the raw payload before WireJson.Decode parses it, then
 * tests the permit's version, key, action and timing against the caller's values. Match compares
 * two AccessContext values field by field.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Dalrarel.Access
{
    [DataContract] public sealed class AccessContext
    {
        [DataMember] public string Product { get; set; }
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string AccountId { get; set; }
        [DataMember] public string MachineId { get; set; }
        [DataMember] public string Username { get; set; }
        [DataMember] public string Business { get; set; }
        [DataMember] public string Challenge { get; set; }
        [DataMember] public string RequestId { get; set; }
    }
    [DataContract] public sealed class BeginRequest
    {
        [DataMember] public AccessContext Context { get; set; }
        [DataMember(EmitDefaultValue=false)] public string Email { get; set; }
        [DataMember(EmitDefaultValue=false)] public string Binding { get; set; }
    }
    [DataContract] public sealed class ConfirmRequest
    {
        [DataMember] public string RequestId { get; set; }
        [DataMember] public string Code { get; set; }
    }
    [DataContract] public sealed class ReceiptRequest
    {
        [DataMember] public string Authorization { get; set; }
    }
    [DataContract] public sealed class AccessResponse
    {
        [DataMember] public string RequestId { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string Authorization { get; set; }
        [DataMember(EmitDefaultValue=false)] public string Next { get; set; }
        [DataMember(EmitDefaultValue=false)] public long ExpiresUnix { get; set; }
        [DataMember(EmitDefaultValue=false)] public int RetryAfterSeconds { get; set; }
    }
    [DataContract] public sealed class AccessPermit
    {
        [DataMember] public int Version { get; set; }
        [DataMember] public string KeyId { get; set; }
        [DataMember] public string Action { get; set; }
        [DataMember] public AccessContext Context { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public long IssuedUnix { get; set; }
        [DataMember(EmitDefaultValue=false)] public long ExpiresUnix { get; set; }
    }
    public static class WireJson
    {
        public static byte[] Encode<T>(T value)
        {
            using (var output = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(output, value);
                return output.ToArray();
            }
        }
        public static T Decode<T>(byte[] value)
        {
            // Null and anything over 32768 bytes are refused with FormatException before the
            // serializer reads a byte.
            if (value == null || value.Length > 32768) throw new FormatException("Respuesta demasiado grande.");
            using (var source = new MemoryStream(value))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(source);
        }
    }

    public static class AccessTokens
    {
        /// <summary>
        /// Fills the requested number of bytes from the cryptographic generator and returns them
        /// base64url-encoded. The default 32 bytes give 44 base64 characters, which become 43 once
        /// the single '=' is trimmed.
        /// </summary>
        public static string RandomCode(int bytes = 32)
        {
            var value = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return Url(value);
        }
        public static string Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        public static byte[] Unurl(string text)
        {
            string value = (text ?? "").Replace('-', '+').Replace('_', '/');
            // Restores the padding that Url trimmed by rounding the length up to a multiple of
            // four, so 43 characters become 44. Null is read as empty and yields an empty array. A
            // length leaving remainder 1 can't be valid base64, and FromBase64String throws
            // FormatException.
            return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
        }
        public static string Hash(string value)
        {
            // Produces the SHA-256 of the UTF-8 text as unpadded base64url, 43 characters, and
            // hashes null as empty. ServicesPlan.Digest gives lowercase hex instead, so the two
            // outputs are not interchangeable.
            using (var sha = SHA256.Create())
                return Url(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }
        public static string Sign(AccessPermit permit, RSA key)
        {
            byte[] payload = WireJson.Encode(permit);
            // The token is 'PXA1.', then the base64url JSON, a dot, and the base64url signature.
            // The signature is RSA PKCS#1 v1.5 over SHA-256 of exactly those JSON bytes, so Verify
            // can check it without re-serializing.
            return "PXA1." + Url(payload) + "." + Url(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        public static AccessPermit Verify(string token, string modulus, string exponent, string keyId, string action, DateTime utc)
        {
            // Problems found below are reported as ArgumentException. Malformed base64 in either
            // token part instead surfaces as FormatException from Unurl.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 10000) throw new ArgumentException("La autorización no es válida.");
            var parts = token.Split('.');
            if (parts.Length != 3 || parts[0] != "PXA1") throw new ArgumentException("La autorización no es válida.");
            byte[] payload = Unurl(parts[1]), signature = Unurl(parts[2]);
            using (var key = RSA.Create())
            {
                key.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(modulus),
                    Exponent = Convert.FromBase64String(exponent)
                });
                if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new ArgumentException("La autorización no tiene una firma válida.");
            }
            var permit = WireJson.Decode<AccessPermit>(payload);
            // new DateTimeOffset(DateTime) applies the local offset unless the value's Kind is
            // Utc, so callers must pass a UTC-kind time for the seconds to line up with
            // IssuedUnix.
            long now = new DateTimeOffset(utc).ToUnixTimeSeconds();
            // IssuedUnix may run up to 120 s ahead of the caller's clock: with now at 1000, 1120
            // passes and 1121 fails. No maximum age is enforced for actions other than
            // password.reset.
            if (permit.Version != 1 || permit.KeyId != keyId || permit.Action != action || permit.Context == null || permit.IssuedUnix > now + 120)
                throw new ArgumentException("La autorización corresponde a otra operación.");
            // A password.reset permit must expire after now and after issue, and live at most 600
            // s. Issued at 1000 and expiring at 1600 passes; expiring at 1601 fails.
            if (action == "password.reset" && (permit.ExpiresUnix <= now || permit.ExpiresUnix <= permit.IssuedUnix || permit.ExpiresUnix - permit.IssuedUnix > 600))
                throw new ArgumentException("La autorización venció. Solicita un código nuevo.");
            // An email.verified permit must carry no expiry at all. Any other action gets no
            // expiry check.
            if (action == "email.verified" && permit.ExpiresUnix != 0)
                throw new ArgumentException("La vinculación no es válida.");
            return permit;
        }
        public static void Match(AccessContext actual, AccessContext expected, bool machine = true)
        {
            // && binds tighter than ||, so machine=false skips only MachineId, RequestId and
            // Challenge. Product, DatabaseId and AccountId are always compared, and Username and
            // Business never are. Two nulls compare equal.
            if (actual == null || expected == null || actual.Product != expected.Product || actual.DatabaseId != expected.DatabaseId
                || actual.AccountId != expected.AccountId || machine && (actual.MachineId != expected.MachineId || actual.RequestId != expected.RequestId || actual.Challenge != expected.Challenge))
                throw new ArgumentException("La autorización pertenece a otra cuenta, solicitud o computadora.");
        }
    }
}
