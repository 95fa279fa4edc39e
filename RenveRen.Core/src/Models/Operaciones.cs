/*
 * Plain records for till and stock work: cash sessions with their movements and closing cuts,
 * stock movements, purchases with their lines, audit entries, key/value settings, and the item
 * shapes for sending and receiving stock transfers. They hold data only. Links run through id
 * fields such as CajaSesionId and CompraId, and display names such as UsuarioNombre travel
 * alongside the ids.
 */
using System;
using System.Collections.Generic;

namespace RenveRen.Core.Models
{
    public class CajaSesion
    {
        public int Id { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        /// <summary>
        /// Nullable, so a session can be held with no closing time.
        /// </summary>
        public DateTime? FechaCierre { get; set; }
        public string Estado { get; set; }
    }

    public class MovimientoCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        public int UsuarioId { get; set; }
        public string Tipo { get; set; }
        public string Motivo { get; set; }
        public decimal Monto { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class CorteCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal EfectivoEsperado { get; set; }
        public decimal EfectivoReal { get; set; }
        /// <summary>
        /// Stored, not derived here from EfectivoEsperado and EfectivoReal, so nothing in this
        /// class keeps the three consistent.
        /// </summary>
        public decimal Diferencia { get; set; }
        public decimal MontoInicial { get; set; }
        public DateTime FechaApertura { get; set; }
    }

    /// <summary>
    /// Stock movement. Cantidad is signed.
    /// </summary>
    public class InventarioMovimiento
    {
        public int Id { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public string Tipo { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// Stored next to the signed Cantidad rather than computed from it.
        /// </summary>
        public decimal ExistenciaResultante { get; set; }
        public string Motivo { get; set; }
        public string Referencia { get; set; }
        /// <summary>
        /// Nullable, so a movement may carry no user.
        /// </summary>
        public int? UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class Compra
    {
        public int Id { get; set; }
        public int? ProveedorId { get; set; }
        public string ProveedorNombre { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Total { get; set; }
        public string Nota { get; set; }
        /// <summary>
        /// Starts as an empty list, so lines can be added to a new Compra without a null check.
        /// </summary>
        public List<DetalleCompra> Detalles { get; set; } = new List<DetalleCompra>();
    }

    public class DetalleCompra
    {
        public int Id { get; set; }
        public int CompraId { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        /// <summary>
        /// Stored, whereas CompraLinea.Subtotal in the DTOs is computed as Cantidad ×
        /// CostoUnitario, so copying a line across means setting this value explicitly.
        /// </summary>
        public decimal Subtotal { get; set; }
    }

    public class Auditoria
    {
        public int Id { get; set; }
        public int? UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Accion { get; set; }
        public string Entidad { get; set; }
        public string EntidadId { get; set; }
        public string Detalle { get; set; }
        public DateTime Fecha { get; set; }
    }

    public class ConfiguracionItem
    {
        public string Clave { get; set; }
        /// <summary>
        /// Untyped text; any numeric or boolean setting must be parsed by its reader.
        /// </summary>
        public string Valor { get; set; }
    }

    public class TransferSendItem
    {
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
    }

    public class TransferReceiveItem
    {
        /// <summary>
        /// Only the receive shape carries a line number; TransferSendItem has just product and
        /// quantity.
        /// </summary>
        public int LineNumber { get; set; }
        public int ProductId { get; set; }
        public decimal Quantity { get; set; }
    }
}
