/*
 * Shows the sign-in window and turns typed credentials into a started session, or leaves the
 * session unstarted with a message to the user. Entrar runs the sign-in chain: credential check,
 * forced change of an initial password, a database count that refuses users with a register
 * session open elsewhere, then loading permissions, the current register and an audit entry.
 * Alongside typing, a UI-thread timer watches a shared access-link channel and can open the
 * recovery dialog by itself. RecuperarPassword is reached both from that timer and from the
 * recovery link, and on success writes the recovered user name back into the form.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Core;

namespace RenveRen.UI.Forms
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Shared application services; every sign-in, recovery and support action reaches data
        /// through this one object.
        /// </summary>
        private readonly AppServices _s;
        private TextBox _txtUsuario, _txtPassword;
        private Label _lblError;
        /// <summary>
        /// The logo stream is kept open for as long as the logo image lives, because GDI+ images
        /// loaded from a stream need that stream until they are disposed; both are released
        /// together in Dispose.
        /// </summary>
        private System.IO.Stream _logoStream;
        private Image _logoImage;
        /// <summary>
        /// A Windows Forms timer, so each tick runs on the UI thread and may open dialogs directly;
        /// at 400 ms a pending link is picked up within about half a second.
        /// </summary>
        private readonly Timer _accessTimer = new Timer { Interval = 400 };
        /// <summary>
        /// One brand blue shared by the sign-in button, the link colours and the footer label.
        /// </summary>
        private readonly Color _azulMarca = Color.FromArgb(54, 113, 187);

        public LoginForm(AppServices app)
        {
            _s = app;
            ConstruirUI();
            // Checks for a pending access link on each tick. If the channel holds a link whose
            // request is no longer pending, the link is cleared and the user is told to request
            // the mail from this computer. A pending request of kind "reset" opens recovery; a
            // pending request of any other kind leaves the link in the channel.
            _accessTimer.Tick += (a, b) =>
            {
                // While a modal dialog is open over this form, the tick does nothing, which keeps
                // recovery from opening a second time over the first.
                if (!Visible || !Enabled || Application.OpenForms.Cast<Form>().Any(f => f != this && f.Modal)) return;
                var link = AccessLinkChannel.Peek;
                if (link == null) return;
                var request = _s.CorreoAcceso.Pending(link.RequestId);
                if (request == null)
                {
                    AccessLinkChannel.Clear(link);
                    _lblError.Text = "Solicita el correo desde esta computadora para continuar.";
                }
                else if (request.Kind == "reset") RecuperarPassword();
            };
            // The timer only starts once the form is first shown, so no tick can open a dialog
            // before this form exists on screen.
            Shown += (a, b) => _accessTimer.Start();
        }

        private void ConstruirUI()
        {
            this.Text = "RenveRen — Iniciar sesión";
            Icon = UiTheme.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            // At 900 wide the 45/55 column split below gives the brand panel about 405 px and the
            // card about 495 px.
            ClientSize = new Size(900, 610);
            BackColor = Color.White;
            Font = RenveRen.UI.Controls.AccessStyle.Font(10f);

            var page = new Panel { Dock=DockStyle.Fill, AutoScroll=true, BackColor=Color.White };
            // The minimum size, together with AutoScroll on the page panel, makes scrollbars
            // appear rather than squeezing the two columns when the window is smaller than 780 by
            // 590.
            var root = new TableLayoutPanel { Dock=DockStyle.Fill, MinimumSize=new Size(780, 590), ColumnCount=2, RowCount=1, Padding=Padding.Empty, Margin=Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            page.Controls.Add(root); this.Controls.Add(page);

            var brand = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=4,
                                                BackColor=Color.FromArgb(239, 245, 253), Margin=Padding.Empty,
                                                Padding=new Padding(30,30,30,24) };
            brand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Three fixed rows take 184 + 84 + 44 = 312 px plus 54 px of vertical padding, so at
            // the 590 minimum height the headline row keeps about 224 px.
            brand.RowStyles.Add(new RowStyle(SizeType.Absolute, 184f));
            brand.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            brand.RowStyles.Add(new RowStyle(SizeType.Absolute, 84f));
            brand.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            _logoStream = typeof(LoginForm).Assembly.GetManifestResourceStream("RenveRen.Logo.png");
            // Throwing here happens inside the constructor, so the form cannot be created without
            // the embedded logo.
            if (_logoStream == null) throw new InvalidOperationException("No se encontró el logo incluido en la aplicación.");
            _logoImage = Image.FromStream(_logoStream);
            var logo = new RenveRen.UI.Controls.IntegratedLogo
            { Name="LogoRenveRen", Image=_logoImage, SizeMode=PictureBoxSizeMode.Zoom,
              Dock=DockStyle.Fill, BackColor=brand.BackColor, Margin=Padding.Empty,
              AccessibleName="RenveRen", TabStop=false };
            brand.Controls.Add(logo, 0, 0);
            brand.Controls.Add(new Label { Text="Todo listo para\ntu jornada.", Dock=DockStyle.Fill,
                Font=RenveRen.UI.Controls.AccessStyle.Font(25f, FontStyle.Bold),
                ForeColor=Color.FromArgb(29, 33, 49), TextAlign=ContentAlignment.MiddleLeft,
                Margin=new Padding(0, 16, 0, 0) }, 0, 1);
            brand.Controls.Add(new Label { Text="Ventas, productos y cuentas.\nTu negocio en un solo lugar.",
                Dock=DockStyle.Fill, Font=RenveRen.UI.Controls.AccessStyle.Font(11f), ForeColor=Color.FromArgb(79, 82, 105), Margin=Padding.Empty }, 0, 2);
            brand.Controls.Add(new Label { Text="DALRAREL SISTEMAS", Dock=DockStyle.Fill,
                Font=RenveRen.UI.Controls.AccessStyle.Font(9f, FontStyle.Bold),
                ForeColor=_azulMarca, TextAlign=ContentAlignment.BottomLeft, Margin=Padding.Empty }, 0, 3);
            root.Controls.Add(brand, 0, 0);

            var card = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=14,
                                               Padding=new Padding(40, 30, 40, 20), Margin=Padding.Empty, BackColor=Color.White };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Thirteen fixed heights plus the final percent row give exactly the fourteen rows
            // declared above, one per control added at rows 0 to 13. The fixed rows sum to 482 px;
            // with 50 px of vertical padding, a 590 px card leaves about 58 px for the version
            // row.
            foreach (var height in new[] { 46,42,24,46,24,42,34,22,64,46,32,32,28 })
                card.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            card.Controls.Add(new Label { Text="Bienvenido", Dock=DockStyle.Fill,
                Font=RenveRen.UI.Controls.AccessStyle.Font(24f, FontStyle.Bold), ForeColor=Color.FromArgb(29, 33, 49), Margin=Padding.Empty }, 0, 0);
            card.Controls.Add(new Label { Text="Ingresa con tu cuenta para continuar.", Dock=DockStyle.Fill,
                Font=RenveRen.UI.Controls.AccessStyle.Font(10f), ForeColor=UiTheme.TextoSuave, Margin=Padding.Empty }, 0, 1);
            card.Controls.Add(Etiqueta("Usuario"), 0, 2);
            _txtUsuario = Campo("Usuario"); _txtUsuario.TabIndex = 0; card.Controls.Add(_txtUsuario, 0, 3);
            card.Controls.Add(Etiqueta("Contraseña"), 0, 4);
            _txtPassword = Campo("Contraseña"); _txtPassword.TabIndex = 1;
            _txtPassword.UseSystemPasswordChar = true; card.Controls.Add(_txtPassword, 0, 5);

            var mostrar = new CheckBox
            { Name="MostrarPassword", Text="Mostrar contraseña", AutoSize=true,
              ForeColor=Color.FromArgb(79, 82, 105), Font=RenveRen.UI.Controls.AccessStyle.Font(9f),
              TabIndex=2, Margin=new Padding(0, 2, 0, 0) };
            // Checked shows the password as plain text; unchecking it masks the text again.
            mostrar.CheckedChanged += (s, e) => _txtPassword.UseSystemPasswordChar = !mostrar.Checked;
            card.Controls.Add(mostrar, 0, 6);

            var caps = new Label { Name="AvisoMayusculas", Dock=DockStyle.Fill,
                Font=RenveRen.UI.Controls.AccessStyle.Font(9f), ForeColor=Color.FromArgb(132, 76, 10), Margin=Padding.Empty };
            // The warning is recalculated on key release in the password box, on entering that box
            // and on form activation, so Caps Lock toggled in another window is reflected when the
            // user comes back.
            Action avisoMayusculas = () => caps.Text = Control.IsKeyLocked(Keys.Capital)
                ? "Bloq Mayús está activado" : "";
            _txtPassword.KeyUp += (s, e) => avisoMayusculas();
            _txtPassword.Enter += (s, e) => avisoMayusculas();
            Activated += (s, e) => avisoMayusculas();
            card.Controls.Add(caps, 0, 7);

            _lblError = new Label { Name="ErrorAcceso",
                                      ForeColor=UiTheme.Peligro, Dock=DockStyle.Fill,
                                      Font=RenveRen.UI.Controls.AccessStyle.Font(9f), TextAlign=ContentAlignment.MiddleLeft,
                                      Margin=new Padding(0, 0, 0, 4), AccessibleName="Resultado del inicio de sesión" };
            card.Controls.Add(_lblError, 0, 8);

            var entrar = new Button { Name="Entrar", Text="Iniciar sesión", Dock=DockStyle.Fill, Margin=new Padding(0, 0, 0, 4), TabIndex=3 };
            UiTheme.EstiloBoton(entrar, _azulMarca);
            entrar.Click += (s, e) => Entrar();
            card.Controls.Add(entrar, 0, 9);

            var recuperar = Enlace("Recuperar mi acceso", 4);
            // Clears and refocuses the password after the dialog whether recovery succeeded or was
            // cancelled.
            recuperar.Click += (s, e) => { RecuperarPassword(); _txtPassword.Clear(); _txtPassword.Focus(); };
            card.Controls.Add(recuperar, 0, 10);

            var soporte = Enlace("Necesito ayuda · Centro de soporte", 5);
            soporte.Click += (s, e) => { using var form=new CentroSoporteForm(_s); form.ShowDialog(this); };
            card.Controls.Add(soporte, 0, 11);

            var salir = new Button
            { Name="Salir", Text="Salir", AutoSize=true, Anchor=AnchorStyles.None,
              FlatStyle=FlatStyle.Flat, ForeColor=UiTheme.TextoSuave,
              Font=RenveRen.UI.Controls.AccessStyle.Font(9f), Margin=Padding.Empty, TabIndex=6, DialogResult=DialogResult.Cancel };
            // The button both carries DialogResult.Cancel and calls Close, and it is also the
            // form's CancelButton, so Esc ends the form with a Cancel result.
            salir.FlatAppearance.BorderSize = 0; salir.Click += (s, e) => Close();
            var actions = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.LeftToRight, WrapContents=false };
            // Focus order follows TabIndex rather than position in the flow panel, so Salir (6) is
            // reached before this link (7) even though it sits after it.
            var multicaja = Enlace("Multicaja · Conectar al servidor", 7);
            multicaja.Click += (s, e) => { using var connect = new MulticajaForm(_s, false); connect.ShowDialog(this); };
            actions.Controls.Add(multicaja); actions.Controls.Add(salir);
            card.Controls.Add(actions, 0, 12);

            var version = typeof(LoginForm).Assembly.GetName().Version;
            card.Controls.Add(new Label { Text=$"Versión {version.Major}.{version.Minor}.{version.Build}", Dock=DockStyle.Fill,
                TextAlign=ContentAlignment.BottomCenter, Font=RenveRen.UI.Controls.AccessStyle.Font(8.5f),
                ForeColor=UiTheme.TextoSuave, Margin=Padding.Empty }, 0, 13);
            root.Controls.Add(card, 1, 0);

            AcceptButton=entrar; CancelButton=salir;
            Shown += (s,e)=>_txtUsuario.Focus();
        }
        private Label Etiqueta(string texto)
        {
            return new Label { Text=texto, Dock=DockStyle.Fill,
                Font=RenveRen.UI.Controls.AccessStyle.Font(10f, FontStyle.Bold), ForeColor=Color.FromArgb(29, 33, 49), Margin=Padding.Empty };
        }
        private TextBox Campo(string nombre)
        {
            // Only "Usuario" keeps its own text as the control Name; every other label gives
            // "Password", while AccessibleName always keeps the visible label text.
            return new TextBox { Name = nombre == "Usuario" ? "Usuario" : "Password", AccessibleName=nombre, Dock=DockStyle.Top,
                Font=RenveRen.UI.Controls.AccessStyle.Font(13f), BorderStyle=BorderStyle.FixedSingle,
                BackColor=Color.FromArgb(250, 250, 253), ForeColor=Color.FromArgb(29, 33, 49),
                Margin=new Padding(0,0,0,10) };
        }
        private LinkLabel Enlace(string texto, int tab)
        {
            return new LinkLabel { Text=texto, AutoSize=true, Anchor=AnchorStyles.None,
                LinkColor=_azulMarca, ActiveLinkColor=Color.FromArgb(38, 86, 151),
                LinkBehavior=LinkBehavior.HoverUnderline, Font=RenveRen.UI.Controls.AccessStyle.Font(9f),
                TabIndex=tab, Margin=new Padding(0, 6, 0, 0) };
        }

        protected override void Dispose(bool disposing)
        {
            // The image is disposed before the stream it was read from, and the timer is stopped
            // with it so no tick fires against a disposed form.
            if (disposing) { _accessTimer.Dispose(); _logoImage?.Dispose(); _logoStream?.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shared by the recovery link and the access-link timer. Only an OK result changes the
        /// form: the recovered user name is filled in and the password box is emptied for a fresh
        /// entry.
        /// </summary>
        private void RecuperarPassword()
        {
            using var form=new EmailPasswordRecoveryForm(_s);
            if (form.ShowDialog(this)==DialogResult.OK)
            {
                _txtUsuario.Text=form.RecoveredUsername;
                _txtPassword.Clear();
                _txtPassword.Focus();
            }
        }

        /// <summary>
        /// Any exception in the chain, including the two thrown below, is caught at the end and
        /// shown as an error box; in that case no session is started and the form stays open.
        /// </summary>
        private void Entrar()
        {
            try
            {
                var u = _s.Auth.Login(_txtUsuario.Text, _txtPassword.Text, out var motivo);
                // A null user means the credentials were refused; the service's reason is shown
                // and the password is selected so it can be retyped at once.
                if (u == null) { MessageBox.Show(motivo, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtPassword.SelectAll(); _txtPassword.Focus(); return; }
                if (u.RequiereCambioPassword)
                {
                    MessageBox.Show("Por seguridad debe cambiar la contraseña inicial antes de entrar al sistema.",
                        "RenveRen",MessageBoxButtons.OK,MessageBoxIcon.Information);
                    using var cambio=new CambioPasswordInicialForm();
                    // Cancelling the change leaves the user signed out; nothing is stored and no
                    // session is started.
                    if (cambio.ShowDialog(this)!=DialogResult.OK) { _txtPassword.Clear(); _txtPassword.Focus(); return; }
                    _s.Auth.CambiarPassword(u.Id,cambio.NuevaPassword);
                    // The user is loaded again with the new password so that the sign-in goes on
                    // with the user as it stands after the change. A failure there throws into the
                    // catch below.
                    u=_s.Auth.Login(_txtUsuario.Text,cambio.NuevaPassword)
                      ?? throw new InvalidOperationException("No se pudo validar la nueva contraseña.");
                }
                // Runs after any password change, so a change made just before is kept even when
                // this check then refuses entry.
                using (var occupiedConnection=_s.Factory.CreateOpenConnection())
                using (var occupiedCommand=occupiedConnection.CreateCommand())
                {
                    occupiedCommand.CommandText="SELECT COUNT(*) FROM red_cajas r JOIN caja_sesiones s ON s.id=r.caja_id "
                        +"WHERE s.usuario_id=@user AND s.estado='abierta'";
                    var param=occupiedCommand.CreateParameter(); param.ParameterName="@user"; param.Value=u.Id;
                    occupiedCommand.Parameters.Add(param);
                    // A count above zero means a networked register row is tied to a session of
                    // this user whose state is 'abierta'; throwing here stops sign-in before the
                    // session is started.
                    if (Convert.ToInt32(occupiedCommand.ExecuteScalar())>0)
                        throw new InvalidOperationException("Este usuario tiene una caja abierta en otra computadora. Entra desde esa caja o utiliza otro usuario.");
                }
                var perms = _s.Auth.ObtenerPermisos(u.Id);
                // Permissions are loaded first and passed in so the session starts with them; the
                // open register, which may be none, is attached right after.
                _s.Session.Iniciar(u, perms);
                _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(u.Id);
                _s.Auditoria.Registrar(u.Id, "login", null, null, "Inició sesión " + u.NombreUsuario);
                // OK tells whoever opened this form modally that a session was started; every
                // other exit leaves a different result.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show("Error al iniciar sesión:\n" + ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
