/*
 * Wire contracts for moving stock between branches. TransfersProtocol holds the limits and
 * endpoint constants, TransfersJson is a JSON helper with a reply size cap, and the remaining
 * types are request and reply shapes for context, grants, dispatch, receipt, acknowledgement and
 * returns. TransferReply gathers all the optional answer members into one shape, so a reader must
 * treat an absent member as its default. List members start empty when built in code, but
 * DataContractJsonSerializer skips initializers, so a decoded object whose JSON lacks a list holds
 * null there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Dalrarel.Access.Transfers
{
    public static class TransfersJson
    {
        /// <summary>
        /// Encode writes with no size check; only Decode enforces a byte limit.
        /// </summary>
        public static byte[] Encode<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }
        public static T Decode<T>(byte[] bytes, int maximumBytes = TransfersProtocol.MaximumReplyBytes)
        {
            // maximumBytes may narrow the cap but never exceed MaximumReplyBytes. A value outside
            // 1..8388608 is a caller error and throws ArgumentOutOfRangeException, while null or
            // oversized input throws FormatException. With the default cap, an 8388609-byte reply
            // fails and an 8388608-byte one is parsed.
            if (maximumBytes < 1 || maximumBytes > TransfersProtocol.MaximumReplyBytes) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            if (bytes == null || bytes.Length > maximumBytes) throw new FormatException("La respuesta de traspasos supera su límite permitido.");
            using (var stream = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
    public static class TransfersProtocol
    {
        public const string Product = "renveren-pos";
        /// <summary>
        /// Version is the default Protocol of a new TransferDispatchRequest. MaximumLines and
        /// SyncPageSize are counts, not byte sizes.
        /// </summary>
        public const int Version = 1, MaximumLines = 100, SyncPageSize = 20;
        /// <summary>
        /// These are byte caps: 262144 is 256 KiB for requests and 8388608 is 8 MiB for replies.
        /// TransfersJson.Decode uses the reply cap as both its default and its ceiling.
        /// </summary>
        public const int MaximumRequestBytes = 262144, MaximumReplyBytes = 8388608;
        /// <summary>
        /// DefaultBaseUrl ends with this BasePath followed by a slash.
        /// </summary>
        public const string BasePath = "/tiendita-local-traspasos/api/v1";
        public const string DefaultBaseUrl = "https://traspasos.example/tiendita-local-traspasos/api/v1/";
        /// <summary>
        /// Decimal ceilings of one million for quantities and one billion for unit cost.
        /// </summary>
        public static readonly decimal MaximumQuantity = 1000000m, MaximumUnitCost = 1000000000m;
    }
    [DataContract] public sealed class TransferContextRequest
    {
        /// <summary>
        /// Order values fix the JSON member order throughout this file. Epoch is a string, while
        /// the sequences are 64-bit integers.
        /// </summary>
        [DataMember(Order=1)] public int ClientProtocol { get; set; }
        [DataMember(Order=2)] public string Epoch { get; set; }
        [DataMember(Order=3)] public long LocalSequence { get; set; }
        [DataMember(Order=4)] public long AfterSequence { get; set; }
        /// <summary>
        /// PendingOperationIds starts empty and is always written, as [] when empty. Decoded JSON
        /// without it leaves null.
        /// </summary>
        [DataMember(Order=5)] public List<string> PendingOperationIds { get; set; } = new List<string>();
    }
    [DataContract] public sealed class TransferGrantRequest
    {
        [DataMember(Order=1)] public string BranchId { get; set; }
        [DataMember(Order=2)] public string DatabaseId { get; set; }
        [DataMember(Order=3)] public int Generation { get; set; }
        [DataMember(Order=4)] public string Epoch { get; set; }
        [DataMember(Order=5)] public bool Enabled { get; set; }
    }
    [DataContract] public sealed class TransferContext
    {
        [DataMember(Order=1)] public string AccountId { get; set; }
        [DataMember(Order=2)] public string BusinessId { get; set; }
        [DataMember(Order=3)] public string BusinessName { get; set; }
        [DataMember(Order=4)] public string BranchId { get; set; }
        [DataMember(Order=5)] public string BranchName { get; set; }
        [DataMember(Order=6)] public string DatabaseId { get; set; }
        [DataMember(Order=7)] public string DeviceId { get; set; }
        [DataMember(Order=8)] public int Generation { get; set; }
        [DataMember(Order=9)] public string Epoch { get; set; }
        [DataMember(Order=10)] public bool Enabled { get; set; }
        [DataMember(Order=11)] public long ServerCheckpoint { get; set; }
        [DataMember(Order=12)] public bool ReconciliationRequired { get; set; }
    }
    [DataContract] public sealed class TransferPeer
    {
        [DataMember(Order=1)] public string BranchId { get; set; }
        [DataMember(Order=2)] public string BusinessId { get; set; }
        [DataMember(Order=3)] public string Name { get; set; }
        [DataMember(Order=4)] public bool Enabled { get; set; }
        [DataMember(Order=5)] public bool HasPrimary { get; set; }
        [DataMember(Order=6)] public bool ReturnsSupported { get; set; }
        /// <summary>
        /// Both timestamps are plain strings, left out of the JSON while null; no date parsing
        /// happens here.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=7)] public string LastCommunicationUtc { get; set; }
        [DataMember(EmitDefaultValue=false,Order=8)] public string LastBackupUtc { get; set; }
    }
    [DataContract] public sealed class TransferLine
    {
        [DataMember(Order=1)] public int LineNumber { get; set; }
        [DataMember(Order=2)] public string ProductKey { get; set; }
        [DataMember(Order=3)] public int SourceProductId { get; set; }
        [DataMember(Order=4)] public string Name { get; set; }
        [DataMember(Order=5)] public string Barcode { get; set; }
        [DataMember(Order=6)] public string Unit { get; set; }
        /// <summary>
        /// Quantity and UnitCost are always written. This type does not apply MaximumQuantity or
        /// MaximumUnitCost itself.
        /// </summary>
        [DataMember(Order=7)] public decimal Quantity { get; set; }
        [DataMember(Order=8)] public decimal UnitCost { get; set; }
        /// <summary>
        /// ReceivedQuantity and ReservedQuantity are omitted while zero, so a line with nothing
        /// received or reserved carries neither member and reads back as 0.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=9)] public decimal ReceivedQuantity { get; set; }
        [DataMember(EmitDefaultValue=false,Order=10)] public decimal ReservedQuantity { get; set; }
    }
    [DataContract] public sealed class TransferDispatchRequest
    {
        /// <summary>
        /// Defaults to TransfersProtocol.Version for requests built in code. A decoded request
        /// whose JSON lacks Protocol holds 0 instead.
        /// </summary>
        [DataMember(Order=1)] public int Protocol { get; set; } = TransfersProtocol.Version;
        [DataMember(Order=2)] public string TransferId { get; set; }
        [DataMember(Order=3)] public string OperationId { get; set; }
        [DataMember(Order=4)] public string BusinessId { get; set; }
        [DataMember(Order=5)] public string FromBranchId { get; set; }
        [DataMember(Order=6)] public string ToBranchId { get; set; }
        [DataMember(Order=7)] public string DatabaseId { get; set; }
        [DataMember(Order=8)] public string Epoch { get; set; }
        [DataMember(Order=9)] public long LocalSequence { get; set; }
        [DataMember(Order=10)] public string Actor { get; set; }
        [DataMember(Order=11)] public string OccurredUtc { get; set; }
        [DataMember(Order=12)] public string Note { get; set; }
        [DataMember(Order=13)] public List<TransferLine> Lines { get; set; } = new List<TransferLine>();
    }
    [DataContract] public sealed class TransferReceiptLine
    {
        [DataMember(Order=1)] public int LineNumber { get; set; }
        [DataMember(Order=2)] public int DestinationProductId { get; set; }
        [DataMember(Order=3)] public string DestinationProductName { get; set; }
        [DataMember(Order=4)] public string Unit { get; set; }
        [DataMember(Order=5)] public decimal Quantity { get; set; }
    }
    [DataContract] public sealed class TransferReceiptRequest
    {
        [DataMember(Order=1)] public string OperationId { get; set; }
        [DataMember(Order=2)] public string TransferId { get; set; }
        [DataMember(Order=3)] public string Epoch { get; set; }
        /// <summary>
        /// Receipt, acknowledgement and return requests carry CurrentLocalSequence as a long next
        /// to the string Epoch, as TransferContextRequest does with LocalSequence.
        /// </summary>
        [DataMember(Order=4)] public long CurrentLocalSequence { get; set; }
        [DataMember(Order=5)] public string Actor { get; set; }
        [DataMember(Order=6)] public string OccurredUtc { get; set; }
        [DataMember(Order=7)] public string Note { get; set; }
        [DataMember(Order=8)] public List<TransferReceiptLine> Lines { get; set; } = new List<TransferReceiptLine>();
    }
    [DataContract] public sealed class TransferAckRequest
    {
        [DataMember(Order=1)] public string OperationId { get; set; }
        [DataMember(Order=2)] public string Epoch { get; set; }
        [DataMember(Order=3)] public long AppliedSequence { get; set; }
        [DataMember(Order=4)] public long CurrentLocalSequence { get; set; }
    }
    [DataContract] public sealed class TransferDocument
    {
        [DataMember(Order=1)] public string Id { get; set; }
        [DataMember(Order=2)] public string BusinessId { get; set; }
        [DataMember(Order=3)] public string FromBranchId { get; set; }
        [DataMember(Order=4)] public string FromBranchName { get; set; }
        [DataMember(Order=5)] public string ToBranchId { get; set; }
        [DataMember(Order=6)] public string ToBranchName { get; set; }
        [DataMember(Order=7)] public string Status { get; set; }
        [DataMember(Order=8)] public string CreatedUtc { get; set; }
        [DataMember(Order=9)] public string UpdatedUtc { get; set; }
        [DataMember(Order=10)] public string Actor { get; set; }
        [DataMember(Order=11)] public string Note { get; set; }
        [DataMember(Order=12)] public long Sequence { get; set; }
        /// <summary>
        /// ReturnOfTransferId is written only when set; a document without it reads back with null.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=13)] public string ReturnOfTransferId { get; set; }
        [DataMember(Order=14)] public List<TransferLine> Lines { get; set; } = new List<TransferLine>();
    }
    [DataContract] public sealed class TransferOperation
    {
        [DataMember(Order=1)] public string Id { get; set; }
        [DataMember(Order=2)] public string TransferId { get; set; }
        [DataMember(Order=3)] public string Kind { get; set; }
        /// <summary>
        /// State and AppliedSequence are omitted while null or 0. Receipt is always written, as
        /// JSON null when absent.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=4)] public string State { get; set; }
        [DataMember(EmitDefaultValue=false,Order=5)] public long AppliedSequence { get; set; }
        [DataMember(Order=6)] public TransferReceiptRequest Receipt { get; set; }
    }
    [DataContract] public sealed class TransferReply
    {
        /// <summary>
        /// Code, Message and ServerUtc are always written. Every later member is left out while
        /// null, 0 or false.
        /// </summary>
        [DataMember(Order=1)] public string Code { get; set; }
        [DataMember(Order=2)] public string Message { get; set; }
        [DataMember(Order=3)] public string ServerUtc { get; set; }
        [DataMember(EmitDefaultValue=false,Order=4)] public TransferContext Context { get; set; }
        /// <summary>
        /// A reply built in code starts with non-null lists, so EmitDefaultValue=false does not
        /// drop them and each is written, as [] when empty. Only a list set to null is omitted, and
        /// decoding JSON that lacks it yields null rather than an empty list.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=5)] public List<TransferPeer> Peers { get; set; } = new List<TransferPeer>();
        [DataMember(EmitDefaultValue=false,Order=6)] public List<TransferDocument> Transfers { get; set; } = new List<TransferDocument>();
        [DataMember(EmitDefaultValue=false,Order=7)] public TransferDocument Transfer { get; set; }
        [DataMember(EmitDefaultValue=false,Order=8)] public List<TransferOperation> Operations { get; set; } = new List<TransferOperation>();
        [DataMember(EmitDefaultValue=false,Order=9)] public TransferOperation Operation { get; set; }
        /// <summary>
        /// NextSequence is dropped when 0 and HasMore when false, so a reply that omits them reads
        /// as sequence 0 with nothing more.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=10)] public long NextSequence { get; set; }
        [DataMember(EmitDefaultValue=false,Order=11)] public bool HasMore { get; set; }
        [DataMember(EmitDefaultValue=false,Order=12)] public string ReturnId { get; set; }
        [DataMember(EmitDefaultValue=false,Order=13)] public List<TransferReturnLine> Returnable { get; set; } = new List<TransferReturnLine>();
    }
    [DataContract] public sealed class TransferReturnLine
    {
        /// <summary>
        /// Each return line carries both the original transfer's line number and its own return
        /// line number, with Quantity and Available as separate decimals.
        /// </summary>
        [DataMember(Order=1)] public int OriginalLineNumber { get; set; }
        [DataMember(Order=2)] public int ReturnLineNumber { get; set; }
        [DataMember(Order=3)] public int ProductId { get; set; }
        [DataMember(Order=4)] public string Name { get; set; }
        [DataMember(Order=5)] public string Unit { get; set; }
        [DataMember(Order=6)] public decimal Quantity { get; set; }
        [DataMember(Order=7)] public decimal Available { get; set; }
    }
    [DataContract] public sealed class TransferReturnRequest
    {
        [DataMember(Order=1)] public string OriginalTransferId { get; set; }
        [DataMember(Order=2)] public string ReturnId { get; set; }
        [DataMember(Order=3)] public string Epoch { get; set; }
        [DataMember(Order=4)] public long CurrentLocalSequence { get; set; }
        [DataMember(Order=5)] public string Actor { get; set; }
        /// <summary>
        /// Reason is omitted while null; every other member of a return request is always written.
        /// </summary>
        [DataMember(EmitDefaultValue=false,Order=6)] public string Reason { get; set; }
        [DataMember(Order=7)] public List<TransferReturnLine> Lines { get; set; } = new List<TransferReturnLine>();
    }
}
