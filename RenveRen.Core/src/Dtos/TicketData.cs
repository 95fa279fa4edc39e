/*
 * Describes one printable ticket: business header, sale lines, totals, payments and printer
 * options. ITicketPrinter consumes it for printing or text preview. The totals are stored values
 * and are not checked against Lineas or Pagos.
 */
using System;
using System.Collections.Generic;

namespace RenveRen.Core.Dtos
{
    public class TicketLinea
    {
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Importe { get; set; }
    }

    public class TicketPago
    {
        public string Metodo { get; set; }
        public decimal Monto { get; set; }
    }

    public class TicketData
    {
        public string NegocioNombre { get; set; }
        public string LogoPng { get; set; }
        public string LogoRaster { get; set; }
        public string Sucursal { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string Rfc { get; set; }
        public string Mensaje { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string Cajero { get; set; }
        public List<TicketLinea> Lineas { get; set; } = new List<TicketLinea>();
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public List<TicketPago> Pagos { get; set; } = new List<TicketPago>();
        public decimal Recibido { get; set; }
        public decimal Cambio { get; set; }
        /// <summary>
        /// Defaults to a dollar sign, so a ticket built without setting it still shows a currency
        /// symbol.
        /// </summary>
        public string MonedaSimbolo { get; set; } = "$";
        /// <summary>
        /// Paper width in millimetres, 80 unless set.
        /// </summary>
        public int AnchoMm { get; set; } = 80;
        public bool AbrirCajon { get; set; }
    }
}
