/*
 * Contract for sales: registering, reading by id, cancelling with an optional stock return and
 * cash session for the refund, and producing reports, the business summary and ticket lists.
 */
using System;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;

namespace RenveRen.Core.Interfaces
{
    public interface IVentaRepository
    {
        Venta Registrar(Venta venta);
        Venta ObtenerPorId(int id);
        DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock,
            int? cajaSesionDevolucionId);
        ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos);
        ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes);
        System.Collections.Generic.List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta);
    }
}
