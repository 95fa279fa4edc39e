/*
 * Holds two dialogs. PromptForm has a private constructor and is reached through the static Texto,
 * Password and Numero helpers. Each helper shows it modally and returns the typed value, or null
 * on cancel, and Numero keeps calling Texto until the text parses as a decimal. ProveedorEditForm
 * builds a five-field supplier form and loads it from the given supplier or a new active one. On
 * save it creates or updates the supplier through the suppliers service and records an audit entry
 * with the current user's id.
 */
using System;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    /// <summary>Cuadro de texto simple con aceptar/cancelar. Devuelve el texto ingresado.</summary>
    public class PromptForm : Form
    {
        private readonly TextBox _txt;

        private PromptForm(string titulo, string etiqueta, string valorInicial, bool multilinea, bool password = false)
        {
            Text = titulo;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // The multiline variant is 50 pixels taller to fit the 90-pixel box instead of the
            // 28-pixel one.
            ClientSize = new System.Drawing.Size(380, multilinea ? 200 : 150);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lbl = new Label { Text = etiqueta, Left = 16, Top = 16, Width = 348, Height = 24 };
            Controls.Add(lbl);
            _txt = new TextBox
            {
                Left = 16, Top = 44, Width = 348,
                Text = valorInicial ?? "",
                Multiline = multilinea,
                Height = multilinea ? 90 : 28,
                UseSystemPasswordChar = password
            };
            Controls.Add(_txt);

            var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Width = 110, Height = 38 };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 110, Height = 38 };
            UiTheme.EstiloBoton(ok);
            UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            // The buttons sit 50 pixels above the bottom and are right-aligned. With the 380
            // width, Aceptar starts at 380 - 220 - 20 = 140 and Cancelar at 380 - 110 - 14 = 256,
            // leaving 6 pixels after Aceptar ends at 250.
            cancel.Top = ok.Top = ClientSize.Height - 50;
            ok.Left = ClientSize.Width - 2 * ok.Width - 20;
            cancel.Left = ClientSize.Width - ok.Width - 14;
            Controls.Add(ok);
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
            // Pre-selecting a single-line value lets the first keystroke replace it. Focus is set
            // on Shown because a control cannot take focus before the form is visible.
            if (!multilinea) _txt.SelectAll();
            Shown += (s, e) => _txt.Focus();
        }

        /// <summary>
        /// Read after ShowDialog returns; the helpers below read it inside their using blocks,
        /// before the form is disposed.
        /// </summary>
        public string Valor => _txt.Text;

        /// <summary>Muestra un cuadro de texto. Devuelve el texto o <c>null</c> si se cancela.</summary>
        public static string Texto(IWin32Window owner, string titulo, string etiqueta, string valorInicial = "", bool multilinea = false)
        {
            using (var f = new PromptForm(titulo, etiqueta, valorInicial, multilinea))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Valor : null;
        }

        /// <summary>Cuadro de texto de contraseña (caracteres enmascarados). Devuelve <c>null</c> si se cancela.</summary>
        public static string Password(IWin32Window owner, string titulo, string etiqueta)
        {
            using (var f = new PromptForm(titulo, etiqueta, "", false, true))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Valor : null;
        }

        /// <summary>Cuadro numérico. Devuelve la cantidad o <c>null</c> si se cancela.</summary>
        public static decimal? Numero(IWin32Window owner, string titulo, string etiqueta, decimal valorInicial = 0)
        {
            // A starting value of 0 opens an empty box rather than "0". Accepting the empty box
            // fails parsing and prompts again, so the user must type a number.
            string v = valorInicial == 0 ? "" : valorInicial.ToString(System.Globalization.CultureInfo.CurrentCulture);
            while (true)
            {
                string t = Texto(owner, titulo, etiqueta, v);
                if (t == null) return null;
                // Example: "abc" shows the message and reopens the box with "abc", while "1.5"
                // under a dot-decimal culture returns 1.5. The loop ends only on a valid number or
                // a cancel.
                if (decimal.TryParse(t.Trim(), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture, out decimal n)) return n;
                MessageBox.Show("Ingrese un número válido.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                v = t;   // conserva lo escrito para corregirlo
            }
        }
    }

    /// <summary>Alta / edición de un proveedor del catálogo.</summary>
    public class ProveedorEditForm : Form
    {
        private readonly RenveRen.App.AppServices _s;
        private readonly RenveRen.Core.Models.Proveedor _p;
        private readonly bool _esNuevo;

        private TextBox _txtNombre, _txtContacto, _txtTelefono, _txtDireccion, _txtNotas;

        public ProveedorEditForm(RenveRen.App.AppServices s, RenveRen.Core.Models.Proveedor proveedor)
        {
            _s = s;
            _esNuevo = proveedor == null;
            // A null supplier means a new one that starts active; _esNuevo chooses Crear over
            // Actualizar and sets the title.
            _p = proveedor ?? new RenveRen.Core.Models.Proveedor { Activo = true };
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = _esNuevo ? "Nuevo proveedor" : "Editar proveedor";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new System.Drawing.Size(420, 420);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // Each Campo adds 62 to y, so the five fields end at 16 + 5 × 62 = 326, above the
            // buttons fixed at 360.
            int y = 16;
            _txtNombre = Campo("Nombre *", ref y);
            _txtContacto = Campo("Contacto", ref y);
            _txtTelefono = Campo("Teléfono", ref y);
            _txtDireccion = Campo("Dirección", ref y);
            _txtNotas = Campo("Notas", ref y);

            var btnGuardar = new Button { Text = "Guardar", Left = 24, Top = 360, Width = 190, Height = 44 };
            var btnCancel = new Button { Text = "Cancelar", Left = 226, Top = 360, Width = 170, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar); UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);
            btnGuardar.Click += (s, e) => Guardar();
            Controls.Add(btnGuardar); Controls.Add(btnCancel);
            AcceptButton = btnGuardar; CancelButton = btnCancel;
        }

        private TextBox Campo(string etiqueta, ref int y)
        {
            var lbl = new Label { Text = etiqueta, Left = 24, Top = y, Width = 372 }; y += 22;
            var txt = new TextBox { Left = 24, Top = y, Width = 372, Height = 28 }; y += 40;
            Controls.Add(lbl); Controls.Add(txt);
            return txt;
        }

        private void Cargar()
        {
            _txtNombre.Text = _p.Nombre;
            _txtContacto.Text = _p.Contacto;
            _txtTelefono.Text = _p.Telefono;
            _txtDireccion.Text = _p.Direccion;
            _txtNotas.Text = _p.Notas;
        }

        private void Guardar()
        {
            try
            {
                // The name is stored as typed, while the other fields are trimmed.
                _p.Nombre = _txtNombre.Text;
                _p.Contacto = _txtContacto.Text.Trim();
                _p.Telefono = _txtTelefono.Text.Trim();
                _p.Direccion = _txtDireccion.Text.Trim();
                _p.Notas = _txtNotas.Text.Trim();
                // Crear returns the new id, which keys the audit entry; an update logs the
                // existing Id. Any exception from saving or auditing is shown as a warning, and
                // the dialog stays open.
                if (_esNuevo)
                {
                    int id = _s.Proveedores.Crear(_p);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "proveedor.crear", "proveedores", id.ToString(), _p.Nombre);
                }
                else
                {
                    _s.Proveedores.Actualizar(_p);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "proveedor.editar", "proveedores", _p.Id.ToString(), _p.Nombre);
                }
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
