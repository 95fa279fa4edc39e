// Stand-in for Facturama's CFDI API (api.facturama.mx / apisandbox.facturama.mx): one account and issuer profile per
// host (apisandbox = "pruebas", api = "produccion"), seeded from facturama-seed.json (see stubs/README.md). Stamps CFDI 4.0
// from the request and the profile (XML with TimbreFiscalDigital, a one-page PDF), and keeps them in facturama/<env>/.
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dalrarel.Access;

namespace StandIn;

/// <summary>
/// Serves a few of Facturama's CFDI routes from memory and writes each stamped CFDI as JSON under
/// the state folder, so nothing reaches SAT or a real provider. Every route first checks Basic
/// credentials against the single profile of the host that was called. Reads and writes of the
/// stores share one lock.
/// </summary>
public static class Facturama
{
    public sealed class Profile
    {
        public string User { get; set; } = "demo";
        public string Password { get; set; } = "demo1234";
        public string Rfc { get; set; } = "MDE200101AB1";
        public string TaxName { get; set; } = "MINISÚPER DEMO";
        public string FiscalRegime { get; set; } = "601";
        public string ZipCode { get; set; } = "06000";
        public bool Csd { get; set; } = true;
        public string CsdPassword { get; set; } = "12345678a";
    }

    public sealed class Tax { public decimal Total { get; set; } public string Name { get; set; } public decimal Base { get; set; } public decimal Rate { get; set; } public bool IsRetention { get; set; } public bool IsQuota { get; set; } public bool IsFederalTax { get; set; } }
    public sealed class Item { public string ProductCode { get; set; } public string IdentificationNumber { get; set; } public string Description { get; set; } public string Unit { get; set; } public string UnitCode { get; set; } public decimal UnitPrice { get; set; } public decimal Quantity { get; set; } public decimal Subtotal { get; set; } public decimal Discount { get; set; } public string TaxObject { get; set; } public List<Tax> Taxes { get; set; } public decimal Total { get; set; } }
    public sealed class Receiver { public string Rfc { get; set; } public string Name { get; set; } public string CfdiUse { get; set; } public string FiscalRegime { get; set; } public string TaxZipCode { get; set; } public string TaxResidence { get; set; } public string TaxRegistrationNumber { get; set; } }
    public sealed class Global { public string Periodicity { get; set; } public string Months { get; set; } public int Year { get; set; } }
    public sealed class Relations { public string Type { get; set; } public List<Related> Cfdis { get; set; } }
    public sealed class Related { public string Uuid { get; set; } }

    public sealed class Request
    {
        public int NameId { get; set; }
        public string Serie { get; set; }
        public decimal? CurrencyExchangeRate { get; set; }
        public string Currency { get; set; }
        public int Decimals { get; set; }
        public string ExpeditionPlace { get; set; }
        public string Exportation { get; set; }
        public string PaymentConditions { get; set; }
        public Global GlobalInformation { get; set; }
        public Relations Relations { get; set; }
        public string Folio { get; set; }
        public string CfdiType { get; set; }
        public string PaymentForm { get; set; }
        public string PaymentMethod { get; set; }
        public Receiver Receiver { get; set; }
        public List<Item> Items { get; set; }
        public string Observations { get; set; }
        public string OrderNumber { get; set; }
    }

    public sealed class Cancellation { public string Motive { get; set; } public string UuidReplacement { get; set; } public string RequestDate { get; set; } public string ResponseDate { get; set; } public string ExpirationDate { get; set; } public string Acuse { get; set; } }

    public sealed class Cfdi
    {
        public string Id { get; set; }
        public string Uuid { get; set; }
        public string Serie { get; set; }
        public string Folio { get; set; }
        public string OrderNumber { get; set; }
        public string Date { get; set; }
        public string StampDate { get; set; }
        public string Status { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Total { get; set; }
        public string IssuerRfc { get; set; }
        public string IssuerName { get; set; }
        public string IssuerRegime { get; set; }
        public Request Request { get; set; }
        public string Xml { get; set; }
        public string Pdf { get; set; }
        public Cancellation Cancellation { get; set; }
    }

    /// <summary>
    /// Every stamp from this stub carries these same fixed values. A real stamp carries the
    /// certifying provider's own RFC and the number of the SAT certificate that provider is using.
    /// </summary>
    const string PacRfc = "SPR190613I52", SatCertNumber = "30001000000500003456";
    static readonly string[] Hosts = { "apisandbox.facturama.mx", "api.facturama.mx" };
    static readonly Regex RfcPattern = new(@"\A[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}\z");
    static readonly Regex UuidPattern = new(@"\A[0-9A-F]{8}-[0-9A-F]{4}-[1-5][0-9A-F]{3}-[89AB][0-9A-F]{3}-[0-9A-F]{12}\z", RegexOptions.IgnoreCase);
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly XNamespace Cfd = "http://www.sat.gob.mx/cfd/4", Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital", Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    static readonly object gate = new();
    static readonly Dictionary<string, Profile> profiles = new();
    static readonly Dictionary<string, Dictionary<string, Cfdi>> stores = new();
    static readonly Dictionary<string, X509Certificate2> csds = new();

    public static void Map(WebApplication app)
    {
        string seedPath = Environment.GetEnvironmentVariable("STANDIN_FACTURAMA_SEED") ?? Path.Combine(Program.StateDir, "facturama-seed.json");
        var seed = File.Exists(seedPath) ? JsonSerializer.Deserialize<Dictionary<string, Profile>>(File.ReadAllText(seedPath), Json) : null;
        foreach (string env in new[] { "pruebas", "produccion" })
        {
            profiles[env] = seed != null && seed.TryGetValue(env, out var p) && p != null ? p : new Profile();
            string dir = Path.Combine(Program.StateDir, "facturama", env);
            Directory.CreateDirectory(dir);
            stores[env] = Directory.GetFiles(dir, "*.json").Select(f => JsonSerializer.Deserialize<Cfdi>(File.ReadAllText(f), Json)).ToDictionary(c => c.Id);
            if (profiles[env].Csd) csds[env] = LoadCsd(env, profiles[env]);
        }
        app.MapGet("/api/TaxEntity", AccessService.Handler(c => Call(c, TaxEntity))).RequireHost(Hosts);
        app.MapPost("/3/cfdis", AccessService.Handler(c => Call(c, (env, p) => Stamp(c, env, p)))).RequireHost(Hosts);
        app.MapGet("/api/cfdi/{id}", (HttpContext c, string id) => Call(c, (env, p) => Find(env, id, c.Request.Query["type"], r => Ok(Reply(r))))).RequireHost(Hosts);
        app.MapGet("/cfdi", AccessService.Handler(c => Call(c, (env, p) => Search(c.Request.Query, env)))).RequireHost(Hosts);
        app.MapGet("/Cfdi/{format}/{type}/{id}", (HttpContext c, string format, string type, string id) => Call(c, (env, p) => Find(env, id, type, r => Download(r, format, p)))).RequireHost(Hosts);
        app.MapDelete("/api/cfdi/{id}", (HttpContext c, string id) => Call(c, (env, p) => Find(env, id, c.Request.Query["type"], r => Cancel(c, env, r, p)))).RequireHost(Hosts);
        app.MapPost("/api/Cfdi", AccessService.Handler(c => Call(c, (env, p) => Find(env, c.Request.Query["CfdiId"], c.Request.Query["CfdiType"], r => Mail(c, env, r))))).RequireHost(Hosts);
    }

    static async Task<IResult> Call(HttpContext http, Func<string, Profile, IResult> work) => await Call(http, (e, p) => Task.FromResult(work(e, p)));

    static async Task<IResult> Call(HttpContext http, Func<string, Profile, Task<IResult>> work)
    {
        string env = http.Request.Host.Host.StartsWith("apisandbox.", StringComparison.OrdinalIgnoreCase) ? "pruebas" : "produccion";
        var profile = profiles[env];
        string header = http.Request.Headers.Authorization.ToString(), credentials = null;
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); } catch (FormatException) { }
        if (credentials != profile.User + ":" + profile.Password)
        {
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"Facturama\"";
            return Error(401, "Authorization has been denied for this request.");
        }
        return await work(env, profile);
    }

    static IResult Ok(object value, int status = 200) => Results.Text(JsonSerializer.Serialize(value, Json), "application/json; charset=utf-8", Encoding.UTF8, status);

    static IResult Error(int status, string message, Dictionary<string, string[]> modelState = null) => Ok(new { Message = message, ModelState = modelState }, status);

    static string FormatDate(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    static IResult TaxEntity(string env, Profile p)
    {
        var csd = p.Csd ? csds[env] : null;
        return Ok(new
        {
            p.Rfc, p.TaxName, p.FiscalRegime,
            IssuedIn = new { p.ZipCode }, TaxAddress = new { p.ZipCode },
            Csd = csd == null ? null : new
            {
                Certificate = Convert.ToBase64String(csd.RawData),
                PrivateKey = Convert.ToBase64String(csd.GetRSAPrivateKey().ExportEncryptedPkcs8PrivateKey(p.CsdPassword,
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10000)))
            }
        });
    }

    static async Task<IResult> Stamp(HttpContext http, string env, Profile p)
    {
        Request r;
        try { r = await JsonSerializer.DeserializeAsync<Request>(http.Request.Body, Json); }
        catch (JsonException e) { return Error(400, "The request is invalid.", new() { ["request"] = new[] { e.Message } }); }
        var errors = new Dictionary<string, string[]>();
        if (r == null) return Error(400, "The request is invalid.");
        // This stub stamps only ingreso (I) comprobantes. The real Facturama API also stamps other
        // CFDI types, such as egreso, traslado, pago and nómina.
        if (r.CfdiType != "I") errors["CfdiType"] = new[] { "Sólo se admite el tipo de comprobante I (ingreso)." };
        // This stub checks only the shape of the receiver's RFC. CFDI 4.0 stamping also checks the
        // receiver's RFC, name, tax zip code and regime against SAT's records and rejects a
        // mismatch.
        if (r.Receiver == null || r.Receiver.Rfc == null || !RfcPattern.IsMatch(r.Receiver.Rfc)) errors["Receiver.Rfc"] = new[] { "El RFC del receptor no es válido." };
        if (r.Items == null || r.Items.Count == 0) errors["Items"] = new[] { "El CFDI debe tener al menos un concepto." };
        if (!p.Csd) errors["Csd"] = new[] { "El emisor no tiene un CSD cargado." };
        if (errors.Count > 0) return Error(400, "The request is invalid.", errors);
        int decimals = Math.Clamp(r.Decimals, 0, 6);
        decimal Sum(Func<Item, decimal> f) => Math.Round(r.Items.Sum(i => i == null ? 0m : f(i)), decimals, MidpointRounding.AwayFromZero);
        lock (gate)
        {
            var store = stores[env];
            var now = DateTime.Now;
            var c = new Cfdi
            {
                Id = AccessTokens.RandomCode(18), Uuid = Guid.NewGuid().ToString("D").ToUpperInvariant(), Serie = r.Serie,
                Folio = r.Folio ?? (store.Values.Where(x => x.Serie == r.Serie).Select(x => long.TryParse(x.Folio, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture),
                OrderNumber = r.OrderNumber, Date = FormatDate(now), StampDate = FormatDate(now), Status = "active",
                Subtotal = Sum(i => i.Subtotal), Discount = Sum(i => i.Discount), Total = Sum(i => i.Total),
                IssuerRfc = p.Rfc, IssuerName = p.TaxName, IssuerRegime = p.FiscalRegime, Request = r
            };
            c.Xml = BuildXml(c, csds[env], decimals);
            c.Pdf = Convert.ToBase64String(BuildPdf(c));
            Save(env, c);
            return Ok(Reply(c), 201);
        }
    }

    static object Reply(Cfdi c) => new
    {
        c.Id, c.Uuid, c.Serie, c.Folio, c.Date, c.OrderNumber, c.Status, CfdiType = "I", c.Subtotal, c.Discount, c.Total,
        Issuer = new { Rfc = c.IssuerRfc, TaxName = c.IssuerName },
        Receiver = new { c.Request.Receiver.Rfc, c.Request.Receiver.Name },
        Complement = new { TaxStamp = new { c.Uuid, Date = c.StampDate, SatCertNumber, RfcProvCertif = PacRfc } }
    };

    static IResult Find(string env, string id, string type, Func<Cfdi, IResult> then)
    {
        // This stub looks up only issued CFDIs. The real API also accepts other type values on
        // this route, such as received and payroll.
        if (!string.IsNullOrEmpty(type) && !type.Equals("issued", StringComparison.OrdinalIgnoreCase)) return Error(400, "Sólo se consultan CFDI emitidos (type=issued).");
        lock (gate)
            return id != null && stores[env].TryGetValue(id, out var c) ? then(c) : Error(404, "No se encontró el CFDI " + id + ".");
    }

    static IResult Search(IQueryCollection q, string env)
    {
        string order = q["orderNumber"], type = q["type"];
        if (!string.IsNullOrEmpty(type) && !type.Equals("issued", StringComparison.OrdinalIgnoreCase)) return Error(400, "Sólo se consultan CFDI emitidos (type=issued).");
        int page = int.TryParse(q["page"], out var n) && n > 0 ? n : 0;
        lock (gate)
            return Ok(stores[env].Values.Where(c => string.IsNullOrEmpty(order) || c.OrderNumber == order).OrderByDescending(c => c.Date)
                .Skip(page * 50).Take(50).Select(Reply).ToList());
    }

    static IResult Download(Cfdi c, string format, Profile p)
    {
        byte[] content; string type;
        switch (format.ToLowerInvariant())
        {
            case "xml": content = Encoding.UTF8.GetBytes(c.Xml); type = "application/xml"; break;
            case "pdf": content = Convert.FromBase64String(c.Pdf); type = "application/pdf"; break;
            case "html": content = Encoding.UTF8.GetBytes(BuildHtml(c)); type = "text/html"; break;
            default: return Error(400, "Formato no soportado: " + format + ".");
        }
        return Ok(new { ContentEncoding = "base64", ContentType = type, ContentLength = content.Length, Content = Convert.ToBase64String(content) });
    }

    static IResult Cancel(HttpContext http, string env, Cfdi c, Profile p)
    {
        string motive = http.Request.Query["motive"], replacement = http.Request.Query["uuidReplacement"];
        if (motive is not ("01" or "02" or "03" or "04")) return Error(400, "The request is invalid.", new() { ["motive"] = new[] { "El motivo debe ser 01, 02, 03 o 04." } });
        if (motive == "01" && (string.IsNullOrEmpty(replacement) || !UuidPattern.IsMatch(replacement) || replacement.Equals(c.Uuid, StringComparison.OrdinalIgnoreCase)))
            return Error(400, "The request is invalid.", new() { ["uuidReplacement"] = new[] { "El motivo 01 requiere el UUID del CFDI que sustituye a éste." } });
        if (c.Cancellation == null)
        {
            // This stub cancels at once on the first call, with an acuse that always says
            // cancelled without acceptance. Under SAT's rules, some CFDIs stay pending until the
            // receiver accepts the cancellation. A repeated call returns the stored cancellation
            // unchanged, even if it gives a different motive.
            var now = DateTime.Now;
            var acuse = new XElement("Acuse", new XAttribute("Fecha", FormatDate(now)), new XAttribute("RfcEmisor", c.IssuerRfc),
                new XElement("Folios", new XElement("UUID", c.Uuid), new XElement("EstatusUUID", "201"), new XElement("Motivo", motive),
                    string.IsNullOrEmpty(replacement) ? null : new XElement("FolioSustitucion", replacement.ToUpperInvariant())),
                new XElement("EstatusCancelacion", "Cancelado sin aceptación"));
            c.Cancellation = new Cancellation { Motive = motive, UuidReplacement = replacement, RequestDate = FormatDate(now), ResponseDate = FormatDate(now),
                ExpirationDate = FormatDate(now.AddDays(3)), Acuse = Convert.ToBase64String(Encoding.UTF8.GetBytes(acuse.ToString(SaveOptions.DisableFormatting))) };
            c.Status = "canceled";
            Save(env, c);
        }
        var cancellation = c.Cancellation;
        return Ok(new { Status = "canceled", c.Uuid, cancellation.RequestDate, cancellation.ResponseDate, cancellation.ExpirationDate, AcuseXmlBase64 = cancellation.Acuse });
    }

    static IResult Mail(HttpContext http, string env, Cfdi c)
    {
        var q = http.Request.Query;
        string to = q["Email"];
        try { if (string.IsNullOrWhiteSpace(to) || new MailAddress(to).Address != to) throw new FormatException(); }
        catch (FormatException) { return Error(400, "El correo " + to + " no es válido."); }
        string subject = string.IsNullOrWhiteSpace(q["Subject"]) ? "CFDI " + c.Serie + c.Folio : q["Subject"].ToString();
        string name = c.IssuerRfc + "_" + c.Serie + c.Folio + "_" + c.Uuid;
        // This stub sends no e-mail. It appends the message, with the XML and PDF as base64
        // attachments, as one JSON line to the outbox file. The real service delivers the CFDI to
        // the given address.
        Program.Outbox(new
        {
            service = "facturama", time = DateTime.UtcNow.ToString("o"), host = http.Request.Host.Host, CfdiId = c.Id, c.Uuid, c.Serie, c.Folio, to, subject,
            comments = q["Comments"].ToString(), issuerEmail = q["IssuerEmail"].ToString(), includePayBtn = q["IncludePayBtn"] == "true",
            attachments = new[] { new { name = name + ".xml", content = Convert.ToBase64String(Encoding.UTF8.GetBytes(c.Xml)) }, new { name = name + ".pdf", content = c.Pdf } }
        });
        return Ok(new { success = true, msj = "El CFDI " + c.Serie + c.Folio + " se envió a " + to + "." });
    }

    static void Save(string env, Cfdi c)
    {
        stores[env][c.Id] = c;
        AccessService.SaveState(Path.Combine("facturama", env, c.Id + ".json"), c);
    }

    static X509Certificate2 LoadCsd(string env, Profile p)
    {
        string path = Path.Combine(Program.StateDir, "facturama", env + "-" + p.Rfc + "-csd.pfx");
        // When no PFX exists, this stub makes a self-signed certificate and saves it for later
        // runs. A real CSD is issued by SAT's certificate authority, so seals made with this key
        // do not verify against SAT.
        if (!File.Exists(path))
        {
            using var rsa = RSA.Create(2048);
            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName(p.TaxName); name.AddOrganizationName(p.TaxName); name.Add("2.5.4.45", p.Rfc);
            var request = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // SAT certificate numbers are 20 digits, carried as the ASCII bytes of the serial number.
            byte[] serial = Encoding.ASCII.GetBytes("300010000007" + RandomNumberGenerator.GetInt32(10000000, 99999999));
            using var cert = request.Create(name.Build(), X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1), DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(4), serial);
            File.WriteAllBytes(path, cert.CopyWithPrivateKey(rsa).Export(X509ContentType.Pkcs12));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
    }

    static string Money(decimal v, int d) => Math.Round(v, d, MidpointRounding.AwayFromZero).ToString("F" + d, CultureInfo.InvariantCulture);
    static XAttribute A(string name, object value) => value == null || value is string s && s.Length == 0 ? null : new XAttribute(name, value);
    static string TaxCode(string name) => (name ?? "").ToUpperInvariant() switch { "ISR" => "001", "IVA" => "002", "IEPS" => "003", _ => name ?? "" };

    static XElement TaxLine(string element, Tax t, int d) => new(Cfd + element, new XAttribute("Base", Money(t.Base, d)), new XAttribute("Impuesto", TaxCode(t.Name)),
        new XAttribute("TipoFactor", t.IsQuota ? "Cuota" : "Tasa"), new XAttribute("TasaOCuota", t.Rate.ToString("F6", CultureInfo.InvariantCulture)), new XAttribute("Importe", Money(t.Total, d)));

    static string BuildXml(Cfdi c, X509Certificate2 csd, int d)
    {
        var r = c.Request;
        var taxes = r.Items.Where(i => i?.Taxes != null).SelectMany(i => i.Taxes).Where(t => t != null).ToList();
        var transfers = taxes.Where(t => !t.IsRetention).GroupBy(t => (TaxCode(t.Name), t.IsQuota, t.Rate))
            .Select(g => new Tax { Name = g.First().Name, IsQuota = g.Key.IsQuota, Rate = g.Key.Rate, Base = g.Sum(t => t.Base), Total = g.Sum(t => t.Total) }).ToList();
        var withheld = taxes.Where(t => t.IsRetention).GroupBy(t => TaxCode(t.Name)).ToList();
        string noCert = Encoding.ASCII.GetString(csd.SerialNumberBytes.ToArray());
        var root = new XElement(Cfd + "Comprobante",
            new XAttribute(XNamespace.Xmlns + "cfdi", Cfd), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(Xsi + "schemaLocation", "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd"),
            new XAttribute("Version", "4.0"), A("Serie", c.Serie), A("Folio", c.Folio), new XAttribute("Fecha", c.Date), A("FormaPago", r.PaymentForm),
            new XAttribute("NoCertificado", noCert), A("CondicionesDePago", r.PaymentConditions), new XAttribute("SubTotal", Money(c.Subtotal, d)),
            c.Discount > 0 ? new XAttribute("Descuento", Money(c.Discount, d)) : null, A("Moneda", r.Currency),
            r.CurrencyExchangeRate.HasValue ? new XAttribute("TipoCambio", r.CurrencyExchangeRate.Value.ToString(CultureInfo.InvariantCulture)) : null,
            new XAttribute("Total", Money(c.Total, d)), new XAttribute("TipoDeComprobante", r.CfdiType), A("Exportacion", r.Exportation),
            A("MetodoPago", r.PaymentMethod), A("LugarExpedicion", r.ExpeditionPlace),
            r.GlobalInformation == null ? null : new XElement(Cfd + "InformacionGlobal", A("Periodicidad", r.GlobalInformation.Periodicity),
                A("Meses", r.GlobalInformation.Months), new XAttribute("Año", r.GlobalInformation.Year)),
            r.Relations?.Cfdis == null ? null : new XElement(Cfd + "CfdiRelacionados", A("TipoRelacion", r.Relations.Type),
                r.Relations.Cfdis.Where(x => x != null).Select(x => new XElement(Cfd + "CfdiRelacionado", A("UUID", x.Uuid)))),
            new XElement(Cfd + "Emisor", new XAttribute("Rfc", c.IssuerRfc), new XAttribute("Nombre", c.IssuerName), new XAttribute("RegimenFiscal", c.IssuerRegime)),
            new XElement(Cfd + "Receptor", A("Rfc", r.Receiver.Rfc), A("Nombre", r.Receiver.Name), A("DomicilioFiscalReceptor", r.Receiver.TaxZipCode),
                A("ResidenciaFiscal", r.Receiver.TaxResidence), A("NumRegIdTrib", r.Receiver.TaxRegistrationNumber),
                A("RegimenFiscalReceptor", r.Receiver.FiscalRegime), A("UsoCFDI", r.Receiver.CfdiUse)),
            new XElement(Cfd + "Conceptos", r.Items.Where(i => i != null).Select(i => new XElement(Cfd + "Concepto",
                A("ClaveProdServ", i.ProductCode), A("NoIdentificacion", i.IdentificationNumber), new XAttribute("Cantidad", i.Quantity.ToString(CultureInfo.InvariantCulture)),
                A("ClaveUnidad", i.UnitCode), A("Unidad", i.Unit), A("Descripcion", i.Description), new XAttribute("ValorUnitario", i.UnitPrice.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("Importe", Money(i.Subtotal, d)), i.Discount > 0 ? new XAttribute("Descuento", Money(i.Discount, d)) : null, A("ObjetoImp", i.TaxObject),
                i.Taxes == null || i.Taxes.Count == 0 ? null : new XElement(Cfd + "Impuestos",
                    i.Taxes.Any(t => !t.IsRetention) ? new XElement(Cfd + "Traslados", i.Taxes.Where(t => !t.IsRetention).Select(t => TaxLine("Traslado", t, d))) : null,
                    i.Taxes.Any(t => t.IsRetention) ? new XElement(Cfd + "Retenciones", i.Taxes.Where(t => t.IsRetention).Select(t => TaxLine("Retencion", t, d))) : null)))),
            taxes.Count == 0 ? null : new XElement(Cfd + "Impuestos",
                withheld.Count > 0 ? new XAttribute("TotalImpuestosRetenidos", Money(withheld.Sum(g => g.Sum(t => t.Total)), d)) : null,
                transfers.Count > 0 ? new XAttribute("TotalImpuestosTrasladados", Money(transfers.Sum(t => t.Total), d)) : null,
                withheld.Count > 0 ? new XElement(Cfd + "Retenciones", withheld.Select(g => new XElement(Cfd + "Retencion", new XAttribute("Impuesto", g.Key), new XAttribute("Importe", Money(g.Sum(t => t.Total), d))))) : null,
                transfers.Count > 0 ? new XElement(Cfd + "Traslados", transfers.Select(t => TaxLine("Traslado", t, d))) : null));
        // The seal signs the Comprobante attribute values in document order (a simplified original chain).
        string chain = "||" + string.Join("|", root.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None).Select(a => a.Value)) + "||";
        string seal = Convert.ToBase64String(csd.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(chain), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        root.Add(new XAttribute("Sello", seal), new XAttribute("Certificado", Convert.ToBase64String(csd.RawData)));
        // The stamp this stub writes has no SelloSAT attribute, which the TimbreFiscalDigital 1.1
        // schema requires. The stub reuses the issuer's seal as SelloCFD and does not sign the
        // stamp itself.
        root.Add(new XElement(Cfd + "Complemento", new XElement(Tfd + "TimbreFiscalDigital",
            new XAttribute(XNamespace.Xmlns + "tfd", Tfd), new XAttribute(Xsi + "schemaLocation", "http://www.sat.gob.mx/TimbreFiscalDigital http://www.sat.gob.mx/sitio_internet/cfd/TimbreFiscalDigital/TimbreFiscalDigitalv11.xsd"),
            new XAttribute("Version", "1.1"), new XAttribute("UUID", c.Uuid), new XAttribute("FechaTimbrado", c.StampDate), new XAttribute("RfcProvCertif", PacRfc),
            new XAttribute("SelloCFD", seal), new XAttribute("NoCertificadoSAT", SatCertNumber))));
        return new XDeclaration("1.0", "utf-8", null) + "\n" + root.ToString(SaveOptions.DisableFormatting);
    }

    static List<string> Lines(Cfdi c)
    {
        var r = c.Request;
        var lines = new List<string>
        {
            "Factura (CFDI 4.0) " + c.Serie + c.Folio,
            "Emisor: " + c.IssuerName + "   RFC: " + c.IssuerRfc + "   Régimen fiscal: " + c.IssuerRegime,
            "Lugar de expedición: " + r.ExpeditionPlace + "   Fecha: " + c.Date,
            "Receptor: " + r.Receiver.Name + "   RFC: " + r.Receiver.Rfc,
            "Uso CFDI: " + r.Receiver.CfdiUse + "   Régimen: " + r.Receiver.FiscalRegime + "   C.P.: " + r.Receiver.TaxZipCode,
            "Forma de pago: " + r.PaymentForm + "   Método de pago: " + r.PaymentMethod + "   Moneda: " + r.Currency,
            "Folio fiscal (UUID): " + c.Uuid,
            "",
            "Cantidad   Unidad   Descripción   Valor unitario   Importe"
        };
        var items = r.Items.Where(i => i != null).ToList();
        foreach (var i in items.Take(28))
            lines.Add(i.Quantity.ToString("0.###", CultureInfo.InvariantCulture) + "   " + i.UnitCode + "   " + Cut(i.Description, 50) + "   " +
                i.UnitPrice.ToString("0.00####", CultureInfo.InvariantCulture) + "   " + i.Total.ToString("0.00", CultureInfo.InvariantCulture));
        if (items.Count > 28) lines.Add("... y " + (items.Count - 28) + " conceptos más (ver XML).");
        lines.AddRange(new[] { "", "Subtotal: " + c.Subtotal.ToString("0.00", CultureInfo.InvariantCulture) + "   Descuento: " + c.Discount.ToString("0.00", CultureInfo.InvariantCulture)
            + "   Total: " + c.Total.ToString("0.00", CultureInfo.InvariantCulture) + " " + r.Currency,
            "Fecha de timbrado: " + c.StampDate + "   Certificado SAT: " + SatCertNumber + "   RFC PAC: " + PacRfc,
            c.Status == "canceled" ? "CANCELADO" : "Este documento es una representación impresa de un CFDI." });
        return lines;
    }

    static string Cut(string s, int n) => (s ?? "").Length <= n ? s ?? "" : s.Substring(0, n - 3) + "...";

    /// <summary>
    /// This stub builds a one-page text-only PDF and drops lines that fall off the page. It has no
    /// QR code, which SAT requires on the printed form of a CFDI.
    /// </summary>
    static byte[] BuildPdf(Cfdi c)
    {
        var text = new StringBuilder("BT\n");
        float y = 750;
        foreach (string line in Lines(c))
        {
            float size = y == 750 ? 14 : 9;
            string escaped = line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            text.Append(FormattableString.Invariant($"/F1 {size} Tf 1 0 0 1 40 {y} Tm ({escaped}) Tj\n"));
            y -= size + 7;
        }
        text.Append("ET");
        byte[] stream = Encoding.Latin1.GetBytes(text.ToString());
        var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Write(string s) { var b = Encoding.Latin1.GetBytes(s); pdf.Write(b, 0, b.Length); }
        Write("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
        };
        for (int i = 0; i < objects.Length; i++) { offsets.Add(pdf.Position); Write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n"); }
        offsets.Add(pdf.Position);
        Write("5 0 obj\n<< /Length " + stream.Length + " >>\nstream\n");
        pdf.Write(stream, 0, stream.Length);
        Write("\nendstream\nendobj\n");
        long xref = pdf.Position;
        Write("xref\n0 6\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => o.ToString("D10") + " 00000 n \n")));
        Write("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return pdf.ToArray();
    }

    static string BuildHtml(Cfdi c)
    {
        var lines = Lines(c);
        return "<!DOCTYPE html>\n<html lang=\"es\"><head><meta charset=\"utf-8\"><title>" + System.Net.WebUtility.HtmlEncode(lines[0]) + "</title></head><body>\n<h1>"
            + System.Net.WebUtility.HtmlEncode(lines[0]) + "</h1>\n" + string.Concat(lines.Skip(1).Select(l => "<p>" + System.Net.WebUtility.HtmlEncode(l) + "</p>\n")) + "</body></html>\n";
    }
}
