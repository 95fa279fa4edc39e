/*
 * Plain records that receive rows from the local transfer tables: the single branch state row, a
 * queued outbox command, and a prepared receipt. TransferLocalReceipt decodes its stored JSON
 * payload on demand through TransferRepository.Decode, which verifies the stored SHA-256 digest
 * before parsing.
 */
using Dapper;
using Dalrarel.Access.Transfers;

namespace RenveRen.Data.Repositories
{
    public sealed class TransferLocalState
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string DeviceId { get; set; }
        public int Generation { get; set; }
        public string Epoch { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Goes up by one for each dispatch or applied receipt. AcceptContext and Acknowledge
        /// reject server checkpoints above this value.
        /// </summary>
        public long LocalStockSequence { get; set; }
        public long ServerAckSequence { get; set; }
        public long SyncCursor { get; set; }
        /// <summary>
        /// Any non-empty value makes every guarded write fail, and the value itself becomes the
        /// error text.
        /// </summary>
        public string BlockedReason { get; set; }
    }

    public sealed class TransferOutboxEntry
    {
        public string OperationId { get; set; }
        public string OperationType { get; set; }
        public string DocumentId { get; set; }
        public string ReceiptId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string RequestHash { get; set; }
        public long LocalSequence { get; set; }
    }

    public sealed class TransferLocalReceipt
    {
        public string Id { get; set; }
        public string DocumentId { get; set; }
        public string Payload { get; set; }
        public string PayloadHash { get; set; }
        public string Phase { get; set; }
        public long? LocalSequence { get; set; }
        public int UserId { get; set; }
        public TransferReceiptRequest Request
        {
            // Decoded again on each read. It throws the restore message when Payload is null,
            // longer than the limit, or does not hash to PayloadHash.
            get { return TransferRepository.Decode<TransferReceiptRequest>(Payload, PayloadHash); }
        }
    }
}
