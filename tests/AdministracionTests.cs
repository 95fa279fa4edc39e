/*
 * Exercises the store's administrative services against a SQLite database and checks their results
 * down to exact figures. Carpeta makes a new empty folder under the data directory, OtraTienda
 * builds an initialized database there (optionally with its owner account already created), and
 * Xlsx flattens an exported workbook into searchable text. Tests on the shared store make their
 * names unique with Tienda.NuevoCodigo, so rows left by other tests or earlier runs do not match
 * their lookups. The sales report test rewrites sale dates with raw SQL through Dapper, so the
 * report reads fixed days that no other test sells on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Core.Models;
using RenveRen.Data;
using RenveRen.Data.Database;
using RenveRen.Data.Repositories;
using RenveRen.Printing;
using RenveRen.Reports;
using RenveRen.Services;
using Xunit;

namespace RenveRen.Tests
{
    /// <summary>Suppliers, customers, reports, costs, users, settings, local backups and the first-run wizard.
    /// Settings, backups, reset and the wizard run on a store of their own so the shared one stays untouched.</summary>
    public class AdministracionTests
    {
        /// <summary>
        /// Shortcut to the single shared store instance; every test that does not call OtraTienda
        /// reads and writes through it.
        /// </summary>
        private static Tienda T => Tienda.Instancia;

        /// <summary>
        /// The folder name carries a new GUID in "N" form (32 hex digits), so each call returns a
        /// distinct folder that starts empty, even across runs.
        /// </summary>
        private static string Carpeta()
        {
            string dir = Path.Combine(AppPaths.DataDirectory, "admin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The database file is always named renveren.db inside dir, which is the path the backup
        /// test hands to BackupService. With conAdministrador the first-run wizard is completed
        /// with the owner login "duena"/"Clave2026" and the business name "Tienda aparte"; the
        /// backup test checks that both survive a reset. Passing false leaves the wizard pending,
        /// which the wizard test needs.
        /// </summary>
        private static SqliteConnectionFactory OtraTienda(string dir, bool conAdministrador = true)
        {
            var f = new SqliteConnectionFactory(Path.Combine(dir, "renveren.db"));
            DbInitializer.Inicializar(f);
            if (conAdministrador) new FirstRunService(f).Completar("Dueña", "duena", "Clave2026", "Tienda aparte", "", "");
            return f;
        }

        /// <summary>
        /// An .xlsx file is a zip package, and cell text can sit in the sheet XML or in the
        /// shared-strings part. Joining every entry under xl/ lets assertions find a value without
        /// knowing which part holds it.
        /// </summary>
        private static string Xlsx(string ruta)
        {
            using (var zip = ZipFile.OpenRead(ruta))
                return string.Concat(zip.Entries.Where(e => e.FullName.StartsWith("xl/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
        }

        [Fact]
        public void ProveedoresYClientesConDatosFiscalesSeGuardanEditanYDanDeBaja()
        {
            string nombre = "Distribuidora " + Tienda.NuevoCodigo();
            // The name is padded with spaces and Activo is false on purpose; the asserts below
            // show that creation trims the name and stores the supplier as active regardless.
            int pid = T.S.Proveedores.Crear(new Proveedor { Nombre = "  " + nombre + " ", Contacto = "Luis", Telefono = "555-1000", Activo = false });
            var p = T.S.Proveedores.ObtenerPorId(pid);
            Assert.Equal(nombre, p.Nombre);
            Assert.True(p.Activo);
            p.Telefono = "555-2000"; p.Direccion = "Bodega 4";
            T.S.Proveedores.Actualizar(p);
            Assert.Contains(T.S.Proveedores.Listar(), x => x.Id == pid && x.Telefono == "555-2000" && x.Direccion == "Bodega 4");
            // Deleting is a soft delete: Listar() hides the supplier, while Listar(false) still
            // returns it with Activo false.
            T.S.Proveedores.Eliminar(pid);
            Assert.DoesNotContain(T.S.Proveedores.Listar(), x => x.Id == pid);
            Assert.False(T.S.Proveedores.Listar(false).Single(x => x.Id == pid).Activo);
            Assert.Equal("El nombre del proveedor es obligatorio.", Assert.Throws<ArgumentException>(() => T.S.Proveedores.Crear(new Proveedor { Nombre = " " })).Message);

            // All six fiscal fields are filled so the round trip below can check each one, in a
            // fixed order, against what was saved.
            var c = new Cliente
            {
                Nombre = " Cliente " + Tienda.NuevoCodigo(), Telefono = "555", Rfc = "GODE561231GR8", NombreFiscal = "EDUARDO GOMEZ DIAZ",
                RegimenFiscal = "612", CodigoPostalFiscal = "01234", UsoCfdiPredeterminado = "G03", CorreoFacturacion = "facturas@example.com"
            };
            int cid = T.S.Clientes.Crear(c);
            var leido = T.S.Clientes.Listar().Single(x => x.Id == cid);
            Assert.Equal(c.Nombre.Trim(), leido.Nombre);
            Assert.Equal(new[] { "GODE561231GR8", "EDUARDO GOMEZ DIAZ", "612", "01234", "G03", "facturas@example.com" },
                new[] { leido.Rfc, leido.NombreFiscal, leido.RegimenFiscal, leido.CodigoPostalFiscal, leido.UsoCfdiPredeterminado, leido.CorreoFacturacion });
            // Only the régimen is checked after the update: a null sent through Actualizar comes
            // back null rather than keeping the old value.
            leido.Rfc = ""; leido.RegimenFiscal = null;
            T.S.Clientes.Actualizar(leido);
            Assert.Null(T.S.Clientes.ObtenerPorId(cid).RegimenFiscal);
            T.S.Clientes.Eliminar(cid);
            Assert.DoesNotContain(T.S.Clientes.Listar(), x => x.Id == cid);
            // A customer with no name at all is rejected with the same kind of message as the
            // blank supplier name.
            Assert.Equal("El nombre del cliente es obligatorio.", Assert.Throws<ArgumentException>(() => T.S.Clientes.Crear(new Cliente())).Message);
        }

        [Fact]
        public void ReporteDeVentasDaTarjetasMasVendidosYTotalesPorCajero()
        {
            // The sales are moved to days of their own (Monday 5 and Friday 16 March 2001, one in February) so
            // the figures are exact while other tests sell today.
            string usuario = "cajera" + Tienda.NuevoCodigo();
            // RolId 3 is the cashier role (the users test reads it back as "Cajero"); this user is
            // the one the per-cashier totals are grouped under.
            int cajera = T.S.Usuarios.Crear(new Usuario { Nombre = "Cajera " + usuario, NombreUsuario = usuario, RolId = 3 }, "Clave2026", null, T.Admin.Id);
            // Reuses the cashier's open register when there is one, otherwise opens one with a
            // float of 100, so the call does not depend on earlier state.
            int caja = (T.S.Caja.ObtenerAbiertaDeUsuario(cajera) ?? T.S.Caja.AbrirCaja(cajera, 100m)).Id;
            // Unit margins are 20 − 12 = 8 for a and 100 − 70 = 30 for b; the expected profits
            // below are built from these.
            var a = T.NuevoProducto(precio: 20m, existencia: 50m, costo: 12m);
            var b = T.NuevoProducto(precio: 100m, existencia: 50m, costo: 70m);
            // Sale totals: v1 = 5 × 20 = 100 in cash, v2 = 20 + 2 × 100 = 220 by card (both by the
            // cashier), v3 = 100 by transfer and v4 = 20 in cash, both through T.Vender, which the
            // per-user totals credit to the admin.
            var v1 = T.S.Ventas.RegistrarVenta(new[] { Tienda.Linea(a, 5m) }, new[] { new PagoInput(MetodoPago.Efectivo, 100m) }, 0m, cajera, caja, out _);
            var v2 = T.S.Ventas.RegistrarVenta(new[] { Tienda.Linea(a, 1m), Tienda.Linea(b, 2m) }, new[] { new PagoInput(MetodoPago.Tarjeta, 220m) }, 0m, cajera, caja, out _);
            var v3 = T.Vender(new[] { Tienda.Linea(b, 1m) }, new PagoInput(MetodoPago.Transferencia, 100m));
            var v4 = T.Vender(new[] { Tienda.Linea(a, 1m) }, new PagoInput(MetodoPago.Efectivo, 20m));
            // Writes fecha straight into the ventas table, bypassing the services: v1 goes to a
            // Monday, v2 and v3 to the same Friday, and v4 to the previous month, where it counts
            // only as last month's total.
            using (var c = T.S.Factory.CreateOpenConnection())
                foreach (var (id, dia) in new[] { (v1.Id, new DateTime(2001, 3, 5, 10, 0, 0)), (v2.Id, new DateTime(2001, 3, 16, 11, 0, 0)), (v3.Id, new DateTime(2001, 3, 16, 12, 0, 0)), (v4.Id, new DateTime(2001, 2, 20, 9, 0, 0)) })
                    c.Execute("UPDATE ventas SET fecha = @dia WHERE id = @id", new { dia, id });

            // Only v1, v2 and v3 fall in the range: 3 sales, 100 + 220 + 100 = 420, and profit 5 ×
            // 8 + 1 × 8 + 3 × 30 = 138.
            var r = T.S.Reportes.VentasRango(new DateTime(2001, 3, 1), new DateTime(2001, 3, 31));
            Assert.Equal(3, r.NumeroVentas);
            Assert.Equal(420m, r.TotalVendido);
            Assert.Equal((100m, 220m, 100m), (r.TotalEfectivo, r.TotalTarjeta, r.TotalTransferencia));
            Assert.Equal(5 * 8m + 8m + 3 * 30m, r.UtilidadEstimada);
            // The ranking follows quantity, not amount: a sold 6 units for 120 (profit 6 × 8 =
            // 48), b only 3 units, yet b's amount is 300.
            Assert.Equal(new[] { a.Nombre, b.Nombre }, r.MasVendidos.Select(x => x.Nombre));
            Assert.Equal((6m, 120m, 48m), (r.MasVendidos[0].CantidadVendida, r.MasVendidos[0].ImporteTotal, r.MasVendidos[0].UtilidadEstimada));
            // The cashier is listed first with v1 and v2 (2 sales, 320), followed by the admin
            // with v3 (1 sale, 100).
            Assert.Equal(new[] { ("Cajera " + usuario, 2, 320m), (T.Admin.Nombre, 1, 100m) }, r.PorUsuario.Select(x => (x.UsuarioNombre, x.NumeroVentas, x.Total)));
            Assert.Contains(a.Nombre, r.Ventas.Single(x => x.Id == v2.Id).Conceptos);

            var n = T.S.Reportes.ResumenNegocio(new DateTime(2001, 3, 1), new DateTime(2001, 3, 31));
            // Average ticket is 420 / 3 = 140; unlike the ranking above, the star product is b,
            // whose amount of 300 beats a's 120 although a sold more units.
            Assert.Equal((3, 140m), (n.NumeroVentas, n.TicketPromedio));
            Assert.Equal((b.Nombre, 3m, 300m), (n.ProductoEstrella, n.ProductoEstrellaCantidad, n.ProductoEstrellaImporte));
            // The Friday holds v2 and v3, 220 + 100 = 320, against 100 for the Monday. The
            // previous month holds only v4 (20), so the change is (420 − 20) / 20 × 100 = 2000 %.
            Assert.Equal(("Viernes", 320m), (n.MejorDiaNombre, n.MejorDiaTotal));
            Assert.Equal((420m, 20m, 2000m), (n.MesActualTotal, n.MesAnteriorTotal, n.VariacionPorcentaje));
            // The margin is 138 / 420 × 100; both sides are rounded to 4 decimals so a repeating
            // decimal compares equal.
            Assert.Equal(Math.Round(138m / 420m * 100m, 4), Math.Round(n.MargenPorcentaje, 4));
            // A range lying strictly between the two moved days finds no sale, showing that both
            // range ends bound the query.
            Assert.Equal(0, T.S.Reportes.VentasRango(new DateTime(2001, 3, 6), new DateTime(2001, 3, 15)).NumeroVentas);
        }

        [Fact]
        public void CostosYBeneficiosDelInventarioSeExportanAExcelYPdf()
        {
            string marca = "Costeo" + Tienda.NuevoCodigo();
            var conIva = T.NuevoProducto(precio: 116m, existencia: 3m, costo: 58m);
            var sinCosto = T.NuevoProducto(precio: 10m, existencia: 2m, costo: 0m);
            // Renaming both products to a unique mark plus their id lets the filter below pick
            // exactly these two rows out of the shared catalogue.
            foreach (var p in new[] { conIva, sinCosto }) { p.Nombre = marca + " " + p.Id; T.S.Productos.Actualizar(p); }
            // A 16 % rate means amounts before tax are the amount divided by 1.16; the test builds
            // the rows itself and checks only the totals and counters ReporteCostos derives from
            // them.
            var r = new ReporteCostos { TasaCosto = 16m, TasaPrecio = 16m, Filtro = "Contiene: " + marca };
            foreach (var p in T.S.Productos.Listar().Where(x => x.Nombre.StartsWith(marca)))
            {
                // Negative stock is valued as zero through Math.Max; rounding to cents happens per
                // row, before summing.
                decimal cant = Math.Max(0m, p.Existencia), costo = p.Costo * cant, precio = p.PrecioVenta * cant;
                decimal costoSin = Math.Round(costo / 1.16m, 2), precioSin = Math.Round(precio / 1.16m, 2);
                r.Filas.Add(new CostoBeneficioFila { Codigo = p.CodigoBarras, Nombre = p.Nombre, Costo = p.Costo, Precio = p.PrecioVenta, Existencia = p.Existencia,
                    CantidadValorada = cant, TotalCosto = costo, TotalPrecio = precio, CostoSinIva = costoSin, PrecioSinIva = precioSin,
                    IvaCosto = costo - costoSin, IvaPrecio = precio - precioSin, UtilidadSinIva = precioSin - costoSin });
            }
            // conIva: cost 58 × 3 = 174 → 150, price 116 × 3 = 348 → 300. sinCosto: cost 0, price
            // 20 → 17.24 after rounding 17.2413…. Totals are 174, 368, 150 and 317.24, and profit
            // is 317.24 − 150 = 167.24.
            Assert.Equal((174m, 368m, 150m, 317.24m, 167.24m), (r.TotalCosto, r.TotalPrecio, r.CostoSinIva, r.PrecioSinIva, r.UtilidadSinIva));
            // The product with cost 0 is counted in SinCosto, and no row has negative stock.
            Assert.Equal((1, 0), (r.SinCosto, r.StockNegativo));
            string dir = Carpeta();
            CostosExporter.Excel(r, T.S.Config.NegocioNombre, Path.Combine(dir, "costos.xlsx"));
            PdfReporter.GenerarCostos(r, T.S.Config.NegocioNombre, Path.Combine(dir, "costos.pdf"));
            string hoja = Xlsx(Path.Combine(dir, "costos.xlsx"));
            Assert.Contains(conIva.Id.ToString(), hoja);
            Assert.Contains("Utilidad potencial sin IVA", hoja);
            // The angle brackets require 167.24 to be the whole content of an XML element, not
            // part of a longer number.
            Assert.Contains(">167.24<", hoja);
            // Only the file's leading PDF header is checked, not its content.
            Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(dir, "costos.pdf")).Substring(0, 5));
            // A rate of 116 is rejected because both rates must lie between 0 and 100.
            Assert.Equal("Las tasas de IVA deben estar entre 0 y 100 %.", Assert.Throws<ArgumentException>(() => ReporteCostos.ValidarTasas(116m, 16m)).Message);
        }

        [Fact]
        public void UsuarioSeCreaEditaCambiaRolPinPasswordPermisosYSeDesactiva()
        {
            string nombre = "super" + Tienda.NuevoCodigo();
            // The name is padded with spaces and a PIN is given at creation; the asserts below
            // show the trimmed name, TienePin set and a PIN date recorded.
            int id = T.S.Usuarios.Crear(new Usuario { Nombre = " Ana Ruiz ", NombreUsuario = nombre, RolId = 3 }, "Clave2026", "4821", T.Admin.Id);
            var u = T.S.Usuarios.Listar(true).Single(x => x.Id == id);
            Assert.Equal(("Ana Ruiz", "Cajero", true, true), (u.Nombre, u.RolNombre, u.Activo, u.TienePin));
            Assert.NotNull(u.FechaUltimoPin);
            Assert.DoesNotContain("reportes.ver", T.S.Usuarios.PermisosEfectivos(id));

            // Switching to RolId 2 (read back as "Supervisor") grants reportes.ver, which the
            // cashier role lacked.
            u.RolId = 2; u.Nombre = "Ana Ruiz P.";
            T.S.Usuarios.Actualizar(u);
            Assert.Equal("Supervisor", T.S.Usuarios.ObtenerPorId(id).RolNombre);
            Assert.Contains("reportes.ver", T.S.Usuarios.PermisosEfectivos(id));

            var permisos = T.S.Usuarios.ListarPermisos();
            int reportes = permisos.Single(p => p.Clave == "reportes.ver").Id, config = permisos.Single(p => p.Clave == "configuracion.editar").Id;
            // An override with false removes a permission the role grants, and one with true adds
            // a permission the role lacks; null (used further down) deletes the override, so the
            // role decides again.
            T.S.Usuarios.EstablecerOverride(id, reportes, false);
            T.S.Usuarios.EstablecerOverride(id, config, true);
            Assert.Equal(new Dictionary<int, bool> { { reportes, false }, { config, true } }, T.S.Usuarios.ObtenerOverrides(id));
            var efectivos = T.S.Usuarios.PermisosEfectivos(id);
            Assert.DoesNotContain("reportes.ver", efectivos);
            Assert.Contains("configuracion.editar", efectivos);
            T.S.Usuarios.EstablecerOverride(id, reportes, null);
            Assert.Contains("reportes.ver", T.S.Usuarios.PermisosEfectivos(id));

            // The PIN history lists newest first: "asignado" at creation, "restablecido" for this
            // change and "quitado" when an empty PIN clears it. Every entry names the admin
            // account as the actor, because T.Admin.Id is passed each time.
            T.S.Usuarios.EstablecerPin(id, "5930", T.Admin.Id);
            Assert.True(T.S.Auth.VerificarPin(T.S.Usuarios.ObtenerPorId(id), "5930"));
            T.S.Usuarios.EstablecerPin(id, "", T.Admin.Id);
            Assert.False(T.S.Usuarios.ObtenerPorId(id).TienePin);
            var historial = T.S.Usuarios.ListarCambiosPin(id);
            Assert.Equal(new[] { "quitado", "restablecido", "asignado" }, historial.Select(h => h.Accion));
            Assert.All(historial, h => Assert.Equal("admin", h.ActorUsuario));

            // After the change the old password no longer logs in; deactivating the account blocks
            // even the new one and reports the reason through the out parameter.
            T.S.Usuarios.CambiarPassword(id, "Nueva2026");
            Assert.Null(T.S.Auth.Login(nombre, "Clave2026"));
            Assert.Equal(id, T.S.Auth.Login(nombre, "Nueva2026").Id);
            T.S.Usuarios.CambiarActivo(id, false);
            Assert.Null(T.S.Auth.Login(nombre, "Nueva2026", out string error));
            Assert.Equal("Esta cuenta está desactivada. Solicita ayuda al administrador del negocio.", error);

            // The leading space is trimmed before the uniqueness check, so this name clashes with
            // the existing user.
            Assert.Equal("Ya existe un usuario con ese nombre de usuario.", Assert.Throws<ArgumentException>(() =>
                T.S.Usuarios.Crear(new Usuario { Nombre = "Otra", NombreUsuario = " " + nombre, RolId = 3 }, "Clave2026", null, T.Admin.Id)).Message);
            // The PIN is validated for digits before anything is stored; this overload is called
            // without an actor id.
            Assert.Equal("El PIN solamente puede contener dígitos.", Assert.Throws<ArgumentException>(() => T.S.Usuarios.EstablecerPin(id, "12a4")).Message);
        }

        [Fact]
        public void ConfiguracionSeGuardaYSeLeeEnElTicket()
        {
            string dir = Carpeta();
            var f = OtraTienda(dir);
            var cfg = new ConfiguracionService(new ConfiguracionRepository(f));
            var productos = new ProductoService(new ProductoRepository(f), new CategoriaRepository(f), new InventarioRepository(f), cfg);
            var ventas = new VentaService(new VentaRepository(f), new ProductoRepository(f), cfg, new ThermalTicketPrinter(), new PromocionRepository(f));
            string raster58 = Convert.ToBase64String(new byte[] { 0x1D, 0x76, 0x30, 0, 1, 0, 1, 0, 0xF0 });
            // The values are read back below through a second ConfiguracionService on the same
            // database, so they come from storage rather than from the instance that saved them.
            cfg.GuardarVarios(new Dictionary<string, string>
            {
                { "ui.tema", "verde" }, { "negocio.nombre", "Abarrotes La Luz" }, { "negocio.sucursal", "Centro" }, { "negocio.rfc", "LUZ010101AB1" },
                { "ticket.mensaje", "Gracias" }, { "ticket.ancho", "58" }, { "ticket.impresora", "" }, { "ticket.abrir_cajon", "0" },
                { "moneda.simbolo", "Q" }, { "impuesto.activo", "1" }, { "impuesto.tasa", "0.08" }, { "impuesto.incluido", "0" },
                { "negocio.logo_png", "iVBORw0KGgo=" }, { "negocio.logo_raster58", raster58 }, { "negocio.logo_raster80", "" }
            });

            var leida = new ConfiguracionService(new ConfiguracionRepository(f));
            Assert.Equal(("Abarrotes La Luz", 58, "", false, "Q"), (leida.NegocioNombre, leida.TicketAncho, leida.TicketImpresora, leida.AbrirCajon, leida.MonedaSimbolo));
            Assert.Equal((true, 0.08m, false, "verde"), (leida.ImpuestoActivo, leida.ImpuestoTasa, leida.ImpuestoIncluido, leida.Get("ui.tema")));

            var p = productos.Crear(new Producto { Clave = "LUZ1", Nombre = "Vela", Costo = 5m, PrecioVenta = 10m, Existencia = 5m });
            // Tax is active, at 0.08 and not included in prices: subtotal 2 × 10 = 20, tax 20 ×
            // 0.08 = 1.6, total 21.6.
            var totales = ventas.CalcularTotales(new[] { Tienda.Linea(productos.ObtenerPorId(p), 2m) }, 0m);
            Assert.Equal((20m, 1.6m, 21.6m), (totales.Subtotal, totales.Impuesto, totales.Total));

            var ticket = ventas.ConstruirTicket(new Venta { Folio = "V1", Fecha = DateTime.Now, Subtotal = 20m, Impuesto = 1.6m, Total = 21.6m,
                Detalles = new List<DetalleVenta> { new DetalleVenta { Descripcion = "Vela", Cantidad = 2m, PrecioUnitario = 10m, Subtotal = 20m } },
                Pagos = new List<PagoVenta> { new PagoVenta { Metodo = "efectivo", Monto = 21.6m } } }, "Ana", 21.6m, 0m);
            // With ticket.ancho 58 the ticket takes the 58-mm raster logo unchanged, and
            // abrir_cajon "0" reads as false.
            Assert.Equal((58, "Q", raster58, false), (ticket.AnchoMm, ticket.MonedaSimbolo, ticket.LogoRaster, ticket.AbrirCajon));
            string vista = ventas.VistaPreviaTicket(ticket);
            Assert.Contains("Abarrotes La Luz", vista);
            Assert.Contains("Sucursal: Centro", vista);
            // On a 58-mm ticket no preview line may exceed 32 characters once a trailing carriage
            // return is removed.
            Assert.All(vista.Split('\n'), l => Assert.True(l.TrimEnd('\r').Length <= 32, l));
            // Both byte arrays are turned into dash-separated hex strings, so a substring check
            // shows the logo bytes appear unchanged and contiguous in the printer output.
            Assert.Contains(BitConverter.ToString(Convert.FromBase64String(raster58)), BitConverter.ToString(TicketBuilder.BuildBytes(ticket)));
            // ticket.impresora was saved empty, so printing fails with a message instead of
            // sending bytes.
            Assert.Equal("No hay impresora de tickets configurada.", Assert.Throws<InvalidOperationException>(() => ventas.ImprimirTicket(ticket)).Message);
        }

        [Fact]
        public async Task RespaldoLocalAhoraDiarioRestauracionYRestablecerEnOtraTienda()
        {
            string data = Carpeta(), carpeta = Path.Combine(data, "mis-copias");
            var f = OtraTienda(data);
            var cfg = new ConfiguracionService(new ConfiguracionRepository(f));
            var productos = new ProductoService(new ProductoRepository(f), new CategoriaRepository(f), new InventarioRepository(f), cfg);
            var nube = new CloudBackupService(f, data, "1.0.0", true, null, Path.Combine(data, "estado"));
            var respaldo = new BackupService(Path.Combine(data, "renveren.db"));
            cfg.Guardar("respaldo.carpeta", carpeta);
            int guardado = productos.Crear(new Producto { Clave = "R1", Nombre = "Guardado", PrecioVenta = 10m, Existencia = 4m });

            // The run with true leaves its file under the automaticos subfolder of the chosen
            // folder and nothing directly in that folder; copia keeps that file for the restore
            // below.
            await nube.Tick(true);
            var estado = nube.Snapshot();
            Assert.True(File.Exists(estado.LocalPath));
            Assert.StartsWith(Path.Combine(carpeta, "automaticos"), estado.LocalPath);
            var copia = respaldo.ListarRespaldos(Path.Combine(carpeta, "automaticos")).Single();
            Assert.Empty(respaldo.ListarRespaldos(carpeta));

            // Two runs with false on the same day leave one copy in the chosen folder and record
            // today's date in respaldo.ultimo.
            await nube.Tick(false);
            await nube.Tick(false);
            Assert.Single(respaldo.ListarRespaldos(carpeta));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), new ConfiguracionService(new ConfiguracionRepository(f)).Get("respaldo.ultimo"));

            // This product is created after the copy, so restoring the copy removes it while the
            // earlier product returns with its stock of 4.
            int posterior = productos.Crear(new Producto { Clave = "R2", Nombre = "Posterior", PrecioVenta = 10m });
            respaldo.Restaurar(copia.FullName);
            Assert.Null(productos.ObtenerPorId(posterior));
            Assert.Equal(4m, productos.ObtenerPorId(guardado).Existencia);

            // A fresh copy is taken first so the state before the reset can be restored
            // afterwards. The reset empties the catalogue but keeps the owner login and the
            // business name.
            string previo = respaldo.CrearRespaldo(carpeta);
            new MantenimientoService(new MantenimientoRepository(f)).RestablecerAlPuntoInicial();
            Assert.Empty(productos.Listar(false));
            Assert.NotNull(new AuthService(new UsuarioRepository(f)).Login("duena", "Clave2026"));
            Assert.Equal("Tienda aparte", new ConfiguracionService(new ConfiguracionRepository(f)).NegocioNombre);
            respaldo.Restaurar(previo);
            Assert.Equal("Guardado", productos.ObtenerPorId(guardado).Nombre);

            // A valid SQLite file with an unrelated table is refused with InvalidDataException,
            // and the current data stay as they were.
            string ajeno = Path.Combine(data, "ajeno.db");
            using (var c = new SqliteConnectionFactory(ajeno).CreateOpenConnection()) c.Execute("CREATE TABLE notas (texto TEXT)");
            Assert.Equal("El archivo no es un respaldo válido de RenveRen.", Assert.Throws<InvalidDataException>(() => respaldo.Restaurar(ajeno)).Message);
            Assert.Equal("Guardado", productos.ObtenerPorId(guardado).Nombre);
            // A copy that fails validation is not left behind to be listed or kept by pruning.
            string rechazadas = Path.Combine(data, "rechazadas");
            Assert.Throws<InvalidDataException>(() => new BackupService(ajeno).CrearRespaldo(rechazadas));
            Assert.Empty(respaldo.ListarRespaldos(rechazadas));
        }

        [Fact]
        public async Task AsistenteInicialCreaElAdministradorYElNegocioDeUnaTiendaNueva()
        {
            string dir = Carpeta();
            // No administrator is created, so the wizard is still pending and a cloud backup run
            // refuses to make a copy.
            var f = OtraTienda(dir, conAdministrador: false);
            var inicio = new FirstRunService(f);
            var nube = new CloudBackupService(f, dir, "1.0.0", true, null, Path.Combine(dir, "estado"));
            Assert.True(inicio.Pendiente);
            Assert.Equal("Completa primero el administrador y el negocio para crear una copia.", (await Assert.ThrowsAsync<InvalidOperationException>(() => nube.Tick(true))).Message);
            // A five-character password fails the eight-character minimum, and the wizard stays
            // pending, so the failed call completed nothing. The null cast selects the overload
            // that takes a services setup draft.
            Assert.Equal("La contraseña debe tener al menos 8 caracteres.", Assert.Throws<ArgumentException>(() =>
                inicio.Completar("Ana López", "ana", "corta", "Abarrotes Ana", "", "", (EmailServicesSetupDraft)null)).Message);
            Assert.True(inicio.Pendiente);

            // The login below uses "ana", so the padded user name was trimmed. The first user gets
            // RolId 1 with usuarios.administrar, and a null draft stores "omitido" as the services
            // choice.
            inicio.Completar("Ana López", " ana ", "Clave2026", "Abarrotes Ana", "Calle 1", "555-0101", (EmailServicesSetupDraft)null);
            Assert.False(inicio.Pendiente);
            var auth = new AuthService(new UsuarioRepository(f));
            var ana = auth.Login("ana", "Clave2026");
            Assert.Equal(("Ana López", 1), (ana.Nombre, ana.RolId));
            Assert.Contains("usuarios.administrar", auth.ObtenerPermisos(ana.Id));
            var cfg = new ConfiguracionService(new ConfiguracionRepository(f));
            Assert.Equal(("Abarrotes Ana", "Calle 1", "555-0101", "omitido"), (cfg.NegocioNombre, cfg.Get("negocio.direccion"), cfg.Get("negocio.telefono"), cfg.Get("inicio.servicios.eleccion")));
            // Once the database has users the wizard refuses to run again, even through the
            // overload without a draft.
            Assert.Equal("Este sistema ya tiene usuarios. Inicia sesión con tu cuenta.", Assert.Throws<InvalidOperationException>(() =>
                inicio.Completar("Otro", "otro", "Clave2026", "Otra", "", "")).Message);
        }
    }
}
