/*
 * ServicesPlan records which services a setup selects (cloud, reports built from cuts, daily or
 * weekly, and recovery) along with the identities each one needs. Services folds that choice into
 * a bitmask whose bits SharedServicesClaims names. Validate checks the plan for a given product
 * and throws ArgumentException at the first rule broken. Hash turns every field into one
 * length-prefixed string and returns its SHA-256 hex digest. The remaining contracts carry a plan
 * and its proofs inside activation requests, replies and enrollments.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access.Reports;

namespace Dalrarel.Access.SharedServices
{
    /// <summary>
    /// Order values, not declaration position, fix the JSON member order, so Transfers (16) and
    /// BranchPurpose (17) are written after CloudAccountId (15). The Version=1 and Hour=20
    /// initializers apply only to plans built in code, because DataContractJsonSerializer does not
    /// run them. A decoded plan lacking Version therefore holds 0 and fails Validate, while one
    /// lacking Hour holds 0 and passes.
    /// </summary>
    [DataContract]
    public sealed class ServicesPlan
    {
        [DataMember(Order=1)] public int Version { get; set; } = 1;
        [DataMember(Order=2)] public string SetupId { get; set; }
        [DataMember(Order=3)] public string Product { get; set; }
        [DataMember(Order=4)] public string Email { get; set; }
        [DataMember(Order=5)] public string Business { get; set; }
        [DataMember(Order=6)] public string Branch { get; set; }
        [DataMember(Order=7)] public bool Cloud { get; set; }
        [DataMember(EmitDefaultValue=false,Order=16)] public bool Transfers { get; set; }
        [DataMember(EmitDefaultValue=false,Order=17)] public string BranchPurpose { get; set; }
        [DataMember(Order=8)] public bool Recovery { get; set; }
        [DataMember(Order=9)] public bool Cuts { get; set; }
        [DataMember(Order=10)] public bool Daily { get; set; }
        [DataMember(Order=11)] public bool Weekly { get; set; }
        [DataMember(Order=12)] public bool Alerts { get; set; }
        [DataMember(Order=13)] public int Hour { get; set; } = 20;
        [DataMember(Order=14)] public string CloudDatabaseId { get; set; }
        [DataMember(Order=15)] public string CloudAccountId { get; set; }
        [DataMember(Order=19)] public string CloudBranchId { get; set; }
        [DataMember(Order=20)] public AccessContext RecoveryContext { get; set; }
        [DataMember(Order=21)] public string RecoveryBindingHash { get; set; }
        [DataMember(Order=22)] public bool ReuseRecovery { get; set; }
        [DataMember(Order=23)] public string ReportRecipient { get; set; }
        [DataMember(Order=24)] public ReportIdentityContext ReportIdentity { get; set; }
        /// <summary>
        /// ORs Cloud=1, Reports=2 and Recovery=4. Cloud plus daily reports give 3, recovery alone
        /// gives 4, and all three give 7. Alerts and Hour add no bit, so a plan with only Alerts
        /// set has Services 0.
        /// </summary>
        public int Services
        {
            get { return (Cloud ? 1 : 0) | (Reports ? 2 : 0) | (Recovery ? 4 : 0); }
        }
        public bool Reports { get { return Cuts || Daily || Weekly; } }
        public void Validate(string product)
        {
            // SetupId must be a 32-digit hyphenless GUID, at least one service bit must be set,
            // and Hour must lie in 0..23.
            if ((Version != 1 && Version != 2) || Product != product || !Id(SetupId) || Services == 0
                || Hour < 0 || Hour > 23)
                throw new ArgumentException("La selección de servicios no es válida. Vuelve a prepararla.");
            // && binds tighter than ||, giving three failures: a version 1 plan with Transfers or
            // a BranchPurpose, Transfers without Cloud, and a version 2 cloud plan whose
            // BranchPurpose is none of the three names. A version 2 plan without Cloud leaves
            // BranchPurpose unchecked.
            if (Version == 1 && (Transfers || !string.IsNullOrEmpty(BranchPurpose))
                || Transfers && !Cloud || Version == 2 && Cloud
                    && BranchPurpose != "existing" && BranchPurpose != "new-business"
                    && BranchPurpose != "new-branch")
                throw new ArgumentException("Revisa el tipo de sucursal y los servicios seleccionados.");
            // The email must already be trimmed and lowercase, since nothing normalizes it here: '
            // a@b' or 'A@b' is rejected.
            if (Email == null || Email != Email.Trim().ToLowerInvariant() || Email.Length > 254
                || !Email.Contains("@") || Email.Any(char.IsControl))
                throw new ArgumentException("Revisa el correo de tu cuenta compartida.");
            Label(Business, 150);
            // Branch is a required label only when cloud or reports are chosen. Otherwise it may
            // be null or empty, but it is still limited to 100 characters with no control
            // characters.
            if (Cloud || Reports) Label(Branch, 100);
            else if ((Branch ?? "").Length > 100 || (Branch ?? "").Any(char.IsControl))
                throw new ArgumentException("Revisa el nombre de la sucursal.");
            // Optional identities are validated only when present; Cloud then also requires
            // CloudDatabaseId.
            foreach (var candidate in new[] { CloudDatabaseId, CloudAccountId, CloudBranchId })
                if (!string.IsNullOrEmpty(candidate) && !Id(candidate))
                    throw new ArgumentException("La identidad de la sucursal no es válida.");
            if (Cloud && !Id(CloudDatabaseId)) throw new ArgumentException("Falta la identidad local de respaldos.");
            // Recovery needs a context for this product with GUID database, account and request
            // ids, a non-empty machine, user and challenge, and a 64-character lowercase hex
            // binding hash. The context's Business is not checked. Without Recovery, no context,
            // binding hash or reuse flag may be present.
            if (Recovery)
            {
                var context = RecoveryContext;
                if (context == null || context.Product != product || !Id(context.DatabaseId) || !Id(context.AccountId)
                    || !Id(context.RequestId) || string.IsNullOrEmpty(context.MachineId)
                    || string.IsNullOrEmpty(context.Username) || string.IsNullOrEmpty(context.Challenge) || !HashValue(RecoveryBindingHash))
                    throw new ArgumentException("Falta preparar la recuperación del usuario actual.");
            }
            else if (RecoveryContext != null || !string.IsNullOrEmpty(RecoveryBindingHash) || ReuseRecovery)
                throw new ArgumentException("La recuperación no fue seleccionada.");
            // Reports need a GUID DatabaseId and a non-empty InstallationId, Modulus and Exponent.
            // Without reports, ReportIdentity must be null.
            if (Reports)
            {
                var identity = ReportIdentity;
                if (identity == null || !Id(identity.DatabaseId) || string.IsNullOrEmpty(identity.InstallationId)
                    || string.IsNullOrEmpty(identity.Modulus) || string.IsNullOrEmpty(identity.Exponent))
                    throw new ArgumentException("Falta preparar la identidad de informes de esta sucursal.");
            }
            else if (ReportIdentity != null)
                throw new ArgumentException("Los informes no fueron seleccionados.");
        }
        /// <summary>
        /// Accepts exactly 32 hex digits with no hyphens or braces; null or empty gives false.
        /// </summary>
        static bool Id(string value) { Guid guid; return Guid.TryParseExact(value, "N", out guid); }
        /// <summary>
        /// Accepts lowercase only, which matches Digest output. An uppercase hex string of the
        /// right length is rejected.
        /// </summary>
        static bool HashValue(string value)
        {
            return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }
        /// <summary>
        /// Rejects blank, over-long, untrimmed or control-character values, with one message for
        /// both business and branch.
        /// </summary>
        static void Label(string value, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value != value.Trim()
                || value.Any(char.IsControl))
                throw new ArgumentException("Revisa el nombre del negocio y la sucursal.");
        }
        public string Hash()
        {
            var text = new StringBuilder();
            // Each value is written as its invariant-culture length, a colon and the text, so
            // boundaries can't shift. Business 'ab' then Branch 'c' gives '2:ab1:c', while 'a'
            // then 'bc' gives '1:a2:bc'. Null becomes '0:' and a bool becomes '4:True' or
            // '5:False'.
            Action<object> add = value =>
            {
                string part = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                text.Append(part.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(part);
            };
            // This field order is part of the hash, so reordering or inserting a field changes the
            // digest of every existing plan. Alerts is hashed even though it adds no service bit.
            foreach (var value in new object[] {
                Version, SetupId, Product, Email, Business, Branch, Cloud, Recovery, Cuts, Daily, Weekly, Alerts, Hour,
                CloudDatabaseId, CloudAccountId, CloudBranchId, RecoveryBindingHash, ReuseRecovery, ReportRecipient
            }) add(value);
            // A null RecoveryContext still adds eight '0:' entries and a null ReportIdentity four,
            // so the entry count stays fixed. The context's Business is hashed although Validate
            // never checks it.
            var context = RecoveryContext;
            foreach (var value in new[] { context?.Product, context?.DatabaseId, context?.AccountId, context?.MachineId,
                context?.Username, context?.Business, context?.Challenge, context?.RequestId }) add(value);
            var identity = ReportIdentity;
            foreach (var value in new[] { identity?.DatabaseId, identity?.InstallationId, identity?.Modulus, identity?.Exponent }) add(value);
            // Transfers and BranchPurpose enter only version 2 and later digests, so a version 1
            // plan hashes as if those fields did not exist.
            if (Version >= 2) { add(Transfers); add(BranchPurpose); }
            return Digest(text.ToString());
        }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 text, 64 characters, which is the shape
        /// HashValue accepts. Null is hashed as empty.
        /// </summary>
        public static string Digest(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant();
        }
    }
    [DataContract] public sealed class ReportIdentityContext
    {
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string InstallationId { get; set; }
        [DataMember] public string Modulus { get; set; }
        [DataMember] public string Exponent { get; set; }
    }
    [DataContract] public sealed class SharedReportConsent
    {
        [DataMember] public string SetupId { get; set; }
        [DataMember] public string PlanHash { get; set; }
        [DataMember] public long Timestamp { get; set; }
    }
    [DataContract] public sealed class ServicesActivationRequest
    {
        [DataMember(Order=1)] public ServicesPlan Plan { get; set; }
        /// <summary>
        /// Both proofs are left out of the JSON while null.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=2)] public string RecoveryBinding { get; set; }
        [DataMember(EmitDefaultValue=false,Order=3)] public SignedRequest ReportProof { get; set; }
    }
    [DataContract] public sealed class ServicesActivationReply
    {
        [DataMember] public string SetupId { get; set; }
        [DataMember] public string PlanHash { get; set; }
        [DataMember] public string AccountId { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public ServiceOutcome Recovery { get; set; }
        [DataMember] public ServiceOutcome Reports { get; set; }
    }
    [DataContract] public sealed class ServiceOutcome
    {
        [DataMember] public bool Requested { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public AccessResponse Access { get; set; }
        [DataMember] public ReportResponse Report { get; set; }
    }
    [DataContract] public sealed class VerifiedServiceEnrollment
    {
        [DataMember] public string SetupId { get; set; }
        [DataMember] public string PlanHash { get; set; }
        [DataMember] public string Product { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public string BindingId { get; set; }
        [DataMember] public string SessionId { get; set; }
        [DataMember] public string LocalOwnerId { get; set; }
        [DataMember] public long Epoch { get; set; }
        [DataMember] public long MfaAt { get; set; }
        [DataMember] public long Expires { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public ServicesPlan Plan { get; set; }
        [DataMember] public string RecoveryBinding { get; set; }
        [DataMember] public SignedRequest ReportProof { get; set; }
    }
    /// <summary>
    /// Service bits of ServicesPlan.Services.
    /// </summary>
    public static class SharedServicesClaims
    {
        /// <summary>
        /// These are the same bit values that the Services getter ORs together.
        /// </summary>
        public const int Cloud = 1, Report = 2, Recovery = 4;
    }
}
