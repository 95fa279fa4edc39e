// Stand-in for the program's e-mail report service (tiendita-local-informes): enrollment by a six-digit code, then
// signed report documents verified against the key the client enrolled with, kept in reports/ and "sent" to outbox.jsonl.
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access;
using Dalrarel.Access.Reports;

namespace StandIn;

public static class ReportsService
{
    public sealed class Client
    {
        public string ClientId { get; set; }
        public string Modulus { get; set; }
        public string Exponent { get; set; }
        public string DatabaseId { get; set; }
        public string BranchId { get; set; }
        public string Email { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }
    }

    public sealed class Enroll
    {
        public Enrollment Request { get; set; }
        public string ClientId { get; set; }
        public string CodeHash { get; set; }
        public int Attempts { get; set; }
        public long Expires { get; set; }
    }

    public sealed class Delivery
    {
        public string Id { get; set; }
        public string ClientId { get; set; }
        public string BranchId { get; set; }
        public string Kind { get; set; }
        public string State { get; set; }
        public string ReceivedUtc { get; set; }
    }

    public sealed class State
    {
        public Dictionary<string, Enroll> Pending { get; set; } = new();
        public Dictionary<string, Client> Clients { get; set; } = new();
        /// <summary>Report DatabaseId → BranchId, stable across re-enrollments of the same database.</summary>
        public Dictionary<string, string> Branches { get; set; } = new();
        public Dictionary<string, Delivery> Reports { get; set; } = new();
    }

    const string StateFile = "reports-state.json";
    static readonly object gate = new();
    static State state;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static void Map(WebApplication app)
    {
        state = AccessService.LoadState<State>(StateFile);
        const string root = "/{service:regex(-informes$)}/api/v1/";
        app.MapPost(root + "enroll/start", AccessService.Handler(c => Handle(c, Start)));
        app.MapPost(root + "enroll/confirm", AccessService.Handler(c => Handle(c, ConfirmEnroll)));
        app.MapPost(root + "reports", AccessService.Handler(c => Handle(c, Report)));
        app.MapPost(root + "status", AccessService.Handler(c => Handle(c, Status)));
    }

    /// <summary>Registers (or refreshes) a report client by its public key; the BranchId stays the same per report DatabaseId.</summary>
    public static Client RegisterClient(string modulus, string exponent, string databaseId, string email, string business, string branch)
    {
        lock (gate)
        {
            if (!state.Branches.TryGetValue(databaseId, out var branchId)) state.Branches[databaseId] = branchId = Guid.NewGuid().ToString("N");
            var client = new Client { ClientId = ReportSigning.ClientId(modulus, exponent), Modulus = modulus, Exponent = exponent,
                DatabaseId = databaseId, BranchId = branchId, Email = email, Business = business, Branch = branch };
            state.Clients[client.ClientId] = client;
            AccessService.SaveState(StateFile, state);
            return client;
        }
    }

    /// <summary>The registered client that signed the request for this operation, or null.</summary>
    public static Client VerifiedClient(SignedRequest request, string operation)
    {
        lock (gate)
            return request?.ClientId != null && state.Clients.TryGetValue(request.ClientId, out var c)
                && ReportSigning.Verify(request, operation, c.Modulus, c.Exponent) ? c : null;
    }

    sealed class Fault(int status, string message) : Exception(message) { public int Status { get; } = status; }

    static async Task<IResult> Handle(HttpContext http, Func<SignedRequest, ReportResponse> work)
    {
        ReportResponse reply; int status = 200;
        try
        {
            var request = ReportJson.Decode<SignedRequest>(await AccessService.ReadBody(http, 1024 * 1024));
            if (request?.Payload == null || string.IsNullOrEmpty(request.ClientId)) throw new Fault(400, "La solicitud no es válida.");
            lock (gate) { reply = work(request); AccessService.SaveState(StateFile, state); }
        }
        catch (Fault f) { status = f.Status; reply = new ReportResponse { Message = f.Message }; }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is System.Runtime.Serialization.SerializationException)
        { status = 400; reply = new ReportResponse { Message = "La solicitud no es válida." }; }
        return AccessService.Wire(reply, status);
    }

    static T Payload<T>(SignedRequest request) => ReportJson.Decode<T>(Encoding.UTF8.GetBytes(request.Payload));

    static void Fresh(long timestamp)
    {
        if (Math.Abs(Now - timestamp) > 600) throw new Fault(401, "La hora de este equipo no es correcta. Ajusta el reloj e inténtalo de nuevo.");
    }

    static ReportResponse Start(SignedRequest request)
    {
        var e = Payload<Enrollment>(request);
        if (e == null || !ReportSigning.Verify(request, "enroll/start", e.Modulus, e.Exponent) || e.InstallationId != request.ClientId)
            throw new Fault(401, "La firma de la solicitud no es válida.");
        Fresh(e.Timestamp);
        if (!Guid.TryParseExact(e.DatabaseId, "N", out _) || string.IsNullOrWhiteSpace(e.Business) || string.IsNullOrWhiteSpace(e.Branch))
            throw new Fault(422, "Faltan los datos del negocio o la sucursal.");
        try { if (new System.Net.Mail.MailAddress(e.Email ?? "").Address != e.Email) throw new FormatException(); }
        catch (FormatException) { throw new Fault(422, "Escribe un correo válido."); }
        foreach (var old in state.Pending.Where(p => p.Value.Expires <= Now || p.Value.ClientId == request.ClientId).Select(p => p.Key).ToList())
            state.Pending.Remove(old);
        string requestId = Guid.NewGuid().ToString("N"), code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        state.Pending[requestId] = new Enroll { Request = e, ClientId = request.ClientId, CodeHash = AccessTokens.Hash(code), Expires = Now + 900 };
        Program.Outbox(new { utc = DateTime.UtcNow.ToString("o"), service = "reports", to = e.Email, kind = "enroll", id = requestId, code, link = (string)null });
        return new ReportResponse { RequestId = requestId, Message = "Te enviamos un código de 6 dígitos a " + e.Email + "." };
    }

    static ReportResponse ConfirmEnroll(SignedRequest request)
    {
        var c = Payload<Confirmation>(request);
        if (c?.RequestId == null || !state.Pending.TryGetValue(c.RequestId, out var pending) || pending.Expires <= Now)
            throw new Fault(409, "La solicitud venció. Solicita un código nuevo.");
        if (pending.ClientId != request.ClientId || !ReportSigning.Verify(request, "enroll/confirm", pending.Request.Modulus, pending.Request.Exponent))
            throw new Fault(401, "La firma de la solicitud no es válida.");
        Fresh(c.Timestamp);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(AccessTokens.Hash((c.Code ?? "").Trim())), Encoding.UTF8.GetBytes(pending.CodeHash)))
        {
            if (++pending.Attempts >= 5) { state.Pending.Remove(c.RequestId); throw new Fault(409, "Demasiados intentos. Solicita un código nuevo."); }
            throw new Fault(422, "El código no es correcto.");
        }
        state.Pending.Remove(c.RequestId);
        var e = pending.Request;
        var client = RegisterClient(e.Modulus, e.Exponent, e.DatabaseId, e.Email, e.Business, e.Branch);
        return new ReportResponse { RequestId = c.RequestId, ClientId = client.ClientId, BranchId = client.BranchId, Message = "Correo verificado. Los informes de " + e.Branch + " llegarán a " + e.Email + "." };
    }

    static Client Signer(SignedRequest request, string operation)
    {
        return VerifiedClient(request, operation) ?? throw new Fault(401, "Este equipo no está registrado para enviar informes.");
    }

    static ReportResponse Report(SignedRequest request)
    {
        var client = Signer(request, "reports");
        var doc = Payload<ReportDocument>(request);
        if (doc == null || string.IsNullOrEmpty(doc.Id) || doc.Id.Length > 200 || doc.Id.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-' && ch != '_'))
            throw new Fault(400, "El informe no tiene identificador.");
        if (doc.BranchId != client.BranchId || doc.DatabaseId != client.DatabaseId) throw new Fault(403, "El informe corresponde a otra sucursal.");
        if (doc.Kind is not ("corte" or "diario" or "semanal" or "prueba")) throw new Fault(422, "Tipo de informe desconocido.");
        if (state.Reports.TryGetValue(doc.Id, out var known))
        {
            if (known.ClientId != client.ClientId) throw new Fault(409, "El identificador del informe ya se usó.");
            return new ReportResponse { RequestId = doc.Id, ClientId = client.ClientId, BranchId = client.BranchId, State = known.State, Message = "Informe ya recibido." };
        }
        AccessService.SaveState(Path.Combine("reports", doc.Id + ".json"), doc);
        state.Reports[doc.Id] = new Delivery { Id = doc.Id, ClientId = client.ClientId, BranchId = client.BranchId, Kind = doc.Kind, State = "sent", ReceivedUtc = DateTime.UtcNow.ToString("o") };
        Program.Outbox(new { utc = DateTime.UtcNow.ToString("o"), service = "reports", to = client.Email, kind = "report", id = doc.Id, code = (string)null,
            link = (string)null, reportKind = doc.Kind, branchId = client.BranchId, business = client.Business, branch = client.Branch,
            subject = Subject(doc, client), doc.From, doc.Until, doc.Currency, doc.Sales, doc.Tickets, doc.Cash, doc.Card, doc.Transfer });
        return new ReportResponse { RequestId = doc.Id, ClientId = client.ClientId, BranchId = client.BranchId, State = "sent", Message = "Informe enviado." };
    }

    static string Subject(ReportDocument doc, Client client)
    {
        string kind = doc.Kind switch { "corte" => "Corte de caja", "diario" => "Resumen diario", "semanal" => "Resumen semanal", _ => "Informe de prueba" };
        return kind + " · " + client.Business + " · " + client.Branch;
    }

    static ReportResponse Status(SignedRequest request)
    {
        var client = Signer(request, "status");
        var s = Payload<ReportStatusRequest>(request);
        Fresh(s.Timestamp);
        if (s.Id == null || !state.Reports.TryGetValue(s.Id, out var known) || known.ClientId != client.ClientId)
            throw new Fault(404, "No se encontró el informe.");
        return new ReportResponse { RequestId = s.Id, ClientId = client.ClientId, BranchId = known.BranchId, State = known.State, Message = "Estado del informe." };
    }
}
