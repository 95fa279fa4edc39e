/*
 * Checks and unpacks backup zip packages, and declares the JSON data contracts used by the backup
 * code. Validate opens the zip and reads exactly one manifest.json of at most 32768 bytes into a
 * BackupPackageManifest. It then checks the listed files against the zip entries, can extract them
 * into a new staging folder, and streams each entry through Copy, which caps its size and computes
 * a SHA-256 that must equal the manifest's. Structural problems come out as InvalidDataException
 * with Spanish text for the user. Digest and Hex produce the lowercase hex digest form used
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Dalrarel.Access.Reports;

namespace Dalrarel.Access.Backups
{
    /// <summary>
    /// Members have no Name, so each JSON key is the property name exactly, for example
    /// "OperationId". Keys missing from a reply leave the member at null, 0 or false.
    /// </summary>
    [DataContract] public sealed class CloudReply
    {
        [DataMember] public string State { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string OperationId { get; set; }
        [DataMember] public string AccountId { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string Token { get; set; }
        /// <summary>
        /// Unix seconds.
        /// </summary>
        [DataMember] public long Expires { get; set; }
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string DeviceToken { get; set; }
        [DataMember] public string BackupId { get; set; }
        [DataMember] public CloudBranch Branch { get; set; }
        [DataMember] public List<CloudBranch> Branches { get; set; }
        [DataMember] public List<CloudBackup> Backups { get; set; }
    }
    /// <summary>
    /// LastBackupUtc is kept as text rather than DateTime, so any parsing is left to whoever reads
    /// it. Generation is 0 when the key is absent.
    /// </summary>
    [DataContract] public sealed class CloudBranch
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string BusinessId { get; set; }
        [DataMember] public string Business { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string LastBackupUtc { get; set; }
        [DataMember] public int Generation { get; set; }
    }
    /// <summary>
    /// CreatedUtc is text, not a DateTime. Bytes is a long, so sizes past 2 GiB fit.
    /// </summary>
    [DataContract] public sealed class CloudBackup
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string BranchId { get; set; }
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string Product { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public string CreatedUtc { get; set; }
        [DataMember] public string Sha256 { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public long Bytes { get; set; }
        [DataMember] public int Schema { get; set; }
    }
    /// <summary>
    /// EmitDefaultValue=false leaves null strings and a Services of 0 out of the JSON, so a request
    /// carries only the members set on it. A deliberate 0 for Services is omitted too.
    /// </summary>
    [DataContract] public sealed class CloudAuthRequest
    {
        [DataMember(EmitDefaultValue=false)] public string Email { get; set; }
        [DataMember(EmitDefaultValue=false)] public string Password { get; set; }
        [DataMember(EmitDefaultValue=false)] public string NewPassword { get; set; }
        [DataMember(EmitDefaultValue=false)] public string OperationId { get; set; }
        [DataMember(EmitDefaultValue=false)] public string Code { get; set; }
        [DataMember(EmitDefaultValue=false)] public string SetupId { get; set; }
        [DataMember(EmitDefaultValue=false)] public string PlanHash { get; set; }
        [DataMember(EmitDefaultValue=false)] public int Services { get; set; }
    }
    /// <summary>
    /// Without EmitDefaultValue, null members are written as JSON null and ReplacePrimary is always
    /// written, false included. ReportProof is serialized as a nested object.
    /// </summary>
    [DataContract] public sealed class CloudLinkRequest
    {
        [DataMember] public string BusinessId { get; set; }
        [DataMember] public string Business { get; set; }
        [DataMember] public string Branch { get; set; }
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string Machine { get; set; }
        [DataMember] public string BranchId { get; set; }
        [DataMember] public bool ReplacePrimary { get; set; }
        [DataMember] public SignedRequest ReportProof { get; set; }
    }
    /// <summary>
    /// Validate checks only Files. The other members are returned exactly as read from
    /// manifest.json and may be null.
    /// </summary>
    [DataContract] public sealed class BackupPackageManifest
    {
        [DataMember] public bool LocalOnly { get; set; }
        [DataMember] public string AccountId { get; set; }
        [DataMember] public string BusinessId { get; set; }
        [DataMember] public string BranchId { get; set; }
        [DataMember] public string DatabaseId { get; set; }
        [DataMember] public string Business { get; set; }
        [DataMember] public string Branch { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string CreatedUtc { get; set; }
        [DataMember] public int Schema { get; set; }
        /// <summary>
        /// Must name the root database entry the code requires, plus only paths SafePath accepts.
        /// Together with manifest.json, these must be every file entry in the zip.
        /// </summary>
        [DataMember] public List<BackupPackageFile> Files { get; set; }
        [DataMember] public List<string> Reconfigure { get; set; }
    }
    [DataContract] public sealed class BackupPackageFile
    {
        /// <summary>
        /// Relative to the package root, with "/" separators.
        /// </summary>
        [DataMember] public string Path { get; set; }
        /// <summary>
        /// Must be lowercase hex, because Validate compares it by exact string equality with the
        /// digest it computes.
        /// </summary>
        [DataMember] public string Sha256 { get; set; }
        /// <summary>
        /// Uncompressed size. It is compared with the zip header's length and again with the bytes
        /// actually read.
        /// </summary>
        [DataMember] public long Bytes { get; set; }
    }

    /// <summary>
    /// Stateless helpers. Validate is the entry point and relies on Copy and Hex; SafePath and
    /// Digest are also public.
    /// </summary>
    public static class BackupArchive
    {
        /// <summary>
        /// 508 MiB, that is 532,676,608 bytes, as a cap on the sum of declared sizes. Copy stops
        /// each entry at its declared size, so this also bounds what extraction writes.
        /// </summary>
        const long MaximumBytes = 508L * 1024 * 1024;

        /// <summary>
        /// Lowercase hex SHA-256, the same form as CloudBackup.Sha256.
        /// </summary>
        public static string Digest(string path)
        {
            // File.OpenRead opens with read sharing only, so a file that another process holds
            // open for writing fails with IOException.
            using (var input = File.OpenRead(path)) return Digest(input);
        }
        /// <summary>
        /// Hashes from the current position to the end of the stream.
        /// </summary>
        public static string Digest(Stream data)
        {
            // The stream is not disposed here; the caller keeps ownership and finds it positioned
            // at the end.
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }
        /// <summary>
        /// BitConverter gives "AB-0C" for bytes 0xAB, 0x0C; removing dashes and lowering gives
        /// "ab0c".
        /// </summary>
        static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// True only for "imagenes/&lt;file&gt;" or "logos/&lt;file&gt;" with a single plain file name.
        /// </summary>
        public static bool SafePath(string relative)
        {
            // Rejections happen before the split: ".." anywhere, a colon (drive letter), a
            // backslash, a rooted path or any control character. For example, "logos/../x" is
            // rejected.
            if (string.IsNullOrEmpty(relative) || relative.Contains("..") || relative.Contains(":") || relative.Contains("\\")
                || Path.IsPathRooted(relative) || relative.Any(char.IsControl)) return false;
            // Exactly two segments: "logos/a.png" passes, "imagenes/sub/a.png" has three, "logos/"
            // has an empty name and "logos/ a.png" fails the Trim test.
            var parts = relative.Split('/');
            return parts.Length == 2 && (parts[0] == "imagenes" || parts[0] == "logos") && parts[1].Length > 0
                && parts[1].Trim() == parts[1] && parts[1].IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Checks the package and, when stage is given (a folder not yet created), extracts it there.
        /// Throws InvalidDataException with text for the user.
        /// </summary>
        public static BackupPackageManifest Validate(string zip, string stage = null)
        {
            // Every structural failure shows this same message, so the user never sees which check
            // failed.
            const string invalid = "El archivo no es un respaldo completo válido de RenveRen.";
            BackupPackageManifest manifest;
            try
            {
                // Errors from opening the zip, such as a missing file or corrupt headers, are not
                // among the filtered exception types below and propagate unchanged.
                using (var archive = ZipFile.OpenRead(zip))
                {
                    // Directory entries (names ending in "/") are dropped so they don't count
                    // against the exact entry-count rule.
                    var entries = archive.Entries.Where(e => !e.FullName.EndsWith("/", StringComparison.Ordinal)).ToList();
                    var head = entries.Where(e => e.FullName == "manifest.json").ToList();
                    // Length here is the header's declared size. The second check after copying
                    // covers an entry that inflates past what it declares.
                    if (head.Count != 1 || head[0].Length > 32768) throw new InvalidDataException(invalid);
                    using (var input = head[0].Open())
                    using (var buffer = new MemoryStream())
                    {
                        input.CopyTo(buffer);
                        if (buffer.Length > 32768) throw new InvalidDataException(invalid);
                        buffer.Position = 0;
                        // ReadObject yields null for a JSON null, hence manifest?.Files. Malformed
                        // JSON raises SerializationException, which is converted below.
                        manifest = (BackupPackageManifest)new DataContractJsonSerializer(typeof(BackupPackageManifest)).ReadObject(buffer);
                    }
                    // Each entry needs Path, Sha256 and Bytes >= 0. Paths must be unique ignoring
                    // case, so "Logos/a.png" and "logos/a.png" can't both appear. The database
                    // entry must be present and every other path must pass SafePath. Entries must
                    // equal files plus one for the manifest (three files need four entries), and
                    // the declared total must stay within MaximumBytes.
                    var files = manifest?.Files;
                    if (files == null || files.Any(f => f == null || f.Path == null || f.Bytes < 0 || f.Sha256 == null)
                        || files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count
                        || !files.Any(f => f.Path == "renveren.db")
                        || files.Any(f => f.Path != "renveren.db" && !SafePath(f.Path))
                        || entries.Count != files.Count + 1 || files.Sum(f => f.Bytes) > MaximumBytes)
                        throw new InvalidDataException(invalid);
                    // With no stage, root stays null and Copy only hashes, so the whole package is
                    // verified without writing anything.
                    string root = null;
                    if (stage != null)
                    {
                        // The folder must be new, so extraction never mixes with older files.
                        // Copy's FileMode.CreateNew would also fail on an existing file.
                        if (Directory.Exists(stage) || File.Exists(stage)) throw new InvalidDataException("La carpeta de preparación ya existe.");
                        // The full path normalizes root, so the containment prefix test below
                        // compares absolute paths.
                        root = Path.GetFullPath(stage);
                        Directory.CreateDirectory(root);
                    }
                    foreach (var file in files)
                    {
                        // The name match here is ordinal and case-sensitive even though uniqueness
                        // was checked ignoring case. A name repeated in the zip yields two matches
                        // and fails.
                        var matches = entries.Where(e => e.FullName == file.Path).ToList();
                        if (matches.Count != 1 || matches[0].Length != file.Bytes) throw new InvalidDataException(invalid);
                        string target = null;
                        if (root != null)
                        {
                            // For example, root "C:\st" and path "logos/a.png" give
                            // "C:\st\logos\a.png".
                            target = Path.GetFullPath(Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                            // Appending the separator stops a sibling such as "C:\st2" from
                            // passing a bare prefix test. This is a second barrier after SafePath.
                            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException(invalid);
                            // Creates the imagenes or logos subfolder; for the root database entry
                            // this is root itself, which already exists.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                        }
                        // The digest is known only after the whole entry has been read, so a
                        // mismatch is detected after the bytes were written.
                        if (Copy(matches[0], file.Bytes, target) != file.Sha256)
                            throw new InvalidDataException("El respaldo está dañado: " + file.Path + " no coincide con su manifiesto.");
                    }
                }
            }
            catch (Exception exception) when (exception is SerializationException || exception is InvalidCastException
                || exception is ArgumentException || exception is NotSupportedException)
            {
                // These types are rewrapped with the generic message and the original kept as the
                // inner exception. IOException and the InvalidDataExceptions thrown above pass
                // through as they are.
                throw new InvalidDataException(invalid, exception);
            }
            return manifest;
        }

        /// <summary>
        /// Reads an entry (at most the expected bytes), writing it to target when given, and returns its digest.
        /// </summary>
        static string Copy(ZipArchiveEntry entry, long expected, string target)
        {
            // output is null when there is no target, and using accepts a null resource, so the
            // same loop serves checking and extracting.
            using (var sha = SHA256.Create())
            using (var input = entry.Open())
            using (var output = target == null ? null : new FileStream(target, FileMode.CreateNew, FileAccess.Write))
            {
                // 81920 bytes is the same chunk size Stream.CopyTo uses by default.
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // The cap is tested before hashing or writing the chunk. With expected 100 and
                    // a chunk bringing total to 150, those bytes are never written, although
                    // earlier chunks already were.
                    if (total > expected) throw new InvalidDataException("El respaldo excede el tamaño de su manifiesto.");
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    output?.Write(buffer, 0, read);
                }
                // A short entry fails here. With expected 0 the loop never runs, total is 0, and
                // the digest is that of empty input.
                if (total != expected) throw new InvalidDataException("El respaldo está incompleto.");
                // A zero-length final block completes the hash, so sha.Hash is valid.
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }
    }
}
