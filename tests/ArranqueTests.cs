/*
 * Startup and end-to-end checks against the shared store: the database file and admin exist,
 * passwords are verified through PasswordHasher, a mixed-payment sale updates stock, folio and
 * payments, and a day's sales report is exported to PDF, workbook and CSV files. Each test reaches
 * the store through Tienda.Instancia, so the rows of every test class share one database, and
 * names and codes are made unique with Tienda.NuevoCodigo.
 */
using System;
using System.IO;
using System.Linq;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Data;
using RenveRen.Services;
using RenveRen.Services.Security;
using Xunit;

namespace RenveRen.Tests
{
    public class ArranqueTests
    {
        private static Tienda T => Tienda.Instancia;

        [Fact]
        public void CrearInicializaLaBaseYElAdministradorEntra()
        {
            Assert.True(File.Exists(AppPaths.DatabasePath));
            // Strips the "/datos" segment and checks that what is left of the data directory lies
            // under the current working directory.
            Assert.StartsWith(Path.GetFullPath("."), Path.GetFullPath(AppPaths.DataDirectory).Replace("/datos", ""));
            Assert.NotNull(T.Admin);
            Assert.Equal(1, T.Admin.RolId);
            // A wrong password makes Login return null and fill the out error text rather than
            // throw.
            Assert.Null(T.S.Auth.Login("admin", "otra-clave", out string error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void LoginConPasswordGuardadaPorPasswordHasher()
        {
            string usuario = "cajero" + Tienda.NuevoCodigo();
            // Crear returns the new id; the admin's id is passed as the acting user.
            int id = T.S.Usuarios.Crear(new RenveRen.Core.Models.Usuario { Nombre = "Cajero Uno", NombreUsuario = usuario, RolId = 3, Activo = true }, "Clave2026", null, T.Admin.Id);
            var guardado = T.S.Usuarios.Listar(true).Single(u => u.Id == id);
            Assert.True(PasswordHasher.Verificar("Clave2026", guardado.PasswordHash, guardado.Salt));
            // The check is case-sensitive: this password differs from the stored one only in its
            // first letter.
            Assert.False(PasswordHasher.Verificar("clave2026", guardado.PasswordHash, guardado.Salt));
            Assert.Equal(id, T.S.Auth.Login(usuario, "Clave2026").Id);
            Assert.Null(T.S.Auth.Login(usuario, "Clave2025"));
        }

        [Fact]
        public void VentaGuardaExistenciaFolioYPagos()
        {
            var p = T.NuevoProducto(precio: 20m, existencia: 10m);
            // 3 units at 20 give a total of 60, and 20 on card plus 50 in cash is 70 handed over.
            var venta = T.Vender(new[] { Tienda.Linea(p, 3m) },
                new PagoInput(MetodoPago.Tarjeta, 20m), new PagoInput(MetodoPago.Efectivo, 50m));
            Assert.Equal(60m, venta.Total);
            Assert.False(string.IsNullOrEmpty(venta.Folio));
            // 10 − 3 = 7 left in stock.
            Assert.Equal(7m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
            var leida = T.S.Ventas.ObtenerPorId(venta.Id);
            Assert.Equal(venta.Folio, leida.Folio);
            // The stored payments add up to the 60 total, not the 70 handed over, so the 10 above
            // the total is not kept as a payment.
            Assert.Equal(60m, leida.Pagos.Sum(x => x.Monto));
            var siguiente = T.Vender(new[] { Tienda.Linea(p, 1m) }, new PagoInput(MetodoPago.Efectivo, 20m));
            Assert.NotEqual(venta.Folio, siguiente.Folio);

            // 100 units exceed the 6 left after the second sale, so the sale is refused and stock
            // stays at 6.
            var ex = Assert.Throws<VentaException>(() => T.Vender(new[] { Tienda.Linea(p, 100m) }, new PagoInput(MetodoPago.Efectivo, 2000m)));
            Assert.Equal(6m, T.S.Productos.ObtenerPorId(p.Id).Existencia);
        }

        [Fact]
        public void ReporteDeVentasSeExportaAPdfExcelYCsv()
        {
            var p = T.NuevoProducto(precio: 15m, existencia: 5m);
            T.Vender(new[] { Tienda.Linea(p, 2m) }, new PagoInput(MetodoPago.Efectivo, 30m));
            var rep = T.S.Reportes.VentasDelDia(DateTime.Today);
            Assert.Contains(rep.Ventas, v => v.Total == 30m);
            string dir = Path.Combine(AppPaths.DataDirectory, "reportes");
            Directory.CreateDirectory(dir);
            T.S.Reportes.ExportarPdf(rep, Path.Combine(dir, "ventas.pdf"));
            T.S.Reportes.ExportarExcel(rep, Path.Combine(dir, "ventas.xlsx"));
            // A regional setting with a decimal comma must not split amounts into two columns.
            var cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            // The earlier culture is restored in finally, so later code on this thread keeps its
            // setting even if the export throws.
            try { T.S.Reportes.ExportarCsv(rep, Path.Combine(dir, "ventas.csv")); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = cultura; }
            // A PDF file begins with the "%PDF-" header.
            Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(dir, "ventas.pdf")).Substring(0, 5));
            // An .xlsx file is a zip package whose workbook part is xl/workbook.xml.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(dir, "ventas.xlsx")))
                Assert.Contains(zip.Entries, e => e.FullName == "xl/workbook.xml");
            Assert.Contains(p.Nombre, File.ReadAllText(Path.Combine(dir, "ventas.csv")));
            // The total line must use the comma only as field separator, with the amount written
            // with a decimal point in invariant culture.
            Assert.Contains("Total vendido," + rep.TotalVendido.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), File.ReadAllLines(Path.Combine(dir, "ventas.csv")));
        }
    }
}
