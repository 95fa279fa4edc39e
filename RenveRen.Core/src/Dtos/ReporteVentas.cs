/*
 * Plain data holders for sales reporting: ticket summaries, best-selling products, promotion
 * results, per-user and per-weekday totals, a business summary and the full sales report that
 * groups several of these lists. No type here computes anything. Every value, including derived
 * ones such as averages and percentages, is stored as set by whoever fills it.
 */
using System;
using System.Collections.Generic;

namespace RenveRen.Core.Dtos
{
    public class VentaResumen
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, so display code can use it without a null
        /// check.
        /// </summary>
        public string Conceptos { get; set; } = "";
        public decimal Total { get; set; }
        public decimal Descuento { get; set; }
        public string Estado { get; set; }
    }

    public class ProductoVendido
    {
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public decimal CantidadVendida { get; set; }
        public decimal ImporteTotal { get; set; }
        public decimal UtilidadEstimada { get; set; }
    }

    public class PromocionVendida
    {
        public int PromocionId { get; set; }
        public string Nombre { get; set; }
        public string Tipo { get; set; }
        public int Tickets { get; set; }
        public int VecesAplicada { get; set; }
        public decimal Unidades { get; set; }
        public decimal Ingresos { get; set; }
        public decimal Ahorro { get; set; }
    }

    public class VentaPorUsuario
    {
        public string UsuarioNombre { get; set; }
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }

    public class VentaPorDiaSemana
    {
        public int DiaSemana { get; set; }
        public string Nombre { get; set; }
        public int NumeroVentas { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// TicketPromedio, MargenPorcentaje and VariacionPorcentaje are not derived from the other
    /// fields here, so the producer must keep them consistent. For example, 10 sales totalling 1500
    /// should carry a TicketPromedio of 150.
    /// </summary>
    public class ResumenNegocio
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal UtilidadEstimada { get; set; }
        public decimal TicketPromedio { get; set; }
        public decimal MargenPorcentaje { get; set; }
        public string ProductoEstrella { get; set; }
        public decimal ProductoEstrellaCantidad { get; set; }
        public decimal ProductoEstrellaImporte { get; set; }
        public string MejorDiaNombre { get; set; }
        public decimal MejorDiaTotal { get; set; }
        public string MesActualNombre { get; set; }
        public decimal MesActualTotal { get; set; }
        public string MesAnteriorNombre { get; set; }
        public decimal MesAnteriorTotal { get; set; }
        public decimal VariacionPorcentaje { get; set; }
        /// <summary>
        /// Initialized to an empty list, so a summary with no weekday data still exposes an empty
        /// list instead of null.
        /// </summary>
        public List<VentaPorDiaSemana> PorDiaSemana { get; set; } = new List<VentaPorDiaSemana>();
    }

    /// <summary>
    /// Returned by IVentaRepository.GenerarReporte. Its four lists start empty, so callers can
    /// iterate them even if the producer adds nothing.
    /// </summary>
    public class ReporteVentas
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal TotalDescuentos { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal UtilidadEstimada { get; set; }
        public List<VentaResumen> Ventas { get; set; } = new List<VentaResumen>();
        public List<ProductoVendido> MasVendidos { get; set; } = new List<ProductoVendido>();
        public List<PromocionVendida> Promociones { get; set; } = new List<PromocionVendida>();
        public List<VentaPorUsuario> PorUsuario { get; set; } = new List<VentaPorUsuario>();
    }
}
