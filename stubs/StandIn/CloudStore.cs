// The one account/business/branch/device/token store shared by every cloud base and by transfers.
// Kept in memory, saved to cloud.json in the state folder (DataContract JSON, as the client uses).
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;

namespace StandIn;

/// <summary>
/// Keeps accounts, pending code operations, owner tokens, businesses, branches, devices, uploads,
/// backups and transfer records as lists on a single CloudStore object. Current loads that object
/// from cloud.json in Program.StateDir the first time it is read, or creates an empty one if the
/// file does not exist, and caches it in a static field. Save writes the whole object to a .tmp
/// file with DataContractJsonSerializer and then moves that file over cloud.json. Owner and Device
/// take the token from a Bearer header and return the matching unrevoked owner token or primary
/// device, or throw a 401 StandInFault. CloudHttp reads request bodies up to a byte limit and,
/// through Handle, turns faults into replies.
/// </summary>
public sealed class CloudAccount { public string Id { get; set; } public string Email { get; set; } public string Salt { get; set; } public string Hash { get; set; } }
public sealed class CloudOperation
{
    public string Id { get; set; } public string Mode { get; set; } public string Email { get; set; } public string Salt { get; set; } public string Hash { get; set; }
    public string CodeHash { get; set; } public long Expires { get; set; } public int Attempts { get; set; } public bool Used { get; set; }
    public string SetupId { get; set; } public string PlanHash { get; set; } public int Services { get; set; }
}
public sealed class CloudToken { public string Hash { get; set; } public string AccountId { get; set; } public long Expires { get; set; } public string PlanHash { get; set; } public bool Revoked { get; set; } }
public sealed class CloudBusiness { public string Id { get; set; } public string AccountId { get; set; } public string Name { get; set; } public long Sequence { get; set; } }
public sealed class CloudSite
{
    public string Id { get; set; } public string BusinessId { get; set; } public string AccountId { get; set; } public string Name { get; set; } public string DatabaseId { get; set; }
    public int Generation { get; set; } public string PrimaryDeviceId { get; set; } public string LastBackupUtc { get; set; } public string ReportClientId { get; set; }
    // Transfers: epoch set by the first enable, highest acknowledged local sequence, last contact.
    public string Epoch { get; set; } public bool TransfersEnabled { get; set; } public long Checkpoint { get; set; } public string LastCommunicationUtc { get; set; } public int ClientProtocol { get; set; }
}
public sealed class CloudDevice { public string Id { get; set; } public string BranchId { get; set; } public string AccountId { get; set; } public string TokenHash { get; set; } public string Machine { get; set; } public bool Revoked { get; set; } }
public sealed class CloudUpload { public string Id { get; set; } public string DeviceId { get; set; } public CloudBackup Backup { get; set; } public int Parts { get; set; } public long Received { get; set; } }
public sealed class TransfersOperation { public string Id { get; set; } public string BranchId { get; set; } public string TransferId { get; set; } public string Kind { get; set; } public string State { get; set; } public long AppliedSequence { get; set; } public string RequestHash { get; set; } public TransferReceiptRequest Receipt { get; set; } }
public sealed class TransfersReturn { public string ReturnId { get; set; } public string BranchId { get; set; } public string OriginalTransferId { get; set; } public string State { get; set; } public string RequestHash { get; set; } public List<TransferReturnLine> Lines { get; set; } }

public sealed class CloudStore
{
    public List<CloudAccount> Accounts { get; set; } = new();
    public List<CloudOperation> Operations { get; set; } = new();
    public List<CloudToken> Tokens { get; set; } = new();
    public List<CloudBusiness> Businesses { get; set; } = new();
    public List<CloudSite> Branches { get; set; } = new();
    public List<CloudDevice> Devices { get; set; } = new();
    public List<CloudUpload> Uploads { get; set; } = new();
    public List<CloudBackup> Backups { get; set; } = new();
    public List<TransferDocument> Documents { get; set; } = new();
    public List<TransfersOperation> TransferOperations { get; set; } = new();
    public List<TransfersReturn> Returns { get; set; } = new();

    /// <summary>Every read and change of the store happens under this lock.</summary>
    public static readonly object Gate = new();
    static CloudStore current;
    static string PathOf(string name) => Path.Combine(Program.StateDir, name);
    public static string Folder(string name) { var path = PathOf(Path.Combine("cloud", name)); Directory.CreateDirectory(path); return path; }

    public static CloudStore Current
    {
        get
        {
            if (current != null) return current;
            var file = PathOf("cloud.json");
            if (!File.Exists(file)) return current = new CloudStore();
            using (var input = File.OpenRead(file)) current = (CloudStore)new DataContractJsonSerializer(typeof(CloudStore)).ReadObject(input);
            return current;
        }
    }
    public static void Save()
    {
        var file = PathOf("cloud.json");
        var temporary = file + ".tmp";
        using (var output = File.Create(temporary)) new DataContractJsonSerializer(typeof(CloudStore)).WriteObject(output, current);
        File.Move(temporary, file, true);
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Iso => DateTimeOffset.UtcNow.ToString("O");
    public static string NewId() => Guid.NewGuid().ToString("N");
    public static bool Id(string value) => Guid.TryParseExact(value, "N", out var g) && g != Guid.Empty && value == g.ToString("N");
    public static string HashPassword(string password, string salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromBase64String(salt), 100000, HashAlgorithmName.SHA256, 32));
    public static string NewSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>The owner token of the request (401 when missing, unknown, revoked or expired).</summary>
    public CloudToken Owner(HttpContext context)
    {
        var hash = AccessTokens.Hash(Bearer(context) ?? throw new StandInFault(401, "Inicia sesión con la cuenta del dueño."));
        return Tokens.FirstOrDefault(t => t.Hash == hash && !t.Revoked && t.Expires > Now) ?? throw new StandInFault(401, "La sesión de la cuenta venció. Inicia sesión otra vez.");
    }
    /// <summary>The device of the request's device token, with its branch (401 when revoked).</summary>
    public (CloudDevice Device, CloudSite Branch) Device(HttpContext context)
    {
        var token = Bearer(context) ?? throw new StandInFault(401, "Esta computadora no está autorizada.");
        var hash = AccessTokens.Hash(token);
        var device = Devices.FirstOrDefault(d => d.TokenHash == hash && !d.Revoked) ?? throw new StandInFault(401, "La autorización de esta computadora fue retirada. Autoriza de nuevo la principal.");
        var branch = Branches.First(b => b.Id == device.BranchId);
        if (branch.PrimaryDeviceId != device.Id) throw new StandInFault(401, "Esta computadora ya no es la principal de la sucursal.");
        return (device, branch);
    }
    static string Bearer(HttpContext context)
    {
        string header = context.Request.Headers.Authorization;
        return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length > 7 ? header.Substring(7).Trim() : null;
    }
    public CloudBranch Describe(CloudSite site) => new CloudBranch { Id = site.Id, BusinessId = site.BusinessId, Business = Businesses.First(b => b.Id == site.BusinessId).Name,
        Name = site.Name, DatabaseId = site.DatabaseId, LastBackupUtc = site.LastBackupUtc, Generation = site.Generation };
}

/// <summary>An error reply: status, Message and (for transfers) Code.</summary>
public sealed class StandInFault(int status, string message, string code = null) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public static class CloudHttp
{
    public static IResult Json<T>(T value, int status = 200) => Results.Content(System.Text.Encoding.UTF8.GetString(WireJson.Encode(value)), "application/json", null, status);
    public static async Task<byte[]> Body(HttpContext context, int maximum)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await context.Request.Body.ReadAsync(chunk)) > 0)
        {
            if (buffer.Length + read > maximum) throw new StandInFault(413, "La solicitud es demasiado grande.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
    public static async Task<T> Read<T>(HttpContext context, int maximum = 262144) where T : class
    {
        var bytes = await Body(context, maximum);
        try { using var input = new MemoryStream(bytes); return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(input) ?? throw new StandInFault(400, "Solicitud vacía."); }
        catch (System.Runtime.Serialization.SerializationException) { throw new StandInFault(400, "La solicitud no tiene un formato válido."); }
    }
    /// <summary>Runs a handler and turns faults into JSON error replies (Message, and Code for transfers).</summary>
    public static RequestDelegate Handle(Func<HttpContext, Task<IResult>> handler, Func<StandInFault, IResult> error) => async context =>
    {
        IResult result;
        try { result = await handler(context); }
        catch (StandInFault fault) { result = error(fault); }
        catch (Exception exception) { Console.Error.WriteLine(exception); result = error(new StandInFault(500, "Error interno del servicio: " + exception.Message)); }
        await result.ExecuteAsync(context);
    };
}
