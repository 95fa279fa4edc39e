/*
 * Windows Forms dialogs for email-based access: recovering a forgotten password, registering and
 * verifying a personal email, and showing one-time emergency codes. The recovery and registration
 * forms work the same way. A send step asks the CorreoAcceso service to start a request and stores
 * the returned request id and resend delay. A 300 ms timer runs the resend countdown and polls
 * AccessLinkChannel for an opened link carrying a request id and code. A second step submits the
 * id with either the link's code or the typed one. A busy flag blocks closing and link pickup
 * while a call is awaited.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access;
using RenveRen.App;
using RenveRen.Services;

namespace RenveRen.UI.Forms;

/// <summary>
/// Recovers the username and sets a new password, either through an emailed request or, with the
/// emergency box checked, through an offline emergency code. On success RecoveredUsername is set
/// and DialogResult becomes OK.
/// </summary>
public sealed class EmailPasswordRecoveryForm : Form
{
    private readonly AppServices s;
    private readonly TextBox email, code, password, confirm;
    private readonly ComboBox accounts;
    private readonly Button send, save;
    private readonly Label status;
    private readonly CheckBox emergency;
    /// <summary>
    /// Started when the form is shown and stopped on close; it is not in a components container, so
    /// Dispose releases it.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 300 };
    /// <summary>
    /// Set by Send or TakeLink and cleared when the email text changes. In non-emergency mode it is
    /// what unlocks the code, password and save controls.
    /// </summary>
    private string? requestId;
    /// <summary>
    /// Code from an opened link. While set, it is submitted instead of the code box text, which
    /// then only holds a placeholder.
    /// </summary>
    private string? autoCode;
    /// <summary>
    /// UTC time before which sending again is blocked, taken from the service's RetryAfterSeconds.
    /// </summary>
    private DateTime resendAfter;
    private bool busy;
    public string RecoveredUsername { get; private set; }

    public EmailPasswordRecoveryForm(AppServices services)
    {
        s = services;
        var c = AccessFormLayout.Start(this, "Recupera tu acceso", "Escribe tu correo registrado. Te enviaremos tu usuario y una autorización para elegir una contraseña nueva.");
        ClientSize = new Size(520, 690);
        email = AccessFormLayout.Field(c, "Correo registrado", "CorreoRecuperacion");
        // Hidden until an address matches several accounts, so the user can pick which one to
        // reset.
        accounts = new() { Name = "UsuarioRecuperacion", AccessibleName = "Usuario que deseas recuperar", DropDownStyle = ComboBoxStyle.DropDownList, Visible = false, Margin = new Padding(0, 5, 0, 6) };
        AccessFormLayout.Add(c, accounts);
        send = AccessFormLayout.Button(c, "Enviar correo", "EnviarRecuperacion");
        send.Click += async (_, _) => await Send();
        code = AccessFormLayout.Field(c, "Código de autorización", "CodigoAutorizacion");
        code.Enabled = false;
        code.MaxLength = 128;
        password = AccessFormLayout.Field(c, "Contraseña nueva (mínimo 8 caracteres)", "NuevaPassword", true);
        password.Enabled = false;
        confirm = AccessFormLayout.Field(c, "Confirmar contraseña nueva", "ConfirmarPassword", true);
        confirm.Enabled = false;
        AccessFormLayout.ShowPassword(c, password, confirm);
        save = AccessFormLayout.Button(c, "Guardar contraseña", "GuardarPassword");
        save.Enabled = false;
        save.Click += async (_, _) => await Save();
        status = AccessFormLayout.Status(c);
        emergency = new() { Name = "UsarEmergencia", Text = "Usar un código de emergencia sin internet", AutoSize = true, Margin = new Padding(0, 16, 0, 4) };
        AccessFormLayout.Add(c, emergency);
        // Entering emergency mode drops any link code and hides sending, because ResetOffline
        // needs no request. Leaving it re-enables the reset fields only if a request is already
        // pending.
        emergency.CheckedChanged += (_, _) =>
        {
            autoCode = null;
            code.ReadOnly = false;
            code.Clear();
            email.Enabled = send.Visible = !emergency.Checked;
            confirm.Enabled = code.Enabled = password.Enabled = save.Enabled = emergency.Checked || requestId is not null;
            status.Text = emergency.Checked ? "Escribe uno de los códigos que guardaste al verificar tu correo." : "";
        };
        // Only edits made while the box is writable mean the user typed a code; the read-only
        // placeholder must not clear autoCode.
        code.TextChanged += (_, _) => { if (!code.ReadOnly) autoCode = null; };
        // Any started request, link code or account choice belongs to the previous address, so all
        // are discarded.
        email.TextChanged += (_, _) => { requestId = null; autoCode = null; accounts.Items.Clear(); accounts.Visible = false; };
        AccessFormLayout.Link(c, "Volver al inicio de sesión").Click += (_, _) => Close();
        AcceptButton = send;
        timer.Tick += (_, _) =>
        {
            // Remaining wait is rounded up and clamped at zero. For example, 4.2 s left shows
            // "Reenviar en 5 s", and sending stays disabled until it reaches 0.
            var wait = (int)Math.Ceiling(Math.Max(0, (resendAfter - DateTime.UtcNow).TotalSeconds));
            send.Enabled = !busy && wait == 0;
            send.Text = busy ? "Enviando…" : wait > 0 ? $"Reenviar en {wait} s" : requestId is null ? "Enviar correo" : "Reenviar correo";
            // Polling on every tick lets a link opened while the form is already visible fill it
            // in.
            TakeLink();
        };
        Shown += (_, _) => { timer.Start(); TakeLink(); email.Focus(); };
        FormClosing += (_, e) =>
        {
            // Closing is refused while a call is in flight. Otherwise the typed passwords are
            // wiped as the form closes.
            if (busy) { e.Cancel = true; return; }
            timer.Stop();
            password.Clear();
            confirm.Clear();
        };
    }

    /// <summary>
    /// With several matching accounts and none chosen, the first click only fills the account list
    /// and returns; the next click sends. When nothing is selected, user id 0 is passed. On success
    /// the reset fields unlock and Enter moves to save.
    /// </summary>
    private async Task Send()
    {
        SetBusy(true);
        status.ForeColor = UiTheme.TextoSuave;
        try
        {
            var matching = s.CorreoAcceso.Accounts(email.Text);
            if (matching.Count > 1 && accounts.SelectedItem is null)
            {
                accounts.Items.Clear();
                foreach (var account in matching) accounts.Items.Add(account);
                accounts.Visible = true;
                status.Text = "Selecciona el usuario que quieres recuperar y pulsa Enviar correo.";
                return;
            }
            var selected = accounts.SelectedItem as AccessAccount;
            var response = await s.CorreoAcceso.BeginReset(email.Text, selected?.UserId ?? 0);
            requestId = response.RequestId;
            // For example, RetryAfterSeconds of 60 keeps send disabled for a minute through the
            // timer.
            resendAfter = DateTime.UtcNow.AddSeconds(response.RetryAfterSeconds);
            autoCode = null;
            code.ReadOnly = false;
            code.Clear();
            confirm.Enabled = code.Enabled = password.Enabled = save.Enabled = true;
            AcceptButton = save;
            status.Text = response.Message + " Revisa también la carpeta de correo no deseado.";
            code.Focus();
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Peek does not remove the link, and Clear runs only after the link is accepted. As a result,
    /// links for other request kinds stay in the channel. An accepted reset link fills the email
    /// from the user's profile, stores the code and moves focus to the new password.
    /// </summary>
    private void TakeLink()
    {
        if (busy) return;
        var link = AccessLinkChannel.Peek;
        if (link is null) return;
        var request = s.CorreoAcceso.Pending(link.RequestId);
        if (request is null || request.Kind != "reset") return;
        // Unchecking runs the CheckedChanged handler, which clears autoCode and the code box, so
        // it must happen before both are set below.
        emergency.Checked = false;
        email.Text = s.CorreoAcceso.Profile(request.UserId, false)?.Email ?? "";
        requestId = link.RequestId;
        autoCode = link.Code;
        // ReadOnly goes before Text so that the code box's TextChanged handler keeps autoCode.
        code.ReadOnly = true;
        code.Text = "Autorización del enlace cargada";
        confirm.Enabled = code.Enabled = password.Enabled = save.Enabled = true;
        status.Text = "La autorización está cargada. Elige tu contraseña nueva.";
        AcceptButton = save;
        AccessLinkChannel.Clear(link);
        Activate();
        password.Focus();
    }

    private async Task Save()
    {
        SetBusy(true);
        try
        {
            // Control values are read into locals on the UI thread before the offline reset moves
            // to a thread-pool thread.
            string emergencyCode = code.Text, newPassword = password.Text, confirmation = confirm.Text;
            var saved = emergency.Checked
                ? await Task.Run(() => s.CorreoAcceso.ResetOffline(emergencyCode, newPassword, confirmation))
                : await s.CorreoAcceso.Reset(requestId!, autoCode ?? code.Text, password.Text, confirm.Text);
            RecoveredUsername = saved.Username;
            password.Clear();
            confirm.Clear();
            status.ForeColor = UiTheme.Exito;
            status.Text = "Contraseña actualizada. Tu usuario es " + RecoveredUsername + ".";
            // Busy is cleared before DialogResult closes the form; with busy still true,
            // FormClosing would cancel the close.
            SetBusy(false);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Restores or locks controls around a call. Save is enabled only in emergency mode or with a
    /// pending request. Send's state is corrected again by the next timer tick while a wait
    /// remains.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        send.Enabled = !value;
        save.Enabled = !value && (emergency.Checked || requestId is not null);
        save.Text = value ? "Guardando…" : "Guardar contraseña";
        email.Enabled = !value && !emergency.Checked;
        emergency.Enabled = !value;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Registers and verifies a personal email for the signed-in user; userId is 0 when nobody is
/// signed in. Send requests a code using the email and current password. Verify confirms it and may
/// ask for a second code. It then shows the emergency codes and returns OK.
/// </summary>
public sealed class EmailRegistrationForm : Form
{
    private readonly AppServices s;
    private readonly int userId;
    private readonly TextBox email, password, code;
    private readonly Button send, verify;
    private readonly Label status;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 300 };
    private string? requestId;
    private string? autoCode;
    private DateTime resendAfter;
    private bool busy, verified;

    public EmailRegistrationForm(AppServices services)
    {
        s = services;
        userId = s.Session.UsuarioActual?.Id ?? 0;
        var c = AccessFormLayout.Start(this, "Protege tu acceso", "Registra tu correo personal para recuperar tu usuario y contraseña cuando lo necesites. Podrás seguir trabajando sin internet.");
        var existing = s.CorreoAcceso.Profile(userId, false);
        if (!string.IsNullOrEmpty(existing?.Email)) AccessFormLayout.Add(c, new Label { Text = "Correo verificado: " + existing.Email, AutoSize = true, ForeColor = UiTheme.Exito, MaximumSize = new Size(448, 0) });
        email = AccessFormLayout.Field(c, "Correo personal", "CorreoPersonal");
        email.Text = existing?.Email ?? "";
        // verify is assigned later in the constructor, hence the null check. A new address
        // disables verification until a new code is sent.
        email.TextChanged += (_, _) => { requestId = null; autoCode = null; if (verify is not null) verify.Enabled = false; };
        password = AccessFormLayout.Field(c, "Tu contraseña actual", "PasswordActual", true);
        send = AccessFormLayout.Button(c, "Enviar código de verificación", "EnviarVerificacion");
        send.Click += async (_, _) => await Send();
        code = AccessFormLayout.Field(c, "Código recibido por correo", "CodigoCorreo");
        code.MaxLength = 128;
        code.TextChanged += (_, _) => { if (!code.ReadOnly) autoCode = null; };
        verify = AccessFormLayout.Button(c, "Verificar correo", "VerificarCorreo");
        verify.Enabled = false;
        verify.Click += async (_, _) => await Verify();
        status = AccessFormLayout.Status(c);
        AccessFormLayout.Link(c, "Continuar sin configurar por ahora").Click += (_, _) => Close();
        AcceptButton = send;
        timer.Tick += (_, _) =>
        {
            var wait = (int)Math.Ceiling(Math.Max(0, (resendAfter - DateTime.UtcNow).TotalSeconds));
            send.Enabled = !busy && wait == 0;
            send.Text = busy ? "Enviando…" : wait > 0 ? $"Reenviar en {wait} s" : requestId is null ? "Enviar código de verificación" : "Reenviar correo";
            TakeLink();
        };
        FormClosing += (_, e) =>
        {
            if (busy) { e.Cancel = true; return; }
            timer.Stop();
            password.Clear();
            // Leaving without finishing verification records a deferral, but only for a known
            // user.
            if (!verified && userId > 0) s.CorreoAcceso.Defer(userId);
        };
        Shown += (_, _) => { timer.Start(); TakeLink(); email.Focus(); };
    }

    private async Task Send()
    {
        SetBusy(true);
        status.ForeColor = UiTheme.TextoSuave;
        try
        {
            var response = await s.CorreoAcceso.BeginEmail(email.Text, password.Text);
            requestId = response.RequestId;
            resendAfter = DateTime.UtcNow.AddSeconds(response.RetryAfterSeconds);
            code.ReadOnly = false;
            code.Clear();
            autoCode = null;
            verify.Enabled = true;
            AcceptButton = verify;
            status.Text = response.Message;
            code.Focus();
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private void TakeLink()
    {
        if (busy) return;
        var link = AccessLinkChannel.Peek;
        if (link is null) return;
        var request = s.CorreoAcceso.Pending(link.RequestId);
        // Accepts only email requests belonging to this user. Unlike recovery, it waits for the
        // user to press verify.
        if (request is null || request.Kind != "email" || request.UserId != userId) return;
        email.Text = request.Email;
        requestId = link.RequestId;
        autoCode = link.Code;
        code.ReadOnly = true;
        code.Text = "Autorización del enlace cargada";
        verify.Enabled = true;
        AcceptButton = verify;
        status.Text = "El enlace está listo. Pulsa Verificar correo para continuar.";
        AccessLinkChannel.Clear(link);
        Activate();
    }

    /// <summary>
    /// Does nothing without a request. If NeedsNewEmailCode comes back, the current address was
    /// confirmed, and the same request now waits for the code sent to the new address. Otherwise
    /// verified is set, so closing no longer defers, and the emergency codes are shown modally
    /// before returning OK.
    /// </summary>
    private async Task Verify()
    {
        if (requestId is null) return;
        SetBusy(true);
        try
        {
            var saved = await s.CorreoAcceso.ConfirmEmail(requestId, autoCode ?? code.Text);
            if (saved.NeedsNewEmailCode)
            {
                code.ReadOnly = false;
                code.Clear();
                autoCode = null;
                status.Text = "Correo actual confirmado. Escribe ahora el código que enviamos a tu correo nuevo.";
                return;
            }
            verified = true;
            password.Clear();
            status.Text = "Tu correo quedó verificado.";
            using var emergencyCodes = new EmergencyCodesForm(saved.EmergencyCodes);
            emergencyCodes.ShowDialog(this);
            // Busy is cleared before DialogResult so FormClosing does not cancel the close.
            SetBusy(false);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        send.Enabled = !value;
        verify.Enabled = !value && requestId is not null;
        email.Enabled = !value;
        password.Enabled = !value;
        verify.Text = value ? "Verificando…" : "Verificar correo";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Shows the codes one per line in a read-only box, with a null array giving an empty box. Offers
/// copying to the clipboard and saving to a text file with a header line.
/// </summary>
public sealed class EmergencyCodesForm : Form
{
    public EmergencyCodesForm(string[] codes)
    {
        var c = AccessFormLayout.Start(this, "Guarda tus códigos", "Estos códigos te permiten cambiar tu contraseña sin internet. Cada uno sirve una sola vez. Guárdalos en un lugar seguro, fuera de esta computadora.");
        var text = new TextBox { Name = "CodigosEmergencia", AccessibleName = "Códigos de emergencia", Text = string.Join(Environment.NewLine, codes ?? []), Multiline = true, ReadOnly = true, Height = 238, Font = new Font("Consolas", 9F), ScrollBars = ScrollBars.Vertical };
        AccessFormLayout.Add(c, text);
        AccessFormLayout.Add(c, new Label { Text = "Se muestran solo ahora. Al generar nuevos códigos, los anteriores dejan de funcionar.", AutoSize = true, MaximumSize = new Size(448, 0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0, 12, 0, 5) });
        var copy = AccessFormLayout.Button(c, "Copiar códigos", "CopiarCodigos");
        // Any clipboard failure falls back to asking the user to select and copy by hand.
        copy.Click += (_, _) => { try { Clipboard.SetText(text.Text); copy.Text = "Códigos copiados"; } catch { MessageBox.Show("Selecciona y copia los códigos del recuadro."); } };
        AccessFormLayout.Link(c, "Guardar en un archivo").Click += (_, _) =>
        {
            using var save = new SaveFileDialog { Filter = "Texto (*.txt)|*.txt", FileName = "Codigos-de-emergencia-RenveRen.txt" };
            if (save.ShowDialog(this) == DialogResult.OK)
                try { File.WriteAllText(save.FileName, "Códigos de emergencia de RenveRen. Cada código sirve una vez." + Environment.NewLine + Environment.NewLine + text.Text); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
        };
        var done = AccessFormLayout.Button(c, "Ya los guardé", "CerrarCodigos");
        // The button's DialogResult closes the modal dialog with OK, with no click handler needed.
        done.DialogResult = DialogResult.OK;
        AcceptButton = done;
    }
}
