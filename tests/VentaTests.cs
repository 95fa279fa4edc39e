/*
 * Drives the sale window's jobs through the shared store's services: scanning by barcode, clave or
 * scale label, bulk and wholesale sales, discounts, PIN authorization, products not in the
 * catalog, suspended tickets, mixed payments, ticket printing and price lookups. Each test creates
 * its own products, because the products, users and settings all persist in the one store. Several
 * tests change scale or printer settings, and the final tests set them back in finally blocks.
 * Helpers create granel products, build EAN-13 scale labels and catch the VentaException from a
 * sale that is paid in full.
 */
using System;
using System.Linq;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Core.Models;
using RenveRen.Services;
using Xunit;

namespace RenveRen.Tests
{
    /// <summary>The sales window's jobs (VentaForm) through the services it calls.</summary>
    public class VentaTests
    {
        /// <summary>
        /// Every test uses the same store, so anything created here is still visible to later
        /// tests.
        /// </summary>
        private static Tienda T => Tienda.Instancia;

        private static Producto Granel(decimal precio, decimal existencia)
        {
            // A 13-digit code minus its first 8 characters leaves 5 digits, which fits the label's
            // article field. For example, "7501000000042" becomes "00042".
            string clave = Tienda.NuevoCodigo().Substring(8);
            int id = T.S.Productos.Crear(new Producto { Clave = clave, Nombre = "Granel " + clave, Costo = 1m, PrecioVenta = precio, Existencia = existencia, Unidad = "granel", Activo = true }, T.Admin.Id);
            return T.S.Productos.ObtenerPorId(id);
        }

        /// <summary>EAN-13 scale label: prefix 20, 5-digit article (the clave), 5-digit value, check digit.</summary>
        private static string Etiqueta(string clave, int valor)
        {
            // With a 5-digit clave this gives 12 digits. For example, "00042" and 1250 give
            // "200004201250".
            string doce = "20" + clave + valor.ToString("D5");
            // EAN-13 weighting: even positions count once and odd positions count three times. For
            // "200004201250" the sum is 2+12+2+1+6+5 = 28.
            int suma = doce.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            // The check digit brings the sum up to the next multiple of ten. For 28 it is
            // (10-8)%10 = 2. The outer %10 turns a sum that is already a multiple of ten into 0
            // instead of 10.
            return doce + (10 - suma % 10) % 10;
        }

        /// <summary>
        /// The payment of 10000 in cash covers any test total, so the exception comes from the
        /// lines and not from the payment.
        /// </summary>
        private static VentaException Falla(params VentaLinea[] lineas) => Assert.Throws<VentaException>(() => T.Vender(lineas, new PagoInput(MetodoPago.Efectivo, 10000m)));

        [Fact]
        public void EscaneoPorCodigoClaveYEtiquetaDeBalanza()
        {
            // Labels are read as weight with divisor 1000. These settings are not restored by this
            // test.
            T.S.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string> { { "balanza.activa", "1" }, { "balanza.tipo", "peso" }, { "balanza.divisor", "1000" } });
            var p = T.NuevoProducto(precio: 20m, existencia: 5m);
            var g = Granel(precio: 42m, existencia: 10m);
            // A barcode with spaces around it still finds the product, and an ordinary barcode is
            // not treated as a scale label.
            Assert.Equal((p.Id, false), (T.S.Productos.InterpretarEscaneo(" " + p.CodigoBarras + " ").Producto.Id, T.S.Productos.InterpretarEscaneo(p.CodigoBarras).EsBalanza));
            Assert.Equal(p.Id, T.S.Productos.InterpretarEscaneo(p.Clave).Producto.Id);
            var r = T.S.Productos.InterpretarEscaneo(Etiqueta(g.Clave, 1250));
            // The label value 1250 divided by the divisor 1000 gives a quantity of 1.25.
            Assert.Equal((g.Id, true, 1.25m), (r.Producto.Id, r.EsBalanza, r.Cantidad));
            // A wrong check digit is not a label; an unknown code finds nothing and the search form takes the text.
            string mala = Etiqueta(g.Clave, 1250);
            // The last digit is replaced by the next one (mod 10), so the checksum can no longer
            // match and no product is returned.
            Assert.Null(T.S.Productos.InterpretarEscaneo(mala.Substring(0, 12) + (char)('0' + (mala[12] - '0' + 1) % 10)).Producto);
            // Text that matches nothing gives a null product rather than an exception.
            Assert.Null(T.S.Productos.InterpretarEscaneo("no existe " + p.Nombre).Producto);
            // Substring(9) removes "Producto " and leaves the code digits, which free-text search
            // still finds.
            Assert.Contains(T.S.Productos.Buscar(p.Nombre.Substring(9), 100), x => x.Id == p.Id);
        }

        [Fact]
        public void GranelSeVendePorPesoAunqueLaExistenciaNoAlcance()
        {
            // The stock of 0.4 is less than the 0.833 sold below.
            var g = Granel(precio: 95m, existencia: 0.4m);
            var venta = T.Vender(new[] { Tienda.Linea(g, 0.5m), Tienda.Linea(g, 0.333m) }, new PagoInput(MetodoPago.Efectivo, 100m));
            // 95 × 0.5 = 47.5 and 95 × 0.333 = 31.635, which is taken at the cent as 31.64.
            Assert.Equal(47.5m + 31.64m, venta.Total);
            // 0.4 − 0.5 − 0.333 = −0.433, so bulk stock is allowed to go negative.
            Assert.Equal(-0.433m, T.S.Productos.ObtenerPorId(g.Id).Existencia);
            Assert.Equal("La cantidad de '" + g.Nombre + "' debe ser mayor a cero.", Falla(Tienda.Linea(g, 0m)).Message);
        }

        [Fact]
        public void MayoreoPorLineaSeCobraYUnPrecioCambiadoSeRechaza()
        {
            var p = T.NuevoProducto(precio: 20m, existencia: 10m);
            // The product is read back so the line is built with the stored wholesale price of 16.
            p.PrecioMayoreo = 16m; T.S.Productos.Actualizar(p); p = T.S.Productos.ObtenerPorId(p.Id);
            var linea = Tienda.Linea(p, 3m);
            // With wholesale on, 3 × 16 = 48.
            linea.AplicarMayoreo(true);
            Assert.Equal(48m, T.S.Ventas.CalcularTotales(new[] { linea }, 0m).Total);
            linea.AplicarMayoreo(false);
            // With wholesale off, the line is back at 3 × 20 = 60.
            Assert.Equal(60m, T.S.Ventas.CalcularTotales(new[] { linea }, 0m).Total);
            // The quantity changes after wholesale is switched on, and the sale charges 4 × 16 =
            // 64.
            linea.AplicarMayoreo(true); linea.Cantidad = 4m;
            var venta = T.Vender(new[] { linea }, new PagoInput(MetodoPago.Efectivo, 64m));
            Assert.Equal((16m, 4m, 64m), (venta.Detalles[0].PrecioUnitario, venta.Detalles[0].Cantidad, venta.Total));

            // The line still holds 16 while the stored product now says 15, so registering the
            // sale fails.
            p.PrecioMayoreo = 15m; T.S.Productos.Actualizar(p);
            Assert.Equal("El producto '" + p.Nombre + "' cambió después de agregarlo. Retírelo y vuelva a escanearlo.", Falla(linea).Message);
        }

        [Fact]
        public void DescuentoDeLineaYDeTicketSeGuardaEnLaVenta()
        {
            var a = T.NuevoProducto(precio: 50m, existencia: 10m);
            var b = T.NuevoProducto(precio: 25m, existencia: 10m);
            var la = Tienda.Linea(a, 2m); la.Descuento = 10m;
            var lb = Tienda.Linea(b, 2m);
            var tot = T.S.Ventas.CalcularTotales(new[] { la, lb }, 14m);
            // The subtotal is 2×50 + 2×25 = 150. The discount is the line's 10 plus the general 14
            // = 24, so the total is 126.
            Assert.Equal((150m, 24m, 126m), (tot.Subtotal, tot.Descuento, tot.Total));
            var venta = T.S.Ventas.RegistrarVenta(new[] { la, lb }, new[] { new PagoInput(MetodoPago.Tarjeta, 126m) }, 14m, T.Admin.Id, T.CajaAbierta().Id, out _);
            var leida = T.S.Ventas.ObtenerPorId(venta.Id);
            Assert.Equal((24m, 126m), (leida.Descuento, leida.Total));
            // Ordered by Id, the first detail keeps its 10 discount and the second has none.
            Assert.Equal(new[] { 10m, 0m }, leida.Detalles.OrderBy(d => d.Id).Select(d => d.Descuento));

            // A fully discounted ticket is charged with the zero cash entry CobroForm sends.
            var gratis = Tienda.Linea(b, 1m); gratis.Descuento = 25m;
            // A discount of 25 on one 25 item brings the total to zero, and a zero cash payment is
            // accepted.
            Assert.Equal(0m, T.Vender(new[] { gratis }, new PagoInput(MetodoPago.Efectivo, 0m)).Total);
            // 100.01 is more than the line's 2 × 50 = 100.
            la.Descuento = 100.01m;
            Assert.Equal("El descuento de '" + a.Nombre + "' no es válido.", Falla(la).Message);
            Assert.Equal("El descuento general no puede ser negativo.", Assert.Throws<VentaException>(() =>
                T.S.Ventas.RegistrarVenta(new[] { lb }, new[] { new PagoInput(MetodoPago.Efectivo, 100m) }, -1m, T.Admin.Id, T.CajaAbierta().Id, out _)).Message);
        }

        [Fact]
        public void DescuentoSinPermisoLoAutorizaElPinDeUnSupervisor()
        {
            // The suffix keeps these usernames unique within the shared store.
            string sufijo = Tienda.NuevoCodigo();
            int cajero = T.S.Usuarios.Crear(new Usuario { Nombre = "Cajero D", NombreUsuario = "cajd" + sufijo, RolId = 3 }, "Clave2026", "861207", T.Admin.Id);
            int super = T.S.Usuarios.Crear(new Usuario { Nombre = "Super D", NombreUsuario = "supd" + sufijo, RolId = 2 }, "Clave2026", "730418", T.Admin.Id);
            // The user created with RolId 3 lacks the discount permission, so a PIN is needed.
            Assert.DoesNotContain("venta.descuento", T.S.Auth.ObtenerPermisos(cajero));
            Assert.True(T.S.Auth.HayAutorizadorPorPin("venta.descuento"));
            // A PIN whose user lacks the permission authorizes nothing and returns null.
            Assert.Null(T.S.Auth.AutorizarPorPin("861207", "venta.descuento"));
            // The PIN of the RolId 2 user returns that user.
            Assert.Equal(super, T.S.Auth.AutorizarPorPin("730418", "venta.descuento").Id);
        }

        [Fact]
        public void ProductoComunSeVendeSinProductoNiExistencia()
        {
            var p = T.NuevoProducto(precio: 10m, existencia: 3m);
            // ProductoId 0 marks a line that has no catalog product behind it.
            var comun = new VentaLinea { ProductoId = 0, Nombre = "Bolsa regalo", Unidad = "pieza", PrecioNormal = 12.5m, PrecioUnitario = 12.5m, Cantidad = 2m };
            var venta = T.Vender(new[] { comun, Tienda.Linea(p, 1m) }, new PagoInput(MetodoPago.Efectivo, 35m));
            var det = T.S.Ventas.ObtenerPorId(venta.Id).Detalles.Single(d => d.Descripcion == "Bolsa regalo");
            // 2 × 12.5 = 25, plus the catalog item's 10, gives 35.
            Assert.Equal((0, 2m, 25m, 35m), (det.ProductoId, det.Cantidad, det.Subtotal, venta.Total));
            // Stock goes from 3 to 2; only the catalog line takes stock.
            Assert.Equal(2m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
            comun.PrecioUnitario = -1m;
            Assert.Equal("El precio de 'Bolsa regalo' no puede ser negativo.", Falla(comun).Message);
        }

        [Fact]
        public void TicketSuspendidoSeRecuperaYSeConsumeAlCobrar()
        {
            var p = T.NuevoProducto(precio: 30m, existencia: 10m);
            var linea = Tienda.Linea(p, 2m); linea.Descuento = 4m;
            var comun = new VentaLinea { Nombre = "Servicio", Unidad = "pieza", PrecioNormal = 5m, PrecioUnitario = 5m, Cantidad = 1m };
            var pendiente = new Pendiente { Numero = 7, UsuarioId = T.Admin.Id, DescuentoGeneral = 1m };
            pendiente.Lineas.AddRange(new[] { linea, comun });
            int id = T.S.Pendientes.Guardar(pendiente);
            var listado = T.S.Pendientes.Listar().Single(x => x.Id == id);
            // The total is 2×30 − 4 + 5 − 1 = 60, counting both lines and the general discount.
            Assert.Equal((2, 60m, "Administrador"), (listado.Partidas, listado.Total, listado.UsuarioNombre));

            var leido = T.S.Pendientes.ObtenerPorId(id);
            Assert.Equal((7, 1m), (leido.Numero, leido.DescuentoGeneral));
            // The line with no catalog product reads back with product 0 and no discount.
            Assert.Equal(new[] { (p.Id, 2m, 4m, 30m), (0, 1m, 0m, 5m) }, leido.Lineas.Select(l => (l.ProductoId, l.Cantidad, l.Descuento, l.PrecioNormal)));
            leido.Lineas.RemoveAt(1);
            // Saving with an existing Id updates that ticket and returns the same Id.
            Assert.Equal(id, T.S.Pendientes.Guardar(leido));
            Assert.Equal(1, T.S.Pendientes.Listar().Single(x => x.Id == id).Partidas);

            decimal cambio;
            // After the common line is removed, the total is 60 − 4 − 1 = 55. Passing the ticket's
            // Id makes the sale consume the ticket.
            var venta = T.S.Ventas.RegistrarVenta(leido.Lineas, new[] { new PagoInput(MetodoPago.Efectivo, 55m) }, 1m, T.Admin.Id, T.CajaAbierta().Id, id, out cambio);
            Assert.Equal((55m, 0m), (venta.Total, cambio));
            // Registering the sale removed the suspended ticket.
            Assert.Null(T.S.Pendientes.ObtenerPorId(id));
            // A second sale with the same ticket Id throws InvalidOperationException, not
            // VentaException.
            var ex = Assert.Throws<InvalidOperationException>(() => T.S.Ventas.RegistrarVenta(leido.Lineas, new[] { new PagoInput(MetodoPago.Efectivo, 55m) }, 1m, T.Admin.Id, T.CajaAbierta().Id, id, out cambio));
            Assert.Equal("El ticket pendiente ya fue utilizado o eliminado. Actualice la lista antes de cobrar.", ex.Message);
            Assert.Equal("El ticket pendiente ya no existe.", Assert.Throws<InvalidOperationException>(() => T.S.Pendientes.Guardar(leido)).Message);
        }

        [Fact]
        public void CobroConTransferenciaYEfectivoDaCambioYArmaElTicket()
        {
            var p = T.NuevoProducto(precio: 35m, existencia: 4m);
            var lineas = new[] { Tienda.Linea(p, 2m) };
            decimal cambio;
            // The total is 2 × 35 = 70. Paying 30 by transfer and 50 in cash gives 80, so the
            // change is 10.
            var venta = T.S.Ventas.RegistrarVenta(lineas, new[] { new PagoInput(MetodoPago.Transferencia, 30m), new PagoInput(MetodoPago.Efectivo, 50m) }, 0m, T.Admin.Id, T.CajaAbierta().Id, null, out cambio);
            Assert.Equal(10m, cambio);
            // The cash entry is stored as 40, which is the 50 received minus the 10 change.
            Assert.Equal(new[] { ("transferencia", 30m), ("efectivo", 40m) }, T.S.Ventas.ObtenerPorId(venta.Id).Pagos.OrderBy(x => x.Id).Select(x => (x.Metodo, x.Monto)));
            var ticket = T.S.Ventas.ConstruirTicket(venta, "Administrador", 50m, cambio);
            Assert.Equal((venta.Folio, 70m, 50m, 10m, 2), (ticket.Folio, ticket.Total, ticket.Recibido, ticket.Cambio, ticket.Pagos.Count));
            string vista = T.S.Ventas.VistaPreviaTicket(ticket);
            Assert.Contains(venta.Folio, vista);
            Assert.Contains(p.Nombre, vista);
            // With no printer set, VentaForm shows this message in TicketPreviewForm.
            Assert.Equal("No hay impresora de tickets configurada.", Assert.Throws<InvalidOperationException>(() => T.S.Ventas.ImprimirTicket(ticket)).Message);

            // Paying 30 in cash against a total of 70 is rejected.
            Assert.Contains("es menor al total", Assert.Throws<VentaException>(() => T.Vender(lineas, new PagoInput(MetodoPago.Efectivo, 30m))).Message);
            // A card payment above the total is rejected, even though it covers the sale.
            Assert.Equal("Los pagos con tarjeta o transferencia superan el total de la venta.", Assert.Throws<VentaException>(() =>
                T.Vender(lineas, new PagoInput(MetodoPago.Tarjeta, 71m))).Message);
            // int.MaxValue is not a session Id of the admin's, so the sale is refused.
            Assert.Equal("La caja ya no está abierta o no pertenece al usuario actual.", Assert.Throws<InvalidOperationException>(() =>
                T.S.Ventas.RegistrarVenta(lineas, new[] { new PagoInput(MetodoPago.Efectivo, 70m) }, 0m, T.Admin.Id, int.MaxValue, out cambio)).Message);
            // 4 − 2 = 2. Only the first sale took stock; none of the failed attempts changed it.
            Assert.Equal(2m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
        }

        /// <summary>The printer stand-in (stubs/impresora.sh, started by tests/run.sh) appends each job to its file.</summary>
        [Fact]
        public void TicketDeVentaSeImprimeEnLaColaElegida()
        {
            // The queue name and the folder holding one output file per queue come from
            // environment variables.
            string cola = Environment.GetEnvironmentVariable("IMPRESORA_NOMBRE");
            string archivo = System.IO.Path.Combine(Environment.GetEnvironmentVariable("IMPRESORA_STATE"), cola + ".bin");
            var venta = T.Vender(new[] { Tienda.Linea(T.NuevoProducto(precio: 12.5m, existencia: 3m), 2m) }, new PagoInput(MetodoPago.Efectivo, 25m));
            var ticket = T.S.Ventas.ConstruirTicket(venta, "Administrador", 25m, 0m);
            // The earlier file length is recorded so that only this job's bytes are compared.
            long antes = System.IO.File.Exists(archivo) ? new System.IO.FileInfo(archivo).Length : 0;
            T.S.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string> { { ConfigKeys.TicketImpresora, cola } });
            // The finally block clears the printer setting, so later tests see no printer.
            try
            {
                T.S.Ventas.ImprimirTicket(ticket);
                T.S.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string> { { ConfigKeys.TicketImpresora, "NoExiste" } });
                Assert.StartsWith("No se pudo enviar los datos en la impresora «NoExiste»", Assert.Throws<InvalidOperationException>(() => T.S.Ventas.ImprimirTicket(ticket)).Message);
            }
            finally { T.S.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string> { { ConfigKeys.TicketImpresora, "" } }); }

            // The expected bytes come from the same builder used to print the ticket.
            byte[] esperado = RenveRen.Printing.TicketBuilder.BuildBytes(ticket), impreso = new byte[0];
            // The output may arrive late, so the file is polled up to 150 times, 100 ms apart
            // (about 15 s), until enough new bytes appear.
            for (int i = 0; i < 150 && impreso.Length < esperado.Length; i++, System.Threading.Thread.Sleep(100))
                if (System.IO.File.Exists(archivo)) impreso = System.IO.File.ReadAllBytes(archivo).Skip((int)antes).ToArray();
            Assert.Equal(esperado, impreso);
            string texto = System.Text.Encoding.ASCII.GetString(impreso);
            Assert.Contains(venta.Folio, texto);
            // The total, formatted with N2 in the current culture, must appear in the printed
            // text.
            Assert.Contains(venta.Total.ToString("N2"), texto);
        }

        [Fact]
        public void VerificadorDaPrecioVigenteMayoreoYEtiquetaPorImporte()
        {
            // Labels are read as price with divisor 100, so a value of 4500 means 45.00.
            T.S.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string> { { "balanza.activa", "1" }, { "balanza.tipo", "precio" }, { "balanza.divisor", "100" } });
            // The finally block puts back weight mode with divisor 1000.
            try
            {
                var p = T.NuevoProducto(precio: 18m, existencia: 6m);
                p.PrecioMayoreo = 16m; T.S.Productos.Actualizar(p);
                T.S.Promociones.Crear(new Promocion { Nombre = "Oferta", ProductoId = p.Id, PrecioPromo = 15m, Activa = true });
                var r = T.S.Productos.InterpretarEscaneo(p.CodigoBarras);
                // The promotion sets the current price to 15, while the product's wholesale and
                // regular prices stay at 16 and 18.
                Assert.Equal((15m, 16m, 18m), (T.S.Promociones.PrecioVigente(p.Id), r.Producto.PrecioMayoreo, r.Producto.PrecioVenta));
                var g = Granel(precio: 90m, existencia: 5m);
                var e = T.S.Productos.InterpretarEscaneo(Etiqueta(g.Clave, 4500));
                // 4500 / 100 = 45 in money, and 45 / 90 per unit = 0.5.
                Assert.Equal((g.Id, 0.5m), (e.Producto.Id, e.Cantidad));
                Assert.Null(T.S.Promociones.PrecioVigente(g.Id));
                // Scanning and price lookups leave the stock of 6 unchanged.
                Assert.Equal(6m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
            }
            finally { T.S.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string> { { "balanza.tipo", "peso" }, { "balanza.divisor", "1000" } }); }
        }
    }
}
