/*
 * Builds and restores full backup packages: a SQLite database plus the image and logo files it
 * points to. Create snapshots the live database into a temporary stage folder, rewrites asset
 * paths to content-named relative paths, strips secret settings, records every staged file with
 * its size and hash in a manifest, and zips the folder. Restoring takes two calls on the same
 * stage folder, in order. PrepareRestore checks the zip against the chosen account and branch and
 * validates the staged database. InstallRestore then turns the relative paths into absolute ones,
 * resets per-machine state and moves the stage folder into place.
 */
using System;
using System.Collections.Generic;
using Dapper;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dalrarel.Access;
using Dalrarel.Access.Backups;

namespace RenveRen.Services
{
    public sealed class BackupPackageService
    {
        /// <summary>
        /// Absolute data folder, resolved once in the constructor; it holds renveren.db and is the
        /// base for relative asset paths.
        /// </summary>
        private readonly string data;

        public BackupPackageService(string directory)
        {
            data = Path.GetFullPath(directory);
        }

        /// <summary>
        /// Pooling is off, so disposing a connection really closes the file; the stage folder is
        /// later deleted or moved, and that needs no open handles.
        /// </summary>
        private static SqliteConnection Open(string path, bool readOnly = false)
        {
            SqliteConnection c = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString());
            c.Open();
            return c;
        }

        public string Create(string destination, BackupPackageManifest m)
        {
            Directory.CreateDirectory(destination);
            // The stage folder gets a random name under the destination so that concurrent runs do
            // not collide; the finally block removes it.
            string stage = Path.Combine(destination, ".preparando-" + Guid.NewGuid().ToString("N"));
            // The zip name combines the local timestamp with the first six hex characters of a new
            // Guid.
            string zip = Path.Combine(destination, "renveren_completo_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
                Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
            Directory.CreateDirectory(stage);
            try
            {
                // The source is opened read-only, and BackupDatabase copies a consistent snapshot
                // into the stage; every later edit touches only this copy.
                using (SqliteConnection source = Open(Path.Combine(data, "renveren.db"), true))
                using (SqliteConnection target = Open(Path.Combine(stage, "renveren.db")))
                    source.BackupDatabase(target);
                using (SqliteConnection db = Open(Path.Combine(stage, "renveren.db")))
                {
                    // Validation runs before the manifest is filled, so a database whose identity
                    // keys don't match the manifest is never packaged.
                    ValidateDatabase(db, m);
                    m.Schema = db.ExecuteScalar<int>("PRAGMA user_version");
                    m.CreatedUtc = DateTimeOffset.UtcNow.ToString("o");
                    m.Files = new List<BackupPackageFile>();
                    m.Reconfigure = new List<string> { "Activación del equipo", "Informes por correo en la nueva principal",
                        "Sellos CSD y acceso al PAC" };
                    // Table names are concatenated into SQL, but they come only from this fixed
                    // array.
                    foreach (string table in new[] { "productos" })
                    {
                        // AsList materializes all rows before the loop updates the same table.
                        foreach (dynamic row in db.Query(
                            "SELECT id,imagen_path FROM " + table + " WHERE imagen_path IS NOT NULL AND imagen_path<>''").AsList())
                        {
                            // Each image is stored as imagenes/<sha256><ext>, so identical files
                            // end up as a single copy.
                            string relative = CopyAsset((string)row.imagen_path, "imagenes", stage);
                            db.Execute("UPDATE " + table + " SET imagen_path=@path WHERE id=@id",
                                new { path = relative, id = (long)row.id });
                        }
                    }
                    string logo = db.ExecuteScalar<string>(
                            "SELECT valor FROM configuracion WHERE clave='negocio.logo_path'");
                    if (!string.IsNullOrWhiteSpace(logo))
                        db.Execute("UPDATE configuracion SET valor=@p WHERE clave='negocio.logo_path'",
                            new { p = CopyAsset(logo, "logos", stage) });
                    // secure_delete makes SQLite overwrite deleted content, so the removed secrets
                    // don't stay in free pages; VACUUM then rebuilds the file.
                    db.Execute("PRAGMA secure_delete=ON");
                    db.Execute("DELETE FROM configuracion WHERE clave IN ('cfdi.csd_cer_path','cfdi.csd_key_path','cfdi.csd_password','cfdi.pac_token','cfdi.pac_usuario','fiscal.password','fiscal.token','fiscal.csd_password')");
                    // Forces cfdi.activo to 0, so a restored copy starts with that feature
                    // switched off.
                    db.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('cfdi.activo','0')");
                    // The checkpoint folds the WAL into the main file, so the hashed database file
                    // alone holds every change made above.
                    db.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
                    db.Execute("VACUUM");
                }
                // Every staged file is listed with its path relative to the stage and forward
                // slashes. manifest.json is written afterwards, so it is not in its own list.
                foreach (string file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
                    m.Files.Add(new BackupPackageFile
                    {
                        Path = file.Substring(stage.Length + 1).Replace('\\', '/'),
                        Bytes = new FileInfo(file).Length,
                        Sha256 = BackupArchive.Digest(file)
                    });
                // The limit is 508 * 1024 * 1024 = 532,676,608 bytes of uncompressed staged files.
                if (m.Files.Sum(f => f.Bytes) > 508L * 1024 * 1024)
                    throw new InvalidDataException("El respaldo completo excede 512 MB. Tu respaldo local de la base se conserva.");
                File.WriteAllBytes(Path.Combine(stage, "manifest.json"), WireJson.Encode(m));
                // Passing false leaves out a base directory, so the database and folders sit at
                // the zip root.
                ZipFile.CreateFromDirectory(stage, zip, CompressionLevel.Optimal, false);
                // The finished zip is re-read; if that throws, the catch block deletes the zip.
                BackupArchive.Validate(zip, null);
                return zip;
            }
            catch
            {
                // Only the zip is removed here; the finally block still clears the stage.
                if (File.Exists(zip)) File.Delete(zip);
                throw;
            }
            finally
            {
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            }
        }

        private string CopyAsset(string original, string folder, string stage)
        {
            // Relative paths are stored with '/' and resolved against the data folder; rooted
            // paths are used as they are.
            string source = Path.IsPathRooted(original) ? original : Path.Combine(data, original.Replace('/', Path.DirectorySeparatorChar));
            source = Path.GetFullPath(source);
            string ext = Path.GetExtension(source).ToLowerInvariant();
            // The extension allow-list is checked before existence. For example, photo.JPG passes
            // as .jpg.
            if (!new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".pdf" }.Contains(ext))
                throw new InvalidDataException("Un archivo adjunto tiene un formato no admitido: " + Path.GetFileName(source));
            if (!File.Exists(source))
                throw new FileNotFoundException("Falta una imagen o receta del respaldo: " + Path.GetFileName(source));
            // Symbolic links and other reparse points are refused instead of being followed.
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("No se pueden respaldar enlaces a otros archivos.");
            string relative = folder + "/" + BackupArchive.Digest(source) + ext;
            string target = Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // A file with the same digest already staged is not copied again.
            if (!File.Exists(target)) File.Copy(source, target);
            return relative;
        }

        /// <summary>
        /// Throws unless integrity_check returns "ok", user_version is between 1 and 13, all six
        /// named tables exist, and the product marker matches. It then compares four identity keys
        /// whose prefix depends on LocalOnly. For example, when LocalOnly is false, nube.base-id
        /// must equal m.DatabaseId.
        /// </summary>
        public static void ValidateDatabase(SqliteConnection c, BackupPackageManifest m)
        {
            if (c.ExecuteScalar<string>("PRAGMA integrity_check") != "ok" ||
                c.ExecuteScalar<int>("PRAGMA user_version") < 1 || c.ExecuteScalar<int>("PRAGMA user_version") > 13 ||
                c.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('usuarios','productos','ventas','configuracion','red_equipos','fiscal_comprobantes')") != 6)
                throw new InvalidDataException("La base no es un respaldo íntegro de RenveRen o requiere actualizar el programa.");
            if (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='sistema.producto'") != "renveren-pos")
                throw new InvalidDataException("El respaldo pertenece a otro producto.");
            string prefix = m.LocalOnly ? "respaldo.local." : "nube.";
            foreach (string[] pair in new[] { new[] { prefix + "base-id", m.DatabaseId },
                new[] { prefix + "cuenta-id", m.AccountId }, new[] { prefix + "negocio-id", m.BusinessId },
                new[] { prefix + "sucursal-id", m.BranchId } })
            {
                // A missing key reads as null and matches only a null manifest field.
                if (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=@k", new { k = pair[0] }) != pair[1])
                    throw new InvalidDataException("El respaldo pertenece a otra cuenta o sucursal. No se pueden combinar.");
            }
        }

        public static BackupPackageManifest PrepareRestore(string zip, string stage, CloudReply account, CloudBranch branch)
        {
            // This first call, with a null stage, yields the manifest, so an archive for the wrong
            // account or branch is rejected before anything is written to the stage.
            BackupPackageManifest m = BackupArchive.Validate(zip, null);
            if (m.LocalOnly)
                throw new InvalidDataException("Esta es una copia local completa. No corresponde a una cuenta de nube ni puede combinarse con sus sucursales.");
            if (m.AccountId != account.AccountId || m.BusinessId != branch.BusinessId ||
                m.BranchId != branch.Id || m.DatabaseId != branch.DatabaseId)
                throw new InvalidDataException("El respaldo no corresponde a la cuenta y sucursal seleccionadas.");
            // The second call receives the stage folder, and the database is then opened from it.
            BackupArchive.Validate(zip, stage);
            using (SqliteConnection db = Open(Path.Combine(stage, "renveren.db")))
            {
                ValidateDatabase(db, m);
                // The database schema must equal the value recorded in the manifest at creation
                // time.
                if (db.ExecuteScalar<int>("PRAGMA user_version") != m.Schema)
                    throw new InvalidDataException("El esquema no coincide con el manifiesto.");
            }
            return m;
        }

        public static void InstallRestore(string stage, string destination)
        {
            // Refuses to restore over an installation that already has a database file.
            if (File.Exists(Path.Combine(destination, "renveren.db")))
                throw new InvalidOperationException("Esta instalación ya tiene una base de datos. Recupera en una instalación nueva para evitar mezclar negocios.");
            string parent = Path.GetDirectoryName(destination);
            string previous = destination + ".antes-" + Guid.NewGuid().ToString("N");
            using (SqliteConnection db = Open(Path.Combine(stage, "renveren.db")))
            {
                foreach (string table in new[] { "productos" })
                    foreach (dynamic row in db.Query(
                        "SELECT id,imagen_path FROM " + table + " WHERE imagen_path IS NOT NULL AND imagen_path<>''").AsList())
                    {
                        string relative = (string)row.imagen_path;
                        // Every stored image path must pass SafePath. It is then rewritten to an
                        // absolute path under the destination, which is where the stage folder
                        // ends up after the move.
                        if (!BackupArchive.SafePath(relative))
                            throw new InvalidDataException("Ruta de imagen inválida.");
                        db.Execute("UPDATE " + table + " SET imagen_path=@p WHERE id=@id",
                            new { p = Path.Combine(destination, relative.Replace('/', Path.DirectorySeparatorChar)), id = (long)row.id });
                    }
                string logo = db.ExecuteScalar<string>(
                            "SELECT valor FROM configuracion WHERE clave='negocio.logo_path'");
                // The logo gets the same check and rewrite; an empty value is left unchanged.
                if (!string.IsNullOrEmpty(logo) && !BackupArchive.SafePath(logo))
                    throw new InvalidDataException("Ruta de logo inválida.");
                if (!string.IsNullOrEmpty(logo))
                    db.Execute("UPDATE configuracion SET valor=@p WHERE clave='negocio.logo_path'",
                        new { p = Path.Combine(destination, logo.Replace('/', Path.DirectorySeparatorChar)) });
                // Report sends that were pending or accepted are cancelled and their content is
                // cleared.
                db.Execute("UPDATE informes_envios SET estado='cancelado',contenido='',error='Equipo recuperado: verifica el correo en la nueva principal' WHERE estado IN ('pendiente','aceptado')");
                // Empties informes_config and red_equipos, so none of those rows carry over to
                // this installation.
                db.Execute("DELETE FROM informes_config;DELETE FROM red_equipos;");
                // Automatic backup is switched on, and the old folder and last-run keys are
                // removed.
                db.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('respaldo.automatico','1')");
                db.Execute("DELETE FROM configuracion WHERE clave IN ('respaldo.carpeta','respaldo.ultimo')");
            }
            bool movedPrevious = false;
            try
            {
                Directory.CreateDirectory(parent);
                // A destination folder that exists but has no database is moved aside under a
                // .antes- name and kept after success.
                if (Directory.Exists(destination))
                {
                    Directory.Move(destination, previous);
                    movedPrevious = true;
                }
                Directory.Move(stage, destination);
            }
            catch
            {
                // The old folder is moved back only if it was moved aside and the stage move did
                // not create the destination.
                if (movedPrevious && !Directory.Exists(destination)) Directory.Move(previous, destination);
                throw;
            }
        }
    }
}
