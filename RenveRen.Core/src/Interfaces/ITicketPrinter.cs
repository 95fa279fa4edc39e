/*
 * Contract for ticket output: printing a TicketData to a named printer, rendering it as preview
 * text, listing printers and opening the cash drawer.
 */
using System.Collections.Generic;
using RenveRen.Core.Dtos;

namespace RenveRen.Core.Interfaces
{
    public interface ITicketPrinter
    {
        void Imprimir(TicketData data, string impresora);
        string VistaPreviaTexto(TicketData data);
        IList<string> ListarImpresoras();
        void AbrirCajon(string impresora);
    }
}
