/*
 * Keeps one 2048-bit RSA key pair per database for signing report requests, stored in a file that
 * Windows DPAPI protects for the current user. The constructor only works out the file path;
 * Exists loads the file into the cached key when it is first asked, Create generates and writes a
 * key when none loads, and Retire discards both the cached key and the file. Modulus, Exponent,
 * ClientId and Sign all read the cached key through Exists, so none of them works until a key has
 * been loaded or created.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access;
using Dalrarel.Access.Reports;

namespace RenveRen.Services
{
    public sealed class ReportIdentity : IReportIdentity
    {
        /// <summary>
        /// One file per database: the full path is upper-cased before AccessTokens.Hash, so two
        /// spellings of the same path that differ only in case share one key file.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// Null until Exists loads the file or Create generates a key, and reset to null by Retire.
        /// </summary>
        private RSACryptoServiceProvider key;
        public ReportIdentity(string databasePath, string stateDirectory = null)
        {
            string directory = stateDirectory ?? Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "RenveRen", "informes");
            path = Path.Combine(directory, AccessTokens.Hash(Path.GetFullPath(databasePath).ToUpperInvariant()) + ".bin");
        }
        public bool Exists
        {
            get
            {
                // Once a key is cached, the file is not read again.
                if (key != null) return true;
                if (!File.Exists(path)) return false;
                try
                {
                    byte[] protectedBytes = File.ReadAllBytes(path);
                    // CurrentUser scope means a file written under another Windows account fails
                    // here with CryptographicException, and Exists then reports false instead of
                    // throwing.
                    byte[] value = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    // PersistKeyInCsp = false keeps the key out of the machine's key containers;
                    // FromXmlString then replaces the freshly generated 2048-bit pair with the
                    // stored one.
                    RSACryptoServiceProvider restored = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
                    restored.FromXmlString(Encoding.UTF8.GetString(value));
                    // The key is cached only after the import succeeds, so a failed read leaves it
                    // null.
                    key = restored; return true;
                }
                catch(CryptographicException) { return false; }
                catch(IOException) { return false; }
                catch(UnauthorizedAccessException) { return false; }
            }
        }
        public void Create()
        {
            // Create does nothing when a key already loads.
            if (Exists) return;
            RSACryptoServiceProvider generated = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            // ToXmlString(true) includes the private parameters, so the XML is DPAPI-protected
            // before it touches the disk.
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(generated.ToXmlString(true)),
                null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // CreateNew throws IOException if the file already exists, so an existing file is
            // never overwritten; the key is cached only after the write completes.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(protectedBytes, 0, protectedBytes.Length);
            key = generated;
        }
        public void Retire()
        {
            // After Retire, Exists is false until Create runs again.
            if (key != null) { key.Dispose(); key = null; }
            if (File.Exists(path)) File.Delete(path);
        }
        private RSAParameters Public
        {
            // ExportParameters(false) gives only the public half; with no key this throws instead
            // of returning empty values.
            get { if (!Exists) throw new InvalidOperationException("Configura los informes desde la computadora principal."); return key.ExportParameters(false); }
        }
        public string Modulus { get { return Convert.ToBase64String(Public.Modulus); } }
        public string Exponent { get { return Convert.ToBase64String(Public.Exponent); } }
        /// <summary>
        /// Derived from the Base64 modulus and exponent, so the same key always yields the same id.
        /// </summary>
        public string ClientId { get { return ReportSigning.ClientId(Modulus, Exponent); } }
        public string InstallationId { get { return ClientId; } }
        public SignedRequest Sign<T>(string operation, T payload)
        {
            // The private key is required, so the key must be loaded or created first.
            if (!Exists) throw new InvalidOperationException("Este equipo no es el emisor de informes.");
            return ReportSigning.Sign(ClientId, operation, payload, key);
        }
    }
}
