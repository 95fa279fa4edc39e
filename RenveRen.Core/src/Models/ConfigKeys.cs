/*
 * Collects the string keys for the key-value settings, grouped by a dotted prefix per area:
 * business data, scale, ticket, currency, tax, backups, interface, security recovery, folios and
 * fiscal settings. Every member is const, so its value is compiled into any code that uses it.
 * Changing a value therefore requires rebuilding that code.
 */
namespace RenveRen.Core.Models
{
    /// <summary>
    /// Claves de la configuración key-value. Concentradas aquí para evitar
    /// errores de tipeo y facilitar localizar qué clave usa cada pantalla.
    /// </summary>
    public static class ConfigKeys
    {
        public const string NegocioNombre = "negocio.nombre";
        public const string NegocioDireccion = "negocio.direccion";
        public const string NegocioTelefono = "negocio.telefono";
        public const string NegocioRfc = "negocio.rfc";
        public const string NegocioLogoPath = "negocio.logo_path";
        public const string NegocioSucursal = "negocio.sucursal";

        /// <summary>
        /// IConfiguracionRepository stores only string values, so numeric settings such as
        /// BalanzaDivisor or BalanzaBaud must be parsed by whoever reads them.
        /// </summary>
        public const string BalanzaActiva = "balanza.activa";
        public const string BalanzaPrefijos = "balanza.prefijos";
        public const string BalanzaTipo = "balanza.tipo";
        public const string BalanzaDivisor = "balanza.divisor";
        public const string BalanzaModo = "balanza.modo";
        public const string BalanzaPuerto = "balanza.puerto";
        public const string BalanzaBaud = "balanza.baud";
        public const string BalanzaPerfilSerial = "balanza.perfil_serial";
        public const string BalanzaUnidadSerial = "balanza.unidad_serial";

        public const string TicketMensaje = "ticket.mensaje";
        public const string TicketAncho = "ticket.ancho";
        public const string TicketImpresora = "ticket.impresora";
        public const string TicketAbrirCajon = "ticket.abrir_cajon";

        /// <summary>
        /// The member name Moneda maps to the key moneda.simbolo. Searching for the member name
        /// alone misses uses of the raw key string.
        /// </summary>
        public const string Moneda = "moneda.simbolo";

        public const string ImpuestoActivo = "impuesto.activo";
        public const string ImpuestoTasa = "impuesto.tasa";
        public const string ImpuestoIncluido = "impuesto.incluido";

        public const string RespaldoCarpeta = "respaldo.carpeta";
        public const string RespaldoAutomatico = "respaldo.automatico";
        public const string RespaldoUltimo = "respaldo.ultimo";
        public const string RespaldoConservar = "respaldo.conservar";

        public const string UiTema = "ui.tema";
        public const string UiHoraFormato = "ui.hora_formato";
        /// <summary>
        /// These two keys sit under the seguridad prefix, although their member names start with
        /// Recuperacion.
        /// </summary>
        public const string RecuperacionSolicitud = "seguridad.recuperacion.solicitud";
        public const string RecuperacionConsumida = "seguridad.recuperacion.consumida";

        /// <summary>
        /// FolioConsecutivo and FiscalFolioConsecutivo are distinct keys that hold separate values.
        /// </summary>
        public const string FolioPrefijo = "folio.prefijo";
        public const string FolioConsecutivo = "folio.consecutivo";

        /// <summary>
        /// Fiscal keys include nested emisor and csd segments. Each key is matched by its full
        /// string, so fiscal.emisor.rfc and negocio.rfc are unrelated settings.
        /// </summary>
        public const string FiscalHabilitada = "fiscal.habilitada";
        public const string FiscalProveedor = "fiscal.proveedor";
        public const string FiscalAmbiente = "fiscal.ambiente";
        public const string FiscalUsuario = "fiscal.usuario";
        public const string FiscalSerie = "fiscal.serie";
        public const string FiscalFolioConsecutivo = "fiscal.folio_consecutivo";
        public const string FiscalEmisorNombre = "fiscal.emisor.nombre";
        public const string FiscalEmisorRfc = "fiscal.emisor.rfc";
        public const string FiscalEmisorRegimen = "fiscal.emisor.regimen";
        public const string FiscalLugarExpedicion = "fiscal.lugar_expedicion";
        public const string FiscalEstadoConexion = "fiscal.estado_conexion";
        public const string FiscalCsdEstado = "fiscal.csd.estado";
        public const string FiscalCsdVigencia = "fiscal.csd.vigencia";
    }
}
