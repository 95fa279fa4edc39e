using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Dalrarel.Access;

namespace Dalrarel.Access.Reports
{
    /// <summary>
    /// Payload and Signature travel as plain strings, and this type does not check them.
    /// </summary>
    [DataContract] public sealed class SignedRequest
    {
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
}
