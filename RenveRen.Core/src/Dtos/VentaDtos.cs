/*
 * Models a point-of-sale cart line and the sale totals. A line switches between its normal and
 * wholesale price through AplicarMayoreo. It computes its amount from price, quantity and two
 * discounts.
 */
using System;

namespace RenveRen.Core.Dtos
{
    /// <summary>
    /// Línea del carrito en el POS.
    /// </summary>
    public class VentaLinea
    {
        public int ProductoId { get; set; }
        public string CodigoBarras { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Descuento { get; set; }
        public int? PromocionId { get; set; }
        public string PromocionNombre { get; set; }
        public string PromocionTipo { get; set; }
        public int PromocionVeces { get; set; }
        public decimal PromocionDescuento { get; set; }
        public decimal PromocionAhorro { get; set; }
        public decimal PrecioNormal { get; set; }
        public decimal? PrecioMayoreo { get; set; }
        public bool Mayoreo { get; set; }
        public bool EsPromocion { get; set; }
        public string ImagenPath { get; set; }

        public bool TieneMayoreo => PrecioMayoreo.HasValue && PrecioMayoreo.Value > 0;

        /// <summary>
        /// Wholesale is enabled only when requested and a positive PrecioMayoreo exists; otherwise
        /// PrecioUnitario falls back to PrecioNormal. PrecioNormal must therefore be set before
        /// calling, or the price becomes 0. Example: activar true with PrecioMayoreo null leaves
        /// Mayoreo false.
        /// </summary>
        public void AplicarMayoreo(bool activar)
        {
            Mayoreo = activar && TieneMayoreo;
            PrecioUnitario = Mayoreo ? PrecioMayoreo.Value : PrecioNormal;
        }

        /// <summary>Importe de la línea ya con el descuento aplicado, nunca negativo.</summary>
        public decimal Importe
        {
            get
            {
                // Example: price 10, quantity 3, Descuento 2 and PromocionDescuento 5 give 23.
                // Discounts totalling 35 would give 0.
                var v = PrecioUnitario * Cantidad - Descuento - PromocionDescuento;
                return v < 0 ? 0 : v;
            }
        }

        public decimal ExistenciaDisponible { get; set; }
        public DateTime ProductoFechaModificacion { get; set; }
    }

    public class TotalesVenta
    {
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
    }
}
