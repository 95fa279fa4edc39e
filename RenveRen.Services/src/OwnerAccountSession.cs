/*
 * Keeps a verified cloud owner reply in memory only, tied to the local AppSession's authentication
 * and revision and to the account bound to this database. Remember validates a reply and stores a
 * copy, and nothing can be read until it has succeeded. Current hands out a fresh copy only while
 * the session is authenticated, the revision is unchanged, the token has not expired and the bound
 * account still matches; otherwise it clears the stored reply.
 */
using System;
using System.Security.Cryptography;
using Dalrarel.Access.Backups;

namespace RenveRen.Services
{
    /// <summary>Sesion descartable del dueno que nunca se guarda en SQLite.</summary>
    public sealed class OwnerAccountSession
    {
        private readonly AppSession local;
        private readonly Func<string> boundAccount;
        private readonly Func<DateTimeOffset> clock;
        CloudReply owner;
        long revision;
        /// <summary>
        /// Bit flags for the services authorized in Remember, tested against the caller's request
        /// in Current.
        /// </summary>
        int services;

        public OwnerAccountSession(AppSession local, Func<string> boundAccount, Func<DateTimeOffset> clock = null)
        {
            this.local = local;
            this.boundAccount = boundAccount;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public void Clear()
        {
            owner = null;
            services = 0;
        }

        public void Remember(CloudReply value, int authorizedServices = 1)
        {
            // Clearing first means a rejected reply leaves nothing stored from before.
            Clear();
            string linked = boundAccount();
            Guid account;
            // An empty bound account accepts any verified account; AccountId must be a GUID in "N"
            // format, and expiry is compared in Unix seconds.
            if(!local.Autenticado || value == null || value.State != "verified"
                || !Guid.TryParseExact(value.AccountId, "N", out account) || string.IsNullOrWhiteSpace(value.Email)
                || string.IsNullOrWhiteSpace(value.Token)
                || value.Expires <= clock().ToUnixTimeSeconds()
                || !string.IsNullOrEmpty(linked) && linked != value.AccountId)
                throw new InvalidOperationException(
                    "La cuenta verificada no corresponde al dueño de esta base. Se conservó su vínculo.");
            owner = Copy(value);
            // Any later change to the local revision makes Current discard the stored owner.
            revision = local.Revision;
            services = authorizedServices;
        }

        public CloudReply Current(int requiredServices = 1)
        {
            string linked = boundAccount();
            if(owner == null)
                return null;
            if(!local.Autenticado || local.Revision != revision
                || owner.Expires <= clock().ToUnixTimeSeconds()
                || !string.IsNullOrEmpty(linked) && linked != owner.AccountId)
            {
                Clear();
                return null;
            }
            // Example: with services 3, a request for 2 gives 3 & 2 = 2 and returns a copy; with
            // services 1, a request for 2 returns null but keeps the owner stored.
            return (services & requiredServices) == requiredServices ? Copy(owner) : null;
        }

        /// <summary>
        /// Returns a new object, so callers cannot change the stored reply, and always sets State
        /// to "verified".
        /// </summary>
        static CloudReply Copy(CloudReply value)
        {
            return new CloudReply { AccountId = value.AccountId, Email = value.Email,
                Token = value.Token, Expires = value.Expires, State = "verified" };
        }
    }
}
