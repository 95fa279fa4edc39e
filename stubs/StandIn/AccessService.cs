// Stand-in for the program's e-mail access service (tiendita-local-acceso): e-mail verification, e-mail change and
// password reset by code. Permits are PXA1 tokens signed with the stand-in's own RSA key (access-key.pem in the state
// folder); access-public.txt there holds the RENVEREN_ACCESS_* settings the program needs to trust them.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalrarel.Access;

namespace StandIn;

public static class AccessService
{
    public sealed class Pending
    {
        public string Kind { get; set; }
        public AccessContext Context { get; set; }
        public string Email { get; set; }
        public string OldEmail { get; set; }
        public bool OldStep { get; set; }
        public string CodeHash { get; set; }
        public int Attempts { get; set; }
        public long Expires { get; set; }
    }

    public sealed class State
    {
        public Dictionary<string, Pending> Requests { get; set; } = new();
        public Dictionary<string, long> Receipts { get; set; } = new();
    }

    const string StateFile = "access-state.json";
    static readonly object gate = new();
    static State state;
    static readonly Lazy<(RSA Key, string Modulus, string Exponent, string KeyId)> signer = new(LoadKey);

    public static string KeyId => signer.Value.KeyId;
    public static string Modulus => signer.Value.Modulus;
    public static string Exponent => signer.Value.Exponent;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static void Map(WebApplication app)
    {
        _ = signer.Value;
        state = LoadState<State>(StateFile);
        const string root = "/{service:regex(-acceso$)}/api/v1/";
        app.MapPost(root + "email/start", Handler(c => Handle(c, r => Begin(WireJson.Decode<BeginRequest>(r), false))));
        app.MapPost(root + "email/confirm", Handler(c => Handle(c, r => Confirm(WireJson.Decode<ConfirmRequest>(r), "email"))));
        app.MapPost(root + "reset/start", Handler(c => Handle(c, r => Begin(WireJson.Decode<BeginRequest>(r), true))));
        app.MapPost(root + "reset/confirm", Handler(c => Handle(c, r => Confirm(WireJson.Decode<ConfirmRequest>(r), "reset"))));
        app.MapPost(root + "reset/receipt", Handler(c => Handle(c, r => Receipt(WireJson.Decode<ReceiptRequest>(r)))));
    }

    /// <summary>Signs a PXA1 permit with the stand-in's access key (also for the shared-services activation).</summary>
    public static string SignPermit(string action, AccessContext context, string email, long expiresUnix = 0)
    {
        return AccessTokens.Sign(new AccessPermit { Version = 1, KeyId = KeyId, Action = action, Context = context, Email = email,
            IssuedUnix = Now, ExpiresUnix = expiresUnix }, signer.Value.Key);
    }

    /// <summary>Checks that a token is a live permit of this stand-in for the given action; throws ArgumentException otherwise.</summary>
    public static AccessPermit VerifyPermit(string token, string action)
    {
        return AccessTokens.Verify(token, Modulus, Exponent, KeyId, action, DateTime.UtcNow);
    }

    sealed class Fault(int status, string message) : Exception(message) { public int Status { get; } = status; }

    static async Task<IResult> Handle(HttpContext http, Func<byte[], AccessResponse> work)
    {
        AccessResponse reply; int status = 200;
        try
        {
            byte[] body = await ReadBody(http, 32 * 1024);
            lock (gate) { reply = work(body); SaveState(StateFile, state); }
        }
        catch (Fault f) { status = f.Status; reply = new AccessResponse { Message = f.Message }; }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is System.Runtime.Serialization.SerializationException)
        { status = 400; reply = new AccessResponse { Message = e is ArgumentException ? e.Message : "La solicitud no es válida." }; }
        return Wire(reply, status);
    }

    static AccessResponse Begin(BeginRequest request, bool reset)
    {
        var ctx = request?.Context;
        if (ctx == null || !Guid.TryParseExact(ctx.RequestId, "N", out _) || string.IsNullOrEmpty(ctx.Product)
            || string.IsNullOrEmpty(ctx.DatabaseId) || string.IsNullOrEmpty(ctx.AccountId))
            throw new Fault(400, "La solicitud no es válida.");
        string email = Normalize(request.Email);
        Prune();
        var pending = new Pending { Kind = reset ? "reset" : "email", Context = ctx, Email = email, Expires = Now + 600 };
        if (reset || !string.IsNullOrEmpty(request.Binding))
        {
            AccessPermit current = null;
            try
            {
                current = VerifyPermit(request.Binding, "email.verified");
                AccessTokens.Match(current.Context, ctx, false);
            }
            catch (ArgumentException) { current = null; }
            // A reset needs the stored certificate; a binding the stand-in cannot verify never blocks a new verification.
            if (reset && (current == null || current.Email != email)) throw new Fault(403, "La vinculación del correo no es válida. Verifica tu correo de nuevo.");
            if (!reset && current != null && current.Email != email) { pending.OldEmail = current.Email; pending.OldStep = true; }
        }
        state.Requests[ctx.RequestId] = pending;
        string to = pending.OldStep ? pending.OldEmail : email;
        SendCode(pending, ctx.RequestId, to, reset ? "reset" : pending.OldStep ? "email-change-old" : "email");
        return new AccessResponse { RequestId = ctx.RequestId, RetryAfterSeconds = 60,
            Message = pending.OldStep ? "Te enviamos un código a tu correo actual (" + to + ") para autorizar el cambio."
                : reset ? "Si los datos coinciden, recibirás un correo para continuar." : "Te enviamos un código a " + to + "." };
    }

    static AccessResponse Confirm(ConfirmRequest request, string kind)
    {
        Prune();
        if (request == null || request.RequestId == null || !state.Requests.TryGetValue(request.RequestId, out var pending) || pending.Kind != kind)
            throw new Fault(404, "La solicitud venció o no existe. Solicita un código nuevo.");
        byte[] given = Encoding.UTF8.GetBytes(AccessTokens.Hash((request.Code ?? "").Trim())), expected = Encoding.UTF8.GetBytes(pending.CodeHash);
        if (!CryptographicOperations.FixedTimeEquals(given, expected))
        {
            if (++pending.Attempts >= 5) { state.Requests.Remove(request.RequestId); throw new Fault(429, "Demasiados intentos. Solicita un código nuevo."); }
            throw new Fault(400, "El código no es correcto.");
        }
        if (pending.OldStep)
        {
            pending.OldStep = false; pending.Attempts = 0; pending.Expires = Now + 600;
            SendCode(pending, request.RequestId, pending.Email, "email-change-new");
            return new AccessResponse { RequestId = request.RequestId, Next = "verify-new", Message = "Te enviamos un código al correo nuevo (" + pending.Email + ")." };
        }
        state.Requests.Remove(request.RequestId);
        string token = kind == "reset"
            ? SignPermit("password.reset", pending.Context, pending.Email, Now + 600)
            : SignPermit("email.verified", pending.Context, pending.Email);
        return new AccessResponse { RequestId = request.RequestId, Authorization = token,
            Message = kind == "reset" ? "Código confirmado. Ya puedes elegir tu contraseña nueva." : "Correo verificado." };
    }

    static AccessResponse Receipt(ReceiptRequest request)
    {
        // The receipt may arrive after the permit expired (the client retries), so only signature and action are checked.
        var parts = (request?.Authorization ?? "").Split('.');
        AccessPermit permit = null;
        if (parts.Length == 3 && parts[0] == "PXA1")
        {
            byte[] payload = AccessTokens.Unurl(parts[1]);
            if (signer.Value.Key.VerifyData(payload, AccessTokens.Unurl(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                permit = WireJson.Decode<AccessPermit>(payload);
        }
        if (permit == null || permit.Action != "password.reset" || permit.KeyId != KeyId) throw new Fault(400, "La autorización no es válida.");
        state.Receipts.TryAdd(AccessTokens.Hash(request.Authorization), Now);
        return new AccessResponse { Message = "Aviso registrado." };
    }

    /// <summary>
    /// This stub sends no e-mail: the code and a confirmation link go to Program.Outbox, while the
    /// replies still tell the user a code was sent to the address.
    /// </summary>
    static void SendCode(Pending pending, string requestId, string to, string kind)
    {
        string code = AccessTokens.RandomCode(32);
        pending.CodeHash = AccessTokens.Hash(code);
        Program.Outbox(new { utc = DateTime.UtcNow.ToString("o"), service = "access", to, kind, id = requestId, code,
            link = "renveren-acceso://confirmar?solicitud=" + requestId + "&codigo=" + code });
    }

    static void Prune()
    {
        foreach (var key in state.Requests.Where(p => p.Value.Expires <= Now).Select(p => p.Key).ToList()) state.Requests.Remove(key);
    }

    static string Normalize(string text)
    {
        string value = (text ?? "").Trim().ToLowerInvariant();
        try { if (value.Length > 254 || value.Any(char.IsControl) || new MailAddress(value).Address != value) throw new FormatException(); }
        catch (FormatException) { throw new Fault(400, "Escribe un correo válido."); }
        return value;
    }

    static (RSA, string, string, string) LoadKey()
    {
        string path = Path.Combine(Program.StateDir, "access-key.pem");
        RSA key = RSA.Create(3072);
        if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
        else File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        var p = key.ExportParameters(false);
        string modulus = Convert.ToBase64String(p.Modulus), exponent = Convert.ToBase64String(p.Exponent);
        string keyId = "standin-access-" + AccessTokens.Hash(modulus + "." + exponent).Substring(0, 12);
        File.WriteAllText(Path.Combine(Program.StateDir, "access-public.txt"),
            "RENVEREN_ACCESS_MODULUS=" + modulus + "\nRENVEREN_ACCESS_EXPONENT=" + exponent + "\nRENVEREN_ACCESS_KEY_ID=" + keyId + "\n");
        return (key, modulus, exponent, keyId);
    }

    // Helpers shared by the Facturama, access and report stand-ins.
    internal static readonly JsonSerializerOptions StateJson = new() { WriteIndented = true };

    internal static T LoadState<T>(string file) where T : new()
    {
        string path = Path.Combine(Program.StateDir, file);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), StateJson) ?? new T() : new T();
    }

    internal static void SaveState(string file, object value)
    {
        string path = Path.Combine(Program.StateDir, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, StateJson));
        File.Move(path + ".tmp", path, true);
    }

    internal static async Task<byte[]> ReadBody(HttpContext http, int limit)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await http.Request.Body.ReadAsync(chunk)) > 0)
        {
            if (buffer.Length + read > limit) throw new FormatException("La solicitud es demasiado grande.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>Typed as Delegate so minimal APIs write the returned IResult (a bare HttpContext lambda would discard it).</summary>
    internal static Delegate Handler(Func<HttpContext, Task<IResult>> handler) => handler;

    /// <summary>A reply in the program's WireJson format (DataContractJsonSerializer).</summary>
    internal static IResult Wire<T>(T value, int status = 200)
    {
        return Results.Text(Encoding.UTF8.GetString(WireJson.Encode(value)), "application/json", Encoding.UTF8, status);
    }
}
