/*
 * Catalogue checks: products with category, image and wholesale price, stock adjustments with
 * history, CSV import that creates or updates by barcode, inventory export that includes inactive
 * products, labels rendered and read back with a barcode decoder, price and two-for-one promotions
 * applied at sale time only within their dates, and purchases that raise stock and cost. Every
 * product, category and supplier gets a unique name or code from Tienda.NuevoCodigo because the
 * database is shared with the other tests. Files are written into a fresh folder from Carpeta so
 * runs don't overwrite each other.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Core.Models;
using RenveRen.Data;
using RenveRen.Printing;
using Xunit;

namespace RenveRen.Tests
{
    public class CatalogoTests
    {
        private static Tienda T => Tienda.Instancia;

        /// <summary>
        /// Creates a new folder under the data directory, named with a GUID in "N" form (32 hex
        /// digits, no hyphens), and returns its path.
        /// </summary>
        private static string Carpeta()
        {
            string dir = Path.Combine(AppPaths.DataDirectory, "catalogo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ProductoConCategoriaImagenYMayoreoSeCreaEditaYDaDeBaja()
        {
            string cat = "Lacteos " + Tienda.NuevoCodigo();
            // The name is given with surrounding spaces and the duplicate check below uses it in
            // upper case, so category names are compared trimmed and without regard to case.
            int catId = T.S.Productos.CrearCategoria(" " + cat + " ");
            var ex = Assert.Throws<ArgumentException>(() => T.S.Productos.CrearCategoria(cat.ToUpperInvariant()));
            Assert.Equal("Ya existe una categoría con ese nombre.", ex.Message);

            string codigo = Tienda.NuevoCodigo();
            // UtilidadProducto.Precio(10, 35) yields the 13.5 checked below, 10 plus 35 percent;
            // the name carries spaces to be trimmed and Unidad is left unset.
            var p = new Producto
            {
                CodigoBarras = codigo, Nombre = " Yogur natural ", CategoriaId = catId, Costo = 10m,
                PrecioVenta = UtilidadProducto.Precio(10m, 35m), PrecioMayoreo = 12.5m, Existencia = 8m,
                StockMinimo = 2m, ImagenPath = Path.Combine(AppPaths.ImagenesDirectory, "prod_yogur.png")
            };
            p.Id = T.S.Productos.Crear(p, T.Admin.Id);
            var leido = T.S.Productos.ObtenerPorId(p.Id);
            // The stored name is trimmed and an unset unit reads back as "pieza".
            Assert.Equal(("Yogur natural", cat, 13.5m, 12.5m, "pieza"), (leido.Nombre, leido.CategoriaNombre, leido.PrecioVenta, leido.PrecioMayoreo, leido.Unidad));
            Assert.Equal(p.ImagenPath, leido.ImagenPath);

            leido.PrecioVenta = 14m; leido.Existencia = 100m; leido.PrecioMayoreo = null;
            // Actualizar saves the new price and the cleared wholesale price but not the stock:
            // 100 is ignored and 8 remains, so stock changes go through AjustarInventario, sales
            // or purchases.
            T.S.Productos.Actualizar(leido);
            leido = T.S.Productos.ObtenerPorId(p.Id);
            Assert.Equal((14m, 8m, (decimal?)null), (leido.PrecioVenta, leido.Existencia, leido.PrecioMayoreo));

            // The barcode must be unique among products whatever the other fields hold.
            ex = Assert.Throws<ArgumentException>(() => T.S.Productos.Crear(new Producto { CodigoBarras = codigo, Nombre = "Otro" }));
            Assert.Equal("Ya existe un producto con ese código de barras.", ex.Message);

            var supervisor = T.S.Usuarios.Crear(new Usuario { Nombre = "Supervisor", NombreUsuario = "sup" + Tienda.NuevoCodigo(), RolId = 2, Activo = true }, "Clave2026", null, T.Admin.Id);
            // A user with RolId 2 gets productos.administrar but not producto.eliminar, which the
            // admin has.
            Assert.Contains("productos.administrar", T.S.Auth.ObtenerPermisos(supervisor));
            Assert.DoesNotContain("producto.eliminar", T.S.Auth.ObtenerPermisos(supervisor));
            Assert.Contains("producto.eliminar", T.S.Auth.ObtenerPermisos(T.Admin.Id));

            // Eliminar hides the product from Listar and from BuscarParaVenta.
            T.S.Productos.Eliminar(p.Id);
            Assert.DoesNotContain(T.S.Productos.Listar(), x => x.Id == p.Id);
            Assert.Null(T.S.Productos.BuscarParaVenta(codigo));
            // Creating a product with the removed one's barcode returns the same id: the row is
            // made active again and takes the new name and stock of 3.
            int otra = T.S.Productos.Crear(new Producto { CodigoBarras = codigo, Nombre = "Yogur griego", PrecioVenta = 20m, Existencia = 3m }, T.Admin.Id);
            Assert.Equal(p.Id, otra);
            Assert.Equal(("Yogur griego", 3m, true), (T.S.Productos.ObtenerPorId(p.Id).Nombre, T.S.Productos.ObtenerPorId(p.Id).Existencia, T.S.Productos.ObtenerPorId(p.Id).Activo));

            T.S.Productos.EliminarCategoria(catId);
            Assert.DoesNotContain(T.S.Productos.ListarCategorias(), c => c.Id == catId);
            // A deleted category is likewise revived with its old id when created again.
            Assert.Equal(catId, T.S.Productos.CrearCategoria(cat));
        }

        [Fact]
        public void AjusteDeExistenciaExigeMotivoYQuedaEnElHistorial()
        {
            var p = T.NuevoProducto(precio: 10m, existencia: 10m);
            // Only spaces count as no motive.
            var ex = Assert.Throws<ArgumentException>(() => T.S.Productos.AjustarInventario(p.Id, -3m, "ajuste", "  ", T.Admin.Id));
            Assert.Equal("El motivo del ajuste es obligatorio.", ex.Message);
            // 10 − 11 would leave −1, so the adjustment is refused.
            ex = Assert.Throws<ArgumentException>(() => T.S.Productos.AjustarInventario(p.Id, -11m, "ajuste", "Merma", T.Admin.Id));
            Assert.Equal("La existencia resultante no puede ser negativa.", ex.Message);

            // AjustarInventario returns the resulting stock, 10 − 3 = 7.
            Assert.Equal(7m, T.S.Productos.AjustarInventario(p.Id, -3m, "ajuste", " Merma ", T.Admin.Id));
            Assert.Equal(7m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
            var mov = T.S.Productos.HistorialInventario(p.Id).First();
            // The first history entry is this adjustment, with the motive trimmed and the acting
            // user recorded.
            Assert.Equal(("ajuste", -3m, 7m, "Merma", (int?)T.Admin.Id), (mov.Tipo, mov.Cantidad, mov.ExistenciaResultante, mov.Motivo, mov.UsuarioId));
        }

        [Fact]
        public void ImportarCsvCreaYActualizaPorCodigo()
        {
            var existente = T.NuevoProducto(precio: 10m, existencia: 4m, costo: 6m);
            string nuevo = Tienda.NuevoCodigo(), cat = "Importados " + Tienda.NuevoCodigo();
            string ruta = Path.Combine(Carpeta(), "productos.csv");
            // Semicolon-separated rows: the first data row has a quoted name containing a
            // semicolon and a price written "$25,50"; the next updates the existing product by
            // barcode with a blank cost and the category in upper case; the last two are invalid
            // and shorter than the header.
            File.WriteAllLines(ruta, new[]
            {
                "codigo;nombre;precio;costo;existencia;categoria;clave;mayoreo;minimo",
                nuevo + ";\"Galletas; surtidas\";$25,50;18;12;" + cat + ";GAL1;22;3",
                existente.CodigoBarras + ";Refresco cola;19.5;;9;" + cat.ToUpperInvariant(),
                ";Sin precio;;",
                ";;5"
            });
            var r = T.S.Productos.ImportarProductos(ruta, T.Admin.Id);
            // One row created, one updated, two rejected; bad rows don't stop the import.
            Assert.Equal((1, 1, 2), (r.Creados, r.Actualizados, r.Errores));
            // Row numbers count the header as row 1, so the two bad data rows are rows 4 and 5.
            Assert.Equal(new[] { "Fila 4: El precio es obligatorio.", "Fila 5: sin nombre." }, r.Mensajes);

            var creado = T.S.Productos.BuscarParaVenta(nuevo);
            // The quoted semicolon stays in the name and "$25,50" reads as 25.5.
            Assert.Equal(("Galletas; surtidas", 25.5m, 18m, 12m, cat, "GAL1", 22m, 3m),
                (creado.Nombre, creado.PrecioVenta, creado.Costo, creado.Existencia, creado.CategoriaNombre, creado.Clave, creado.PrecioMayoreo, creado.StockMinimo));
            var act = T.S.Productos.ObtenerPorId(existente.Id);
            // The blank cost keeps 6, and the upper-case category matched the one the row before
            // created instead of making a new one.
            Assert.Equal(("Refresco cola", 19.5m, 6m, 9m, cat), (act.Nombre, act.PrecioVenta, act.Costo, act.Existencia, act.CategoriaNombre));
            var mov = T.S.Productos.HistorialInventario(existente.Id).First();
            // Stock going from 4 to 9 is logged as a movement of 5.
            Assert.Equal((5m, "Importación CSV"), (mov.Cantidad, mov.Motivo));
        }

        [Fact]
        public void InventarioSeExportaAExcelYPdfConInactivos()
        {
            var activo = T.NuevoProducto(precio: 30m, existencia: 2m, costo: 20m);
            var baja = T.NuevoProducto(precio: 8m, existencia: 5m, costo: 4m);
            T.S.Productos.Eliminar(baja.Id);
            // Listar(false) includes the removed product, which the export has to show.
            var todos = T.S.Productos.Listar(false).FindAll(p => p.Id == activo.Id || p.Id == baja.Id);
            var rep = new ReporteInventario(todos, "Todo el inventario (activos e inactivos)", DateTime.Now);
            // Sale value 2 × 30 + 5 × 8 = 100 and cost 2 × 20 + 5 × 4 = 60, counting the inactive
            // product.
            Assert.Equal((100m, 60m), (rep.ValorVenta, rep.ValorCosto));

            string dir = Carpeta(), xlsx = Path.Combine(dir, "inventario.xlsx"), pdf = Path.Combine(dir, "inventario.pdf");
            T.S.Reportes.ExportarInventario(rep, false, xlsx);
            // The call with true writes the PDF checked below, the one with false the workbook.
            T.S.Reportes.ExportarInventario(rep, true, pdf);
            Assert.StartsWith("%PDF-", File.ReadAllText(pdf).Substring(0, 5));
            using (var zip = ZipFile.OpenRead(xlsx))
            {
                // All parts under xl/ are read together, so the check does not depend on which
                // part holds the text.
                string hojas = string.Concat(zip.Entries.Where(e => e.FullName.StartsWith("xl/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
                Assert.Contains(baja.Nombre, hojas);
                Assert.Contains("activos e inactivos", hojas);
            }
        }

        [Fact]
        public void EtiquetasSeDibujanConCodigoLegibleEnCadaPapel()
        {
            var p = T.NuevoProducto(precio: 12.5m, existencia: 1m);
            var granel = T.NuevoProducto(precio: 90m, existencia: 1m, unidad: "granel");
            var lote = new LabelBatch(new[] { new LabelBatchLine(p, 31), new LabelBatchLine(granel, 2) });
            // 31 + 2 = 33 labels.
            Assert.Equal(33, lote.Total);
            foreach (LabelPaperMode modo in Enum.GetValues(typeof(LabelPaperMode)))
            {
                var r = new LabelRenderer(lote, modo, v => "$" + v.ToString("N2"));
                // Pages are 33 divided by labels per page, rounded up: with 30 per page, (33 + 29)
                // / 30 = 2.
                Assert.Equal((33 + r.EtiquetasPorPagina - 1) / r.EtiquetasPorPagina, r.Paginas);
                using (var bmp = r.RenderizarPagina(0, 300))
                {
                    // The barcode decoded from page 0 is p's, whose 31 labels come first in the
                    // batch.
                    var leido = new ZXing.BarcodeReader().Decode(bmp);
                    Assert.True(leido != null, modo + ": código ilegible");
                    Assert.Equal(p.CodigoBarras, leido.Text);
                }
            }
            // The label of the product with unit "granel" encodes its Clave as CODE_128 instead of
            // its barcode.
            using (var bmp = new LabelRenderer(new LabelBatch(new[] { new LabelBatchLine(granel, 1) }), LabelPaperMode.Individual, null).RenderizarPagina(0, 300))
                Assert.Equal((granel.Clave, ZXing.BarcodeFormat.CODE_128), (new ZXing.BarcodeReader().Decode(bmp).Text, new ZXing.BarcodeReader().Decode(bmp).BarcodeFormat));

            // 600 + 401 = 1001 labels, over the 1000 allowed in one batch.
            var ex = Assert.Throws<ArgumentException>(() => new LabelBatch(new[] { new LabelBatchLine(p, 600), new LabelBatchLine(granel, 401) }));
            Assert.StartsWith("El lote supera 1000 etiquetas.", ex.Message);
            // One line must ask for between 1 and 1000 labels, so 0 is refused.
            ex = Assert.Throws<ArgumentException>(() => new LabelBatchLine(p, 0));
            Assert.Contains("entre 1 y 1000", ex.Message);
            // Printing is only checked where no printer is installed: there Imprimir throws.
            if (!LabelRenderer.HayImpresoras())
                Assert.Throws<InvalidOperationException>(() => new LabelRenderer(lote, LabelPaperMode.Letter, null).Imprimir());
        }

        [Fact]
        public void PromocionesDePrecioY2x1SeAplicanEnLaVentaSoloEnVigencia()
        {
            var p = T.NuevoProducto(precio: 20m, existencia: 10m, costo: 8m);
            var dos = T.NuevoProducto(precio: 15m, existencia: 10m);
            // Hasta is one tick before tomorrow, the last instant of today, so this promotion is
            // in force only today.
            int promo = T.S.Promociones.Crear(new Promocion { Nombre = "Oferta", ProductoId = p.Id, PrecioPromo = 16m, Activa = true, Desde = DateTime.Today, Hasta = DateTime.Today.AddDays(1).AddTicks(-1) });
            T.S.Promociones.Crear(new Promocion { Nombre = "2x1", ProductoId = dos.Id, Tipo = "dos_por_uno", Activa = true });
            Assert.Equal(16m, T.S.Promociones.PrecioVigente(p.Id));
            // The two-for-one promotion has no promotional price, so PrecioVigente gives null for
            // it.
            Assert.Null(T.S.Promociones.PrecioVigente(dos.Id));

            var lineaPromo = Tienda.Linea(p, 2m);
            // The line is filled with the promotional price before the sale; PrecioNormal is set
            // to 16 as well.
            lineaPromo.PrecioUnitario = lineaPromo.PrecioNormal = 16m; lineaPromo.EsPromocion = true;
            var venta = T.Vender(new[] { lineaPromo, Tienda.Linea(dos, 3m) }, new PagoInput(MetodoPago.Efectivo, 100m));
            // 2 × 16 = 32 for the promoted product, and 3 × 15 = 45 less one free unit from the
            // 2x1 gives 30.
            Assert.Equal(32m + 30m, venta.Total);
            var det = T.S.Ventas.ObtenerPorId(venta.Id).Detalles;
            // The discount is 8 = (20 − 16) × 2, taken from the catalogue price of 20 even though
            // the line's PrecioNormal was 16.
            Assert.Equal((promo, 8m), (det.Single(d => d.ProductoId == p.Id).PromocionId, det.Single(d => d.ProductoId == p.Id).PromocionDescuento));
            // With 3 units the 2x1 applies once, saving one unit of 15.
            Assert.Equal((1, 15m), (det.Single(d => d.ProductoId == dos.Id).PromocionVeces, det.Single(d => d.ProductoId == dos.Id).PromocionDescuento));

            // A second active promotion for the same product that overlaps today is rejected.
            var ex = Assert.Throws<ArgumentException>(() => T.S.Promociones.Crear(new Promocion { Nombre = "Otra", ProductoId = p.Id, PrecioPromo = 15m, Activa = true, Hasta = DateTime.Today }));
            Assert.Equal("Ya existe una promoción activa para ese producto en las fechas elegidas.", ex.Message);
            // Dates in reverse order are rejected even for an inactive promotion.
            ex = Assert.Throws<ArgumentException>(() => T.S.Promociones.Crear(new Promocion { Nombre = "Al revés", ProductoId = p.Id, Activa = false, Desde = DateTime.Today, Hasta = DateTime.Today.AddDays(-1) }));
            Assert.Equal("La fecha inicial de la promoción no puede ser posterior a la fecha final.", ex.Message);

            var vencida = T.NuevoProducto(precio: 20m, existencia: 10m);
            T.S.Promociones.Crear(new Promocion { Nombre = "Pasada", ProductoId = vencida.Id, PrecioPromo = 10m, Activa = true, Hasta = DateTime.Today.AddTicks(-1) });
            T.S.Promociones.Crear(new Promocion { Nombre = "Futura", ProductoId = vencida.Id, PrecioPromo = 11m, Activa = true, Desde = DateTime.Today.AddDays(1) });
            // One promotion ended at the last tick of yesterday and the other starts tomorrow, so
            // neither is in force today.
            Assert.Null(T.S.Promociones.PrecioVigente(vencida.Id));
        }

        [Fact]
        public void CompraSubeExistenciaYCostoYSeListaPorProveedor()
        {
            var p = T.NuevoProducto(precio: 30m, existencia: 4m, costo: 10m);
            var q = T.NuevoProducto(precio: 9m, existencia: 0m, costo: 5m);
            int prov = T.S.Proveedores.Crear(new Proveedor { Nombre = "Distribuidora " + Tienda.NuevoCodigo(), Activo = true });
            // A purchase with no lines is refused, and so is a line with zero quantity.
            var ex = Assert.Throws<ArgumentException>(() => T.S.Compras.RegistrarCompra(prov, new CompraLinea[0], "", true, T.Admin.Id));
            Assert.Equal("La compra no tiene productos.", ex.Message);
            ex = Assert.Throws<ArgumentException>(() => T.S.Compras.RegistrarCompra(prov, new[] { new CompraLinea { ProductoId = p.Id, Nombre = p.Nombre, Cantidad = 0m, CostoUnitario = 1m } }, "", true, T.Admin.Id));
            Assert.Equal("La cantidad de '" + p.Nombre + "' debe ser mayor a cero.", ex.Message);

            var lineas = new[]
            {
                new CompraLinea { ProductoId = p.Id, Nombre = p.Nombre, Cantidad = 6m, CostoUnitario = 12m },
                new CompraLinea { ProductoId = q.Id, Nombre = q.Nombre, Cantidad = 2.5m, CostoUnitario = 4m }
            };
            // 6 × 12 = 72 plus 2.5 × 4 = 10 gives the 82 total.
            var c = T.S.Compras.RegistrarCompra(prov, lineas, "Factura A-1", true, T.Admin.Id);
            Assert.Equal(82m, c.Total);
            // Stock 4 + 6 = 10, and the cost becomes the purchase cost of 12.
            Assert.Equal((10m, 12m), (T.S.Productos.ObtenerPorId(p.Id).Existencia, T.S.Productos.ObtenerPorId(p.Id).Costo));
            Assert.Equal((2.5m, 4m), (T.S.Productos.ObtenerPorId(q.Id).Existencia, T.S.Productos.ObtenerPorId(q.Id).Costo));
            // No supplier and false as fourth argument: stock rises to 11 but the cost stays 12
            // instead of 99.
            var sinCosto = T.S.Compras.RegistrarCompra(null, new[] { new CompraLinea { ProductoId = p.Id, Nombre = p.Nombre, Cantidad = 1m, CostoUnitario = 99m } }, null, false, T.Admin.Id);
            Assert.Equal((11m, 12m), (T.S.Productos.ObtenerPorId(p.Id).Existencia, T.S.Productos.ObtenerPorId(p.Id).Costo));

            var lista = T.S.Compras.Listar(DateTime.Today, DateTime.Today, prov);
            // Filtering by supplier finds only the first purchase; a null supplier lists all,
            // including the one without a supplier.
            Assert.Equal(c.Id, lista.Single().Id);
            Assert.Contains(T.S.Compras.Listar(DateTime.Today, DateTime.Today, null), x => x.Id == sinCosto.Id);
            Assert.Empty(T.S.Compras.Listar(DateTime.Today.AddDays(-9), DateTime.Today.AddDays(-1), prov));
            var detalle = T.S.Compras.ObtenerPorId(c.Id);
            Assert.Equal(("Factura A-1", T.Admin.Nombre, 82m), (detalle.Nota, detalle.UsuarioNombre, detalle.Total));
            // Subtotals ordered by detail id come back in line order.
            Assert.Equal(new[] { 72m, 10m }, detalle.Detalles.OrderBy(d => d.Id).Select(d => d.Subtotal));
            // Inventory movements from a purchase refer to it as "Compra #" plus its id.
            Assert.Equal("Compra #" + c.Id, T.S.Productos.HistorialInventario(q.Id).First().Referencia);
        }
    }
}
