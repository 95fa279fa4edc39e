using System.Runtime.Serialization;

namespace RenveRen.Updates
{
    /// <summary>Descripción firmada de una versión publicada y de su instalador.</summary>
    [DataContract]
    public sealed class UpdateManifest
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "installerSha256")] public string InstallerSha256 { get; set; }
        [DataMember(Name = "installerSize")] public long InstallerSize { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }
    }
}
