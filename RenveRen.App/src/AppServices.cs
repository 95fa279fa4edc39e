/*
 * Builds every service of the application in one static call and exposes each as a read-only
 * property. Crear checks the printer, prepares the SQLite database, creates one repository per
 * area over a shared connection factory, then the services over those repositories, so services
 * given the same repository or ConfiguracionService share one instance. It then wires the
 * email-access, report, cloud, account and transfer services to each other through delegates and
 * starts a 30-second Windows Forms timer that drives their background ticks. The order matters:
 * Session and the core services must exist before IniciarServiciosCorreo, which must run before
 * IniciarTraspasos and EjecutarRespaldoAutomatico because both use Nube and the timer it creates.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using RenveRen.Core.Interfaces;
using RenveRen.Data;
using RenveRen.Data.Database;
using RenveRen.Data.Repositories;
using RenveRen.Licensing;
using RenveRen.Services;

namespace RenveRen.App
{
    /// <summary>Punto de ensamblado: crea la conexión, repositorios y servicios (inyección manual).</summary>
    public class AppServices
    {
        /// <summary>
        /// Created in IniciarServiciosCorreo and reused by IniciarTraspasos to attach its own
        /// handler; a Windows Forms timer raises Tick through the message loop of the thread that
        /// created it.
        /// </summary>
        private Timer onlineTimer;

        public IDbConnectionFactory Factory { get; private set; }
        public AuthService Auth { get; private set; }
        public PasswordRecoveryService Recuperacion { get; private set; }
        public UsuarioService Usuarios { get; private set; }
        public ProductoService Productos { get; private set; }
        public CajaService Caja { get; private set; }
        public VentaService Ventas { get; private set; }
        public ConfiguracionService Config { get; private set; }
        public ReporteService Reportes { get; private set; }
        public ProveedorService Proveedores { get; private set; }
        public CompraService Compras { get; private set; }
        public PendienteService Pendientes { get; private set; }
        public ClienteService Clientes { get; private set; }
        public PromocionService Promociones { get; private set; }
        public BackupService Backup { get; private set; }
        public MantenimientoService Mantenimiento { get; private set; }
        public AuditoriaService Auditoria { get; private set; }
        public FiscalService Fiscal { get; private set; }
        public ITicketPrinter Printer { get; private set; }  // la misma instancia que usa VentaService
        public string ErrorRespaldoAutomatico { get; private set; }
        public AppSession Session { get; private set; }

        /// <summary>
        /// Passes null for every email-access argument, so IniciarServiciosCorreo uses its built-in
        /// client, the key from the settings or the built-in key, and this computer's fingerprint.
        /// </summary>
        public static AppServices Crear(ITicketPrinter impresora)
        {
            return Crear(impresora, null, null, null, null);
        }

        /// <summary>
        /// Builds the whole object graph; each of the four email-access arguments may be null and
        /// is resolved in IniciarServiciosCorreo.
        /// </summary>
        public static AppServices Crear(ITicketPrinter impresora, EmailAccessClient accessClient, string accessMachine, string accessModulus, string accessExponent)
        {
            // Checked first, so a missing printer fails before the database is touched.
            if (impresora == null) throw new ArgumentNullException("impresora");
            AppServices s = new AppServices();
            // The location must be writable before the factory and DbInitializer open the database
            // file, and DbInitializer runs before any repository or service can query it.
            AppPaths.AsegurarUbicacionEscribible();   // asegura que la ubicación de la base de datos se pueda escribir
            s.Factory = new SqliteConnectionFactory(AppPaths.DatabasePath);
            DbInitializer.Inicializar(s.Factory);

            // Each repository is built once and handed to every service that needs it, for example
            // repoVentas goes to Ventas, Reportes and Fiscal.
            UsuarioRepository repoUsuarios = new UsuarioRepository(s.Factory);
            CategoriaRepository repoCategorias = new CategoriaRepository(s.Factory);
            ProductoRepository repoProductos = new ProductoRepository(s.Factory);
            InventarioRepository repoInventario = new InventarioRepository(s.Factory);
            CajaRepository repoCaja = new CajaRepository(s.Factory);
            VentaRepository repoVentas = new VentaRepository(s.Factory);
            ConfiguracionRepository repoConfig = new ConfiguracionRepository(s.Factory);
            AuditoriaRepository repoAuditoria = new AuditoriaRepository(s.Factory);
            ProveedorRepository repoProveedores = new ProveedorRepository(s.Factory);
            CompraRepository repoCompras = new CompraRepository(s.Factory);
            PendienteRepository repoPendientes = new PendienteRepository(s.Factory);
            ClienteRepository repoClientes = new ClienteRepository(s.Factory);
            PromocionRepository repoPromos = new PromocionRepository(s.Factory);
            MantenimientoRepository repoMant = new MantenimientoRepository(s.Factory);
            FiscalRepository repoFiscal = new FiscalRepository(s.Factory);

            s.Printer = impresora;
            // Config is created first because Recuperacion, Productos, Ventas, Reportes and Fiscal
            // all take it.
            s.Config = new ConfiguracionService(repoConfig);
            s.Auth = new AuthService(repoUsuarios);
            s.Recuperacion = new PasswordRecoveryService(repoUsuarios, s.Auth, s.Config);
            s.Usuarios = new UsuarioService(repoUsuarios);
            s.Productos = new ProductoService(repoProductos, repoCategorias, repoInventario, s.Config);
            s.Caja = new CajaService(repoCaja);
            s.Ventas = new VentaService(repoVentas, repoProductos, s.Config, s.Printer, repoPromos); // misma instancia
            s.Reportes = new ReporteService(repoVentas, s.Config);
            s.Proveedores = new ProveedorService(repoProveedores);
            s.Compras = new CompraService(repoCompras);
            s.Pendientes = new PendienteService(repoPendientes);
            s.Clientes = new ClienteService(repoClientes);
            s.Promociones = new PromocionService(repoPromos, repoProductos);
            s.Backup = new BackupService(AppPaths.DatabasePath);
            s.Mantenimiento = new MantenimientoService(repoMant);
            s.Auditoria = new AuditoriaService(repoAuditoria);
            s.Fiscal = new FiscalService(repoFiscal, repoVentas, s.Config);
            // Session must exist before IniciarServiciosCorreo, which passes it to the email,
            // report and account services, and before TransferService is built.
            s.Session = new AppSession();
            s.IniciarServiciosCorreo(accessClient, accessMachine, accessModulus, accessExponent);
            // Must follow IniciarServiciosCorreo: it reads Nube, calls CuentaCompartida and adds a
            // handler to onlineTimer, all created there.
            s.IniciarTraspasos();

            // Starts one more cloud-backup tick in the background; Crear returns without waiting
            // for it.
            s.EjecutarRespaldoAutomatico();
            return s;
        }

        /// <summary>Lanza en segundo plano la revisión del respaldo en la nube.</summary>
        public void EjecutarRespaldoAutomatico()
        {
            ErrorRespaldoAutomatico = null;
            // The task is started and not awaited, so the caller continues at once and any
            // exception stays inside the task; Nube must already be set, which Crear ensures by
            // calling IniciarServiciosCorreo first.
            Task.Run(delegate { return Nube.Tick(false); });
        }

        public EmailAccessService CorreoAcceso { get; private set; }
        public EmailReportService Informes { get; private set; }
        public CloudBackupService Nube { get; private set; }
        public AccountServicesService CuentaCompartida { get; private set; }
        public OwnerAccountSession CuentaNube { get; private set; }

        private void IniciarServiciosCorreo(EmailAccessClient client, string machine, string modulus, string exponent)
        {
            // A null client uses the built-in one, a null machine this computer's fingerprint. The
            // key comes from the arguments, else from the RENVEREN_ACCESS_* settings; with neither,
            // and without a key id, EmailAccessService keeps its own built-in key and key id.
            client = client ?? new EmailAccessClient("https://pos-servicios.example/tiendita-local-acceso/api/v1/");
            machine = machine ?? MachineFingerprint.ObtenerCodigo();
            string keyId = Environment.GetEnvironmentVariable("RENVEREN_ACCESS_KEY_ID");
            // The modulus is read from the environment only when a key id is set; a modulus passed
            // as an argument is kept either way.
            modulus = modulus ?? (string.IsNullOrEmpty(keyId) ? null : Environment.GetEnvironmentVariable("RENVEREN_ACCESS_MODULUS"));
            // The exponent falls back to a fixed default when neither the argument nor the setting
            // supplies one.
            exponent = exponent ?? Environment.GetEnvironmentVariable("RENVEREN_ACCESS_EXPONENT") ?? "AQAB";
            // The constructor is chosen by what was resolved, so a modulus passed as an argument
            // with RENVEREN_ACCESS_KEY_ID unset takes the middle branch: modulus and exponent, no
            // key id.
            CorreoAcceso = string.IsNullOrEmpty(modulus) ? new EmailAccessService(Factory, Auth, Session, Config, client, machine)
                : string.IsNullOrEmpty(keyId) ? new EmailAccessService(Factory, Auth, Session, Config, client, machine, modulus, exponent)
                : new EmailAccessService(Factory, Auth, Session, Config, client, machine, modulus, exponent, keyId);
            // The same ReportIdentity instance goes to Informes and later supplies its Retire
            // method as a delegate.
            ReportIdentity reportIdentity = new ReportIdentity(AppPaths.DatabasePath);
            // Informes and Nube get opposite flags from the same IsLocalData check on the data
            // directory.
            Informes = new EmailReportService(Factory, reportIdentity,
                new EmailReportClient("https://pos-servicios.example/tiendita-local-informes/api/v1/"), Session,
                MachineFingerprint.ObtenerCodigo(),
                !EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            Nube = new CloudBackupService(Factory, AppPaths.DataDirectory,
                typeof(AppServices).Assembly.GetName().Version.ToString(3),
                EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            // The lambda reads Nube.BoundAccount on each call, so CuentaNube sees the current
            // bound account rather than a snapshot.
            CuentaNube = new OwnerAccountSession(Session, delegate { return Nube.BoundAccount; });
            // Informes and Nube each need methods of the other, so these delegates are assigned
            // only after both objects exist; moving them above either constructor would throw a
            // null reference.
            Informes.EnsureCloudPrimary = Nube.EnsureReportPrimary;
            Informes.RetireIdentity = reportIdentity.Retire;
            Nube.ReportProof = Informes.CloudProof;
            Nube.AfterPrimaryReplacement = Informes.RetireForCloudTransfer;
            Informes.AfterVerified = Nube.EnsureReportPrimary;
            // Receives the same Auth, Config, CorreoAcceso, Informes and Nube instances; its audit
            // callback records each entry under the kind autorizacion through Auditoria.
            CuentaCompartida = new AccountServicesService(Factory, Session, Auth, Config, CorreoAcceso,
                Informes, Nube, null,
                delegate (int user, string detail) { Auditoria.Registrar(user, "autorizacion", null, null, detail); });
            // When an account is verified, the owner reply and the int mask are stored in
            // CuentaNube.
            CuentaCompartida.AccountVerified = delegate (CloudReply owner, int mask) { CuentaNube.Remember(owner, mask); };
            // Interval is in milliseconds: one tick every 30 seconds.
            onlineTimer = new Timer { Interval = 30000 };
            onlineTimer.Tick += delegate
            {
                // FlushNotifications runs directly in the Tick handler, while the report and cloud
                // ticks go to the thread pool unawaited, so a slow network call does not hold the
                // timer's thread.
                CorreoAcceso.FlushNotifications();
                Task.Run(delegate { return Informes.Tick(DateTime.Now); });
                Task.Run(delegate { return Nube.Tick(false); });
            };
            onlineTimer.Start();
            // The same three steps run once right away so the first round does not wait a full
            // interval.
            CorreoAcceso.FlushNotifications();
            Task.Run(delegate { return Informes.Tick(DateTime.Now); });
            Task.Run(delegate { return Nube.Tick(false); });
        }
        public TransferService Traspasos { get; private set; }
        private void IniciarTraspasos()
        {
            // The connection callback builds a fresh TransferConnection from Nube's current state
            // each time it is invoked.
            Traspasos = new TransferService(Factory,
                new TransferClient(null, "https://pos-servicios.example/tiendita-local-traspasos/api/v1/"),
                delegate
                {
                    var state = Nube.State();
                    // Without cloud state or without a bound branch there is no connection and the
                    // callback returns null.
                    if (state == null || state.Branch == null) return null;
                    return new TransferConnection
                    {
                        DeviceToken = state.DeviceToken,
                        Context = new Dalrarel.Access.Transfers.TransferContext
                        {
                            AccountId = state.AccountId,
                            BusinessId = state.Branch.BusinessId,
                            BusinessName = state.Branch.Business,
                            BranchId = state.Branch.Id,
                            BranchName = state.Branch.Name,
                            DatabaseId = state.Branch.DatabaseId,
                            DeviceId = state.DeviceId,
                            Generation = state.Branch.Generation
                        }
                    };
                },
                Nube.IsPrimary,
                Session);
            // Account services hand the enabling of transfers to Traspasos, forwarding the owner
            // reply and the authorization.
            CuentaCompartida.ConfigureTransfers(delegate (CloudReply owner, AccountServicesAuthorization authority)
            { return Traspasos.HabilitarDesdeCuentaAsync(owner, authority); });
            // Adds a second handler to the existing timer, so transfers tick every 30 seconds
            // alongside the other services, plus once now.
            onlineTimer.Tick += delegate { Task.Run(delegate { return Traspasos.TickAsync(); }); };
            Task.Run(delegate { return Traspasos.TickAsync(); });
        }
    }
}
