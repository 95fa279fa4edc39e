/*
 * Dialog for resetting a password in three steps. It turns a username into a request text through
 * the recovery service, shows that text read-only for copying, accepts an authorization text
 * pasted back into an editable box, and calls `Restablecer` with that text and a confirmed new
 * password. The username can also be picked from a discovery dialog. After a successful reset an
 * audit entry is written, and a failure of that entry does not affect the reported outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;

namespace RenveRen.UI.Forms
{
    public class PasswordRecoveryForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtUsuario, _txtSolicitud, _txtAutorizacion, _txtNueva, _txtConfirmar;
        private Button _btnGenerar, _btnAplicar;

        /// <summary>
        /// A null argument also falls back to "admin". The text is assigned after `ConstruirUi`
        /// because the text box is created there.
        /// </summary>
        public PasswordRecoveryForm(AppServices servicios, string usuarioInicial = "admin")
        {
            _s = servicios;
            ConstruirUi();
            _txtUsuario.Text = usuarioInicial ?? "admin";
        }

        private void ConstruirUi()
        {
            Text = "Recuperar contraseña - RenveRen";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(660, 700);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Recuperación segura de contraseña", Left = 24, Top = 18, Width = 610, Height = 32, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Primario });
            Controls.Add(new Label { Text = "1. Genera la solicitud y envíala a soporte.  2. Pega la autorización recibida.  3. Define una contraseña nueva.", Left = 24, Top = 54, Width = 610, Height = 42, ForeColor = UiTheme.TextoSuave });

            Controls.Add(new Label { Text = "Usuario", Left = 24, Top = 105, Width = 100 });
            LinkLabel btnBuscado = new LinkLabel { Text = "No recuerdo mi usuario", Left = 137, Top = 105, Width = 212, Height = 22, LinkColor = UiTheme.Primario };
            // The username field is replaced only when the discovery dialog returns OK.
            btnBuscado.Click += delegate
            {
                using (UserDiscoveryForm buscar = new UserDiscoveryForm(_s))
                {
                    if (buscar.ShowDialog(this) == DialogResult.OK) _txtUsuario.Text = buscar.NombreUsuarioSeleccionado;
                }
            };
            Controls.Add(btnBuscado);
            _txtUsuario = new TextBox { Left = 24, Top = 128, Width = 400, Height = 28, Font = new Font("Segoe UI", 11f) };
            _btnGenerar = new Button { Text = "Generar solicitud", Left = 438, Top = 125, Width = 196, Height = 34 };
            UiTheme.EstiloBoton(_btnGenerar, UiTheme.Primario);
            _btnGenerar.Click += delegate { GenerarSolicitud(); };
            Controls.Add(_txtUsuario); Controls.Add(_btnGenerar);

            Controls.Add(new Label { Text = "Solicitud para soporte", Left = 24, Top = 174, Width = 260 });
            // The request box is read-only because it is only meant to be copied, while the
            // authorization box below stays editable so it can be pasted into.
            _txtSolicitud = CajaCodigo(24, 198, 610, 105, true);
            Controls.Add(_txtSolicitud);
            Button btnCopiar = new Button { Text = "Copiar solicitud", Left = 474, Top = 309, Width = 160, Height = 30 };
            btnCopiar.Click += delegate { Copiar(_txtSolicitud.Text); };
            Controls.Add(btnCopiar);

            Controls.Add(new Label { Text = "Autorización entregada por soporte (vence en 24 horas y sólo sirve una vez)", Left = 24, Top = 355, Width = 610 });
            _txtAutorizacion = CajaCodigo(24, 380, 610, 105, false);
            Controls.Add(_txtAutorizacion);

            Controls.Add(new Label { Text = "Nueva contraseña (mínimo 8 caracteres)", Left = 24, Top = 506, Width = 300 });
            _txtNueva = new TextBox { Left = 24, Top = 530, Width = 292, Height = 30, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 11f) };
            Controls.Add(new Label { Text = "Confirmar contraseña", Left = 342, Top = 506, Width = 250 });
            _txtConfirmar = new TextBox { Left = 342, Top = 530, Width = 292, Height = 30, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 11f) };
            CheckBox chkVer = new CheckBox { Text = "Mostrar contraseñas", Left = 24, Top = 570, Width = 220 };
            // One checkbox unmasks or masks both password boxes together.
            chkVer.CheckedChanged += delegate { _txtNueva.UseSystemPasswordChar = !chkVer.Checked; _txtConfirmar.UseSystemPasswordChar = !chkVer.Checked; };
            Controls.Add(_txtNueva); Controls.Add(_txtConfirmar); Controls.Add(chkVer);

            _btnAplicar = new Button { Text = "RESTABLECER CONTRASEÑA", Left = 24, Top = 616, Width = 400, Height = 48 };
            UiTheme.EstiloBoton(_btnAplicar, UiTheme.Exito);
            _btnAplicar.Click += delegate { Aplicar(); };
            Button btnCancelar = new Button { Text = "Cancelar", Left = 438, Top = 616, Width = 196, Height = 48, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            Controls.Add(_btnAplicar); Controls.Add(btnCancelar);
            CancelButton = btnCancelar;
        }

        /// <summary>
        /// Builds a multiline, monospaced, vertically scrolling box. Read-only boxes get a light
        /// tinted background and editable ones are white, which shows the user where to paste.
        /// </summary>
        private static TextBox CajaCodigo(int x, int y, int w, int h, bool soloLectura)
        {
            return new TextBox
            {
                Left = x, Top = y, Width = w, Height = h,
                Multiline = true, ReadOnly = soloLectura,
                Font = new Font("Consolas", 9.5f), ScrollBars = ScrollBars.Vertical,
                BackColor = soloLectura ? Color.FromArgb(245, 248, 252) : Color.White
            };
        }

        private void GenerarSolicitud()
        {
            // The request text comes entirely from `CrearSolicitud`. If it throws, the previous
            // request text stays in the box and the message is shown.
            try { _txtSolicitud.Text = _s.Recuperacion.CrearSolicitud(_txtUsuario.Text); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Only the match between the two password boxes is checked here, before the service is
        /// called. Any other rejection comes from `Restablecer` and its message is shown in the
        /// warning.
        /// </summary>
        private void Aplicar()
        {
            try
            {
                if (_txtNueva.Text != _txtConfirmar.Text) throw new ArgumentException("Las contraseñas no coinciden.");
                var resultado = _s.Recuperacion.Restablecer(_txtAutorizacion.Text, _txtNueva.Text);
                // The reset has already succeeded at this point, so an audit failure is swallowed
                // instead of being reported as a failed reset. The reset user's own id is recorded
                // as the actor.
                try { _s.Auditoria.Registrar(resultado.Id, "usuario.password.recuperacion", "usuarios", resultado.Id.ToString(), resultado.NombreUsuario); }
                catch { }
                MessageBox.Show("La contraseña fue restablecida. Ya puede iniciar sesión.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo restablecer la contraseña:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Blank text, such as before any request has been generated, is ignored. Clipboard errors
        /// are shown rather than thrown.
        /// </summary>
        private void Copiar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;
            try { Clipboard.SetText(texto); }
            catch (Exception ex) { MessageBox.Show("No se pudo copiar:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
