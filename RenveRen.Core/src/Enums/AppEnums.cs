/*
 * Enumerations for product units, inventory and cash movement kinds, payment methods, and sale and
 * cash-session states. Each member has an explicit number, so adding or reordering members does
 * not shift existing values.
 */
namespace RenveRen.Core.Enums
{
    public enum UnidadProducto
    {
        Pieza = 0,
        Granel = 1
    }

    public enum TipoMovimientoInventario
    {
        Entrada = 0,
        Salida = 1,
        Ajuste = 2,
        Venta = 3,
        Compra = 4
    }

    public enum MetodoPago
    {
        Efectivo = 0,
        Tarjeta = 1,
        Transferencia = 2,
        Credito = 3
    }

    public enum TipoMovimientoCaja
    {
        Apertura = 0,
        Venta = 1,
        Entrada = 2,
        Salida = 3
    }

    public enum EstadoVenta
    {
        Completada = 0,
        Cancelada = 1
    }

    public enum EstadoCaja
    {
        Abierta = 0,
        Cerrada = 1
    }
}
