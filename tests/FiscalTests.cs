using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Core.Models;
using RenveRen.Fiscal;
using RenveRen.Fiscal.Contratos;
using RenveRen.Fiscal.Facturama;
using RenveRen.Fiscal.Validacion;
using RenveRen.Services;
using Xunit;

namespace RenveRen.Tests
{
    /// <summary>Runs alone, after the parallel classes: enabling invoicing makes every sale need SAT data.</summary>
    [CollectionDefinition("Fiscal", DisableParallelization = true)]
    public class ColeccionFiscal { }

    /// <summary>The invoicing jobs through FiscalService against the Facturama stand-in (account demo, "pruebas").</summary>
    [Collection("Fiscal")]
    public class FiscalTests : IDisposable
    {
        private static Tienda T => Tienda.Instancia;
        /// <summary>
        /// CFDI 4.0 namespace for the direct children of the root, such as Receptor, Impuestos,
        /// Conceptos and InformacionGlobal. TimbreFiscalDigital is matched by local name instead,
        /// so its namespace does not matter.
        /// </summary>
        private static readonly XNamespace Cfdi = "http://www.sat.gob.mx/cfd/4";
        // What "Configuración fiscal" saves for the seeded account, plus IVA 16 % included in prices.
        private static readonly Dictionary<string, string> Configuracion = new Dictionary<string, string>
        {
            { "fiscal.habilitada", "1" }, { "fiscal.proveedor", "facturama" }, { "fiscal.ambiente", "pruebas" },
            { "fiscal.usuario.pruebas", "demo" }, { "fiscal.emisor.nombre", "MINISÚPER DEMO" }, { "fiscal.emisor.rfc", "MDE200101AB1" },
            { "fiscal.emisor.regimen", "601" }, { "fiscal.lugar_expedicion", "06000" }, { "fiscal.serie", "MT" },
            { "fiscal.estado_conexion.pruebas", "conexion_valida" },
            { "impuesto.activo", "1" }, { "impuesto.incluido", "1" }, { "impuesto.tasa", "0.16" }
        };
        /// <summary>
        /// Value each configured key had before the test. A key with no value is kept as null
        /// because it is read with a null default.
        /// </summary>
        private readonly Dictionary<string, string> _antes;

        public FiscalTests()
        {
            // The snapshot must be taken before GuardarVarios overwrites the same keys. Otherwise
            // Dispose would restore the test values.
            _antes = Configuracion.Keys.ToDictionary(k => k, k => T.S.Config.Get(k, null));
            T.S.Config.GuardarVarios(Configuracion);
        }

        /// <summary>
        /// xUnit calls Dispose after each test, even a failing one. This keeps the fiscal switch
        /// and tax settings from leaking into later tests.
        /// </summary>
        public void Dispose() => T.S.Config.GuardarVarios(_antes);

        private static ProveedorFacturama Pac(string contrasena = "demo1234", HttpMessageHandler handler = null, int? maximoBytesRespuesta = null)
        {
            var configuracion = new ConfiguracionFacturama { Ambiente = AmbienteFiscal.Pruebas, Usuario = "demo", Contrasena = contrasena };
            // With no limit passed, ?? keeps the default that ConfiguracionFacturama already
            // holds.
            configuracion.MaximoBytesRespuesta = maximoBytesRespuesta ?? configuracion.MaximoBytesRespuesta;
            return new ProveedorFacturama(configuracion, handler);
        }

        private static Producto ProductoSat(decimal precio)
        {
            var p = T.NuevoProducto(precio, 50m);
            p.ClaveProdServ = "50181900"; p.ClaveUnidad = "H87"; p.NombreUnidadSat = "Pieza";
            // Once invoicing is enabled, a product needs these SAT fields and FiscalValidado set,
            // or a sale that contains it is refused.
            p.ObjetoImpuesto = "02"; p.IvaTasa = 0.16m; p.FiscalValidado = true;
            T.S.Productos.Actualizar(p);
            // The product is read back by id, so the caller sees the stored values rather than the
            // object it edited.
            return T.S.Productos.ObtenerPorId(p.Id);
        }

        private static Cliente ClienteFiscal()
        {
            // Only the RFC, fiscal name, regime, postal code and default use feed the receptor.
            // The billing e-mail is not asserted here.
            var c = new Cliente { Nombre = "Abarrotes Norte", Rfc = "ANO010101AB1", NombreFiscal = "ABARROTES DEL NORTE", RegimenFiscal = "601",
                CodigoPostalFiscal = "64000", UsoCfdiPredeterminado = "G03", CorreoFacturacion = "compras@norte.example" };
            c.Id = T.S.Clientes.Crear(c);
            return T.S.Clientes.ObtenerPorId(c.Id);
        }

        /// <summary>
        /// Pays exactly price × quantity in cash. The sale is reloaded by id, so Detalles and Folio
        /// come from storage.
        /// </summary>
        private static Venta Vender(Producto p, decimal cantidad = 1m) =>
            T.S.Ventas.ObtenerPorId(T.Vender(new[] { Tienda.Linea(p, cantidad) }, new PagoInput(MetodoPago.Efectivo, p.PrecioVenta * cantidad)).Id);

        private static async Task<FiscalComprobante> Timbrar(int comprobanteId)
        {
            // Processes all pending "emitir" jobs with a working PAC, not just this one, and then
            // reloads the requested comprobante to get its new state.
            using (var pac = Pac()) await T.S.Fiscal.ProcesarPendientesAsync(pac, "emitir", 20);
            return T.S.Fiscal.Obtener(comprobanteId);
        }

        /// <summary>
        /// The stored "xml" file is decoded as UTF-8, and the root element of the CFDI is returned.
        /// </summary>
        private static XElement Xml(int comprobanteId) =>
            XDocument.Parse(Encoding.UTF8.GetString(FiscalService.LeerContenido(T.S.Fiscal.ObtenerArchivo(comprobanteId, "xml")))).Root;

        [Fact]
        public async Task ConfiguracionFiscalCoincideConElPerfilDeFacturama()
        {
            using (var pac = Pac())
            {
                var perfil = await pac.ObtenerPerfilFiscalAsync(CancellationToken.None);
                // The four local settings must equal the PAC profile, in the order RFC, name,
                // regime, expedition postal code.
                Assert.Equal(new[] { "fiscal.emisor.rfc", "fiscal.emisor.nombre", "fiscal.emisor.regimen", "fiscal.lugar_expedicion" }.Select(k => T.S.Config.Get(k)),
                    new[] { perfil.Rfc, perfil.NombreFiscal, perfil.RegimenFiscal, perfil.CodigoPostalExpedicion });
                Assert.True(perfil.TieneCsd);
            }
            using (var mal = Pac("otra"))
                Assert.Contains("HTTP 401", (await Assert.ThrowsAsync<ExcepcionProveedorFiscal>(() => mal.ObtenerPerfilFiscalAsync(CancellationToken.None))).Message);

            var venta = Vender(ProductoSat(20m)); var cliente = ClienteFiscal();
            // The postal code is checked before the RFC. Here it is cleared first, then restored
            // while the RFC is shortened to an invalid value, so each message is reached in turn.
            T.S.Config.Guardar("fiscal.lugar_expedicion", "");
            Assert.Equal("Configura el código postal de expedición antes de facturar.", Assert.Throws<InvalidOperationException>(() => T.S.Fiscal.PrepararFactura(venta.Id, cliente, T.Admin.Id)).Message);
            T.S.Config.GuardarVarios(new Dictionary<string, string> { { "fiscal.lugar_expedicion", "06000" }, { "fiscal.emisor.rfc", "MDE2001" } });
            Assert.Equal("Configura un RFC válido para el emisor.", Assert.Throws<InvalidOperationException>(() => T.S.Fiscal.PrepararFactura(venta.Id, cliente, T.Admin.Id)).Message);
            // A failed validation leaves no comprobante linked to the sale.
            Assert.Null(T.S.Fiscal.ObtenerPorVenta(venta.Id));
        }

        [Fact]
        public void DatosSatDelProductoYDelClienteSeGuardanYPasanAlTicket()
        {
            // With IVA included, the price of 116 splits into a base of 116 / 1.16 = 100 and IVA
            // of 100 × 0.16 = 16, as the sale detail shows.
            var p = ProductoSat(116m);
            Assert.Equal(("50181900", "H87", "02", 0.16m, true), (p.ClaveProdServ, p.ClaveUnidad, p.ObjetoImpuesto, p.IvaTasa, p.FiscalValidado));
            var c = ClienteFiscal();
            Assert.Equal(new[] { "ANO010101AB1", "ABARROTES DEL NORTE", "601", "64000", "G03" }, new[] { c.Rfc, c.NombreFiscal, c.RegimenFiscal, c.CodigoPostalFiscal, c.UsoCfdiPredeterminado });
            var d = Vender(p).Detalles.Single();
            Assert.Equal(("50181900", "H87", 100m, 16m), (d.ClaveProdServ, d.ClaveUnidad, d.BaseFiscal, d.IvaImporte));

            // A 4-digit product key is rejected by Actualizar, so the stored product keeps its
            // 8-digit key.
            p.ClaveProdServ = "5018";
            Assert.Equal("La clave de producto o servicio SAT debe tener 8 dígitos.", Assert.Throws<ArgumentException>(() => T.S.Productos.Actualizar(p)).Message);
            var sinSat = T.NuevoProducto(10m, 5m);
            // A product without SAT data cannot be sold while invoicing is enabled. The error
            // names the product.
            Assert.Contains("sin datos SAT preparados: " + sinSat.Nombre, Assert.Throws<VentaException>(() => Vender(sinSat)).Message);
        }

        [Fact]
        public async Task FacturarUnTicketLoTimbraConElReceptorYLosImportesCalculados()
        {
            // 2 × 58 = 116 total, which gives SubTotal 100.00 and IVA 16.00 in the XML.
            var venta = Vender(ProductoSat(58m), 2m); var cliente = ClienteFiscal();
            var preparado = T.S.Fiscal.PrepararFactura(venta.Id, cliente, T.Admin.Id);
            Assert.Equal(("pendiente_envio", 116m, "ANO010101AB1"), (preparado.Estado, preparado.Total, preparado.ReceptorRfc));
            // Preparing the same sale again returns the same comprobante instead of creating
            // another.
            Assert.Equal(preparado.Id, T.S.Fiscal.PrepararFactura(venta.Id, cliente, T.Admin.Id).Id);

            var timbrado = await Timbrar(preparado.Id);
            Assert.Equal("timbrado", timbrado.Estado);
            var xml = Xml(timbrado.Id);
            Assert.Equal(timbrado.Uuid, xml.Descendants().Single(e => e.Name.LocalName == "TimbreFiscalDigital").Attribute("UUID").Value);
            Assert.Equal(new[] { "100.00", "116.00", "MT", venta.Folio }, new[] { "SubTotal", "Total", "Serie", "Folio" }.Select(a => xml.Attribute(a).Value));
            var receptor = xml.Element(Cfdi + "Receptor");
            Assert.Equal(new[] { "ANO010101AB1", "64000", "G03" }, new[] { "Rfc", "DomicilioFiscalReceptor", "UsoCFDI" }.Select(a => receptor.Attribute(a).Value));
            Assert.Equal("16.00", xml.Element(Cfdi + "Impuestos").Attribute("TotalImpuestosTrasladados").Value);
            Assert.NotNull(T.S.Fiscal.ObtenerArchivo(timbrado.Id, "pdf"));

            var otra = Vender(ProductoSat(10m));
            cliente.Rfc = "ANO-0101";
            // An invalid RFC fails validation with a message that names Receptor.Rfc, and nothing
            // is stored for that sale.
            Assert.Contains("Receptor.Rfc", Assert.Throws<ExcepcionValidacionFiscal>(() => T.S.Fiscal.PrepararFactura(otra.Id, cliente, T.Admin.Id)).Message);
            Assert.Null(T.S.Fiscal.ObtenerPorVenta(otra.Id));
        }

        [Fact]
        public async Task FacturaRechazadaSeCorrigeYSeReintenta()
        {
            var venta = Vender(ProductoSat(35m)); var cliente = ClienteFiscal();
            var primero = T.S.Fiscal.PrepararFactura(venta.Id, cliente, T.Admin.Id);
            // The rejected credentials turn the job into state "error" with code "http_401", not
            // an uncertain result.
            using (var caducada = Pac("clave-anterior")) await T.S.Fiscal.ProcesarPendientesAsync(caducada, "emitir", 20);
            var rechazado = T.S.Fiscal.Obtener(primero.Id);
            Assert.Equal(("error", "http_401"), (rechazado.Estado, rechazado.CodigoError));
            Assert.Contains("HTTP 401", rechazado.MensajeError);

            cliente.UsoCfdiPredeterminado = "G01";
            // A retry creates a new comprobante with the corrected customer data, the sale now
            // points to it, and the original only records a "reintento_preparado" event. A second
            // retry from a comprobante not in error is refused.
            var reintento = T.S.Fiscal.ReintentarFacturaRechazada(primero.Id, cliente, T.Admin.Id);
            Assert.NotEqual(primero.Id, reintento.Id);
            Assert.Equal(reintento.Id, T.S.Fiscal.ObtenerPorVenta(venta.Id).Id);
            Assert.Equal("timbrado", (await Timbrar(reintento.Id)).Estado);
            Assert.Equal("G01", Xml(reintento.Id).Element(Cfdi + "Receptor").Attribute("UsoCFDI").Value);
            Assert.Contains(T.S.Fiscal.Eventos(primero.Id), e => e.Tipo == "reintento_preparado");
            Assert.Equal("Sólo un comprobante rechazado con estado error puede crear un reintento.",
                Assert.Throws<InvalidOperationException>(() => T.S.Fiscal.ReintentarFacturaRechazada(reintento.Id, cliente, T.Admin.Id)).Message);
        }

        [Fact]
        public async Task CentroDeFacturasConsultaDescargaEnviaPorCorreoYGuardaElHistorial()
        {
            var comprobante = T.S.Fiscal.PrepararFactura(Vender(ProductoSat(45m)).Id, ClienteFiscal(), T.Admin.Id);
            // A comprobante that has only been prepared is listed under "pendiente_envio" for the
            // range from today to tomorrow.
            Assert.Contains(T.S.Fiscal.Listar(DateTime.Today, DateTime.Today.AddDays(1), "pendiente_envio"), c => c.Id == comprobante.Id);
            FiscalComprobante timbrado;
            using (var pac = Pac())
            {
                Assert.Equal("Sólo se puede enviar por correo un CFDI emitido.",
                    (await Assert.ThrowsAsync<InvalidOperationException>(() => T.S.Fiscal.EnviarCorreoAsync(comprobante.Id, "a@b.example", pac, T.Admin.Id))).Message);
                timbrado = await Timbrar(comprobante.Id);
                Assert.Equal("timbrado", (await T.S.Fiscal.ConsultarYConciliarAsync(timbrado.Id, pac)).Estado);
                var xml = await T.S.Fiscal.DescargarYGuardarAsync(timbrado.Id, FormatoDocumentoFiscal.Xml, pac);
                Assert.Equal(xml.Sha256, T.S.Fiscal.ObtenerArchivo(timbrado.Id, "xml").Sha256);
                Assert.Equal(timbrado.Uuid, Xml(timbrado.Id).Descendants().Single(e => e.Name.LocalName == "TimbreFiscalDigital").Attribute("UUID").Value);
                await T.S.Fiscal.EnviarCorreoAsync(timbrado.Id, "contabilidad@norte.example", pac, T.Admin.Id);
                Assert.StartsWith("El correo del receptor no es válido.", (await Assert.ThrowsAsync<ArgumentException>(() => T.S.Fiscal.EnviarCorreoAsync(timbrado.Id, "no es correo", pac, T.Admin.Id))).Message);
            }
            var correo = File.ReadLines(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE"), "outbox.jsonl")).Last(l => l.Contains(timbrado.ProveedorDocumentoId));
            Assert.Contains("contabilidad@norte.example", correo);
            Assert.Contains(timbrado.Uuid, correo);
            // The full history must be exactly these four events, in this order.
            Assert.Equal(new[] { "preparado", "timbrado", "conciliado", "correo_enviado" }, T.S.Fiscal.Eventos(timbrado.Id).Select(e => e.Tipo));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task EmisionSinRespuestaQuedaPorConfirmarYSeConciliaPorNumeroDeOrden(bool respuestaExtensa)
        {
            var venta = Vender(ProductoSat(10m)); var cliente = ClienteFiscal();
            var comprobante = T.S.Fiscal.PrepararFactura(venta.Id, cliente, T.Admin.Id);
            // A stamped answer over the size limit leaves the CFDI as uncertain as a lost one.
            using (var cortada = respuestaExtensa ? Pac(handler: new RespuestaExtensa(), maximoBytesRespuesta: 1024) : Pac(handler: new RespuestaPerdida())) await T.S.Fiscal.ProcesarPendientesAsync(cortada, "emitir", 20);
            var incierto = T.S.Fiscal.Obtener(comprobante.Id);
            Assert.Equal("resultado_por_confirmar", incierto.Estado);
            Assert.Null(incierto.Uuid);
            // An uncertain comprobante cannot be retried, since that could stamp the same sale
            // twice.
            Assert.Contains("incierto", Assert.Throws<InvalidOperationException>(() => T.S.Fiscal.ReintentarFacturaRechazada(comprobante.Id, cliente, T.Admin.Id)).Message);
            using (var pac = Pac())
            {
                var conciliado = await T.S.Fiscal.ConsultarYConciliarAsync(comprobante.Id, pac);
                Assert.Equal("timbrado", conciliado.Estado);
                // Reconciling by order number recovers the UUID, which is 36 characters: 32 hex
                // digits plus 4 hyphens.
                Assert.Equal(36, conciliado.Uuid.Length);
            }
            Assert.Contains(T.S.Fiscal.Eventos(comprobante.Id), e => e.Tipo == "conciliado_por_orden");
        }

        [Fact]
        public async Task CancelarCfdiConMotivoLoCancelaEnFacturamaYGuardaElAcuse()
        {
            var venta = Vender(ProductoSat(30m));
            var timbrado = await Timbrar(T.S.Fiscal.PrepararFactura(venta.Id, ClienteFiscal(), T.Admin.Id).Id);
            // The sale cannot be cancelled while its CFDI is valid. Reason "01" also requires a
            // substitution UUID, and its rejection leaves the state as "timbrado".
            Assert.Contains("Cancela primero el CFDI vigente", Assert.ThrowsAny<Exception>(() => T.S.Ventas.Cancelar(venta.Id, T.Admin.Id, "error de cobro", true, T.CajaAbierta().Id)).Message);
            Assert.Contains("UuidSustitucion", Assert.Throws<ExcepcionValidacionFiscal>(() => T.S.Fiscal.SolicitarCancelacion(timbrado.Id, "01", null, T.Admin.Id)).Message);
            Assert.Equal("timbrado", T.S.Fiscal.Obtener(timbrado.Id).Estado);

            // Requesting cancellation with reason "02" only marks the comprobante. The "cancelar"
            // processing pass then cancels it at the PAC and stores the acuse.
            Assert.Equal("cancelacion_solicitada", T.S.Fiscal.SolicitarCancelacion(timbrado.Id, "02", null, T.Admin.Id).Estado);
            using (var pac = Pac())
            {
                await T.S.Fiscal.ProcesarPendientesAsync(pac, "cancelar", 20);
                var cancelado = T.S.Fiscal.Obtener(timbrado.Id);
                Assert.Equal(("cancelado", "02"), (cancelado.Estado, cancelado.MotivoCancelacion));
                var acuse = Encoding.UTF8.GetString(FiscalService.LeerContenido(T.S.Fiscal.ObtenerArchivo(timbrado.Id, "acuse")));
                Assert.Contains("<UUID>" + timbrado.Uuid + "</UUID>", acuse);
                Assert.Contains("<Motivo>02</Motivo>", acuse);
                Assert.Equal("cancelado", (await T.S.Fiscal.ConsultarYConciliarAsync(timbrado.Id, pac)).Estado);
            }
            // Once the CFDI is cancelled, the sale can be cancelled, returning its 30 in cash.
            Assert.Equal(30m, T.S.Ventas.Cancelar(venta.Id, T.Admin.Id, "error de cobro", true, T.CajaAbierta().Id).Efectivo);
        }

        [Fact]
        public async Task FacturaGlobalAgrupaLasVentasAlPublicoYSeTimbra()
        {
            var p = ProductoSat(29m);
            var v1 = Vender(p); var v2 = Vender(p, 2m);
            // For December, 12 % 12 + 1 = 1, so the other month is never the current one.
            string mes = DateTime.Today.Month.ToString("D2"), otroMes = (DateTime.Today.Month % 12 + 1).ToString("D2");
            Assert.Equal("La venta " + v1.Folio + " no pertenece al periodo fiscal seleccionado.",
                Assert.Throws<InvalidOperationException>(() => T.S.Fiscal.PrepararFacturaGlobal(new[] { v1.Id, v2.Id }, "04", otroMes, DateTime.Today.Year, T.Admin.Id)).Message);

            // The ids are passed in reverse order, yet the linked sales come back as v1 then v2.
            // The total is 29 + 2 × 29 = 87.
            var global = T.S.Fiscal.PrepararFacturaGlobal(new[] { v2.Id, v1.Id }, "04", mes, DateTime.Today.Year, T.Admin.Id);
            Assert.Equal((true, 87m, "XAXX010101000", "pendiente_envio"), (global.EsGlobal, global.Total, global.ReceptorRfc, global.Estado));
            Assert.Equal(new[] { v1.Id, v2.Id }, T.S.Fiscal.VentasDeFacturaGlobal(global.Id));
            // The same set of sales returns the existing global invoice, and invoicing v1 alone
            // returns that global one too.
            Assert.Equal(global.Id, T.S.Fiscal.PrepararFacturaGlobal(new[] { v1.Id, v2.Id }, "04", mes, DateTime.Today.Year, T.Admin.Id).Id);
            Assert.Equal(global.Id, T.S.Fiscal.PrepararFactura(v1.Id, ClienteFiscal(), T.Admin.Id).Id);

            Assert.Equal("timbrado", (await Timbrar(global.Id)).Estado);
            var xml = Xml(global.Id);
            var info = xml.Element(Cfdi + "InformacionGlobal");
            Assert.Equal(new[] { "04", mes, DateTime.Today.Year.ToString() }, new[] { "Periodicidad", "Meses", "Año" }.Select(a => info.Attribute(a).Value));
            Assert.Equal(new[] { "XAXX010101000", "616", "S01" }, new[] { "Rfc", "RegimenFiscalReceptor", "UsoCFDI" }.Select(a => xml.Element(Cfdi + "Receptor").Attribute(a).Value));
            // Each concept amount is the base without IVA: 29 / 1.16 = 25 and 58 / 1.16 = 50.
            Assert.Equal(new[] { "25.00", "50.00" }, xml.Element(Cfdi + "Conceptos").Elements().Select(c => c.Attribute("Importe").Value));
            Assert.Equal("87.00", xml.Attribute("Total").Value);
        }

        /// <summary>The PAC gets the request, but its answer never arrives (a dropped connection).</summary>
        private sealed class RespuestaPerdida : DelegatingHandler
        {
            public RespuestaPerdida() : base(new HttpClientHandler { AllowAutoRedirect = false }) { }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The request is sent first, so the PAC has already acted. Only POST answers are
                // dropped, and GET queries pass through unchanged.
                var respuesta = await base.SendAsync(request, cancellationToken);
                if (request.Method == HttpMethod.Post) throw new HttpRequestException("Se perdió la conexión con el PAC.");
                return respuesta;
            }
        }

        /// <summary>
        /// Keeps the PAC's real POST answer but makes it larger than the response limit the test
        /// sets.
        /// </summary>
        private sealed class RespuestaExtensa : DelegatingHandler
        {
            public RespuestaExtensa() : base(new HttpClientHandler { AllowAutoRedirect = false }) { }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var respuesta = await base.SendAsync(request, cancellationToken);
                // Trailing spaces keep the body valid JSON, so only its size of more than 2048
                // bytes against the 1024-byte limit makes the answer unusable.
                if (request.Method == HttpMethod.Post)
                    respuesta.Content = new StringContent(await respuesta.Content.ReadAsStringAsync() + new string(' ', 2048), Encoding.UTF8, "application/json");
                return respuesta;
            }
        }
    }
}
