/*
 * Defines the JSON data contracts for report enrollment, confirmation, status requests and report
 * documents, plus helpers to size-limit and sign them. ReportJson uses WireJson to encode and
 * reads with DataContractJsonSerializer directly, enforcing one byte cap in both directions.
 * ReportSigning builds a SignedRequest by encoding the payload once to a JSON string and signing
 * that exact string together with the operation name and client id. Verify rebuilds the same
 * signed bytes from the request's own fields, so the payload string must reach it unchanged. Both
 * helper classes are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access;

namespace Dalrarel.Access.Reports
{
    /// <summary>
    /// Payload and Signature travel as plain strings, and this type does not check them.
    /// </summary>
    [DataContract] public sealed class SignedRequest
    {
        /// <summary>
        /// Verify accepts the request only when this equals ReportSigning.ClientId of the modulus
        /// and exponent it is checking against.
        /// </summary>
        [DataMember] public string ClientId { get; set; }
        [DataMember] public string Payload { get; set; }
        [DataMember] public string Signature { get; set; }
    }
    [DataContract] public sealed class Enrollment
    {
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string InstallationId { get; set; }
        [DataMember] public string Business { get; set; }
        [DataMember] public string Branch { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string Modulus { get; set; }
        [DataMember] public string Exponent { get; set; }
        [DataMember] public long Timestamp { get; set; }
        [DataMember] public string Nonce { get; set; }
    }
    [DataContract] public sealed class Confirmation
    {
        [DataMember] public string RequestId { get; set; }
        [DataMember] public string Code { get; set; }
        [DataMember] public long Timestamp { get; set; }
    }
    /// <summary>
    /// ClientId, BranchId and State are omitted when null.
    /// </summary>
    [DataContract] public sealed class ReportResponse
    {
        [DataMember] public string RequestId { get; set; }
        [DataMember(EmitDefaultValue=false)] public string ClientId { get; set; }
        [DataMember(EmitDefaultValue=false)] public string BranchId { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember(EmitDefaultValue=false)] public string State { get; set; }
    }
    /// <summary>
    /// Money fields are decimal and counts are int. From, Until and Generated travel as strings,
    /// and this type does not parse them.
    /// </summary>
    [DataContract] public sealed class ReportDocument
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string BranchId { get; set; }
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string Kind { get; set; }
        [DataMember] public string From { get; set; }
        [DataMember] public string Until { get; set; }
        [DataMember] public string Generated { get; set; }
        [DataMember] public string Currency { get; set; }
        [DataMember] public decimal Sales { get; set; }
        [DataMember] public int Tickets { get; set; }
        [DataMember] public decimal Cash { get; set; }
        [DataMember] public decimal Card { get; set; }
        [DataMember] public decimal Transfer { get; set; }
        [DataMember] public decimal EstimatedProfit { get; set; }
        [DataMember] public decimal Discounts { get; set; }
        [DataMember] public int LowStock { get; set; }
        [DataMember] public int Expiring { get; set; }
        [DataMember] public int Expired { get; set; }
        [DataMember] public bool IncludeAlerts { get; set; }
        [DataMember] public bool IsTest { get; set; }
        /// <summary>
        /// Empty lists are sent as []. A decoded document missing Boxes or Top gets null, because
        /// the initializer is not run during decoding.
        /// </summary>
        [DataMember] public List<BoxSummary> Boxes { get; set; } = new List<BoxSummary>();
        [DataMember] public List<TopProduct> Top { get; set; } = new List<TopProduct>();
    }
    [DataContract] public sealed class BoxSummary
    {
        [DataMember] public int CutId { get; set; }
        [DataMember] public int SessionId { get; set; }
        [DataMember] public int Tickets { get; set; }
        [DataMember] public string Box { get; set; }
        [DataMember] public string Cashier { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public decimal Sales { get; set; }
        [DataMember] public decimal Cash { get; set; }
        [DataMember] public decimal Card { get; set; }
        [DataMember] public decimal Transfer { get; set; }
        [DataMember] public decimal Opening { get; set; }
        [DataMember] public decimal Expected { get; set; }
        [DataMember] public decimal Counted { get; set; }
        [DataMember] public decimal Difference { get; set; }
        [DataMember] public decimal Entries { get; set; }
        [DataMember] public decimal Withdrawals { get; set; }
    }
    [DataContract] public sealed class TopProduct
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public decimal Quantity { get; set; }
        [DataMember] public decimal Sales { get; set; }
    }
    [DataContract] public sealed class ReportStatusRequest
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public long Timestamp { get; set; }
    }
    [DataContract] public sealed class CloudReportProof
    {
        [DataMember] public string OwnerId { get; set; }
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string ReportDatabaseId { get; set; }
        [DataMember] public long Timestamp { get; set; }
    }
    /// <summary>
    /// Same JSON format as WireJson, with a 1 MiB cap for queued report documents.
    /// </summary>
    public static class ReportJson
    {
        /// <summary>
        /// This is measured on encoded bytes, not characters. 1024 * 1024 is 1,048,576, and a body
        /// of exactly that length passes both checks.
        /// </summary>
        const int Maximum = 1024 * 1024;
        public static byte[] Encode<T>(T value)
        {
            // The whole document is serialized before its size is known, so an oversize report
            // costs one complete encoding before it throws.
            byte[] bytes = WireJson.Encode(value);
            if (bytes.Length > Maximum) throw new FormatException("El informe es demasiado grande.");
            return bytes;
        }
        public static T Decode<T>(byte[] value)
        {
            // The length is checked before parsing, so oversize input is never read. A null array
            // also throws FormatException, with the same message.
            if (value == null || value.Length > Maximum) throw new FormatException("El informe es demasiado grande.");
            using (var source = new MemoryStream(value))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(source);
        }
    }
    /// <summary>
    /// The signature is RSA PKCS#1 v1.5 SHA-256 over UTF-8 "operation\nclientId\nPayload", in base64url.
    /// </summary>
    public static class ReportSigning
    {
        /// <summary>
        /// modulus and exponent are standard Base64.
        /// </summary>
        public static string ClientId(string modulus, string exponent) { return AccessTokens.Hash(modulus + "." + exponent); }
        /// <summary>
        /// For example, operation "status", client "abc" and payload {"Id":"x"} give the UTF-8
        /// bytes of status, a newline, abc, a newline, then {"Id":"x"}. Because the operation name
        /// is part of the signed bytes, a signature made for one operation fails Verify under
        /// another.
        /// </summary>
        static byte[] Signed(string operation, string clientId, string payload) { return Encoding.UTF8.GetBytes(operation + "\n" + clientId + "\n" + payload); }
        public static SignedRequest Sign<T>(string clientId, string operation, T payload, RSA key)
        {
            // The payload is encoded once, and that string is both stored and signed. The verifier
            // therefore checks the exact text it receives and never re-encodes the object.
            string body = Encoding.UTF8.GetString(WireJson.Encode(payload));
            return new SignedRequest { ClientId = clientId, Payload = body,
                Signature = AccessTokens.Url(key.SignData(Signed(operation, clientId, body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        }
        public static bool Verify(SignedRequest request, string operation, string modulus, string exponent)
        {
            // Cheap checks run first. A missing payload, an empty signature, or a client id that
            // differs from the hash of the given modulus and exponent returns false without any
            // RSA work.
            if (request == null || request.Payload == null || string.IsNullOrEmpty(request.Signature) || request.ClientId != ClientId(modulus, exponent)) return false;
            try
            {
                // A new key object is created and disposed on each call, so no key outlives a
                // single verification.
                using (var key = RSA.Create())
                {
                    // Malformed Base64 in the modulus or exponent throws FormatException, and an
                    // unusable key throws CryptographicException. The catches below turn both into
                    // false.
                    key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                    // The base64url signature is turned back into raw bytes first. Hash and
                    // padding must match the SHA-256 and PKCS#1 choices in Sign, or every
                    // signature fails.
                    return key.VerifyData(Signed(operation, request.ClientId, request.Payload), AccessTokens.Unurl(request.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }
    }
}
