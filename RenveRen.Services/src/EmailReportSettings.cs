/*
 * Defines the email-report settings and history records, two first-run drafts of the email and
 * cloud choices, and the service that creates the first account. FirstRunService validates the
 * owner's data, hashes the password and optional PIN, then in one serializable transaction inserts
 * the first user and writes business data and draft choices as key/value rows in configuracion.
 * The drafts validate in their constructors, so a stored draft is only usable when its saved
 * values pass the same checks again. Each draft's static Read rebuilds it from configuration and
 * returns null instead of throwing when the saved values are absent or invalid.
 */
using System;
using System.Data;
using RenveRen.Core;
using RenveRen.Core.Interfaces;
using RenveRen.Licensing;

namespace RenveRen.Services;

/// <summary>
/// Mutable settings bag: new instances start with cuts, daily and alerts on, weekly off and Hour 8.
/// </summary>
public sealed class EmailReportSettings
{
    public bool Enabled { get; set; }
    public string? ClientId { get; set; }
    public string? BranchId { get; set; }
    public string? DatabaseId { get; set; }
    public string? Business { get; set; }
    public string? Branch { get; set; }
    public string? Email { get; set; }
    public string? PrimaryMachine { get; set; }
    public bool Cuts { get; set; } = true;
    public bool Daily { get; set; } = true;
    public bool Weekly { get; set; }
    public bool Alerts { get; set; } = true;
    public int Hour { get; set; } = 8;
    public string? LastDay { get; set; }
    public int LastCut { get; set; }
    public string? LastWeek { get; set; }
}

/// <summary>
/// Plain record of one report delivery: its kind, period, state, attempt count and last error text.
/// </summary>
public sealed class EmailReportHistory
{
    public string? Id { get; set; }
    public string? Kind { get; set; }
    public string? Period { get; set; }
    public string? State { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
}

/// <summary>
/// Guarda localmente la elección inicial de Informes por correo hasta que se asocie a la
/// cuenta verificada de la sucursal. No almacena resúmenes, contraseñas ni tokens.
/// </summary>
public sealed class EmailReportSetupDraft
{
    public const string EmailKey = "inicio.informes.correo-borrador";
    public const string BranchKey = "inicio.informes.sucursal-borrador";
    public const string ChoiceKey = "inicio.informes.eleccion";
    public string Email { get; }
    public string Branch { get; }
    public EmailReportSetupDraft(string email, string branch)
    {
        // Email normalization is delegated to EmailAccessService; Read treats an ArgumentException
        // from this constructor as no draft.
        Email = EmailAccessService.NormalizeEmail(email);
        Branch = (branch ?? "").Trim();
        // Branch must be 1–100 characters after trimming and contain no control characters, so "
        // Centro " is stored as "Centro".
        if (Branch.Length == 0 || Branch.Length > 100 || System.Linq.Enumerable.Any(Branch, char.IsControl))
            throw new ArgumentException("Escribe el nombre de la sucursal (máximo 100 caracteres), por ejemplo Centro.");
    }
    /// <summary>
    /// Rebuilds the draft from the two stored keys; a blank email means no draft, and values that
    /// fail validation also yield null.
    /// </summary>
    public static EmailReportSetupDraft? Read(ConfiguracionService config)
    {
        if (string.IsNullOrWhiteSpace(config.Get(EmailKey, ""))) return null;
        try { return new EmailReportSetupDraft(config.Get(EmailKey, ""), config.Get(BranchKey, "")); }
        catch (ArgumentException) { return null; }
    }
    public static string Summary(EmailReportSettings settings, EmailReportSetupDraft? draft)
    {
        // An empty ClientId means the branch is not linked yet, so the text depends only on
        // whether a local draft exists.
        if (string.IsNullOrEmpty(settings.ClientId))
        {
            if (draft != null) return "Pendiente de verificar: " + draft.Email + " · Sucursal: " + draft.Branch + ". Abre Informes por correo para completar la autorización.";
            return "Sin configurar. Puedes añadir tu correo cuando lo necesites.";
        }
        // Once linked, the text shows the verified email and branch from settings, followed on a
        // new line by whether automatic sending is on.
        return "Correo verificado: " + settings.Email + " · Sucursal: " + settings.Branch + "\n" + (settings.Enabled ? "Envíos automáticos activados; los coordina la principal autorizada." : "Envíos automáticos desactivados. Puedes cambiar tus preferencias.");
    }
}

/// <summary>
/// Captura temporal de los servicios cloud opcionales. No marca la sucursal como conectada.
/// </summary>
public sealed class EmailServicesSetupDraft
{
    public const string ChoiceKey = "inicio.servicios.eleccion";
    public const string StateKey = "inicio.servicios.estado";
    public const string EmailKey = "inicio.servicios.correo-borrador";
    public const string BranchKey = "inicio.servicios.sucursal-borrador";
    public const string RecoveryKey = "inicio.servicios.recuperacion";
    public const string CloudKey = "inicio.servicios.nube";
    public const string CutsKey = "inicio.servicios.cortes";
    public const string DailyKey = "inicio.servicios.diario";
    public const string WeeklyKey = "inicio.servicios.semanal";
    public const string AlertsKey = "inicio.servicios.alertas";
    public const string TransfersKey = "inicio.servicios.traspasos";
    public const string BranchPurposeKey = "inicio.servicios.tipo-sucursal";
    public const string HourKey = "inicio.servicios.hora";
    public string Email { get; }
    public string Branch { get; }
    public bool Recovery { get; }
    public bool Cloud { get; }
    public bool Cuts { get; }
    public bool Daily { get; }
    public bool Weekly { get; }
    public bool Alerts { get; }
    public int Hour { get; }
    /// <summary>
    /// True when at least one report type is chosen; alerts do not count.
    /// </summary>
    public bool Reports => Cuts || Daily || Weekly;
    public bool Transfers { get; }
    public string? BranchPurpose { get; }
    /// <summary>
    /// A draft is never verified; verification happens outside this class.
    /// </summary>
    public bool IsVerified => false;

    /// <summary>
    /// Validates everything before assigning, so a constructed draft always holds a normalized
    /// email, a valid hour and an allowed purpose.
    /// </summary>
    public EmailServicesSetupDraft(string email, string branch, bool recovery, bool cloud, bool cuts, bool daily, bool weekly, bool alerts, int hour, bool transfers = false, string? branchPurpose = null)
    {
        // Transfers need the cloud, so transfers=true forces Cloud on even when cloud was passed
        // false.
        cloud |= transfers;
        // Alerts alone are not a service; at least one of recovery, cloud, cuts, daily or weekly
        // is required.
        if (!recovery && !cloud && !cuts && !daily && !weekly)
            throw new ArgumentException("Elige al menos un servicio o selecciona Omitir y empezar.");
        Email = (email ?? "").Trim().ToLowerInvariant();
        try
        {
            var parsed = new System.Net.Mail.MailAddress(Email);
            // Requiring parsed.Address to equal the input rejects forms MailAddress would accept,
            // such as a display name with angle brackets; the other checks cap length at 254, need
            // a character before '@' and forbid control and whitespace characters.
            if (parsed.Address != Email || Email.Length > 254 || Email.IndexOf('@') <= 0 || System.Linq.Enumerable.Any(Email, char.IsControl) || Email.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0) throw new FormatException();
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException) { throw new ArgumentException("Escribe un correo válido al que tengas acceso."); }
        Branch = (branch ?? "").Trim();
        // The branch may be empty only when recovery is the sole service; choosing cloud or any
        // report makes it mandatory.
        if (Branch.Length > 100 || System.Linq.Enumerable.Any(Branch, char.IsControl) || ((cloud || cuts || daily || weekly) && Branch.Length == 0)) throw new ArgumentException("Escribe el nombre de esta sucursal (máximo 100 caracteres), por ejemplo Centro.");
        if (hour < 0 || hour > 23) throw new ArgumentException("Elige una hora de envío de 0 a 23.");
        // Only null or one of the three listed purpose strings is accepted.
        if (branchPurpose != null && branchPurpose != "existing" && branchPurpose != "new-business" && branchPurpose != "new-branch") throw new ArgumentException("Elige cómo conectar esta sucursal.");
        Transfers = transfers;
        BranchPurpose = branchPurpose;
        // Alerts are kept only when a report is selected, so alerts=true with no report type
        // stores false.
        Recovery = recovery; Cloud = cloud; Cuts = cuts; Daily = daily; Weekly = weekly; Alerts = Reports && alerts; Hour = hour;
    }

    /// <summary>
    /// Returns a draft only when the stored choice is exactly "configurar" and the hour parses as
    /// an invariant-culture integer, 8 when missing.
    /// </summary>
    public static EmailServicesSetupDraft? Read(ConfiguracionService config)
    {
        if (config.Get(ChoiceKey, "") != "configurar") return null;
        if (!int.TryParse(config.Get(HourKey, "8"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var hour)) return null;
        // An empty stored purpose is turned back into null, matching the empty string that
        // SaveServicesDraft writes for null; any validation failure yields null.
        try { return new EmailServicesSetupDraft(config.Get(EmailKey, ""), config.Get(BranchKey, ""), config.GetBool(RecoveryKey, false), config.GetBool(CloudKey, false), config.GetBool(CutsKey, false), config.GetBool(DailyKey, false), config.GetBool(WeeklyKey, false), config.GetBool(AlertsKey, false), hour, config.GetBool(TransfersKey, false), string.IsNullOrEmpty(config.Get(BranchPurposeKey, "")) ? null : config.Get(BranchPurposeKey, "")); }
        catch (ArgumentException) { return null; }
    }
}

/// <summary>
/// Handles the first run: detects that no user exists yet and creates the first account together
/// with the initial configuration.
/// </summary>
public sealed class FirstRunService
{
    private readonly IDbConnectionFactory _factory;
    public FirstRunService(IDbConnectionFactory factory) { _factory = factory; }
    /// <summary>
    /// Opens a fresh connection on every read and reports true while the usuarios table is empty.
    /// </summary>
    public bool Pendiente
    {
        get
        {
            using var c = _factory.CreateOpenConnection();
            using var q = c.CreateCommand();
            q.CommandText = "SELECT COUNT(*) FROM usuarios";
            return Convert.ToInt32(q.ExecuteScalar()) == 0;
        }
    }
    /// <summary>
    /// Shortest form: no email-report draft, no cloud choice, no PIN.
    /// </summary>
    public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono) => Completar(nombre, usuario, password, negocio, direccion, telefono, null, false, null);

    /// <summary>
    /// Here a PIN is mandatory; it is checked before the shared path, which validates it again.
    /// </summary>
    public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono, string pin)
    {
        if (string.IsNullOrWhiteSpace(pin)) throw new System.ArgumentException("Escribe un PIN para esta cuenta.");
        RenveRen.Services.AuthService.ValidarPinNuevo(pin);
        Completar(nombre, usuario, password, negocio, direccion, telefono, null, false, pin);
    }

    /// <summary>
    /// Records the email-report draft and cloud choice; the services draft is stored as skipped.
    /// </summary>
    public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono, EmailReportSetupDraft? informes, bool configurarNube, string? pin = null)
        => CompletarCore(nombre, usuario, password, negocio, direccion, telefono, informes, configurarNube, null, pin);

    /// <summary>
    /// Records the services draft; the email-report choice and cloud choice are stored as skipped.
    /// </summary>
    public void Completar(string nombre, string usuario, string password, string negocio, string direccion, string telefono, EmailServicesSetupDraft? servicios)
        => CompletarCore(nombre, usuario, password, negocio, direccion, telefono, null, false, servicios, null);

    /// <summary>
    /// Shared path for every overload: all validation and password hashing run before any
    /// connection is opened, so invalid input touches no data.
    /// </summary>
    private void CompletarCore(string nombre, string usuario, string password, string negocio, string direccion, string telefono, EmailReportSetupDraft? informes, bool configurarNube, EmailServicesSetupDraft? servicios, string? pin)
    {
        if (string.IsNullOrWhiteSpace(nombre) || string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(negocio))
            throw new ArgumentException("Completa tu nombre, usuario y nombre del negocio.");
        if (PasswordRecoveryManager.EsNombreReservado(usuario))
            throw new ArgumentException("Ese nombre de usuario está reservado por el sistema.");
        // Lengths are checked on the untrimmed values, while the inserted values are trimmed.
        if (nombre.Length > 120 || usuario.Length > 80 || negocio.Length > 150 || direccion.Length > 250 || telefono.Length > 30)
            throw new ArgumentException("Revisa la longitud de los datos capturados.");
        AuthService.ValidarPasswordNueva(password);
        if (!string.IsNullOrEmpty(pin)) AuthService.ValidarPinNuevo(pin);
        RenveRen.Services.Security.PasswordHasher.CrearHash(password, out var hash, out var salt);
        using var c = _factory.CreateOpenConnection();
        // Serializable isolation makes the user count and insert below act as one step, so two
        // concurrent setups cannot both create a first user.
        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        using (var q = c.CreateCommand())
        {
            q.Transaction = tx; q.CommandText = "SELECT COUNT(*) FROM usuarios";
            // Rechecked inside the transaction because Pendiente may have been read earlier; if
            // users already exist nothing is written.
            if (Convert.ToInt32(q.ExecuteScalar()) != 0) throw new InvalidOperationException("Este sistema ya tiene usuarios. Inicia sesión con tu cuenta.");
            q.CommandText = "INSERT INTO usuarios(nombre,usuario,password_hash,salt,pin_hash,rol_id,activo,fecha_creacion) VALUES(@nombre,@usuario,@hash,@salt,@pin,1,1,@fecha)";
            // The new user gets rol_id 1 and is active; without a PIN pin_hash is NULL, and the
            // creation date is local time in sortable "s" format.
            Add(q,"@nombre",nombre.Trim());Add(q,"@usuario",usuario.Trim());Add(q,"@hash",hash);Add(q,"@salt",salt);Add(q,"@pin",string.IsNullOrEmpty(pin)?null:RenveRen.Services.Security.PasswordHasher.CrearHashAutocontenido(pin));Add(q,"@fecha",DateTime.Now.ToString("s",System.Globalization.CultureInfo.InvariantCulture));q.ExecuteNonQuery();
        }
        Save(c,tx,"negocio.nombre",negocio.Trim());Save(c,tx,"negocio.direccion",direccion.Trim());Save(c,tx,"negocio.telefono",telefono.Trim());
        // The choices are always written, "omitido" or "configurar", so later readers never see
        // them missing.
        Save(c,tx,"inicio.informes.eleccion",informes == null ? "omitido" : "configurar");
        Save(c,tx,"inicio.nube.eleccion",configurarNube?"configurar":"omitido");Save(c,tx,"respaldo.automatico","1");
        if(informes!=null){Save(c,tx,EmailReportSetupDraft.EmailKey,informes.Email);Save(c,tx,EmailReportSetupDraft.BranchKey,informes.Branch);}
        // Written inside the same transaction, so the services keys become visible together with
        // the user.
        SaveServicesDraft(c,tx,servicios);
        // The completion flag is the last row written; if any earlier step throws, disposing the
        // uncommitted transaction discards every write.
        Save(c,tx,"inicio.completado","1");
        tx.Commit();
    }
    /// <summary>
    /// Every services key is written even when the draft is null, overwriting earlier values with
    /// skipped, empty, "0" and hour 8.
    /// </summary>
    private static void SaveServicesDraft(IDbConnection c, IDbTransaction tx, EmailServicesSetupDraft? draft)
    {
        Save(c, tx, EmailServicesSetupDraft.ChoiceKey, draft == null ? "omitido" : "configurar");
        // State starts as "pendiente" for a draft; the draft itself never marks the branch as
        // connected.
        Save(c, tx, EmailServicesSetupDraft.StateKey, draft == null ? "omitido" : "pendiente");
        Save(c, tx, EmailServicesSetupDraft.EmailKey, draft?.Email ?? "");
        Save(c, tx, EmailServicesSetupDraft.BranchKey, draft?.Branch ?? "");
        Save(c, tx, EmailServicesSetupDraft.RecoveryKey, draft?.Recovery == true ? "1" : "0");
        Save(c, tx, EmailServicesSetupDraft.TransfersKey, draft?.Transfers == true ? "1" : "0");
        Save(c, tx, EmailServicesSetupDraft.BranchPurposeKey, draft?.BranchPurpose ?? "");
        Save(c, tx, EmailServicesSetupDraft.CloudKey, draft?.Cloud == true ? "1" : "0");
        Save(c, tx, EmailServicesSetupDraft.CutsKey, draft?.Cuts == true ? "1" : "0");
        Save(c, tx, EmailServicesSetupDraft.DailyKey, draft?.Daily == true ? "1" : "0");
        Save(c, tx, EmailServicesSetupDraft.WeeklyKey, draft?.Weekly == true ? "1" : "0");
        Save(c, tx, EmailServicesSetupDraft.AlertsKey, draft?.Alerts == true ? "1" : "0");
        Save(c, tx, EmailServicesSetupDraft.HourKey, (draft?.Hour ?? 8).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Add maps a null value to DBNull so nullable columns get SQL NULL; Save writes one key/value
    /// row per call with INSERT OR REPLACE inside the caller's transaction.
    /// </summary>
    private static void Add(IDbCommand q, string name, string? value){var p=q.CreateParameter();p.ParameterName=name;p.Value=value??(object)DBNull.Value;q.Parameters.Add(p);}    private static void Save(IDbConnection c,IDbTransaction tx,string key,string value){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(@k,@v)";Add(q,"@k",key);Add(q,"@v",value);q.ExecuteNonQuery();}
}
