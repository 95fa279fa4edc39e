/*
 * Guides a user through a shared cloud account. The steps are: choose an action, request an
 * emailed code with email and password, confirm the six-digit code, then either authorize this
 * installation's branch for backups or, when a recovery directory is given, restore a verified
 * backup into an empty installation. Each screen is rebuilt by Reset, which swaps in a fresh stack
 * and status label. Every button handler runs through Run, which allows one operation at a time,
 * disables inputs and turns exceptions into status text. The screens share state through fields:
 * mode picks register, reset or login, operation carries the challenge id from request to confirm,
 * and owner holds the verified reply whose token authorizes the branch and backup calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using RenveRen.App;
using RenveRen.Services;
using RenveRen.UI.Controls;

namespace RenveRen.UI.Forms
{
    /// <summary>Cuenta y autorización de la copia en la nube. Recuperar requiere una instalación nueva o vacía.</summary>
    public sealed class CloudBackupForm : Form
    {
        /// <summary>
        /// May be null. In that case AuthorizeAccount approves without asking, and authorizing a
        /// branch throws instead of linking.
        /// </summary>
        private readonly AppServices services;
        /// <summary>
        /// When set, the form works in recovery mode. ShowAccount hands the branch list to
        /// ShowRecovery, and the restore is installed into this directory only if it holds no
        /// database file yet.
        /// </summary>
        private readonly string recoveryDirectory;
        private readonly CloudBackupClient remote;
        /// <summary>
        /// When true, a successful verification closes the dialog with OK as soon as the device
        /// already has cloud state, and on opening a cached account is reused instead of asking for
        /// a code.
        /// </summary>
        private readonly bool accountOnly;
        /// <summary>
        /// Restricts the form to logging into the owner's existing account. Register becomes login
        /// unless it is an explicit migration, and the permission check switches to the session's
        /// transfer permission.
        /// </summary>
        private readonly bool existingLoginOnly;
        private readonly Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = System.Drawing.Color.FromArgb(244, 247, 250) };
        private TableLayoutPanel stack;
        private Label message;
        /// <summary>
        /// mode is "register", "reset" or "login". operation is set only between a successful code
        /// request and its confirmation. emailValue keeps the typed address across screen rebuilds
        /// and, after a request, holds the normalized address that the confirm reply must match.
        /// </summary>
        private string operation, mode, emailValue;
        /// <summary>
        /// Verified reply for the current account. Its Token authorizes every branch and backup
        /// request. It is cleared whenever the choice or login screen is rebuilt.
        /// </summary>
        private CloudReply owner;
        /// <summary>
        /// True for the whole duration of Run. While set, a second Run returns at once, the close
        /// button does nothing and FormClosing cancels.
        /// </summary>
        private bool busy;
        private TextBox email, password, confirmation, code;

        /// <summary>Cuenta verificada. No autoriza ni respalda la sucursal.</summary>
        public CloudReply VerifiedAccount { get; private set; }

        public CloudBackupForm(AppServices services = null, string recoveryDirectory = null,
            CloudBackupClient client = null, bool accountOnly = false,
            bool existingLoginOnly = false, string initialMode = null)
        {
            this.services = services;
            this.recoveryDirectory = recoveryDirectory;
            this.accountOnly = accountOnly;
            this.existingLoginOnly = existingLoginOnly;
            // Without an injected client, one is built against the fixed service base address with
            // null for its other two arguments.
            remote = client ?? new CloudBackupClient("https://respaldos-nube.example/api/v1/", null, null);
            Text = recoveryDirectory == null ? "Cuenta y nube · RenveRen" : "Recuperar mi tienda · RenveRen";
            Name = "CuentaRespaldosNube";
            Icon = UiTheme.AppIcon;

            Font = AccessStyle.Font(10F);
            ClientSize = new System.Drawing.Size(690, 700);
            MinimumSize = new System.Drawing.Size(550, 500);
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(body);
            // Preserva el correo disponible.
            emailValue = new[] { services?.Nube?.State()?.Email, services?.Config?.Get("nube.correo", ""),
                services?.Config?.Get("cuenta.compartida.correo", ""),
                services?.Config?.Get("inicio.informes.correo-borrador", "") }
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            // Closing during a network wait is refused so the operation can finish. A handler that
            // has already set DialogResult to OK may still close the form while busy.
            FormClosing += (a, e) =>
            {
                if (busy && DialogResult != DialogResult.OK)
                {
                    e.Cancel = true;
                    // Writes to whichever status label the current screen installed through Reset.
                    message.Text = "Estamos terminando la operación. Espera unos segundos antes de cerrar.";
                }
            };
            // A "reset" start wins over existingLoginOnly. Otherwise a login-only form skips the
            // choice screen.
            if (initialMode == "reset")
                ShowLogin("reset");
            else if (existingLoginOnly)
                ShowLogin("login");
            else
                ShowChoices();
            UiTheme.AjustarAlMonitor(this);
            // La caja valida primero la caché local. No presenta acceso antes de saber si ya estaba iniciada.
            if (accountOnly && initialMode != "reset")
            {
                // Cached account from the account store (argument 1). The form shows the login
                // screen first and only switches once Shown runs.
                var cached = services?.CuentaNube?.Current(1);
                if (cached != null)
                    Shown += async (a, e) =>
                    {
                        // An already linked device needs nothing more, so the cached account is
                        // returned at once. Otherwise the branch query runs inside Run.
                        // ShowVerifiedAccount is built first so that a failing ShowAccount leaves
                        // a screen with a retry button.
                        if (services.Nube.State() != null) { VerifiedAccount = cached; DialogResult = DialogResult.OK; Close(); return; }
                        await Run(() => { owner = cached; VerifiedAccount = cached; emailValue = cached.Email; mode = "login"; ShowVerifiedAccount(); return ShowAccount(); });
                    };
            }
        }

        /// <summary>
        /// Builds the whole new screen before touching body. If building throws, only the
        /// half-built stack is disposed and the old screen stays visible.
        /// </summary>
        private void Reset(string title, string description)
        {
            // Después de comprobar tiendas y cuentas, reemplazar atómicamente evita advertencias y pantalla vacía.
            var replacement = AccessStyle.Stack();
            replacement.Padding = new Padding(28);
            Label replacementMessage;
            try
            {
                AccessStyle.Add(replacement, IntegratedLogo.Create(160, 54));
                AccessStyle.Add(replacement, AccessStyle.Copy(title, 21F, true));
                AccessStyle.Add(replacement, AccessStyle.Copy(description, 10F));
                replacementMessage = AccessStyle.Copy("");
                replacementMessage.Name = "EstadoRespaldosNube";
                replacementMessage.AccessibleName = "Estado de tu cuenta de respaldos";
                AccessStyle.Add(replacement, replacementMessage);
            }
            catch { replacement.Dispose(); throw; }
            // Snapshot taken before the replacement is added, so the loop below removes only the
            // previous screen.
            var oldControls = body.Controls.Cast<Control>().ToArray();
            bool installed = false;
            // La reconstrucción cambia controles con distintas alturas. Así cambiamos contenedores y reposicionamos una sola vez.
            SuspendLayout();
            body.SuspendLayout();
            try
            {
                // stack and message are repointed before the old controls are disposed. From here
                // on Copy, Field and Button append to the new screen.
                body.Controls.Add(replacement);
                stack = replacement;
                message = replacementMessage;
                // Once the replacement sits in body, body owns it. The catch below must not
                // dispose it then, even if removing old controls fails.
                installed = true;
                foreach (Control control in oldControls)
                {
                    body.Controls.Remove(control);
                    control.Dispose();
                }
                // A rebuilt screen always starts scrolled to the top, even if the previous one was
                // scrolled down.
                body.AutoScrollPosition = System.Drawing.Point.Empty;
            }
            catch
            {
                if (!installed) replacement.Dispose();
                throw;
            }
            finally
            {
                // Resuming with a forced layout positions the new screen once instead of after
                // every added control.
                body.ResumeLayout(true);
                ResumeLayout(true);
            }
        }

        /// <summary>
        /// Appends a text label to the current screen, so it is only valid after Reset has created
        /// the stack.
        /// </summary>
        private void Copy(string text)
        {
            AccessStyle.Add(stack, AccessStyle.Copy(text));
        }

        /// <summary>
        /// Adds a bold caption and a text box below it. Secret boxes are masked and capped at 128
        /// characters, the rest at 254.
        /// </summary>
        private TextBox Field(string title, string name, bool secret = false)
        {
            AccessStyle.Add(stack, AccessStyle.Copy(title, 10F, true));
            var box = new TextBox { Name = name, AccessibleName = title, UseSystemPasswordChar = secret,
                MaxLength = secret ? 128 : 254, Dock = DockStyle.Top, Font = AccessStyle.Font(12F), Margin = new Padding(0, 0, 0, 14) };
            AccessStyle.Add(stack, box);
            return box;
        }

        /// <summary>
        /// Returns the button so callers can make it the AcceptButton. The click never calls
        /// handler directly but goes through Run for the busy lock and error display.
        /// </summary>
        private Button Button(string title, string name, Func<Task> handler, bool primary = true)
        {
            var button = AccessStyle.Action(title); button.Name = name;
            // Ancho explícito del formulario actual: evita que el escalado deje columnas nulas y botones cortados.
            button.Dock = DockStyle.Top; button.Width = 460; button.AutoSize = false; button.Height = 46;
            button.Click += async (a, e) => await Run(handler);
            // Secondary buttons only change colors. Size and behavior stay the same as the primary
            // ones.
            if (!primary) { button.BackColor = System.Drawing.Color.FromArgb(232, 239, 245);
                button.ForeColor = System.Drawing.Color.FromArgb(31, 64, 93); }
            AccessStyle.Add(stack, button); return button;
        }

        /// <summary>
        /// Registered as CancelButton so Escape triggers it, and it is ignored while an operation
        /// runs.
        /// </summary>
        private void CloseButton(string text = "Cerrar y configurar después")
        {
            var close = AccessStyle.Action(text);
            close.Name = "CerrarCuentaNube";
            close.Dock = DockStyle.Top;
            close.BackColor = System.Drawing.Color.FromArgb(232, 239, 245);
            close.ForeColor = System.Drawing.Color.FromArgb(31, 64, 93);
            close.Click += (a, e) => { if (!busy) Close(); };
            AccessStyle.Add(stack, close);
            CancelButton = close;
        }

        /// <summary>
        /// Serializes operations: a click during another operation returns without doing anything.
        /// The status shows progress first and the action may replace the whole screen.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            // The flag is set before the await, so double clicks cannot start two requests.
            if (busy) return; busy = true; UseWaitCursor = true; SetEnabled(false);
            try { message.ForeColor = UiTheme.Primario; message.Text = "Procesando…"; await action(); }
            catch (Exception ex)
            {
                // La operación puede seguir corriendo aunque el usuario cierre la forma.
                if (!IsDisposed && !Disposing)
                {
                    // The action may have rebuilt the screen, or failed partway through a Reset,
                    // so the label is recreated if the current one is gone.
                    if (message == null || message.IsDisposed)
                    {
                        message = AccessStyle.Copy("");
                        message.Name = "EstadoRespaldosNube";
                        message.AccessibleName = "Estado de tu cuenta de respaldos";
                        // Prefers the current stack and falls back to body itself if the stack is
                        // gone.
                        if (stack != null && !stack.IsDisposed) AccessStyle.Add(stack, message);
                        else { body.Controls.Add(message); message.BringToFront(); }
                    }
                    message.ForeColor = UiTheme.Peligro;
                    // Only these four exception types carry user-facing text thrown by this form's
                    // checks. Anything else gets a generic message that points to the local
                    // copies.
                    message.Text = ex is InvalidOperationException || ex is ArgumentException || ex is InvalidDataException || ex is FileNotFoundException
                        ? ex.Message : "No se pudo completar la operación. Vuelve a intentar; tus copias locales se conservan.";
                }
            }
            finally { busy = false; UseWaitCursor = false; SetEnabled(true); }
        }

        /// <summary>
        /// Re-enabling always targets the stack current at the end of the action, which may be a
        /// screen built during it.
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            // El cierre puede ocurrir durante una espera de red; ya no hay formulario ni controles que actualizar.
            if (stack == null || stack.IsDisposed)
                return;

            // Only direct children of the stack of these four input types are switched. Labels
            // keep their state.
            foreach (Control control in stack.Controls)
                if (control is Button || control is TextBox || control is ComboBox || control is CheckBox) control.Enabled = enabled;
        }

        // Autoriza cambios de cuenta/sucursal sin elevar a todo el sistema a un empleado con otro permiso.
        private bool AuthorizeAccount(string action)
        {
            // Three outcomes. The normal form prompts through PermisoHelper for configuration
            // editing. The login-only form checks the session's transfer permission silently. A
            // form without services approves.
            bool ok;
            if (services != null)
            {
                if (!existingLoginOnly)
                    ok = PermisoHelper.Asegurar(services, this, "configuracion.editar", action);
                else
                {
                    var session = services.Session;
                    ok = session != null && session.TienePermiso("traspasos.configurar");
                }
            }
            else
                ok = true;
            // A refusal returns false without throwing. The caller simply stops and this text
            // replaces "Procesando…" in the status.
            if (!ok) message.Text = existingLoginOnly
                ? "Tu usuario no tiene permiso para configurar estos traspasos. No se solicitó ningún código."
                : "Autorización cancelada. No se solicitó ni cambió la cuenta.";
            return ok;
        }

        private void ShowChoices()
        {
            // The login-only form never offers registration choices and goes straight to login.
            if (existingLoginOnly) { ShowLogin("login"); return; }
            // Clearing these stops a stale challenge or verified account from carrying over into a
            // new path.
            owner = null; operation = null;
            Reset(recoveryDirectory == null ? "Tu copia en la nube, paso a paso" : "Recupera tu tienda en este equipo",
                "Usa tu cuenta compartida para los servicios en línea. Si antes sólo tenías una cuenta de respaldos de este producto, crea expresamente la cuenta compartida con el mismo correo para conservar el vínculo. Tus usuarios y PIN locales se conservan.");
            var device = services?.Nube?.State();
            if (device != null)
                Copy("Esta tienda está vinculada a " + device.Email + " · " + device.Branch.Name + ". Inicia sesión con esa cuenta para gestionarla.");
            // With a bound owner, creating a new account is not offered, only logging in as that
            // owner.
            if (services != null && !string.IsNullOrEmpty(services.Nube.BoundAccount))
            {
                Button("Ya tengo cuenta · Iniciar sesión", "IniciarSesionNube", () => { ShowLogin("login"); return Task.CompletedTask; });
                Copy("El dueño de esta sucursal ya está definido. Iniciar sesión o recuperar la contraseña conserva esa cuenta y sus datos.");
            }
            else
            {
                Button("Crear mi cuenta compartida", "CrearCuentaNube", () => { ShowLogin("register"); return Task.CompletedTask; });
                Button("Ya tengo cuenta · Iniciar sesión", "IniciarSesionNube", () => { ShowLogin("login"); return Task.CompletedTask; }, false);
            }
            Button("Olvidé mi contraseña de cuenta", "RecuperarPasswordNube", () => { ShowLogin("reset"); return Task.CompletedTask; }, false);
            Copy("1. Crea o verifica tu cuenta.  2. Autoriza tu sucursal.  3. Consulta la copia confirmada en Respaldos.\nLas copias de otros clientes o sucursales nunca se combinan con esta tienda.");
            CloseButton();
        }

        private void ShowLogin(string selected, bool migrateLegacy = false)
        {
            // A login-only form turns "register" into "login" unless migrateLegacy is set. For
            // example ("register", false) gives "login" and ("register", true) keeps "register".
            // owner and operation are reset so a new request starts clean.
            mode = existingLoginOnly && selected == "register" && !migrateLegacy ? "login" : selected; owner = null; operation = null;
            Reset(mode == "register" ? "Crea tu cuenta compartida" : mode == "reset" ? "Recupera tu contraseña compartida" : "Entra a tu cuenta compartida",
                mode == "register" ? "Elige y confirma la contraseña de tu cuenta compartida. La verificación vincula únicamente este producto; no cambia el dueño ni el contenido de las copias anteriores."
                : mode == "reset" ? "Si ya creaste una cuenta, escribe su correo y elige una contraseña nueva. Tendrás que verificar el cambio con un código."
                : "Usa la contraseña de tu cuenta compartida. Si ya la creaste en otro de nuestros puntos de venta, puedes usarla aquí y autorizar este producto. Tu acceso local sigue funcionando con sus credenciales actuales.");
            if (existingLoginOnly) Copy("Autoriza los traspasos de esta sucursal con la cuenta del dueño que protege sus respaldos. No se cambia su vínculo ni su negocio.");
            email = Field("Correo de tu cuenta compartida", "CorreoCuentaNube");
            email.Text = emailValue;
            // Locks the address to the known owner email for login-only or already bound
            // installations. An empty remembered address stays editable.
            if (existingLoginOnly || !string.IsNullOrEmpty(services?.Nube?.BoundAccount)) { if (!string.IsNullOrEmpty(emailValue)) email.ReadOnly = true; }
            password = Field(mode == "login" ? "Tu contraseña compartida" : "Nueva contraseña compartida (mínimo 12 caracteres)",
                "PasswordCuentaNube", true);
            // Only register and reset ask for a confirmation. Setting it to null lets the later
            // confirmation?. calls skip it in login mode.
            if (mode != "login") confirmation = Field("Confirma la nueva contraseña", "ConfirmarPasswordCuentaNube", true);
            else confirmation = null;
            var show = new CheckBox { Name = "MostrarPasswordCuentaNube", Text = "Mostrar contraseña", AutoSize = true,
                Margin = new Padding(0, 0, 0, 12) };
            // One checkbox unmasks both password boxes. The confirmation is checked for null
            // because login mode has none.
            show.CheckedChanged += (a, e) => { password.UseSystemPasswordChar = !show.Checked;
                if (confirmation != null) confirmation.UseSystemPasswordChar = !show.Checked; };
            AccessStyle.Add(stack, show);
            var request = Button(mode == "register" ? "Crear cuenta y solicitar código"
                : mode == "reset" ? "Solicitar código para cambiar contraseña" : "Solicitar código para iniciar sesión",
                "SolicitarCodigoNube", async () =>
            {
                if (!AuthorizeAccount("Solicitar código de cuenta de respaldos")) return;
                // Validates by mode and returns the normalized address, which is kept for the
                // equality check against the confirm reply.
                var normalizedEmail = CloudAccountValidation.Validate(mode, email.Text, password.Text, confirmation?.Text);
                emailValue = normalizedEmail;
                // The endpoint is chosen by mode, and the password goes in both Password and
                // NewPassword so one request shape serves all three modes.
                var reply = await remote.Request("shared/account/" + mode, null,
                    new CloudAuthRequest { Email = normalizedEmail, Password = password.Text, NewPassword = password.Text });
                // A usable reply must report "challenge-requested" and an OperationId in the
                // 32-hex-digit "N" GUID format. Anything else is reported through Run and no code
                // screen appears.
                if (reply.State != "challenge-requested" || !Guid.TryParseExact(reply.OperationId, "N", out _))
                    throw new InvalidDataException("Revisa el correo, la contraseña y la opción de cuenta. No se solicitó un código válido.");
                // Passwords are cleared before leaving the screen. Only the operation id survives
                // for ShowCode.
                operation = reply.OperationId; password.Clear(); confirmation?.Clear(); ShowCode(reply.Message);
            });
            AcceptButton = request;
            // Toggles between login and reset, keeping the typed address. It also clears the
            // cached account so a later open does not reuse it.
            Button(mode == "reset" ? "Volver a iniciar sesión" : "Olvidé mi contraseña", "RecuperarDesdeLoginNube", () =>
            { emailValue = email.Text.Trim(); services?.CuentaNube?.Clear(); ShowLogin(mode == "reset" ? "login" : "reset"); return Task.CompletedTask; }, false);
            // Offered only in login mode, with an owner already bound and a session allowed to
            // edit configuration. It passes migrateLegacy so the login-only coercion does not turn
            // it back into login.
            if (mode == "login" && !string.IsNullOrEmpty(services?.Nube?.BoundAccount) && (services?.Session?.TienePermiso("configuracion.editar") ?? false))
                Button("Activar cuenta compartida con este correo", "ActivarCuentaCompartidaNube", () =>
                { emailValue = email.Text.Trim(); services.CuentaNube?.Clear(); ShowLogin("register", true); return Task.CompletedTask; }, false);
            if (mode == "register" && !string.IsNullOrEmpty(services?.Nube?.BoundAccount))
                Copy("Activa la cuenta compartida con el correo del dueño ya vinculado. Esto no cambia su propietario ni combina respaldos. Si ya la activaste, elige Iniciar sesión.");
            // The login-only form has no choice screen to return to.
            if (!existingLoginOnly) Button("Elegir otra opción", "CambiarAccionNube", () => { emailValue = email.Text.Trim(); ShowChoices(); return Task.CompletedTask; }, false);
            CloseButton();
            email.Focus();
        }

        private void ShowCode(string notice)
        {
            // The subtitle repeats the address and the mode so the user can tell which request the
            // code belongs to.
            Reset("Verifica el correo de tu cuenta", emailValue + " · " + (mode == "register" ? "Crear cuenta" : mode == "reset" ? "Cambiar contraseña" : "Iniciar sesión"));
            Copy("Solicitud de verificación preparada para esta cuenta compartida. Revisa tu correo y también Correo no deseado; la cuenta queda autorizada cuando confirmes el código.");
            if (!string.IsNullOrWhiteSpace(notice)) Copy(notice);
            // MaxLength 6 limits typing. The handler still checks trimmed length and digits
            // because pasted text can contain spaces.
            code = Field("Código de seis dígitos de RenveRen", "CodigoCuentaNube"); code.MaxLength = 6;
            var confirm = Button(mode == "reset" ? "Verificar código y guardar contraseña" : "Verificar código y continuar", "ConfirmarCodigoNube", async () =>
            {
                if (!AuthorizeAccount("Verificar cuenta de respaldos")) return;
                // The code must be exactly six ASCII digits after trimming. " 012345 " passes,
                // while "12 345" fails because the space is not a digit.
                if (operation == null || code.Text.Trim().Length != 6 || code.Text.Trim().Any(c => c < '0' || c > '9'))
                    throw new ArgumentException("Escribe los seis números del código. Si no llegó, revisa la opción de cuenta y tu correo.");
                var reply = await remote.Request("shared/account/confirm", null,
                    new CloudAuthRequest { OperationId = operation, Code = code.Text.Trim() });
                owner = reply;
                // Every field of the confirm reply is checked before use. It must be verified,
                // match the exact address that was requested, carry a token and have an "N" GUID
                // account id.
                if (owner.State != "verified" || owner.Email != emailValue || string.IsNullOrEmpty(owner.Token)
                    || !Guid.TryParseExact(owner.AccountId, "N", out _))
                    throw new InvalidDataException("La cuenta todavía no quedó verificada para este correo. Vuelve a solicitar un código.");
                // An installation already bound to another owner rejects the verified account
                // before anything is remembered.
                if (!string.IsNullOrEmpty(services?.Nube?.BoundAccount) && services.Nube.BoundAccount != owner.AccountId)
                    throw new InvalidOperationException("La cuenta no corresponde al dueño de esta sucursal. No se cambió su vínculo.");
                // The account is stored only after all checks pass.
                services?.CuentaNube?.Remember(owner, 1);
                // Cambiar la contraseña cierra sesiones en todos los equipos. Al confirmarla, dejamos a esta tienda
                // esperando como nueva principal pendiente: todavía no respalda hasta que se autorice de nuevo.
                if (mode == "reset") services?.Nube?.RequireDeviceAuthorization();
                // The challenge is spent. Clearing operation makes a repeat click fail the check
                // above instead of resending it.
                code.Clear(); operation = null;
                VerifiedAccount = owner;
                // Account-only callers finish here when the device is already linked or there are
                // no services. A password reset always continues, because the device must be
                // authorized again.
                if (accountOnly && mode != "reset" && (services == null || services.Nube.State() != null))
                    { DialogResult = DialogResult.OK; Close(); return; }
                // The fallback screen is built before the network call, so if ShowAccount throws,
                // the user keeps the retry button.
                ShowVerifiedAccount();
                await ShowAccount();
            });
            AcceptButton = confirm;
            Copy(existingLoginOnly
                ? "El código confirma el acceso a la cuenta existente del dueño. Autorizar traspasos no crea otra cuenta, no combina bases y no traslada licencias."
                : "Si aún no has creado una cuenta, vuelve y elige Crear cuenta. Para recuperar una contraseña debes usar el correo de una cuenta que ya exista. Los códigos vencen en diez minutos.");
            // Goes back to the same mode so the user can correct the address or request another
            // code.
            Button("No llegó · Revisar correo y opción de cuenta", "RevisarSolicitudNube", () => { ShowLogin(mode); return Task.CompletedTask; }, false);
            CloseButton();
        }

        /// <summary>
        /// Retry screen after verification. Its main button calls ShowAccount again with the same
        /// owner token, without a new code.
        /// </summary>
        private void ShowVerifiedAccount()
        {
            var headline = mode == "reset" ? "Contraseña cambiada · autoriza tu principal"
                : mode == "register" ? "Tu cuenta compartida ya está creada" : "Tu cuenta ya quedó verificada";
            Reset(headline, owner.Email + ". La verificación por correo terminó correctamente. Puedes continuar sin pedir otro código.");
            if (mode == "reset")
                Copy("Por seguridad, cambiar la contraseña retira las autorizaciones anteriores de los equipos de esta cuenta. Autoriza de nuevo esta computadora principal para reanudar sus copias; las otras sucursales deben autorizar su propia principal.");
            else Copy("Falta consultar las sucursales de la cuenta y autorizar esta tienda. Si la conexión se interrumpe, tu cuenta sigue creada y este botón permite volver a intentarlo.");
            Button("Consultar sucursales y continuar", "ReintentarSucursalesCuentaNube", ShowAccount);
            Button("Volver a iniciar sesión", "ReverificarCuentaNube", () => { ShowLogin("login"); return Task.CompletedTask; }, false);
            Copy("Si esta sesión vence, inicia sesión con tu contraseña compartida. Puedes consultar las copias de este producto y elegir su sucursal sin volver a crear la cuenta.");
            CloseButton("Cerrar y autorizar después");
        }

        private async Task ShowAccount()
        {
            // Uses the verified token. A reply without a branch list is treated as a failure
            // rather than an empty account.
            var reply = await remote.Request("branches", owner.Token);
            if (reply.Branches == null) throw new InvalidDataException("No se pudo consultar la lista de sucursales.");
            if (recoveryDirectory != null) { ShowRecovery(reply); return; }
            Reset(mode == "reset" ? "Contraseña cambiada · reautoriza esta principal" : "Cuenta verificada · autoriza la sucursal",
                owner.Email + (mode == "reset"
                    ? ". Las autorizaciones anteriores de los equipos se retiraron al cambiar la contraseña. Autoriza esta principal para reanudar las copias; cada otra sucursal debe autorizar la suya."
                    : ". El correo ya está verificado. Revisa la sucursal que corresponde a estos datos antes de autorizar esta computadora."));
            var boundOwner = services?.Nube?.BoundAccount;
            // A different bound owner blocks linking completely. The only way forward is logging
            // in with another account.
            if (!string.IsNullOrEmpty(boundOwner) && boundOwner != owner.AccountId)
            {
                Copy("Esta base está vinculada a otra cuenta. Entra con su dueño; no puedes combinarla con la cuenta que acabas de verificar.");
                Button("Entrar con otra cuenta", "CambiarCuentaNube", () => { ShowLogin("login"); return Task.CompletedTask; });
                CloseButton();
                return;
            }
            var branches = new ComboBox { Name = "SucursalCuentaNube", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 14), Font = AccessStyle.Font(11F) };
            var database = services?.Nube?.DatabaseId();
            // Only branches whose DatabaseId equals this installation's are offered, so another
            // database is never linked to this data.
            var sameBase = reply.Branches.Where(b => b.DatabaseId == database).ToList();
            // The "create new branch" entry (null Value) exists only while no owner is bound.
            if (string.IsNullOrEmpty(boundOwner)) branches.Items.Add(new BranchChoice());
            foreach (var item in sameBase) branches.Items.Add(new BranchChoice { Value = item });
            // Auto-selects only when there is exactly one entry. An unbound installation with one
            // matching branch shows two entries and no selection, so the user must choose.
            if (branches.Items.Count == 1) branches.SelectedIndex = 0;
            AccessStyle.Add(stack, AccessStyle.Copy("Sucursal de estos datos", 10F, true));
            AccessStyle.Add(stack, branches);
            var businesses = new ComboBox { Name = "NegocioCuentaNube", DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14) };
            businesses.Items.Add(new BusinessChoice());
            // Businesses come from all branches, not only this database, grouped by BusinessId and
            // named after the first branch of each group. Entry 0 means a new business.
            foreach (var group in reply.Branches.GroupBy(b => b.BusinessId))
                businesses.Items.Add(new BusinessChoice { Id = group.Key, Name = group.First().Business });
            businesses.SelectedIndex = 0; AccessStyle.Add(stack, AccessStyle.Copy("Negocio para la sucursal nueva", 10F, true));
            AccessStyle.Add(stack, businesses);
            var business = Field("Nombre del negocio", "NombreNegocioNube");
            business.Text = services?.Config.NegocioNombre ?? "";
            var branch = Field("Nombre de la sucursal (por ejemplo Centro)", "NombreSucursalNube");
            branch.Text = services?.Config?.Get("negocio.sucursal", "") ?? "";
            // Si el equipo ya pertenece a la sucursal, no se toca su negocio ni su nombre.
            Action selection = () => { var create = (branches.SelectedItem as BranchChoice)?.Value == null;
                business.Enabled = branch.Enabled = create; businesses.Enabled = create; };
            branches.SelectedIndexChanged += (a, e) => selection();
            selection();
            Button("Autorizar esta sucursal y crear su primera copia", "AutorizarPrincipalNube", async () =>
            {
                // Linking needs the store's services. A form opened without them cannot authorize
                // a branch.
                if (services == null) throw new InvalidOperationException("Abre la autorización desde el centro de respaldos de esta tienda.");
                if (!AuthorizeAccount("Autorizar sucursal para respaldos de nube")) return;
                // A second permission prompt for backup administration follows the account check.
                // Either refusal stops silently.
                if (!PermisoHelper.Asegurar(services, this, "respaldo.administrar", "Autorizar esta computadora principal")) return;
                if (branches.SelectedItem == null) throw new ArgumentException("Elige la sucursal que corresponde a estos datos.");
                var selected = ((BranchChoice)branches.SelectedItem).Value;
                // A new branch needs both names. An existing branch ignores them.
                if (selected == null && (string.IsNullOrWhiteSpace(branch.Text) || string.IsNullOrWhiteSpace(business.Text)))
                    throw new ArgumentException("Escribe el negocio y el nombre de esta sucursal.");
                // Taking over an existing branch replaces its previous primary, so it requires an
                // explicit Yes.
                if (selected != null && MessageBox.Show(this, "Este equipo será la principal de " + selected.Business
                    + " · " + selected.Name + ". El anterior dejará de respaldar y enviar informes. ¿Continuar?",
                    "Autorizar principal", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // A null branch and null business id mean create new. Config is reloaded
                // afterwards so the form reads the values the link wrote.
                await services.Nube.Link(owner, business.Text, branch.Text, selected, (businesses.SelectedItem as BusinessChoice)?.Id);
                services.Config.Recargar();
                // The forced first backup may fail with InvalidOperationException. The outcome is
                // read from Snapshot either way.
                try { await services.Nube.Tick(true); }
                catch (InvalidOperationException) { /* El resultado se lee desde el servicio y se muestra abajo. */ }
                var current = services.Nube.Snapshot();
                // Three results: confirmed in the cloud, a local file that exists but is
                // unconfirmed, or no usable copy. Only the first uses the information icon.
                var result = current.UpToDate
                    ? "La copia local está guardada y la nube confirmó el respaldo completo actual. Puedes consultar sus fechas e historial en Respaldos."
                    : !string.IsNullOrEmpty(current.LocalPath) && File.Exists(current.LocalPath)
                        ? "La cuenta y la sucursal están autorizadas. Hay una copia local disponible, pero el respaldo actual todavía no quedó confirmado en la nube. Consulta su estado y reintenta desde Respaldos."
                        : "La cuenta y la sucursal están autorizadas, pero todavía no se confirmó una copia completa. Abre Respaldos para revisar la carpeta local y el resultado del envío.";
                MessageBox.Show(this, result, "RenveRen", MessageBoxButtons.OK,
                    current.UpToDate ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                DialogResult = DialogResult.OK; Close();
            });
            Copy("Las sucursales de otras bases no se ofrecen para vincular esta instalación. Para recuperar una de ellas usa una computadora nueva sin datos.");
            CloseButton("Cerrar y autorizar después");
        }

        /// <summary>
        /// ToString supplies the combo box text. A null Value is the "create new branch" entry.
        /// </summary>
        private sealed class BranchChoice { public CloudBranch Value; public override string ToString() =>
            Value == null ? "Crear una sucursal nueva para esta tienda" : Value.Business + " · " + Value.Name; }
        private sealed class BusinessChoice { public string Id, Name; public override string ToString() => Id == null ? "Crear un negocio nuevo" : Name; }

        /// <summary>
        /// The size uses whole kilobytes, then megabytes. 5,767,168 bytes gives 5632 KB and shows
        /// as "5.5 MB". CreatedUtc is parsed and shown in local time.
        /// </summary>
        private sealed class BackupChoice { public CloudBackup Value; public override string ToString() =>
            DateTimeOffset.Parse(Value.CreatedUtc).ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " · "
            + (Value.Bytes / 1024L / 1024D).ToString("N1") + " MB · verificada"; }

        private void ShowRecovery(CloudReply reply)
        {
            // In recovery every branch of the account is listed, because the new installation has
            // no database id to filter by.
            Reset("Cuenta verificada · elige tu tienda", owner.Email + ". Recupera una sola sucursal en esta computadora nueva. Nunca se combinan dos bases.");
            var branches = new ComboBox { Name = "SucursalRecuperarNube", DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14) };
            foreach (var branch in reply.Branches) branches.Items.Add(new BranchChoice { Value = branch });
            AccessStyle.Add(stack, AccessStyle.Copy("Negocio y sucursal", 10F, true));
            AccessStyle.Add(stack, branches);
            // La lista se consulta explícitamente para verificar el resultado antes de elegir cuál recuperar.
            var history = new ComboBox {
                Name = "CopiaRecuperarNube", DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 14) };
            AccessStyle.Add(stack, AccessStyle.Copy("Copia verificada", 10F, true));
            AccessStyle.Add(stack, history);
            // Changing branch empties the backup list, so a copy from the previously chosen branch
            // cannot be restored.
            branches.SelectedIndexChanged += (a, e) => history.Items.Clear();
            Button("Consultar copias de la sucursal elegida", "ConsultarCopiasRecuperacion", async () =>
            {
                var selected = (branches.SelectedItem as BranchChoice)?.Value;
                if (selected == null) throw new ArgumentException("Elige primero una sucursal.");
                var backups = await remote.Request("branches/" + selected.Id + "/backups", owner.Token);
                history.Items.Clear();
                foreach (var copy in backups.Backups)
                {
                    // Each listed copy must belong to the chosen branch and database. One mismatch
                    // aborts the listing with an error.
                    if (copy.BranchId != selected.Id || copy.DatabaseId != selected.DatabaseId)
                        throw new InvalidDataException("La copia no corresponde a la sucursal elegida.");
                    history.Items.Add(new BackupChoice { Value = copy });
                }
                message.Text = history.Items.Count + " copias verificadas. Elige cuál recuperar.";
            });
            Button("Recuperar esta copia en la computadora nueva", "RecuperarCopiaNube", async () =>
            {
                var selected = (branches.SelectedItem as BranchChoice)?.Value;
                var backup = (history.SelectedItem as BackupChoice)?.Value;
                // The second check ties the selected backup to the currently selected branch.
                if (selected == null || backup == null || backup.BranchId != selected.Id)
                    throw new ArgumentException("Elige una sucursal, consulta sus copias y selecciona una.");
                // Restore only proceeds into an installation without a database file, so two
                // stores are never merged.
                if (File.Exists(Path.Combine(recoveryDirectory, "renveren.db")))
                    throw new InvalidOperationException("Esta instalación ya tiene datos. Usa una instalación vacía para evitar combinarlos.");
                if (MessageBox.Show(this, "Se recuperará únicamente " + selected.Business + " · " + selected.Name
                    + ". Esta computadora será su nueva principal. ¿Continuar?", "Recuperar tienda",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                var parent = Path.GetDirectoryName(recoveryDirectory);
                // The staging folder and download live next to the target under random names, so
                // repeated attempts do not collide.
                var stage = Path.Combine(parent, ".recuperando-" + Guid.NewGuid().ToString("N"));
                var zip = Path.Combine(parent, ".descarga-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    // Order matters. Download, unpack and validate off the UI thread, link as the
                    // new primary, validate the link, and only then install and save state. A
                    // failure before installation leaves the target untouched.
                    await remote.Download(backup, owner.Token, zip);
                    await Task.Run(() => BackupPackageService.PrepareRestore(zip, stage, owner, selected));
                    var link = await remote.Request("branches/link", owner.Token,
                        new CloudLinkRequest { BranchId = selected.Id, DatabaseId = selected.DatabaseId,
                            Machine = Environment.MachineName, ReplacePrimary = true });
                    CloudBackupService.ValidateLink(link, owner, selected.DatabaseId);
                    BackupPackageService.InstallRestore(stage, recoveryDirectory);
                    CloudBackupService.SaveState(recoveryDirectory, CloudBackupService.FromLink(link, owner), null);
                    MessageBox.Show(this, "Datos recuperados. Conservamos usuarios, contraseñas y PIN. Activa este equipo, verifica de nuevo los informes y configura los sellos fiscales.",
                        "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK; Close();
                }
                finally
                {
                    // The temporary download and staging folder are removed whether the restore
                    // succeeded or threw.
                    if (File.Exists(zip)) File.Delete(zip); if (Directory.Exists(stage)) Directory.Delete(stage, true);
                }
            });
            // An account with no branches has nothing to restore here.
            Copy("Si esta cuenta no muestra sucursales, todavía no tiene una copia de nube que recuperar. Configura la nube y confirma el primer envío desde la computadora anterior.");
            CloseButton("Cerrar sin recuperar");
        }
    }
}
