using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using RenveRen.Core.Dtos;
using RenveRen.Core.Interfaces;

namespace RenveRen.Printing
{
    /// <summary>
    /// Impresora térmica de tickets: envía el ticket ESC/POS en crudo a la cola de Windows.
    /// </summary>
    public sealed class ThermalTicketPrinter : ITicketPrinter
    {
        public void Imprimir(TicketData data, string impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora)) throw new InvalidOperationException("No hay impresora de tickets configurada.");
            RawPrinterHelper.EnviarBytes(impresora, TicketBuilder.BuildBytes(data));
        }

        public string VistaPreviaTexto(TicketData data) => TicketBuilder.BuildPreview(data);

        /// <summary>
        /// Any error while listing (no print system, for example) gives an empty list.
        /// </summary>
        public IList<string> ListarImpresoras()
        {
            try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
            catch { return new List<string>(); }
        }

        public void AbrirCajon(string impresora)
            => RawPrinterHelper.EnviarBytes(impresora, EscPos.Init().Concat(EscPos.AbrirCajon()).ToArray());
    }
}
