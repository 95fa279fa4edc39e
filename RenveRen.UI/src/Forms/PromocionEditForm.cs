/*
 * Edits one promotion in a modal dialog: a new one when the argument is null, otherwise the
 * caller's own instance, which it modifies in place. The constructor lays out the controls top to
 * bottom with a running y offset, then fills them from the promotion. A product picked through the
 * search dialog is held in _productoElegido until saving. Guardar validates the price, copies
 * every control value back into the promotion and passes it to the promotions service to create or
 * update it. It sets DialogResult.OK only when that call succeeds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>Crear / editar una promoción.</summary>
    public class PromocionEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Promocion _p;
        private readonly bool _esNuevo;
        private int? _productoElegido;
        private TextBox _txtNombre, _txtPrecio;
        private ComboBox _tipo;
        private Label _lblProducto;
        private CheckBox _chkActiva;
        private DateTimePicker _dtDesde, _dtHasta;

        public PromocionEditForm(AppServices s, Promocion promo)
        {
            _s = s;
            // A null argument marks a new promotion: it starts active, gets the "Nueva" title and
            // is saved with Crear instead of Actualizar.
            _esNuevo = promo == null;
            _p = promo ?? new Promocion { Activa = true };
            Text = _esNuevo ? "Nueva promoción" : "Editar promoción";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(420, 442);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Running vertical position; each Campo call adds 62 pixels (label 22, box 40), so
            // starting at 16 the name box sits at 38 and the next row starts at 78.
            int y = 16;
            _txtNombre = Campo("Nombre de la promoción *", ref y);
            Controls.Add(new Label { Text = "Producto *", Left = 24, Top = y, Width = 372 }); y += 22;
            _lblProducto = new Label { Left = 24, Top = y, Width = 250, Height = 28, BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleLeft, Text = "(ninguno)" };
            var btnProd = new Button { Left = 282, Top = y, Width = 114, Height = 28, Text = "Elegir..." };
            UiTheme.EstiloBoton(btnProd, UiTheme.Acento); btnProd.Height = 28;
            btnProd.Click += (s, e) => ElegirProducto();
            Controls.Add(_lblProducto); Controls.Add(btnProd); y += 40;

            Controls.Add(new Label { Text = "Tipo de oferta *", Left = 24, Top = y, Width = 372 }); y += 22;
            _tipo = new ComboBox { Left = 24, Top = y, Width = 372, DropDownStyle = ComboBoxStyle.DropDownList };
            _tipo.Items.AddRange(new object[] { "Precio especial", "2x1 del mismo producto" });
            // Any Tipo other than "dos_por_uno", null included, opens as "Precio especial". The
            // index is set before the handler below is attached because that handler touches
            // _txtPrecio, which is still null here.
            _tipo.SelectedIndex = _p.Tipo == "dos_por_uno" ? 1 : 0;
            _tipo.SelectedIndexChanged += (s, e) => _txtPrecio.Enabled = _tipo.SelectedIndex == 0;
            Controls.Add(_tipo); y += 40;

            _txtPrecio = Campo("Precio especial (solo para precio especial)", ref y);
            // Sets the starting enabled state by hand, since the SelectedIndexChanged handler was
            // not attached when the index was set.
            _txtPrecio.Enabled = _tipo.SelectedIndex == 0;

            _chkActiva = new CheckBox { Text = "Promoción activa", Left = 24, Top = y, Width = 250, Checked = _p.Activa }; y += 34;
            Controls.Add(_chkActiva);

            Controls.Add(new Label { Text = "Vigencia (opcional, marca la casilla):", Left = 24, Top = y, Width = 372 }); y += 22;
            // With ShowCheckBox on and Checked false, a picker means "no bound"; only a ticked box
            // gives the promotion a start or end date.
            _dtDesde = new DateTimePicker { Left = 24, Top = y, Width = 180, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            _dtHasta = new DateTimePicker { Left = 216, Top = y, Width = 180, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            Controls.Add(_dtDesde); Controls.Add(_dtHasta); y += 44;

            var btnGuardar = new Button { Text = "Guardar", Left = 24, Top = 386, Width = 180, Height = 44 };
            var btnCancel = new Button { Text = "Cancelar", Left = 216, Top = 386, Width = 180, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnGuardar); UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);
            btnGuardar.Click += (s, e) => Guardar();
            Controls.Add(btnGuardar); Controls.Add(btnCancel);
            AcceptButton = btnGuardar; CancelButton = btnCancel;

            // Cargar datos existentes.
            _txtNombre.Text = _p.Nombre;
            // A price of zero or less loads as an empty box. The culture's decimal separator is
            // used, so 12.5 shows as "12,50" under a comma culture and "12.50" under a dot
            // culture.
            _txtPrecio.Text = _p.PrecioPromo > 0 ? _p.PrecioPromo.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) : "";
            if (_p.ProductoId > 0)
            {
                var prod = _s.Productos.ObtenerPorId(_p.ProductoId);
                // If the lookup returns null, the label falls back to the id, e.g. "(producto
                // 17)".
                _lblProducto.Text = prod != null ? prod.Nombre : "(producto " + _p.ProductoId + ")";
            }
            // A stored bound ticks the picker so Guardar writes it back; without one the box stays
            // clear and the bound is saved as null.
            if (_p.Desde.HasValue) { _dtDesde.Checked = true; _dtDesde.Value = _p.Desde.Value; }
            if (_p.Hasta.HasValue) { _dtHasta.Checked = true; _dtHasta.Value = _p.Hasta.Value; }
        }

        private TextBox Campo(string etq, ref int y)
        {
            var l = new Label { Text = etq, Left = 24, Top = y, Width = 372 }; y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 372, Height = 28 }; y += 40;
            Controls.Add(l); Controls.Add(t);
            return t;
        }

        private void ElegirProducto()
        {
            using (var f = new BuscarProductoForm(_s, ""))
                if (f.ShowDialog(this) == DialogResult.OK && f.Seleccionado != null)
                {
                    // Only the id is stored on the promotion, and only when it is saved. Cancelling
                    // the search keeps the previous product.
                    _productoElegido = f.Seleccionado.Id;
                    _lblProducto.Text = f.Seleccionado.Nombre;
                }
        }

        private void Guardar()
        {
            try
            {
                decimal precio = 0;
                // Only "Precio especial" needs a price. TryParse in the current culture rejects
                // empty or non-numeric text, and the catch below shows the message without closing
                // the dialog.
                if (_tipo.SelectedIndex == 0)
                {
                    if (!decimal.TryParse(_txtPrecio.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out precio))
                        throw new ArgumentException("El precio de promoción no es un número válido.");
                }
                // A 2x1 promotion always saves a price of 0, whatever the disabled box holds.
                if (_tipo.SelectedIndex == 1) precio = 0;
                _p.Nombre = _txtNombre.Text.Trim();
                _p.Tipo = _tipo.SelectedIndex == 1 ? "dos_por_uno" : "precio";
                _p.PrecioPromo = precio;
                _p.Activa = _chkActiva.Checked;
                if (_productoElegido.HasValue) _p.ProductoId = _productoElegido.Value;
                // Date drops the time part, so the promotion starts at midnight of the chosen day.
                _p.Desde = _dtDesde.Checked ? (DateTime?)_dtDesde.Value.Date : null;
                // Hasta = final del día seleccionado (inclusive todo ese día).
                _p.Hasta = _dtHasta.Checked ? (DateTime?)_dtHasta.Value.Date.AddDays(1).AddTicks(-1) : null;
                // The fields are already written into _p here. If Crear or Actualizar throws, the
                // message is shown and the dialog stays open with the entered values.
                if (_esNuevo) _s.Promociones.Crear(_p);
                else _s.Promociones.Actualizar(_p);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen"); }
        }
    }
}
