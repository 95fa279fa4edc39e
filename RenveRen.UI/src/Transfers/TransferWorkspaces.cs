/*
 * Declares three contracts that split transfer work by screen. The first covers listing, dispatch,
 * receipt and product picking; the second the branch directory and alert hours; the third returns
 * and draft cancellation. Each repeats State and Can, so every screen gets the workspace state and
 * a permission check from its own contract.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using RenveRen.Core.Models;

namespace RenveRen.UI.Transfers
{
    /// <summary>What the transfer list, dispatch, receipt and product picker screens need.</summary>
    public interface ITransferWorkspace
    {
        TransferWorkspaceState State();
        bool Can(string permission);
        List<TransferDocument> List();
        TransferDocument Detail(string id);
        List<Producto> Products(string search);
        Task<List<TransferPeer>> PeersAsync();
        Task EnableAsync(CloudReply owner);
        Task SyncAsync();
        Task<TransferDocument> DispatchAsync(string branch, List<TransferSendSelection> lines, string note, string operationId);
        /// <summary>
        /// SaveDraft returns the stored draft synchronously, and DispatchDraftAsync later sends a
        /// saved draft by its id. CancelDraft is also synchronous, unlike CancelDraftAsync in
        /// ITransferReturnWorkspace.
        /// </summary>
        TransferDocument SaveDraft(string branch, List<TransferSendSelection> lines, string note, string operationId);
        Task DispatchDraftAsync(string id);
        void CancelDraft(string id);
        Task ReceiveAsync(string id, List<TransferReceiveSelection> lines, string note, string operationId);
    }

    /// <summary>Branch directory and alert hours (MisSucursalesForm).</summary>
    public interface ITransferBranchWorkspace
    {
        TransferWorkspaceState State();
        bool Can(string permission);
        Task<List<TransferPeer>> DirectoryAsync();
        void SetAlertHours(int hours);
    }

    /// <summary>Returns of received goods and draft cancellation on the server.</summary>
    public interface ITransferReturnWorkspace
    {
        TransferWorkspaceState State();
        bool Can(string permission);
        Task<TransferReply> ReturnOptionsAsync(string id);
        Task<TransferDocument> ReturnAsync(string id, List<TransferReturnLine> lines, string reason, string operationId);
        Task CancelDraftAsync(string id);
    }
}
