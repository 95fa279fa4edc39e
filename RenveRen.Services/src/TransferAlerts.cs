/*
 * Turns transfer documents into user-facing alerts for one branch of one business. Build skips
 * documents that belong to another business or do not involve the branch. It gives each remaining
 * document at most one alert kind, checking its status in a fixed order. The message carries a
 * prefix saying whether the document is a shipment or a return, plus a shortened id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrarel.Access.Transfers;

namespace RenveRen.Services
{
    public sealed class TransferAlert
    {
        public string TransferId { get; set; }
        public string Kind { get; set; }
        public string Message { get; set; }
    }
    public static class TransferAlerts
    {
        public static List<TransferAlert> Build(IEnumerable<TransferDocument> documents,
            string business, string branch, DateTimeOffset now, int hours = 24)
        {
            // The window runs from 1 hour to 168 hours, which is one week.
            if(hours<1 || hours>168) throw new ArgumentOutOfRangeException("hours");
            List<TransferAlert> alerts = new List<TransferAlert>();
            // A null sequence gives an empty list.
            foreach(TransferDocument document in documents ?? Enumerable.Empty<TransferDocument>())
            {
                // && binds tighter than ||, so a document is skipped when its business differs, or
                // when the branch is neither its sender nor its receiver.
                if(document.BusinessId != business || document.FromBranchId != branch
                    && document.ToBranchId != branch) continue;
                string kind = null;
                // Only the first matching case applies; a draft alerts only when it is a return.
                if(document.Status=="draft" && !string.IsNullOrEmpty(document.ReturnOfTransferId))
                    kind = "devolución por confirmar o cancelar";
                else if(document.Status=="pending_send") kind = "pendiente de sincronizar";
                else if(document.Status=="recibido_parcial" && document.Lines.Any(x=>x.Quantity>x.ReceivedQuantity))
                    kind = "recepción parcial por completar";
                else
                {
                    DateTimeOffset created;
                    // With now at 12:00 and hours 24, an in-transit document created at or before
                    // 12:00 the previous day alerts; an unparseable CreatedUtc never alerts.
                    if(document.Status=="en_transito" && DateTimeOffset.TryParse(document.CreatedUtc, out created)
                        && created <= now.AddHours(-hours)) kind = "sin recepción completa por más de " + hours + " horas";
                }
                // For id "a1b2c3d4e5" with no ReturnOfTransferId, the message is "Envío a1b2c3d4:
                // pendiente de sincronizar"; ids shorter than 8 characters are kept whole.
                if(kind != null) alerts.Add(new TransferAlert { TransferId=document.Id, Kind=kind,
                    Message=(string.IsNullOrEmpty(document.ReturnOfTransferId) ? "Envío " : "Devolución ")
                    + document.Id.Substring(0,Math.Min(8,document.Id.Length))+": "+kind});
            }
            return alerts;
        }
    }
}
