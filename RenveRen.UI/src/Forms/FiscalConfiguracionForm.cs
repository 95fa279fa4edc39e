/*
 * Edits the electronic-invoicing settings of one installation, per environment ("pruebas" or
 * "produccion"). It stores them in the shared configuration, keeps provider passwords in
 * FiscalCredentialStore, and can check them against the fiscal profile Facturama reports. The
 * constructor builds the controls and then loads values. The _cargando flag keeps change handlers
 * from reloading while values are being loaded. A fingerprint of the edited fields, taken at load,
 * on an environment switch and after each save, decides whether a save keeps the stored connection
 * state or resets it to "no_verificada". Most values are written twice: under a key with the
 * environment as suffix, and under the plain key that the active environment reads back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Fiscal.Contratos;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Modal dialog. Cancel returns DialogResult.Cancel, and a successful Guardar closes it with
    /// OK. "Guardar y comprobar acceso" saves and stays open.
    /// </summary>
    public sealed class FiscalConfiguracionForm : Form
    {
        /// <summary>
        /// Shared application services. This form uses Config, Productos, Auditoria and Session
        /// from it.
        /// </summary>
        readonly AppServices _s;
        readonly ComboBox _ambiente = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
        readonly TextBox _usuario = new TextBox { Width = 330 };
        readonly TextBox _password = new TextBox { Width = 330, UseSystemPasswordChar = true };
        readonly TextBox _nombre = new TextBox { Width = 520, CharacterCasing = CharacterCasing.Upper };
        readonly TextBox _rfc = new TextBox { Width = 220, CharacterCasing = CharacterCasing.Upper, MaxLength = 13 };
        readonly ComboBox _regimen = new ComboBox { Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox _cp = new TextBox { Width = 160, MaxLength = 5 };
        readonly TextBox _serie = new TextBox { Width = 160, CharacterCasing = CharacterCasing.Upper, MaxLength = 10 };
        readonly CheckBox _habilitada = new CheckBox { AutoSize = true, Text = "Habilitar la preparación fiscal en esta instalación" };
        readonly Label _credencialEstado = new Label { AutoSize = true, ForeColor = UiTheme.TextoSuave };
        readonly Label _avisoAmbiente = new Label { AutoSize = true, MaximumSize = new Size(650, 0) };
        readonly Label _estado = new Label { AutoSize = true, MaximumSize = new Size(650, 0), Font = UiTheme.FuenteGrande };
        readonly Button _guardar = new Button { Text = "Guardar", Width = 150, Height = 42 };
        readonly Button _comprobar = new Button { Text = "Guardar y comprobar acceso", Width = 235, Height = 42 };
        readonly Button _cancelar = new Button { Text = "Cancelar", Width = 120, Height = 42, DialogResult = DialogResult.Cancel };
        /// <summary>
        /// True only while Cargar fills the controls. It stops the environment handler from
        /// reloading data and resetting the fingerprint while that work is already in progress.
        /// </summary>
        bool _cargando;
        /// <summary>
        /// Set while a provider check is awaited, so a second click or Enter press does not start
        /// another check.
        /// </summary>
        bool _ocupada;
        /// <summary>
        /// Fingerprint from HuellaConfiguracion. If a save sees it unchanged and no new password
        /// was typed, the saved connection state carries over. Otherwise the connection state
        /// becomes "no_verificada".
        /// </summary>
        string _configuracionInicial;

        /// <summary>
        /// ConstruirUi must run before Cargar, because Cargar sets SelectedIndex on combo boxes
        /// whose items are only added in ConstruirUi.
        /// </summary>
        public FiscalConfiguracionForm(AppServices servicios)
        {
            _s = servicios;
            Text = "Configuración fiscal";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 690);
            MinimumSize = new Size(720, 620);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;
            ConstruirUi();
            Cargar();
        }

        /// <summary>
        /// Index 1 maps to "produccion". Every other index maps to "pruebas", including -1 when
        /// nothing is selected. Every per-environment key uses this value as its suffix.
        /// </summary>
        string Ambiente => _ambiente.SelectedIndex == 1 ? "produccion" : "pruebas";
        /// <summary>
        /// Builds the per-environment user key, for example "fiscal.usuario.pruebas".
        /// </summary>
        string UsuarioKey(string ambiente) => "fiscal.usuario." + ambiente;

        void ConstruirUi()
        {
            // The footer flows right to left, so the first button added (_comprobar) ends up
            // rightmost and _cancelar leftmost.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                Padding = new Padding(18, 10, 18, 8),
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = Color.White
            };
            UiTheme.EstiloBoton(_comprobar, UiTheme.ExitoOscuro);
            UiTheme.EstiloBoton(_guardar, UiTheme.Primario);
            UiTheme.EstiloBoton(_cancelar, UiTheme.TextoSuave);
            // The handler is async void in effect. ConfigureAwait(true) keeps everything after the
            // await on the UI thread, where the controls are touched.
            _comprobar.Click += async (s, e) => await GuardarYComprobarAsync().ConfigureAwait(true);
            _guardar.Click += (s, e) => Guardar();
            footer.Controls.Add(_comprobar);
            footer.Controls.Add(_guardar);
            footer.Controls.Add(_cancelar);

            // The table docks to the top and grows with its rows, and the outer panel scrolls once
            // the rows are taller than the window.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(28),
                BackColor = Color.White
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scroll.Controls.Add(content);

            Add(content, new Label { Text = "Facturación electrónica", AutoSize = true, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Primario });
            Add(content, new Label
            {
                Text = "Configura la cuenta de Facturama y los datos exactos del emisor. Primero usa Pruebas; el botón de comprobación valida el acceso sin timbrar ni consumir folios.",
                AutoSize = true,
                MaximumSize = new Size(650, 0),
                ForeColor = UiTheme.TextoSuave,
                Margin = new Padding(0, 4, 0, 18)
            });
            Add(content, _estado);

            Titulo(content, "Proveedor y ambiente");
            _ambiente.Items.AddRange(new object[] { "Pruebas (sandbox)", "Producción" });
            Campo(content, "Ambiente", _ambiente);
            Add(content, _avisoAmbiente);
            // When the user switches environment, the fields are refilled from that environment's
            // keys and the fingerprint is taken again. Any unsaved edits made under the previous
            // environment are discarded. During Cargar only the status labels refresh, because
            // Cargar loads the data itself.
            _ambiente.SelectedIndexChanged += (s, e) =>
            {
                if (!_cargando)
                {
                    CargarDatosAmbiente();
                    _configuracionInicial = HuellaConfiguracion();
                }
                ActualizarEstadoCredencial();
                ActualizarAvisoAmbiente();
                ActualizarEstadoGeneral();
            };

            Titulo(content, "Cuenta del proveedor");
            Campo(content, "Usuario de Facturama", _usuario);
            Campo(content, "Contraseña", _password);
            // The credential status depends on both the typed password and the (environment, user)
            // pair, so both fields trigger a refresh.
            _password.TextChanged += (s, e) => ActualizarEstadoCredencial();
            _usuario.TextChanged += (s, e) => ActualizarEstadoCredencial();
            Add(content, new Label
            {
                Text = "Por seguridad, la contraseña guardada nunca se muestra. Déjala vacía para conservarla o escribe una nueva para reemplazarla.",
                AutoSize = true,
                MaximumSize = new Size(650, 0),
                ForeColor = UiTheme.TextoSuave
            });
            Add(content, _credencialEstado);

            Titulo(content, "Datos fiscales del emisor");
            Campo(content, "Nombre o razón social exacta", _nombre);
            Campo(content, "RFC", _rfc);
            foreach (var r in FiscalUiSupport.Regimenes) _regimen.Items.Add(r);
            Campo(content, "Régimen fiscal", _regimen);
            Campo(content, "Código postal del lugar de expedición", _cp);
            Campo(content, "Serie para facturas", _serie);
            Add(content, _habilitada);
            // Toggling the checkbox changes only the status text. It is not part of the
            // fingerprint, so it never resets the connection state.
            _habilitada.CheckedChanged += (s, e) => { if (!_cargando) ActualizarEstadoGeneral(); };
            Add(content, new Label
            {
                Text = "El CSD se administra en el perfil fiscal del proveedor. RenveRen no solicita ni guarda la llave privada ni su contraseña.",
                AutoSize = true,
                MaximumSize = new Size(650, 0),
                ForeColor = UiTheme.TextoSuave,
                Margin = new Padding(0, 8, 0, 18)
            });

            // The footer docks to the bottom, and the scrolling panel fills the space that is
            // left.
            Controls.Add(scroll);
            Controls.Add(footer);
            // Enter runs save-and-check. Escape triggers Cancel, whose DialogResult closes the
            // dialog.
            AcceptButton = _comprobar;
            CancelButton = _cancelar;
        }

        /// <summary>
        /// Appends the control in a new auto-sized row. RowCount++ yields the old count as the row
        /// index, so the first call places the control in row 0 and leaves RowCount at 1. A default
        /// bottom margin of 8 applies only when the control has no margin of its own.
        /// </summary>
        static void Add(TableLayoutPanel panel, Control control)
        {
            int row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Margin = control.Margin == Padding.Empty ? new Padding(0, 0, 0, 8) : control.Margin;
            panel.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// Section heading with extra space above it, placed as its own row.
        /// </summary>
        static void Titulo(TableLayoutPanel panel, string texto)
        {
            Add(panel, new Label
            {
                Text = texto,
                AutoSize = true,
                Font = UiTheme.FuenteGrande,
                ForeColor = UiTheme.Primario,
                Margin = new Padding(0, 18, 0, 10)
            });
        }

        /// <summary>
        /// Adds a caption row, then the control. The control's margin is set before Add, so Add
        /// keeps it. The caption also becomes the control's accessible name.
        /// </summary>
        static void Campo(TableLayoutPanel panel, string etiqueta, Control control)
        {
            Add(panel, new Label { Text = etiqueta, AutoSize = true, ForeColor = UiTheme.Texto });
            control.AccessibleName = etiqueta;
            control.Margin = new Padding(0, 0, 0, 10);
            Add(panel, control);
        }

        /// <summary>
        /// A stored environment other than "produccion" (compared case-insensitively) selects index
        /// 0, and a missing one does too. _cargando covers the SelectedIndex assignment, so the
        /// handler does not call CargarDatosAmbiente or take the fingerprint twice.
        /// </summary>
        void Cargar()
        {
            _cargando = true;
            string ambiente = _s.Config.Get("fiscal.ambiente", "pruebas");
            _ambiente.SelectedIndex = string.Equals(ambiente, "produccion", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _habilitada.Checked = _s.Config.GetBool("fiscal.habilitada", false);
            CargarDatosAmbiente();
            _configuracionInicial = HuellaConfiguracion();
            _cargando = false;
            ActualizarAvisoAmbiente();
            ActualizarEstadoCredencial();
            ActualizarEstadoGeneral();
        }

        /// <summary>
        /// Reads "clave.&lt;environment&gt;" first. Only if that is blank and the environment shown
        /// is the one FiscalProviderFactory reports as current does it fall back to the plain key
        /// and porDefecto. Example: with "pruebas" both shown and current and
        /// "fiscal.serie.pruebas" empty, the result is "fiscal.serie" or "MT". With "produccion"
        /// shown but not current, the result is "" and the default is not used.
        /// </summary>
        string DatoAmbiente(string clave, string porDefecto = "")
        {
            string value = _s.Config.Get(clave + "." + Ambiente, "");
            if (string.IsNullOrWhiteSpace(value) && string.Equals(Ambiente, FiscalProviderFactory.Ambiente(_s), StringComparison.Ordinal))
                value = _s.Config.Get(clave, porDefecto);
            return value ?? string.Empty;
        }

        void CargarDatosAmbiente()
        {
            // The user name uses the same rule: per-environment key first, then the plain
            // "fiscal.usuario" only for the current environment.
            string usuario = _s.Config.Get(UsuarioKey(Ambiente), "");
            if (string.IsNullOrWhiteSpace(usuario) && string.Equals(Ambiente, FiscalProviderFactory.Ambiente(_s), StringComparison.Ordinal))
                usuario = _s.Config.Get("fiscal.usuario", "");
            _usuario.Text = usuario;
            _nombre.Text = DatoAmbiente("fiscal.emisor.nombre", _s.Config.Get("negocio.nombre", ""));
            _rfc.Text = DatoAmbiente("fiscal.emisor.rfc", _s.Config.Get("negocio.rfc", ""));
            _cp.Text = DatoAmbiente("fiscal.lugar_expedicion", "");
            _serie.Text = DatoAmbiente("fiscal.serie", "MT");
            string regimen = DatoAmbiente("fiscal.emisor.regimen", "");
            // If the stored regime is not in the list, the index is -1 and no regime is selected,
            // so a save that requires one fails until the user picks it.
            _regimen.SelectedIndex = FiscalUiSupport.Indice(FiscalUiSupport.Regimenes, regimen, -1);
            // Stored passwords are never loaded into the box. An empty box means keep the saved
            // password.
            _password.Clear();
        }

        void ActualizarAvisoAmbiente()
        {
            bool produccion = Ambiente == "produccion";
            _avisoAmbiente.Text = produccion
                ? "Producción usa comprobantes reales. La conexión y el CSD deben validarse antes de emitir."
                : "Sandbox sirve para preparar y probar datos sin declarar una factura como emitida.";
            _avisoAmbiente.ForeColor = produccion ? UiTheme.Advertencia : UiTheme.TextoSuave;
        }

        /// <summary>
        /// A typed password takes priority: it will replace the stored one on save. Otherwise the
        /// label reports whether the store holds a password for the shown environment and the
        /// current user text.
        /// </summary>
        void ActualizarEstadoCredencial()
        {
            if (_password.TextLength > 0)
            {
                _credencialEstado.Text = "Se reemplazará la credencial protegida de este ambiente al guardar.";
                _credencialEstado.ForeColor = UiTheme.Advertencia;
                return;
            }
            bool existe = FiscalCredentialStore.Existe(Ambiente, _usuario.Text);
            _credencialEstado.Text = existe
                ? "Contraseña protegida guardada para este usuario y ambiente."
                : "No hay una contraseña protegida para este usuario y ambiente.";
            _credencialEstado.ForeColor = existe ? UiTheme.ExitoOscuro : UiTheme.TextoSuave;
        }

        /// <summary>
        /// "valida" and "conexion_valida", compared case-insensitively, both count as an access
        /// check that passed. When fiscal preparation is disabled, the label mentions a passed
        /// check but stays informational.
        /// </summary>
        void ActualizarEstadoGeneral()
        {
            string estado = FiscalProviderFactory.EstadoConexion(_s, Ambiente);
            if (!_habilitada.Checked)
            {
                bool valida = string.Equals(estado, "valida", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(estado, "conexion_valida", StringComparison.OrdinalIgnoreCase);
                _estado.Text = valida
                    ? "Estado: preparación desactivada; acceso ya comprobado para " + FiscalProviderFactory.NombreAmbiente(Ambiente)
                    : "Estado: preparación fiscal desactivada";
                _estado.ForeColor = valida ? UiTheme.ExitoOscuro : UiTheme.TextoSuave;
                return;
            }
            if (string.Equals(estado, "valida", StringComparison.OrdinalIgnoreCase)
                || string.Equals(estado, "conexion_valida", StringComparison.OrdinalIgnoreCase))
            {
                _estado.Text = "Estado: acceso a Facturama comprobado para " + FiscalProviderFactory.NombreAmbiente(Ambiente);
                _estado.ForeColor = UiTheme.ExitoOscuro;
                return;
            }
            _estado.Text = "Estado: configuración guardada; conexión no comprobada";
            _estado.ForeColor = UiTheme.Advertencia;
        }

        /// <summary>
        /// Joins environment, user, name, normalized RFC, regime key, postal code and upper-cased
        /// series with "|", in the same normalized form that GuardarConfiguracion writes. The
        /// enable checkbox and the password are excluded, so neither affects whether the connection
        /// state carries over.
        /// </summary>
        string HuellaConfiguracion()
        {
            var regimen = _regimen.SelectedItem as FiscalOption;
            return string.Join("|", new[]
            {
                Ambiente,
                _usuario.Text.Trim(),
                _nombre.Text.Trim(),
                FiscalUiSupport.NormalizarRfc(_rfc.Text),
                regimen == null ? "" : regimen.Clave,
                _cp.Text.Trim(),
                _serie.Text.Trim().ToUpperInvariant()
            });
        }

        void Guardar()
        {
            GuardarConfiguracion(cerrar: true, mostrarMensaje: true);
        }

        /// <summary>
        /// Saves the shown environment. Every validation failure is raised as an exception and
        /// caught below, which shows the message, clears the typed password and returns false.
        /// Nothing is written to the configuration before all checks pass. A new password, though,
        /// is stored before the configuration write.
        /// </summary>
        bool GuardarConfiguracion(bool cerrar, bool mostrarMensaje)
        {
            try
            {
                string usuario = _usuario.Text.Trim();
                string rfc = FiscalUiSupport.NormalizarRfc(_rfc.Text);
                string nombre = _nombre.Text.Trim();
                string cp = _cp.Text.Trim();
                string serie = _serie.Text.Trim().ToUpperInvariant();
                var regimen = _regimen.SelectedItem as FiscalOption;

                // Field checks run when the feature is enabled or any of user, RFC, name or postal
                // code is filled. The series alone does not trigger them. With everything blank
                // and the box unchecked, the blank values are saved as they are.
                if (_habilitada.Checked || usuario.Length > 0 || rfc.Length > 0 || nombre.Length > 0 || cp.Length > 0)
                {
                    if (usuario.Length == 0) throw new ArgumentException("Captura el usuario de Facturama.");
                    if (nombre.Length == 0) throw new ArgumentException("Captura el nombre o razón social exacta del emisor.");
                    if (!FiscalUiSupport.RfcValido(rfc)) throw new ArgumentException("El RFC del emisor no tiene un formato válido.");
                    if (regimen == null) throw new ArgumentException("Selecciona el régimen fiscal del emisor.");
                    if (!Regex.IsMatch(cp, "^[0-9]{5}$")) throw new ArgumentException("El código postal debe tener 5 dígitos.");
                    if (serie.Length == 0) throw new ArgumentException("Captura la serie para facturas.");
                }

                // Enabling requires every product from Listar(true) to pass ProductoPreparado. The
                // message shows the count and up to four names. With six pending products, it
                // lists the first four and ends with "...".
                if (_habilitada.Checked)
                {
                    var sinSat = _s.Productos.Listar(true)
                        .Where(p => !FiscalUiSupport.ProductoPreparado(p))
                        .ToList();
                    if (sinSat.Count > 0)
                    {
                        string muestra = string.Join(", ", sinSat.Take(4).Select(p => p.Nombre));
                        throw new ArgumentException("Antes de habilitar la facturación completa los datos SAT de los "
                            + sinSat.Count + " producto(s) activos pendientes"
                            + (muestra.Length == 0 ? "." : ": " + muestra + (sinSat.Count > 4 ? "..." : ".")) + " Usa el filtro ‘Solo pendientes SAT’ en Productos. Puedes guardar y comprobar Facturama dejando desmarcada la activación.");
                    }
                }

                // When enabled, a password must be either typed now or already stored for this
                // environment and user. A typed one is stored before the configuration is written.
                bool credencialNueva = _password.TextLength > 0;
                bool credencialGuardada = FiscalCredentialStore.Existe(Ambiente, usuario);
                if (_habilitada.Checked && !credencialNueva && !credencialGuardada)
                    throw new ArgumentException("Captura la contraseña del proveedor para este usuario y ambiente.");
                if (credencialNueva)
                    FiscalCredentialStore.Guardar(Ambiente, usuario, _password.Text);

                // A new password or any change to the fingerprinted fields means the last check no
                // longer applies, so the state becomes "no_verificada". Otherwise the
                // environment's current stored state is written back unchanged.
                string conexion = credencialNueva
                    || !string.Equals(HuellaConfiguracion(), _configuracionInicial, StringComparison.Ordinal)
                    ? "no_verificada"
                    : FiscalProviderFactory.EstadoConexion(_s, Ambiente);
                // Written as one batch. The plain keys mirror the environment just saved, which
                // makes it the active one. The global "fiscal.estado_conexion" is "sin_configurar"
                // while disabled, but the per-environment key still records the real state.
                var cambios = new Dictionary<string, string>
                {
                    { "fiscal.habilitada", _habilitada.Checked ? "1" : "0" },
                    { "fiscal.proveedor", "facturama" },
                    { "fiscal.ambiente", Ambiente },
                    { "fiscal.usuario", usuario },
                    { UsuarioKey(Ambiente), usuario },
                    { "fiscal.serie", serie },
                    { "fiscal.serie." + Ambiente, serie },
                    { "fiscal.emisor.nombre", nombre },
                    { "fiscal.emisor.nombre." + Ambiente, nombre },
                    { "fiscal.emisor.rfc", rfc },
                    { "fiscal.emisor.rfc." + Ambiente, rfc },
                    { "fiscal.emisor.regimen", regimen == null ? "" : regimen.Clave },
                    { "fiscal.emisor.regimen." + Ambiente, regimen == null ? "" : regimen.Clave },
                    { "fiscal.lugar_expedicion", cp },
                    { "fiscal.lugar_expedicion." + Ambiente, cp },
                    { "fiscal.estado_conexion", _habilitada.Checked ? conexion : "sin_configurar" },
                    { FiscalProviderFactory.ClaveEstadoConexion(Ambiente), conexion }
                };
                _s.Config.GuardarVarios(cambios);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual == null ? (int?)null : _s.Session.UsuarioActual.Id, "configuracion.fiscal.editar", "configuracion", null, "Ambiente: " + Ambiente);
                // The fingerprint is taken again after a save, so a later save with no edits keeps
                // whatever state the access check records.
                _configuracionInicial = HuellaConfiguracion();
                _password.Clear();
                ActualizarEstadoCredencial();
                ActualizarEstadoGeneral();
                if (mostrarMensaje)
                {
                    MessageBox.Show(
                        FiscalProviderFactory.ConexionValidada(_s, Ambiente)
                            ? "Configuración fiscal guardada. El acceso de este ambiente sigue comprobado."
                            : "Configuración fiscal guardada. Usa ‘Guardar y comprobar acceso’ antes de enviar facturas.",
                        "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                if (cerrar) { DialogResult = DialogResult.OK; Close(); }
                return true;
            }
            catch (Exception ex)
            {
                _password.Clear();
                ActualizarEstadoCredencial();
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// The environment is captured before saving and awaiting. The environment combo stays
        /// enabled during the await, and the captured value keeps every state write aimed at the
        /// environment that was saved. A failed save returns before _ocupada is set.
        /// </summary>
        async Task GuardarYComprobarAsync()
        {
            if (_ocupada) return;
            string ambiente = Ambiente;
            if (!GuardarConfiguracion(cerrar: false, mostrarMensaje: false)) return;

            _ocupada = true;
            UseWaitCursor = true;
            _guardar.Enabled = _comprobar.Enabled = _cancelar.Enabled = false;
            _estado.Text = "Estado: comprobando acceso con Facturama...";
            _estado.ForeColor = UiTheme.Acento;
            PerfilFiscalProveedor perfil = null;
            try
            {
                // The provider is disposed once the profile is fetched. The comparison runs after
                // disposal, on the returned object only.
                using (var proveedor = FiscalProviderFactory.CrearParaAmbiente(_s, ambiente))
                    perfil = await proveedor.ObtenerPerfilFiscalAsync(CancellationToken.None).ConfigureAwait(true);

                // The CSD state is recorded from the profile before the comparison, so a mismatch
                // that follows does not erase it.
                GuardarEstadoCsd(ambiente, perfil.TieneCsd ? "cargado" : "faltante");
                var diferencias = CompararPerfil(perfil);
                // Mismatches are raised into the catch block. There the connection becomes
                // "no_verificada", and the CSD state already saved is kept because perfil is not
                // null.
                if (diferencias.Count > 0)
                    throw new InvalidOperationException("El perfil fiscal de Facturama no coincide con RenveRen:\n\n• " + string.Join("\n• ", diferencias.ToArray()));

                FiscalProviderFactory.GuardarEstadoConexion(_s, ambiente, "conexion_valida");
                _s.Auditoria.Registrar(_s.Session.UsuarioActual == null ? (int?)null : _s.Session.UsuarioActual.Id, "configuracion.fiscal.conexion", "configuracion", null, "Acceso comprobado. Ambiente: " + ambiente);
                ActualizarEstadoGeneral();
                MessageBox.Show(
                    "Facturama confirmó el acceso de " + FiscalProviderFactory.NombreAmbiente(ambiente) + ". El RFC, nombre fiscal, régimen y código postal coinciden, y Facturama reporta un CSD cargado.\n\n" +
                    "La comprobación no timbró ni consumió folios; valida primero un CFDI completo en Pruebas antes de usar Producción.",
                    "Perfil fiscal comprobado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                FiscalProviderFactory.GuardarEstadoConexion(_s, ambiente, "no_verificada");
                // A null profile means the request itself failed, so the CSD state is unknown.
                if (perfil == null) GuardarEstadoCsd(ambiente, "no_verificado");
                ActualizarEstadoGeneral();
                MessageBox.Show("No fue posible comprobar el acceso de " + FiscalProviderFactory.NombreAmbiente(ambiente) + ".\n\n" + ex.Message,
                    "Revisar configuración fiscal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success and on failure, so the buttons and cursor always return to
                // normal.
                _ocupada = false;
                UseWaitCursor = false;
                _guardar.Enabled = _comprobar.Enabled = _cancelar.Enabled = true;
            }
        }

        /// <summary>
        /// Returns one message per mismatch, and an empty list only when everything matches. RFCs
        /// are compared after NormalizarRfc, names after whitespace collapsing and upper-casing,
        /// regimes by their three-digit code, and postal codes trimmed and exact. A blank provider
        /// name always counts as a mismatch, and so does a missing CSD.
        /// </summary>
        List<string> CompararPerfil(PerfilFiscalProveedor perfil)
        {
            var diferencias = new List<string>();
            string rfcNegocio = FiscalUiSupport.NormalizarRfc(_rfc.Text);
            string rfcProveedor = FiscalUiSupport.NormalizarRfc(perfil.Rfc);
            if (!string.Equals(rfcNegocio, rfcProveedor, StringComparison.Ordinal))
                diferencias.Add("RFC: RenveRen tiene " + rfcNegocio + " y Facturama tiene " + (rfcProveedor.Length == 0 ? "un valor vacío" : rfcProveedor) + ".");

            string nombreNegocio = NormalizarTextoFiscal(_nombre.Text);
            string nombreProveedor = NormalizarTextoFiscal(perfil.NombreFiscal);
            if (nombreProveedor.Length == 0 || !string.Equals(nombreNegocio, nombreProveedor, StringComparison.Ordinal))
                diferencias.Add("Nombre fiscal: captura exactamente el mismo nombre configurado en Facturama.");

            var regimen = _regimen.SelectedItem as FiscalOption;
            string regimenNegocio = regimen == null ? "" : regimen.Clave;
            string regimenProveedor = NormalizarRegimen(perfil.RegimenFiscal);
            if (!string.Equals(regimenNegocio, regimenProveedor, StringComparison.Ordinal))
                diferencias.Add("Régimen fiscal: RenveRen tiene " + regimenNegocio + " y Facturama tiene " + (regimenProveedor.Length == 0 ? "un valor vacío" : regimenProveedor) + ".");

            string cpNegocio = _cp.Text.Trim();
            string cpProveedor = (perfil.CodigoPostalExpedicion ?? string.Empty).Trim();
            if (!string.Equals(cpNegocio, cpProveedor, StringComparison.Ordinal))
                diferencias.Add("Código postal de expedición: RenveRen tiene " + cpNegocio + " y Facturama tiene " + (cpProveedor.Length == 0 ? "un valor vacío" : cpProveedor) + ".");
            if (!perfil.TieneCsd)
                diferencias.Add("Facturama no reporta un CSD completo; carga el certificado y la llave en su perfil fiscal.");
            return diferencias;
        }

        /// <summary>
        /// Trims, collapses runs of whitespace into one space and upper-cases. Example: "  Mi
        /// Empresa " becomes "MI EMPRESA".
        /// </summary>
        static string NormalizarTextoFiscal(string valor)
        {
            return Regex.Replace((valor ?? string.Empty).Trim(), @"\s+", " ").ToUpperInvariant();
        }

        /// <summary>
        /// Takes the first run of exactly three digits that has no digit on either side. Example:
        /// "123 - Texto" gives "123". "1234" has no such run, so the trimmed input "1234" is
        /// returned.
        /// </summary>
        static string NormalizarRegimen(string valor)
        {
            var match = Regex.Match(valor ?? string.Empty, @"(?:^|\D)([0-9]{3})(?:\D|$)");
            return match.Success ? match.Groups[1].Value : (valor ?? string.Empty).Trim();
        }

        /// <summary>
        /// Always writes the per-environment CSD key. It also writes the plain key when that
        /// environment is the one FiscalProviderFactory reports as current.
        /// </summary>
        void GuardarEstadoCsd(string ambiente, string estado)
        {
            var cambios = new Dictionary<string, string> { { "fiscal.csd.estado." + ambiente, estado } };
            if (string.Equals(FiscalProviderFactory.Ambiente(_s), ambiente, StringComparison.Ordinal))
                cambios["fiscal.csd.estado"] = estado;
            _s.Config.GuardarVarios(cambios);
        }
    }
}
