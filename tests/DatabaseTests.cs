/*
 * Checks schema setup and repository round trips on SQLite files, each test in its own temporary
 * folder. A test gets a connection factory from NuevaBase, runs DbInitializer.Inicializar on it,
 * then reads results back with raw SQL through Escalar or through the repositories. The cases
 * cover running setup twice, a backup of an older schema taken before migration, refusal of
 * databases that lack or change the product marker, and a product read back with its category.
 */
using System;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using RenveRen.Core.Models;
using RenveRen.Data.Database;
using RenveRen.Data.Repositories;
using Xunit;

namespace RenveRen.Tests
{
    public class DatabaseTests
    {
        private static string NuevaCarpeta()
        {
            // A fresh GUID per call keeps each test's database apart, so tests can run in any
            // order. The "N" format gives 32 hex digits with no hyphens. The folders are left in
            // place afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "renveren-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static SqliteConnectionFactory NuevaBase(out string dir)
        {
            dir = NuevaCarpeta();
            // Only the factory is built here. Nothing touches the file until a test opens a
            // connection or calls Inicializar.
            return new SqliteConnectionFactory(Path.Combine(dir, "renveren.db"));
        }

        private static long Escalar(SqliteConnectionFactory f, string sql)
        {
            using (var cn = f.CreateOpenConnection()) return cn.ExecuteScalar<long>(sql);
        }

        [Fact]
        public void NuevaBaseLlegaALaVersionActualYSePuedeAbrirOtraVez()
        {
            var f = NuevaBase(out string dir);
            // Running setup a second time on a database that is already current must succeed and
            // leave it unchanged.
            DbInitializer.Inicializar(f);
            DbInitializer.Inicializar(f);
            Assert.Equal(DbInitializer.VersionEsquemaActual, Escalar(f, "PRAGMA user_version"));
            Assert.Equal(1, Escalar(f, "SELECT COUNT(*) FROM configuracion WHERE clave='sistema.producto' AND valor='renveren-pos'"));
            Assert.Equal(0, Escalar(f, "SELECT COUNT(*) FROM usuarios"));
            // A database created from scratch has nothing to back up, so the upgrade backup folder
            // must not even be created.
            Assert.False(Directory.Exists(Path.Combine(dir, "respaldos-actualizacion")));
        }

        [Fact]
        public void BaseAnteriorSeRespaldaAntesDeMigrar()
        {
            var f = NuevaBase(out string dir);
            DbInitializer.Inicializar(f);
            using (var cn = f.CreateOpenConnection())
            {
                cn.Execute("INSERT INTO categorias(nombre, activo) VALUES ('Abarrotes', 1)");
                // Lowering user_version to 12 makes the current schema look old, so the next
                // Inicializar migrates it. The row inserted just before lets the test prove that
                // the backup holds real data.
                cn.Execute("PRAGMA user_version = 12");
            }
            DbInitializer.Inicializar(f);
            Assert.Equal(DbInitializer.VersionEsquemaActual, Escalar(f, "PRAGMA user_version"));
            // Single() fails if the migration wrote no backup, or more than one.
            string respaldo = Directory.GetFiles(Path.Combine(dir, "respaldos-actualizacion"), "*.db").Single();
            Assert.StartsWith("antes-de-actualizar-v12-", Path.GetFileName(respaldo));
            var copia = new SqliteConnectionFactory(respaldo);
            // The copy still reports version 12, which shows it was taken before the upgrade ran.
            Assert.Equal(12, Escalar(copia, "PRAGMA user_version"));
            Assert.Equal(1, Escalar(copia, "SELECT COUNT(*) FROM categorias WHERE nombre='Abarrotes'"));
        }

        [Fact]
        public void BaseDeOtroProductoSeRechaza()
        {
            var otra = NuevaBase(out _);
            // These five tables look like a point-of-sale database, but there is no configuracion
            // row carrying the product marker, so Inicializar must refuse the file.
            using (var cn = otra.CreateOpenConnection())
                foreach (string tabla in new[] { "usuarios", "productos", "ventas", "configuracion", "recetas" })
                    cn.Execute("CREATE TABLE " + tabla + "(id INTEGER PRIMARY KEY)");
            var ex = Assert.Throws<InvalidOperationException>(() => DbInitializer.Inicializar(otra));
            Assert.Contains("otro punto de venta", ex.Message);

            // In the second case the database was created by Inicializar, then its product marker
            // was overwritten. That gets a different refusal message from the unmarked database.
            var marcada = NuevaBase(out _);
            DbInitializer.Inicializar(marcada);
            using (var cn = marcada.CreateOpenConnection())
                cn.Execute("UPDATE configuracion SET valor='otro-pos' WHERE clave='sistema.producto'");
            ex = Assert.Throws<InvalidOperationException>(() => DbInitializer.Inicializar(marcada));
            Assert.Contains("otro producto", ex.Message);
        }

        [Fact]
        public void ProductoSeGuardaYSeLeeConSuCategoria()
        {
            var f = NuevaBase(out _);
            DbInitializer.Inicializar(f);
            var categorias = new CategoriaRepository(f);
            var productos = new ProductoRepository(f);
            int cat = categorias.Crear(new Categoria { Nombre = "Bebidas", Activo = true });
            // Existencia 24 is below StockMinimo 30, so the product has to appear in
            // ListarBajoStock.
            int id = productos.Crear(new Producto
            {
                CodigoBarras = "7501000000011", Nombre = "Refresco 600 ml", CategoriaId = cat,
                Costo = 12.50m, PrecioVenta = 18m, Existencia = 24, StockMinimo = 30, Unidad = "pieza", Activo = true
            });
            var leido = productos.ObtenerPorCodigo("7501000000011");
            Assert.Equal(id, leido.Id);
            // CategoriaNombre was never set on save. Reading by barcode must fill it in from the
            // linked category.
            Assert.Equal("Bebidas", leido.CategoriaNombre);
            Assert.Equal(12.50m, leido.Costo);
            Assert.Equal(18m, leido.PrecioVenta);
            Assert.Contains(productos.ListarBajoStock(), p => p.Id == id);
        }
    }
}
