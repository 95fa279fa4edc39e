/*
 * A form for setting up emailed branch reports. The business, branch and recipient fields are
 * prefilled from saved report settings, then a setup draft, then config or the user's profile.
 * Begin emails a code and locks those three fields. Confirm sends the six-digit code with the
 * current schedule choices. Preferences and test sends are separate actions, and a list shows the
 * send history. Every button action goes through Run, which allows one action at a time, disables
 * the inputs meanwhile and puts any exception message in the status label.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Services;

namespace RenveRen.UI.Forms;

public sealed class EmailReportsForm : Form
{
    private readonly AppServices s;
    private readonly TextBox business, branch, email, code;
    private readonly CheckBox enabled, cuts, daily, weekly, alerts;
    private readonly NumericUpDown hour;
    private readonly Label status;
    private readonly Button send, confirm, save, test, close;
    private readonly ListView history;
    /// <summary>
    /// Request id from Begin. Confirm is enabled only while it is set.
    /// </summary>
    private string? request;
    private bool busy;

    public EmailReportsForm(AppServices services)
    {
        s = services;
        Name = "InformesPorCorreo";
        var c = AccessFormLayout.Start(this, "Informes por correo",
            "La principal envía los cortes y acumulados de esta sucursal como PDF adjunto, con el logo de RenveRen y tablas por caja. Puedes recibir otras sucursales en el mismo correo; sus informes permanecen separados.");
        BackColor = c.BackColor = c.Parent.BackColor = UiTheme.Panel;
        ForeColor = c.ForeColor = UiTheme.Texto;
        c.Controls[0].ForeColor = UiTheme.Primario;
        var settings = s.Informes.Settings();
        var draft = EmailReportSetupDraft.Read(s.Config);

        business = AccessFormLayout.Field(c, "Nombre del negocio", "NegocioInformes");
        business.MaxLength = 100;
        business.Text = settings.Business ?? s.Config.NegocioNombre;

        branch = AccessFormLayout.Field(c, "Sucursal (obligatoria, por ejemplo Centro)", "SucursalInformes");
        branch.MaxLength = 100;
        // Fallback order: saved settings, then the draft, then the config key, then empty.
        branch.Text = settings.Branch ?? draft?.Branch ?? s.Config.Get("negocio.sucursal", "");

        email = AccessFormLayout.Field(c, "Correo del dueño o destinatario autorizado", "CorreoInformes");
        email.Text = settings.Email ?? draft?.Email ?? s.CorreoAcceso.Profile(s.Session.UsuarioActual!.Id, false)?.Email ?? "";
        send = AccessFormLayout.Button(c, "Enviar código para autorizar este correo", "EnviarCodigoInformes");
        send.Click += async (_, _) => await Run(async () =>
        {
            // Cleared first, so a failed Begin leaves no request and SetButtons keeps confirm
            // disabled.
            request = null;
            var response = await s.Informes.Begin(business.Text, branch.Text, email.Text);
            request = response.RequestId;
            status.Text = response.Message;
            // Confirm sends only the request id, code and choices, so edits made after sending
            // could not reach the request being verified.
            business.ReadOnly = branch.ReadOnly = email.ReadOnly = true;
        });

        code = AccessFormLayout.Field(c, "Código de seis dígitos recibido por correo", "CodigoInformes");
        code.MaxLength = 6;
        confirm = AccessFormLayout.Button(c, "Verificar y activar informes", "ConfirmarInformes");
        confirm.Enabled = false;
        confirm.Click += async (_, _) => await Run(async () =>
        {
            // The lambda runs only on click, after construction has assigned enabled, close and
            // the other fields it uses.
            await s.Informes.Confirm(request, code.Text, Choices());
            request = null;
            code.Clear();
            enabled.Checked = true;
            close.Text = close.AccessibleName = "Cerrar";
            status.Text = "Correo verificado. Esta computadora coordina los envíos para " + branch.Text + ".";
            business.ReadOnly = branch.ReadOnly = email.ReadOnly = false;
            RefreshHistory();
        });

        enabled = Check(c, "Activar envíos automáticos", "InformesActivos", settings.Enabled);
        cuts = Check(c, "Enviar cada corte al cerrar una caja", "InformesCortes", settings.Cuts);
        daily = Check(c, "Acumulado diario de todas las cajas de esta sucursal", "InformesDiarios", settings.Daily);
        weekly = Check(c, "Acumulado semanal (lunes a domingo)", "InformesSemanales", settings.Weekly);
        alerts = Check(c, "Incluir alertas de existencias y caducidad", "InformesAlertas", settings.Alerts);
        AccessFormLayout.Add(c, new Label
        {
            Text = "El diario se envía al día siguiente y el semanal el lunes. Se usa la hora local de la principal. Los pendientes continúan al volver a abrir RenveRen.",
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 12, 0, 12),
            ForeColor = UiTheme.TextoSuave
        });
        AccessFormLayout.Add(c, new Label { Text = "Hora de envío (0 a 23)", AutoSize = true });
        // Setting Value throws if settings.Hour falls outside 0 to 23.
        hour = new NumericUpDown
        {
            Name = "HoraInformes",
            AccessibleName = "Hora de envío",
            Minimum = 0,
            Maximum = 23,
            Value = settings.Hour,
            Width = 100
        };
        AccessFormLayout.Add(c, hour);
        save = AccessFormLayout.Button(c, "Guardar preferencias", "GuardarInformes");
        // A synchronous save is wrapped in a completed task so it goes through Run like the other
        // actions.
        save.Click += async (_, _) => await Run(() =>
        {
            s.Informes.SaveChoices(Choices());
            status.Text = "Preferencias guardadas.";
            return Task.CompletedTask;
        });
        test = AccessFormLayout.Button(c, "Enviar informe de prueba", "ProbarInformes");
        test.Click += async (_, _) => await Run(async () =>
        {
            await s.Informes.Test();
            status.Text = "Prueba aceptada para envío al correo verificado.";
        });
        status = AccessFormLayout.Status(c);
        status.Name = "EstadoInformes";
        status.AccessibleName = "Estado de los informes";
        // Unconfigured settings get setup guidance; otherwise the branch, the email and whether
        // IsPrimary says this machine coordinates sending.
        status.Text = settings.ClientId is null
            ? "Configura desde la principal. Verificar el correo autoriza los informes de esta sucursal."
            : "Sucursal: " + settings.Branch + " · Correo: " + settings.Email
              + "\n" + (s.Informes.IsPrimary(settings)
                ? "Este equipo coordina los envíos."
                : "Los envíos los coordina la principal autorizada.");
        AccessFormLayout.Add(c, new Label
        {
            Text = "La principal debe estar encendida y RenveRen abierto. Sin internet, los informes quedan pendientes. “Enviado” indica aceptación por el servidor de correo; revisa también spam.",
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 12, 0, 12),
            ForeColor = UiTheme.TextoSuave
        });
        history = new ListView
        {
            Name = "HistorialInformes",
            AccessibleName = "Historial de informes",
            View = View.Details,
            FullRowSelect = true,
            Height = 200,
            GridLines = true
        };
        history.Columns.Add("Informe", 75);
        history.Columns.Add("Periodo", 260);
        history.Columns.Add("Estado", 90);
        history.Columns.Add("Intentos", 60);
        history.Columns.Add("Detalle", 320);
        AccessFormLayout.Add(c, history);
        var refresh = AccessFormLayout.Button(c, "Actualizar historial", "ActualizarHistorialInformes");
        refresh.Click += (_, _) => RefreshHistory();
        close = AccessFormLayout.Button(c, settings.ClientId is null ? "Omitir y configurar después" : "Cerrar", "CerrarInformes");
        close.Click += (_, _) => Close();
        CancelButton = close;
        RefreshHistory();
        UiTheme.AjustarAlMonitor(this);
    }

    /// <summary>
    /// Snapshot of the five checkboxes and the hour, cast from decimal, as passed to Confirm and
    /// SaveChoices.
    /// </summary>
    private EmailReportSettings Choices() => new()
    {
        Enabled = enabled.Checked,
        Cuts = cuts.Checked,
        Daily = daily.Checked,
        Weekly = weekly.Checked,
        Alerts = alerts.Checked,
        Hour = (int)hour.Value
    };

    /// <summary>
    /// Clicks arriving while an action runs are ignored. Status first shows "Procesando…", then the
    /// action's own message or the exception text.
    /// </summary>
    private async Task Run(Func<Task> operation)
    {
        if (busy) return;
        busy = true;
        SetButtons(false);
        status.ForeColor = UiTheme.Primario;
        status.Text = "Procesando…";
        try { await operation(); }
        catch (Exception ex)
        {
            status.ForeColor = UiTheme.Peligro;
            status.Text = ex.Message;
        }
        finally
        {
            busy = false;
            SetButtons(true);
        }
    }

    private void SetButtons(bool value)
    {
        send.Enabled = save.Enabled = test.Enabled = value;
        // Confirm stays disabled after any action unless a request is pending.
        confirm.Enabled = value && request is not null;
        business.Enabled = branch.Enabled = email.Enabled = code.Enabled = enabled.Enabled = cuts.Enabled =
            daily.Enabled = weekly.Enabled = alerts.Enabled = hour.Enabled = value;
    }

    /// <summary>
    /// Rebuilds the list with one row per history item, with columns in header order. A background
    /// error from the report service overrides the status text, including a success message set
    /// just before.
    /// </summary>
    private void RefreshHistory()
    {
        history.Items.Clear();
        foreach (var item in s.Informes.History())
            history.Items.Add(new ListViewItem(new[]
            {
                item.Kind,
                item.Period,
                item.State,
                item.Attempts.ToString(),
                item.LastError
            }));
        if (s.Informes.LastBackgroundError is not null)
            status.Text = s.Informes.LastBackgroundError;
    }

    /// <summary>
    /// Adds the checkbox to the panel immediately, so call order sets the layout order.
    /// </summary>
    private static CheckBox Check(TableLayoutPanel panel, string text, string name, bool value)
    {
        var box = new CheckBox
        {
            Name = name,
            AccessibleName = text,
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Checked = value,
            Margin = new Padding(0, 8, 0, 3)
        };
        AccessFormLayout.Add(panel, box);
        return box;
    }
}
