/*
 * Builds a scrollable help window of cards, each pairing a short explanation with a button that
 * opens a web page, a local file, a remote-assistance program or the password-recovery dialog.
 * Every card button and the copy link run their action through Try, which turns any exception into
 * an informational message that points the user at the support portal. The executable's file
 * version is read once in the constructor and reused both in the chat query string and in the
 * information line the user can copy.
 */
using RenveRen.App;
using RenveRen.UI.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    public sealed class CentroSoporteForm : Form
    {
        /// <summary>
        /// Base support address; the chat link, the remote-assistance fallback and Try's error
        /// message are all built from it.
        /// </summary>
        const string Portal = "https://soporte.pos.example/ayuda/";
        readonly AppServices _app;
        readonly string _version;
        public CentroSoporteForm(AppServices app)
        {
            _app = app;
            var version = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            _version = version.FileMajorPart + "." + version.FileMinorPart + "." + version.FileBuildPart;
            Text = "RenveRen — Necesito ayuda";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(740, 690); MinimumSize = new System.Drawing.Size(560, 480); BackColor = AccessStyle.Soft; Font = AccessStyle.Font(10);
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var stack = AccessStyle.Stack(); stack.BackColor = AccessStyle.Soft;
            AccessStyle.Add(stack, AccessStyle.Copy("Estamos para ayudarte", 23, true));
            AccessStyle.Add(stack, AccessStyle.Copy("Cuéntanos qué necesitas. Puedes pedir ayuda sin iniciar sesión.", 10));
            // The version is escaped before being appended to the query string; this is the only
            // card passed primary true, so its button keeps the default Action styling.
            AccessStyle.Add(stack, Card("Hablemos", "Resuelve tus dudas con nuestro equipo en el chat del navegador.", "Abrir chat de soporte", () => Open(Portal + "?producto=tiendita-local&version=" + Uri.EscapeDataString(_version)), true));
            AccessStyle.Add(stack, Card("Guía de tu sistema", "Consulta cómo vender, configurar tu báscula y respaldar tu negocio.", "Abrir manual", Manual));
            // The label is chosen once at construction, while Remote looks for the executable
            // again on each click and falls back to the portal's assistance anchor.
            AccessStyle.Add(stack, Card("Asistencia remota", "Comparte tu ID de RustDesk con soporte. Tú aceptas la conexión y puedes desconectarla al terminar.", RustDeskPath() == null ? "Preparar asistencia" : "Abrir RustDesk", Remote));
            AccessStyle.Add(stack, Card("Recuperar contraseña con soporte", "Sin correo ni códigos de emergencia: genera una solicitud para soporte y pega la autorización que recibas.", "Generar solicitud", () => { using (var f = new PasswordRecoveryForm(_app)) f.ShowDialog(this); }));
            // Computed once, so the copied text reflects the session state when the form opened.
            var info = "RenveRen " + _version + " · " + Mode();
            AccessStyle.Add(stack, AccessStyle.Copy(info, 9));
            var copy = new LinkLabel { Text = "Copiar información del equipo", AutoSize = true, LinkColor = AccessStyle.Accent, Margin = new System.Windows.Forms.Padding(0, 0, 0, 12) };
            // The link text changes only after SetText succeeds; a clipboard failure goes to Try's
            // message instead.
            copy.Click += (s, e) => Try(() => { Clipboard.SetText(info); copy.Text = "Información copiada"; });
            AccessStyle.Add(stack, copy);
            panel.Controls.Add(stack);
            // Cancel result plus CancelButton lets Esc close the form the same way as the button.
            var close = new Button { Text = "Volver", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.Cancel };
            close.Click += (sender, e) => Close();
            Controls.Add(panel); Controls.Add(close); CancelButton = close;
        }
        /// <summary>
        /// Stacks a 15-point bold title, a description and a button; non-primary buttons get the
        /// soft background with accent text, and every click is routed through Try.
        /// </summary>
        Control Card(string title, string description, string action, Action clicked, bool primary = false)
        {
            var card = AccessStyle.Stack(); card.Padding = new System.Windows.Forms.Padding(20); card.Margin = new System.Windows.Forms.Padding(0, 0, 0, 14);
            AccessStyle.Add(card, AccessStyle.Copy(title, 15, true)); AccessStyle.Add(card, AccessStyle.Copy(description, 10));
            var button = AccessStyle.Action(action); if (!primary) { UiTheme.EstiloBoton(button, AccessStyle.Soft); button.ForeColor = AccessStyle.Accent; }
            button.Click += (s, e) => Try(clicked); AccessStyle.Add(card, button); return card;
        }
        string Mode()
        {
            // A missing app, session or current user all count as no session.
            if (_app == null || _app.Session == null || _app.Session.UsuarioActual == null)
                return "Sin sesión · Windows";
            return "Equipo local · Windows";
        }
        void Manual()
        {
            var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manual-de-Usuario-RenveRen.pdf");
            // A PDF shipped next to the executable wins; otherwise the web manual page is opened.
            Open(File.Exists(local) ? local : "https://www.pos.example/#manuales");
        }
        static string RustDeskPath()
        {
            // Program Files is checked before the x86 folder and the first existing file is
            // returned.
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var candidate = Path.Combine(Environment.GetFolderPath(folder), "RustDesk", "rustdesk.exe");
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
        void Remote() { Open(RustDeskPath() ?? Portal + "#asistencia"); }
        static void Open(string destination)
        {
            // Shell execution lets both file paths and URLs open in their default handlers; any
            // failure propagates to the caller's Try.
            Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
        }
        void Try(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No pudimos abrir esta opción. Puedes entrar a " + Portal + "\r\n\r\n" + ex.Message, "Centro de soporte", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
