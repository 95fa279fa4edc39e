using System;
using System.IO;
using System.Reflection;

namespace RenveRen.Data
{
    /// <summary>
    ///     Rutas de la aplicación. En modo portable la base de datos se guarda junto al .exe, dentro
    ///     de la carpeta "datos". En una instalación normal se usa la carpeta compartida de datos
    ///     de Windows (ProgramData).
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Cached on the first read of DataDirectory. Adding or removing portable.flag afterwards
        /// has no effect until the process restarts.
        /// </summary>
        private static string _dataDir;

        public static string AppDirectory
        {
            get
            {
                // GetEntryAssembly can be null when the code is hosted from unmanaged code. In
                // that case, the folder of the assembly containing this class is used.
                return Path.GetDirectoryName(Assembly.GetEntryAssembly() != null
                    ? Assembly.GetEntryAssembly().Location
                    : Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        ///     Modo USB/portable: un archivo portable.flag junto al ejecutable indica que todos los
        ///     datos deben vivir en la misma carpeta, incluso si esa USB se conecta a otra PC.
        /// </summary>
        public static bool EsPortable
        {
            // AppDirectory can be null, for example for a root path, so "." falls back to the
            // current working directory.
            get { return File.Exists(Path.Combine(AppDirectory ?? ".", "portable.flag")); }
        }

        public static string DataDirectory
        {
            get
            {
                if (_dataDir != null) return _dataDir;

                if (EsPortable)
                {
                    _dataDir = Path.Combine(AppDirectory, "datos");
                }
                else
                {
                    // Una instalación normal puede no permitir escribir junto al ejecutable,
                    // así que los datos van a la carpeta compartida de Windows (ProgramData).
                    _dataDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "RenveRen", "datos");
                }
                // The folder is created only when the path is first computed. If it is deleted
                // later, subsequent reads return the cached path without recreating it.
                Directory.CreateDirectory(_dataDir);
                return _dataDir;
            }
        }

        public static string DatabasePath
        {
            get { return Path.Combine(DataDirectory, "renveren.db"); }
        }

        /// <summary>
        /// Verifica de forma real que Windows permite crear y borrar archivos en la carpeta de datos.
        /// </summary>
        public static void AsegurarUbicacionEscribible()
        {
            AsegurarUbicacionEscribible(DataDirectory);
        }

        /// <summary>
        /// Accepts any folder, so a candidate location can be tested before it becomes the data
        /// folder. A blank path throws ArgumentException, which is not wrapped below.
        /// </summary>
        public static void AsegurarUbicacionEscribible(string directorio)
        {
            if (string.IsNullOrWhiteSpace(directorio))
                throw new ArgumentException("La carpeta de datos no es válida.", "directorio");

            try
            {
                Directory.CreateDirectory(directorio);

                // Se quita la bandera de sólo lectura que pudo heredarse al copiar los archivos.
                QuitarSoloLectura(Path.Combine(directorio, "renveren.db"));
                // SQLite's WAL and shared-memory side files also need write access. A read-only
                // flag on either one blocks writes just like one on the database file.
                QuitarSoloLectura(Path.Combine(directorio, "renveren.db-wal"));
                QuitarSoloLectura(Path.Combine(directorio, "renveren.db-shm"));

                // A random name means concurrent checks or a leftover file from an earlier run
                // never collide.
                string prueba = Path.Combine(directorio, ".prueba-escritura-"
                    + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllText(prueba, "RenveRen");
                    File.Delete(prueba);
                }
                finally
                {
                    // Reached only when the write worked but the delete did not. Cleanup errors
                    // are swallowed so they never replace the exception already in flight.
                    if (File.Exists(prueba))
                    {
                        try { File.SetAttributes(prueba, FileAttributes.Normal); } catch { }
                        try { File.Delete(prueba); } catch { }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denied and other I/O errors both surface as IOException with the same
                // message and the cause as inner exception. Callers therefore only need to catch
                // IOException.
                throw new IOException(
                    "Windows no permite modificar la carpeta de datos:\n" + directorio +
                    "\n\nInstale la actualización para reparar los permisos. Si usa la " +
                    "versión portable, descomprímala en Documentos o en el Escritorio; no " +
                    "la ejecute desde el archivo ZIP ni desde Archivos de programa.", ex);
            }
            catch (IOException ex)
            {
                throw new IOException(
                    "Windows no permite modificar la carpeta de datos:\n" + directorio +
                    "\n\nInstale la actualización para reparar los permisos. Si usa la " +
                    "versión portable, descomprímala en Documentos o en el Escritorio; no " +
                    "la ejecute desde el archivo ZIP ni desde Archivos de programa.", ex);
            }
        }

        private static void QuitarSoloLectura(string ruta)
        {
            if (!File.Exists(ruta)) return;

            FileAttributes atributos = File.GetAttributes(ruta);
            // Only the read-only bit is cleared; every other attribute is kept.
            if ((atributos & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(ruta, atributos & ~FileAttributes.ReadOnly);
        }

        /// <summary>Carpeta predeterminada para respaldos y exportaciones (la elige el usuario al exportar).</summary>
        public static string DefaultBackupsDirectory
        {
            get
            {
                // Unlike DataDirectory, these subfolders are re-created on every read, so a
                // deleted folder reappears.
                string d = Path.Combine(DataDirectory, "respaldos");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>Carpeta donde se guardan los logotipos (se copian aquí, dentro de la carpeta datos).</summary>
        public static string LogosDirectory
        {
            get
            {
                string d = Path.Combine(DataDirectory, "logos");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>Carpeta donde se guardan imágenes miniatura de productos (se copian aquí, dentro de "datos").</summary>
        public static string ImagenesDirectory
        {
            get
            {
                string d = Path.Combine(DataDirectory, "imagenes");
                Directory.CreateDirectory(d);
                return d;
            }
        }
    }
}
