using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrarel.Access.Transfers;
using RenveRen.Data.Repositories;

namespace RenveRen.Services
{
    public sealed partial class TransferService
    {
        /// <summary>
        /// One full round with the cloud. Callers already hold gate, so this never waits on it.
        /// </summary>
        private async Task SyncCore()
        {
            TransferConnection node=Node();
            TransferReply ctx=await CheckContext(node,"context").ConfigureAwait(false);
            // Reservations the cloud already holds for receipts still prepared here.
            foreach(TransferOperation op in ctx.Operations ?? new List<TransferOperation>())
                if(op.Kind=="receipt" && op.State=="reserved" && repository.Receipt(op.Id)?.Phase=="prepared") repository.ConfirmReserved(op.Id,op);
            foreach(TransferLocalReceipt receipt in repository.PendingReceipts())
            {
                if(receipt.Phase=="prepared")
                {
                    TransferReply reserved;
                    try { reserved=await client.RequestAsync("receipts/reserve",node.DeviceToken,receipt.Request,repository.State().Epoch).ConfigureAwait(false); }
                    catch(TransferRequestException exception) when(exception.StatusCode==409 && exception.Code=="reconciliation_required")
                    { repository.Block(exception.Message); throw; }
                    catch(TransferRequestException exception) when(exception.StatusCode==409 || exception.StatusCode==422)
                    { repository.RejectUnreservedReceipt(receipt.Id); continue; }
                    repository.AcceptContext(reserved);
                    repository.ConfirmReserved(receipt.Id,reserved.Operation);
                }
                repository.ApplyReceipt(receipt.Id);
            }
            await FlushOutbox(node).ConfigureAwait(false);
            TransferReply page;
            do { page=await CheckContext(node,"sync").ConfigureAwait(false); repository.CachePage(page); } while(page.HasMore);
            lastSync=DateTime.UtcNow; lastError=null;
        }
    }
}
