/*
 * Holds the data for an account-services setup: defaults shown before setup, a preparation object
 * with the plan and per-step progress flags, and results that report each service's state. The
 * result types work out completion from their own fields. AccountServicesAuthorization wraps a
 * validation callback that checks a permission mask when asked.
 */
using System;
using System.Collections.Generic;
using RenveRen.Core;
using RenveRen.Licensing;

namespace RenveRen.Services
{
    public sealed class AccountServicesDefaults
    {
        public EmailServicesSetupDraft Choices { get; set; }
        public string Email { get; set; }
        public string Branch { get; set; }
        public string CurrentRecoveryEmail { get; set; }
        public string CurrentReportEmail { get; set; }
        public bool CloudConfigured { get; set; }
        public string BoundAccountId { get; set; }
        public string BoundEmail { get; set; }
        public bool TransfersConfigured { get; set; }
        public string BranchPurpose { get; set; }
        public bool NeedsLocalPassword { get; set; }
        public string Summary { get; set; }
    }

    public sealed class AccountServicesPreparation
    {
        internal object Authorization;
        internal string RecoveryRequestId;
        internal string RecoveryBinding;
        internal string OperationId;
        internal string AccountMode;
        internal Dalrarel.Access.Backups.CloudReply Owner;
        internal long ActivationExpires;
        internal bool RecoveryDone;
        internal bool ReportsDone;
        internal bool CloudDone;
        internal bool TransfersDone;
        internal bool BranchSelectionConfirmed;
        internal string SelectedBusinessId;
        internal string SelectedBusinessName;
        internal List<Dalrarel.Access.Backups.CloudBranch> VerifiedBranches;
        internal string[] EmergencyCodes;
        public Dalrarel.Access.SharedServices.ServicesPlan Plan { get; set; }
        public string PlanHash { get; set; }
        /// <summary>
        /// Email, SetupId and Services read through Plan, and give null or 0 while no plan is set.
        /// </summary>
        public string Email { get { return Plan == null ? null : Plan.Email; } }
        public string SetupId { get { return Plan == null ? null : Plan.SetupId; } }
        public int Services { get { return Plan == null ? 0 : Plan.Services; } }
    }

    public sealed class AccountServiceResult
    {
        public bool Requested { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A service that was not requested counts as complete. A requested one is complete only
        /// when State is "activo" or "configurado", so any other state, null included, is
        /// incomplete.
        /// </summary>
        public bool Complete { get { return !Requested || State == "activo" || State == "configurado"; } }
    }

    public sealed class AccountServicesResult
    {
        public string Email { get; set; }
        public string SetupId { get; set; }
        public AccountServiceResult Recovery { get; set; }
        public AccountServiceResult Reports { get; set; }
        public AccountServiceResult Cloud { get; set; }
        public AccountServiceResult Transfers { get; set; }
        public string BusinessName { get; set; }
        public string BranchName { get; set; }
        public bool BusinessListConfirmed { get; set; }
        public bool NeedsBranchSelection { get; set; }
        /// <summary>
        /// Branches and EmergencyCodes start as empty collections, so readers need not check for
        /// null unless a caller assigns null.
        /// </summary>
        public List<Dalrarel.Access.Backups.CloudBranch> Branches { get; set; } = new List<Dalrarel.Access.Backups.CloudBranch>();
        /// <summary>
        /// Recovery, Reports and Cloud must all be present and complete, while a null Transfers
        /// does not block. For example, if all three are complete and Transfers is null, the result
        /// is still false whenever NeedsBranchSelection is true.
        /// </summary>
        public bool Complete { get { return Recovery != null && Reports != null && Cloud != null && Recovery.Complete && Reports.Complete && Cloud.Complete && !NeedsBranchSelection && (Transfers == null || Transfers.Complete); } }
        public bool CanRetry { get; set; }
        public string[] EmergencyCodes { get; set; } = new string[0];
    }

    public sealed class AccountServicesAuthorization
    {
        /// <summary>
        /// Mask 0: asks for no service bits but still re-checks session, expiry, credentials and permissions.
        /// </summary>
        internal const int SensitiveAction = 0;
        private readonly Action<int> validate;
        private readonly bool transfers;
        internal AccountServicesAuthorization(Action<int> validate, bool transfers = false)
        {
            // A null callback is rejected here, so Require never invokes a null delegate.
            this.validate = validate ?? throw new ArgumentNullException("validate");
            this.transfers = transfers;
        }

        internal void RequireTransfers()
        {
            // Transfers must have been allowed when this object was built. If they were, the Cloud
            // claim is then checked through the same validation callback.
            if (!transfers) throw new InvalidOperationException("No se autorizó configurar traspasos en esta selección.");
            Require(Dalrarel.Access.SharedServices.SharedServicesClaims.Cloud);
        }
        /// <summary>
        /// Whatever the callback throws reaches the caller unchanged. A normal return means the
        /// mask passed.
        /// </summary>
        internal void Require(int mask) { validate(mask); }
    }
}
