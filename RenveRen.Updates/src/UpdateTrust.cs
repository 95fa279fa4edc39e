/*
 * Validates update data in three separate steps. Verify parses release.json, checks the signature
 * over the manifest's exact bytes, then checks the manifest's fields. RequireUpgrade compares the
 * manifest's version with the installed one. VerifyFile compares an installer file's length and
 * SHA-256 with the manifest. Every failure is thrown as InvalidDataException or IOException, which
 * UpdateClient treats as a rejection.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace RenveRen.Updates
{
    /// <summary>
    /// Sobre "release.json": los bytes exactos del manifiesto y su firma RSA-SHA256 (PKCS#1 v1.5),
    /// comprobada con la llave pública fija de las publicaciones.
    /// </summary>
    public static class UpdateTrust
    {
        internal const int MaxEnvelope = 65536;
        /// <summary>
        /// 1L &lt;&lt; 30 bytes is 1 GiB, the largest installer size a manifest may declare.
        /// </summary>
        private const long MaxInstaller = 1L << 30;
        private const string Exponent = "AQAB";
        private const string Modulus = "uL3Mgh09ouhbRNw8j6dNx5SYiOnwPaFsvwmHW4VT8QafO7b5dNHSGt84AIsAMsL7pTtCf3a7qboJ0A5ruEKsH7cQx+Dnna45L+9rFfpJaKjFHPgjNtOzVmTuFdh0L3oDOFMe+3HuQKdlFtft9uVGAPAbFdPL3iwU6hQ+hPz7iRJd1AUKxa9Fq+JdEbY/uNuiWFOV3gjjIRgT2IbVEp3CanvDRdPlWKrjrWYLvVs7Wvb5tXZEMR7xd5hNZejr24mG2rRVaNAnjwd/Q4sHQr2aMwrQcz3+wo4ldSQYwOExYOfRtBFwY+JiSOoQoOb2rMIjDrPKspoHPbo2aYGsHymSUaB0YLtlTfMiOvUQ1W33n1NrFMbNZ7FkpwDL6H01ONoNUYPsOShlx9QelfXX2V/9qwJ2Zotr5ihYJRjLZSH7D8jqoAhB2ZooHOpbmAdJBxCTAsKgH03dQ5LQ/Wo05Ol1eXPdMU+XTmxf61pxLZXSPEY7p0qmlMAgg7qdkh2deNxR";

        [DataContract]
        private sealed class Envelope
        {
            [DataMember(Name = "manifest")] public string Manifest { get; set; }
            [DataMember(Name = "signature")] public string Signature { get; set; }
        }

        public static UpdateManifest Verify(byte[] envelope, string versionEsperada = null)
        {
            if (envelope == null || envelope.Length == 0 || envelope.Length > MaxEnvelope)
                throw new InvalidDataException("El paquete de actualización no es válido.");
            byte[] manifest, signature;
            try
            {
                var e = Read<Envelope>(envelope);
                // The signature is checked against these decoded manifest bytes, not a
                // re-serialized object. Any JSON or base64 error becomes the same
                // InvalidDataException.
                manifest = Convert.FromBase64String(e.Manifest);
                signature = Convert.FromBase64String(e.Signature);
            }
            catch (Exception) { throw new InvalidDataException("El paquete de actualización no es válido."); }
            bool valid;
            try
            {
                using (var key = RSA.Create())
                {
                    key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });
                    // The signature must be exactly 384 bytes, the length of a 3072-bit RSA
                    // signature. Any other length fails before VerifyData, and an exception from
                    // key import or verification also counts as invalid.
                    valid = signature.Length == 384 && key.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception) { valid = false; }
            if (!valid) throw new InvalidDataException("La actualización no tiene una firma válida.");
            UpdateManifest m;
            try { m = Read<UpdateManifest>(manifest); }
            catch (Exception) { throw new InvalidDataException("El manifiesto de la actualización no es válido."); }
            // Fields are checked only after the signature passes. The version must parse as
            // System.Version, and the size must be from 1 byte to 1 GiB. The hash must be 64 hex
            // digits in either case.
            if (m == null || !System.Version.TryParse(m.Version, out _) || m.InstallerSize <= 0 || m.InstallerSize > MaxInstaller
                || m.InstallerSha256 == null || m.InstallerSha256.Length != 64 || !m.InstallerSha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("El manifiesto de la actualización no es válido.");
            if (versionEsperada != null && m.Version != versionEsperada)
                throw new InvalidDataException("La actualización no corresponde a la versión esperada.");
            return m;
        }

        public static void RequireUpgrade(UpdateManifest m, Version actual)
        {
            Version nueva;
            // Example: with 2.4.0 installed, a manifest of 2.4.0 or 2.3.9 is rejected and 2.4.1 is
            // accepted. A version string that does not parse is also rejected.
            if (m == null || actual == null || !System.Version.TryParse(m.Version, out nueva) || nueva <= actual)
                throw new InvalidDataException("La versión disponible no es más reciente que la instalada.");
        }

        public static void VerifyFile(UpdateManifest m, string ruta)
        {
            if (m == null || string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) throw new IOException("No se encontró el instalador de la actualización.");
            using (var file = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (file.Length != m.InstallerSize) throw new IOException("El instalador descargado no tiene el tamaño esperado.");
                using (var sha = SHA256.Create())
                {
                    // BitConverter yields uppercase hex with dashes. Removing the dashes and
                    // comparing case-insensitively lets a lowercase manifest hash match too.
                    string hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                    if (!string.Equals(hash, m.InstallerSha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("El instalador descargado no coincide con la versión publicada.");
                }
            }
        }

        private static T Read<T>(byte[] json)
        {
            using (var source = new MemoryStream(json))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(source);
        }
    }
}
