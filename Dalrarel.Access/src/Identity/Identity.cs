/*
 * Data contracts for a shared-identity exchange: requests to start and confirm an operation, to
 * query a binding's status and to check whether an email exists, plus a single reply shape. They
 * hold no logic. The DataContract attributes decide the JSON, and each member marked
 * EmitDefaultValue=false is left out of it while it holds null or false.
 */
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Dalrarel.Access.Identity
{
    [DataContract] public sealed class SharedIdentityStartRequest
    {
        [DataMember] public string Kind { get; set; }
        [DataMember] public string Email { get; set; }
        /// <summary>
        /// Password and NewPassword are dropped from the JSON while null, so a start request that
        /// needs neither carries no password keys at all. Email, LocalOwnerId and the other members
        /// are always written, as null when unset.
        /// </summary>
        [DataMember(EmitDefaultValue=false)] public string Password { get; set; }
        [DataMember(EmitDefaultValue=false)] public string NewPassword { get; set; }
        [DataMember] public string LocalOwnerId { get; set; }
        [DataMember] public string LocalVersion { get; set; }
        [DataMember] public bool ExistingOwner { get; set; }
        [DataMember] public string BackendNonce { get; set; }
        [DataMember] public string SetupId { get; set; }
        [DataMember] public string PlanHash { get; set; }
        [DataMember] public int Services { get; set; }
    }
    /// <summary>
    /// Carries the same setup members as SharedIdentityStartRequest (nonce, owner, version, setup,
    /// plan hash and services) next to OperationId and Code.
    /// </summary>
    [DataContract] public sealed class SharedIdentityConfirmRequest
    {
        [DataMember] public string OperationId { get; set; }
        [DataMember] public string Code { get; set; }
        [DataMember] public string BackendNonce { get; set; }
        [DataMember] public string LocalOwnerId { get; set; }
        [DataMember] public string LocalVersion { get; set; }
        [DataMember] public string SetupId { get; set; }
        [DataMember] public string PlanHash { get; set; }
        [DataMember] public int Services { get; set; }
    }
    [DataContract] public sealed class SharedIdentityStatusRequest
    {
        [DataMember] public string BindingId { get; set; }
        [DataMember] public long Epoch { get; set; }
        [DataMember] public string SessionId { get; set; }
        [DataMember] public int RequiredServices { get; set; }
    }
    [DataContract] public sealed class SharedIdentityExistsRequest
    {
        [DataMember] public string Email { get; set; }
        [DataMember] public string LocalOwnerId { get; set; }
    }
    [DataContract] public sealed class SharedIdentityReply
    {
        /// <summary>
        /// Each of the five flags is written only when true. When one is absent from incoming JSON
        /// the property keeps false, so a missing flag and a false one read the same.
        /// </summary>
        [DataMember(EmitDefaultValue=false)] public bool Valid { get; set; }
        [DataMember(EmitDefaultValue=false)] public bool Exists { get; set; }
        [DataMember(EmitDefaultValue=false)] public bool Bound { get; set; }
        [DataMember(EmitDefaultValue=false)] public bool NewBinding { get; set; }
        [DataMember(EmitDefaultValue=false)] public bool Conflict { get; set; }
        [DataMember] public string OperationId { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public string BindingId { get; set; }
        [DataMember] public string Product { get; set; }
        [DataMember] public string LocalOwnerId { get; set; }
        [DataMember] public string LocalVersion { get; set; }
        [DataMember] public long Epoch { get; set; }
        [DataMember] public long MfaAt { get; set; }
        [DataMember] public string SessionId { get; set; }
        [DataMember] public long Expires { get; set; }
        [DataMember] public string SetupId { get; set; }
        [DataMember] public string PlanHash { get; set; }
        [DataMember] public int Services { get; set; }
        [DataMember] public string Purpose { get; set; }
        [DataMember] public string Message { get; set; }
    }
}
