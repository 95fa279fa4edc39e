/*
 * Defines fixed string values for permissions, fiscal relation types, the states of fiscal
 * vouchers and fiscal operations, and the kinds of fiscal operation. The types hold only
 * constants, with no logic or shared state.
 */
namespace RenveRen.Core.Models
{
    /// <summary>
    /// Each key follows an "area.action" pattern in lowercase with a dot separator. Because these
    /// are const fields, their values are compiled into any assembly that reads them, so changing a
    /// string requires rebuilding those assemblies.
    /// </summary>
    public static class Permisos
    {
        public const string VentaCancelar = "venta.cancelar";
        public const string VentaDescuento = "venta.descuento";
        public const string ProductosAdministrar = "productos.administrar";
        public const string ProductoEliminar = "producto.eliminar";
        public const string InventarioAjustar = "inventario.ajustar";
        public const string CajaSalida = "caja.salida";
        public const string CajaCorte = "caja.corte";
        public const string UsuariosAdministrar = "usuarios.administrar";
        public const string ConfiguracionEditar = "configuracion.editar";
        public const string ReportesVer = "reportes.ver";
        public const string RespaldoAdministrar = "respaldo.administrar";
        public const string ComprasAdministrar = "compras.administrar";
        public const string ProveedoresAdministrar = "proveedores.administrar";
        public const string FacturacionVer = "facturacion.ver";
        public const string FacturacionEmitir = "facturacion.emitir";
        public const string FacturacionCancelar = "facturacion.cancelar";
        public const string FacturacionConfigurar = "facturacion.configurar";
        public const string TraspasosVer = "traspasos.ver";
        public const string TraspasosDevolver = "traspasos.devolver";
        public const string TraspasosEnviar = "traspasos.enviar";
        public const string TraspasosRecibir = "traspasos.recibir";
        public const string TraspasosConfigurar = "traspasos.configurar";
    }

    /// <summary>
    /// Values use lowercase snake_case, as do the state and type constants below.
    /// </summary>
    public static class TiposRelacionFiscal
    {
        public const string VentaGlobal = "venta_global";
        public const string ReintentoDe = "reintento_de";
    }

    public static class EstadosComprobanteFiscal
    {
        public const string Borrador = "borrador";
        public const string PendienteEnvio = "pendiente_envio";
        public const string ResultadoPorConfirmar = "resultado_por_confirmar";
        public const string Timbrado = "timbrado";
        public const string CancelacionSolicitada = "cancelacion_solicitada";
        public const string CancelacionPendiente = "cancelacion_pendiente";
        public const string Cancelado = "cancelado";
        /// <summary>
        /// This holds the same "error" text as EstadosOperacionFiscal.Error, so a stored value of
        /// "error" alone does not show which set it came from.
        /// </summary>
        public const string Error = "error";
    }

    public static class EstadosOperacionFiscal
    {
        public const string Pendiente = "pendiente";
        public const string Procesando = "procesando";
        public const string Completada = "completada";
        public const string Error = "error";
    }

    /// <summary>
    /// There are exactly two operation types here.
    /// </summary>
    public static class TiposOperacionFiscal
    {
        public const string Emitir = "emitir";
        public const string Cancelar = "cancelar";
    }
}
