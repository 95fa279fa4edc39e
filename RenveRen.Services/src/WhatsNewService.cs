/*
 * Decides whether to show release notes by comparing the running version with the last version
 * recorded in a small text file. ShouldShow reads that file, and MarkSeen writes it through a
 * temporary file that is then swapped into place.
 */
using System;
using System.IO;

namespace RenveRen.Services
{
    public sealed class WhatsNewService
    {
        private readonly string path;
        public WhatsNewService(string stateDirectory)
        {
            path = Path.Combine(stateDirectory, "novedades-vistas.txt");
        }

        /// <summary>Ignora la revisión interna; mayor, menor y build sí cuentan.</summary>
        private static Version Release(Version version)
        {
            // An unset Build (-1) becomes 0, so 1.2 and 1.2.0 compare equal.
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }

        public bool ShouldShow(Version current)
        {
            try
            {
                Version seen;
                // Shows the notes when the file is missing, unreadable as a version, or older than
                // the current release.
                return !File.Exists(path)
                    || !Version.TryParse(File.ReadAllText(path).Trim(), out seen)
                    || Release(seen) < Release(current);
            }
            catch (IOException) { return false; }  // arranque silencioso si el disco falla
            catch (UnauthorizedAccessException) { return false; }
        }

        public void MarkSeen(Version current)
        {
            // Creates the state directory if it does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            current = Release(current);
            // Nunca retrocede: si dos versiones se abren casi a la vez, la más nueva gana.
            Version seen;
            if (File.Exists(path) && Version.TryParse(File.ReadAllText(path).Trim(), out seen)
                && Release(seen) >= current) return;

            // Writes to a uniquely named file and then swaps it in, so readers never see partial
            // content. The finally block removes the leftover if the write or swap fails.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Writes only major.minor.build.
                File.WriteAllText(temp, current.ToString(3));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
