/*
 * Keeps a verified, newer installer in a local folder and exposes it through Ready and the Changed
 * event. LoadCached rebuilds Ready at start-up from the saved envelope and installer. CheckAsync
 * runs one check at a time: it downloads the signed envelope and checks it with UpdateTrust. It
 * downloads the installer only when the cached copy fails verification, and writes the envelope
 * last. Ready becomes null when the published version is not newer, and SetReady raises Changed
 * only when the manifest really differs.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RenveRen.Updates
{
    /// <summary>
    /// Caché local de actualizaciones. Ready solo tiene valor cuando el sobre firmado de una versión
    /// más reciente y su instalador verificado están en la carpeta. Nunca lanza.
    /// </summary>
    public sealed class UpdateClient
    {
        private const string BaseUrl = "https://pos-servicios.example/tiendita-local-actualizaciones/api/v1/";
        /// <summary>
        /// One shared client. Its 30-minute timeout covers the installer download, while the
        /// envelope request uses its own 30-second token.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        private readonly string carpeta;
        private readonly SemaphoreSlim busy = new SemaphoreSlim(1, 1);
        private UpdateManifest ready;

        public UpdateClient(string carpeta)
        {
            this.carpeta = carpeta;
        }

        public event Action Changed;

        public UpdateManifest Ready { get { return ready; } }

        public string EnvelopePath { get { return Path.Combine(carpeta, "release.json"); } }

        public string InstallerPath(UpdateManifest m)
        {
            // The name depends only on the manifest version, so two manifests with the same
            // version but different hashes share one path. VerifyFile then decides whether the
            // file on disk matches.
            return Path.Combine(carpeta, "RenveRen-Setup-" + m.Version + ".exe");
        }

        public void LoadCached(Version actual)
        {
            UpdateManifest m = null;
            try
            {
                if (File.Exists(EnvelopePath))
                {
                    // Verify, RequireUpgrade and VerifyFile each throw on failure. Any exception,
                    // such as a changed or missing installer or an envelope no newer than actual,
                    // lands in the catch and clears Ready; a missing release.json clears it too.
                    m = UpdateTrust.Verify(File.ReadAllBytes(EnvelopePath));
                    UpdateTrust.RequireUpgrade(m, actual);
                    UpdateTrust.VerifyFile(m, InstallerPath(m));
                }
            }
            catch (Exception) { m = null; }
            SetReady(m);
        }

        public async Task CheckAsync(Version actual)
        {
            try
            {
                // The one-slot semaphore lets one check run at a time; a second caller waits and
                // then checks again. Any exception, from the network or from verification, is
                // swallowed and leaves Ready unchanged.
                await busy.WaitAsync().ConfigureAwait(false);
                try { await Check(actual).ConfigureAwait(false); }
                finally { busy.Release(); }
            }
            catch (Exception) { }
        }

        private async Task Check(Version actual)
        {
            byte[] envelope;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            using (var response = await Http.GetAsync(BaseUrl + "release.json", HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                envelope = await ReadLimited(response, UpdateTrust.MaxEnvelope).ConfigureAwait(false);
            }
            UpdateManifest m = UpdateTrust.Verify(envelope);
            // Only the not-newer case clears Ready. A bad signature from Verify above propagates
            // and keeps the previous Ready.
            try { UpdateTrust.RequireUpgrade(m, actual); }
            catch (InvalidDataException) { SetReady(null); return; }
            Directory.CreateDirectory(carpeta);
            string installer = InstallerPath(m);
            try { UpdateTrust.VerifyFile(m, installer); }
            catch (Exception)
            {
                // The installer is downloaded only after the envelope verified, into a temporary file.
                string part = installer + ".part";
                using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30)))
                using (var response = await Http.GetAsync(BaseUrl + Path.GetFileName(installer), HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                        {
                            total += read;
                            // The running total is compared with the manifest size during the
                            // copy, so the download stops at the first chunk that exceeds it.
                            if (total > m.InstallerSize) throw new IOException("El instalador es más grande de lo esperado.");
                            await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        }
                    }
                }
                // The .part file must pass the size and hash checks before it replaces the file at
                // the final path. On failure the .part stays behind, and a later check overwrites
                // it with FileMode.Create.
                UpdateTrust.VerifyFile(m, part);
                if (File.Exists(installer)) File.Delete(installer);
                File.Move(part, installer);
            }
            UpdateTrust.VerifyFile(m, installer);
            File.WriteAllBytes(EnvelopePath, envelope);
            SetReady(m);
        }

        private static async Task<byte[]> ReadLimited(HttpResponseMessage response, int max)
        {
            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var copy = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    if (copy.Length + read > max) throw new InvalidDataException("El paquete de actualización es demasiado grande.");
                    copy.Write(buffer, 0, read);
                }
                return copy.ToArray();
            }
        }

        private void SetReady(UpdateManifest m)
        {
            UpdateManifest before = Interlocked.Exchange(ref ready, m);
            // Changed stays silent when the value is the same reference (including null to null)
            // or when both manifests have equal version and hash. Exceptions from handlers are
            // swallowed.
            if (before == m || before != null && m != null && before.Version == m.Version && before.InstallerSha256 == m.InstallerSha256) return;
            try { Changed?.Invoke(); }
            catch (Exception) { }
        }
    }
}
