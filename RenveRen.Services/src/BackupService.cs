using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace RenveRen.Services
{
    /// <summary>
    /// Respaldo y restauración del archivo SQLite (último conocido bueno).
    /// </summary>
    public class BackupService
    {
        private readonly string _dbPath;

        public BackupService(string databasePath)
        {
            _dbPath = databasePath;
        }

        public string CrearRespaldo(string carpetaDestino)
        {
            // Rejected before any folder is created. A blank path would otherwise resolve against
            // the working directory.
            if (string.IsNullOrWhiteSpace(carpetaDestino)) throw new ArgumentException("No se indicó la carpeta de respaldo.");
            Directory.CreateDirectory(carpetaDestino);

            // The name has a local timestamp down to milliseconds plus 8 hex characters of a GUID,
            // so two backups made in the same millisecond still get different files. It also
            // matches the renveren_*.db pattern that ListarRespaldos and pruning look for.
            string nombre = "renveren_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db";
            string destino = Path.Combine(carpetaDestino, nombre);

            try
            {
                CopiarBaseDatos(_dbPath, destino, soloLecturaOrigen: true);
                // Validating the finished copy means a source that copies but fails the integrity or
                // ownership checks is reported as an error, not returned as a good backup.
                ValidarBaseDatos(destino); // si llega corrupto lo descartamos
            }
            catch
            {
                try { if (File.Exists(destino)) File.Delete(destino); } catch { }
                throw;
            }
            return destino;
        }

        public void Restaurar(string archivoRespaldo)
        {
            if (!File.Exists(archivoRespaldo)) throw new FileNotFoundException("No se encontró el archivo de respaldo.", archivoRespaldo);
            // Both checks run before anything is written, so a damaged or foreign file leaves the
            // live database untouched.
            ValidarBaseDatos(archivoRespaldo);
            ValidarVinculoNube(archivoRespaldo);

            // 1) Copia de seguridad del archivo actual, fuera de la base en uso. Si falla,
            // se aborta antes de tocar la base original.
            string pre = Path.Combine(Path.GetTempPath(), "renveren_pre_restauracion_" + Guid.NewGuid().ToString("N") + ".db");
            // The snapshot goes to the temp folder, not the backup folder, so it never matches
            // renveren_*.db and can't be pruned or listed as a backup.
            CopiarBaseDatos(_dbPath, pre, soloLecturaOrigen: true);

            try
            {
                // 2) Reemplazo de la base con el respaldo y validación del resultado.
                CopiarBaseDatos(archivoRespaldo, _dbPath, soloLecturaOrigen: true);
                // Validates the live file after the copy, because the copy itself may have
                // produced a bad database.
                ValidarBaseDatos(_dbPath);
            }
            catch
            {
                // Volvemos la base al snapshot previo.
                CopiarBaseDatos(pre, _dbPath, soloLecturaOrigen: true);
                // Rethrows after rolling back, so the caller still sees why the restore failed.
                throw;
            }
            finally
            {
                // Cleanup errors are swallowed so they can't hide the result of the restore.
                try { if (File.Exists(pre)) File.Delete(pre); } catch { }
            }
        }

        /// <summary>
        /// Opens read-only, so validation never creates or changes the file. Opening a missing path
        /// fails and is reported as an invalid backup.
        /// </summary>
        private static void ValidarBaseDatos(string ruta)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = ruta,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            try
            {
                using (var conn = new SqliteConnection(builder.ToString()))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA integrity_check;";
                        string resultado = Convert.ToString(cmd.ExecuteScalar());
                        // integrity_check returns the single row "ok" only when no problems are
                        // found. Otherwise its first message becomes part of the error.
                        if (!string.Equals(resultado, "ok", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("El respaldo está dañado: " + resultado);
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','productos','ventas','configuracion')";
                        // All four core tables must exist. If any one is missing, the file is not
                        // a backup of this product.
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 4)
                            throw new InvalidDataException("El archivo no es un respaldo válido de RenveRen.");
                        cmd.CommandText = "SELECT valor FROM configuracion WHERE clave='sistema.producto'";
                        string producto = Convert.ToString(cmd.ExecuteScalar());
                        // A missing row reads as an empty string and is accepted. Only a
                        // different, non-empty product tag is refused.
                        if (producto.Length > 0 && producto != "renveren-pos") throw new InvalidDataException("El respaldo pertenece a otro producto.");
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND (name IN ('ordenes_lavado','vehiculos','servicios_lavado','pan_recetas','mascotas','precios_metal','apartados','envases_movimientos','despieces') OR name LIKE 'refaccionaria_%')";
                        // Any of these tables marks a database from another point-of-sale product.
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 0) throw new InvalidDataException("El archivo pertenece a otro punto de venta y no se puede restaurar en RenveRen.");
                        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name IN ('lotes','recetas','cfdi_documentos')";
                        // These tables mark a database from a different product, which is refused
                        // as well.
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 0) throw new InvalidDataException("El archivo pertenece a Mi Farmacia y no se puede restaurar en RenveRen.");
                    }
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex)
            {
                // Wraps every other failure (open, SQL, conversion) so callers only need to catch
                // InvalidDataException.
                throw new InvalidDataException("No se pudo validar el respaldo: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Un respaldo de la nube está rotulado con el UUID de su cuenta y cada registro trae los de
        /// su negocio/sucursal. Jamás se acepta restaurar un respaldo de otra cuenta.
        /// </summary>
        private void ValidarVinculoNube(string respaldo)
        {
            string Read(SqliteConnection c, string key)
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT valor FROM configuracion WHERE clave=@k";
                    cmd.Parameters.AddWithValue("@k", key); return Convert.ToString(cmd.ExecuteScalar());
                }
            }
            // With no current database there is no linked account to protect, so any backup may be
            // restored.
            if (!File.Exists(_dbPath)) return;
            var current = new SqliteConnectionStringBuilder { DataSource = _dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            var backup = new SqliteConnectionStringBuilder { DataSource = respaldo, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            using (var a = new SqliteConnection(current))
            using (var b = new SqliteConnection(backup))
            {
                a.Open(); b.Open();
                // The current install must be linked to a cloud account before ids are compared.
                // An unlinked install accepts backups from any account.
                if (string.IsNullOrEmpty(Read(a, "nube.cuenta-id"))) return;
                // All four ids must match exactly. A missing key in either file reads as an empty
                // string.
                foreach (string key in new[] { "nube.cuenta-id", "nube.negocio-id", "nube.sucursal-id", "nube.base-id" })
                    if (Read(a, key) != Read(b, key))
                        throw new InvalidDataException("Este respaldo no corresponde a la cuenta y sucursal vinculadas. No se permite mezclar datos. Recupera la copia correcta en una instalación nueva.");
            }
        }

        /// <summary>
        /// Indica si toca hacer el respaldo diario automático: no, si ya hay uno de hoy.
        /// </summary>
        public bool DebeRespaldarHoy(string ultimaFechaIso)
        {
            string hoy = DateTime.Now.ToString("yyyy-MM-dd");
            // Compared with today's local date as yyyy-MM-dd. Null or any other format means a
            // backup is due.
            return !string.Equals(ultimaFechaIso, hoy, StringComparison.Ordinal);
        }

        /// <summary>
        /// Crea un respaldo y luego conserva solo los N más recientes de la carpeta.
        /// Devuelve la ruta del respaldo creado.
        /// </summary>
        public string CrearRespaldoYPodar(string carpetaDestino, int conservar)
        {
            string creado = CrearRespaldo(carpetaDestino);
            // A value of zero or less keeps every backup. For example, with conservar = 7 and 10
            // files, the 3 oldest are deleted.
            if (conservar > 0)
            {
                var todos = ListarRespaldos(carpetaDestino);
                var fallos = new List<string>();
                for (int i = conservar; i < todos.Count; i++)
                {
                    // Every old file is attempted even if some fail. The failures are reported
                    // together afterwards.
                    try { todos[i].Delete(); } catch { fallos.Add(todos[i].Name); }
                }
                if (fallos.Count > 0)
                    throw new System.IO.IOException("El respaldo se creó, pero no se pudieron eliminar " + fallos.Count.ToString() + " respaldo(s) antiguo(s). Revise los permisos de la carpeta.");
            }
            return creado;
        }

        /// <summary>
        /// Lista los respaldos (renveren_*.db) de la carpeta, del más reciente al más viejo.
        /// Se usa para no acumular respaldos en discos pequeños.
        /// </summary>
        public List<FileInfo> ListarRespaldos(string carpeta)
        {
            if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta))
                return new List<FileInfo>();
            var dir = new DirectoryInfo(carpeta);
            // Newest first by last write time, so the first N entries are the ones pruning keeps.
            return dir.GetFiles("renveren_*.db").OrderByDescending(f => f.LastWriteTime).ToList();
        }

        // Copia vía la API Backup de SQLite: consistente y sin dejar
        // archivos -wal/-shm/journal sueltos.
        private static void CopiarBaseDatos(string origen, string destino, bool soloLecturaOrigen)
        {
            // Pooling is off so the file is released as soon as the connection is disposed.
            // Restore and pruning then replace or delete it.
            var sbOrigen = new SqliteConnectionStringBuilder
            {
                DataSource = origen,
                Mode = soloLecturaOrigen ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
                Pooling = false
            };
            var sbDestino = new SqliteConnectionStringBuilder
            {
                DataSource = destino,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
            using (var origenConn = new SqliteConnection(sbOrigen.ToString()))
            using (var destinoConn = new SqliteConnection(sbDestino.ToString()))
            {
                origenConn.Open();
                destinoConn.Open();
                // Overwrites the destination's whole content with the source's.
                origenConn.BackupDatabase(destinoConn);
            }
        }
    }
}
