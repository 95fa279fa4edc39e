/*
 * Runs a modal dialog that edits the SAT fiscal fields of one Producto in place. The constructor
 * builds the controls and then Cargar copies the product's values into them, showing rates as
 * percentages. When Aplicar is pressed, Guardar validates the inputs, turns percentages back into
 * fractions and writes every field onto the same Producto instance before closing with OK. Cancel
 * closes without calling Guardar, so the product changes only after all checks pass.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    internal sealed class ProductoFiscalForm : Form
    {
        /// <summary>
        /// The caller's own instance; Guardar assigns its properties directly rather than returning
        /// a copy.
        /// </summary>
        private readonly Producto _producto;
        private readonly TextBox _claveProducto = new TextBox { MaxLength = 8 };
        /// <summary>
        /// Upper casing applies while typing; Guardar still upper-cases the text so the unit-key
        /// regex always sees capitals.
        /// </summary>
        private readonly TextBox _claveUnidad = new TextBox { MaxLength = 3, CharacterCasing = CharacterCasing.Upper };
        private readonly TextBox _nombreUnidad = new TextBox { MaxLength = 80 };
        /// <summary>
        /// DropDownList allows only the FiscalOption items added in ConstruirUi, so Guardar can
        /// cast SelectedItem.
        /// </summary>
        private readonly ComboBox _objeto = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// The four rate boxes hold percentages; an empty box means the rate does not apply and is
        /// stored as null.
        /// </summary>
        private readonly TextBox _iva = new TextBox();
        private readonly TextBox _ieps = new TextBox();
        private readonly TextBox _retIva = new TextBox();
        private readonly TextBox _retIsr = new TextBox();
        /// <summary>
        /// When checked, Guardar applies the stricter key and rate rules.
        /// </summary>
        private readonly CheckBox _revisado = new CheckBox { Text = "Marcar datos como preparados para facturar", AutoSize = true };

        public ProductoFiscalForm(Producto producto)
        {
            _producto = producto ?? throw new ArgumentNullException(nameof(producto));
            Text = "Datos fiscales del producto";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(610, 620);
            BackColor = Color.White;
            Font = UiTheme.FuenteBase;
            // ConstruirUi must run first: Cargar sets _objeto.SelectedIndex, which needs the combo
            // items to exist.
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24) };
            // Running vertical cursor in pixels; the layout helpers take it by ref and advance it
            // past what they add.
            int y = 12;
            panel.Controls.Add(new Label { Text = "Información SAT del concepto", Left = 24, Top = y, AutoSize = true, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Primario });
            y += 42;
            panel.Controls.Add(new Label { Text = "Estos datos se copiarán a la factura. Capturarlos no consulta el catálogo del SAT ni emite un CFDI.", Left = 24, Top = y, Width = 540, Height = 42, ForeColor = UiTheme.TextoSuave });
            y += 52;
            Campo(panel, "Clave de producto o servicio SAT (8 dígitos)", _claveProducto, ref y);
            Campo(panel, "Clave de unidad SAT (ej. H87, KGM)", _claveUnidad, ref y);
            Campo(panel, "Nombre de la unidad SAT", _nombreUnidad, ref y);
            foreach (var objeto in FiscalUiSupport.ObjetosImpuesto) _objeto.Items.Add(objeto);
            Campo(panel, "Objeto de impuesto", _objeto, ref y);
            panel.Controls.Add(new Label { Text = "Tasas por concepto (%)", Left = 24, Top = y, AutoSize = true, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            y += 36;
            CampoDoble(panel, "IVA", _iva, "IEPS", _ieps, ref y);
            CampoDoble(panel, "Retención IVA", _retIva, "Retención ISR", _retIsr, ref y);
            panel.Controls.Add(new Label { Text = "Deja vacía una tasa que no aplique. Usa 0 para una tasa de cero por ciento.", Left = 24, Top = y, Width = 540, Height = 34, ForeColor = UiTheme.TextoSuave });
            y += 42;
            _revisado.Left = 24;
            _revisado.Top = y;
            panel.Controls.Add(_revisado);
            y += 30;
            panel.Controls.Add(new Label { Text = "Esta marca sólo confirma que revisaste los campos obligatorios; no certifica la clave ante el SAT.", Left = 24, Top = y, Width = 540, Height = 38, ForeColor = UiTheme.TextoSuave });
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(14, 10, 14, 8), FlowDirection = FlowDirection.RightToLeft };
            var aplicar = new Button { Text = "Aplicar datos", Width = 170, Height = 42 };
            // A DialogResult on the button closes the dialog without running Guardar.
            var cancelar = new Button { Text = "Cancelar", Width = 130, Height = 42, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(aplicar);
            UiTheme.EstiloBoton(cancelar, UiTheme.TextoSuave);
            // Aplicar has no DialogResult, so a failed validation leaves the dialog open; Guardar
            // sets OK itself.
            aplicar.Click += (s, e) => Guardar();
            botones.Controls.Add(aplicar);
            botones.Controls.Add(cancelar);
            Controls.Add(panel);
            Controls.Add(botones);
            // Enter triggers Guardar through aplicar and Escape cancels.
            AcceptButton = aplicar;
            CancelButton = cancelar;
        }

        /// <summary>
        /// Places a label and then its control 22 px lower, and advances y by 64 in total; for
        /// example, y = 106 puts the control at 128 and returns 170.
        /// </summary>
        private static void Campo(Panel panel, string etiqueta, Control control, ref int y)
        {
            panel.Controls.Add(new Label { Text = etiqueta, Left = 24, Top = y, Width = 540 });
            y += 22;
            control.Left = 24; control.Top = y; control.Width = 540; control.Height = 28; control.AccessibleName = etiqueta;
            panel.Controls.Add(control);
            y += 42;
        }

        /// <summary>
        /// Same 64 px step as Campo, but with two columns starting at x 24 and x 304.
        /// </summary>
        private static void CampoDoble(Panel panel, string etq1, TextBox txt1, string etq2, TextBox txt2, ref int y)
        {
            panel.Controls.Add(new Label { Text = etq1, Left = 24, Top = y, Width = 250 });
            panel.Controls.Add(new Label { Text = etq2, Left = 304, Top = y, Width = 260 });
            y += 22;
            txt1.Left = 24; txt1.Top = y; txt1.Width = 250; txt2.Left = 304; txt2.Top = y; txt2.Width = 260;
            txt1.AccessibleName = etq1; txt2.AccessibleName = etq2;
            panel.Controls.Add(txt1); panel.Controls.Add(txt2);
            y += 42;
        }

        private void Cargar()
        {
            _claveProducto.Text = _producto.ClaveProdServ ?? "";
            _claveUnidad.Text = _producto.ClaveUnidad ?? "";
            _nombreUnidad.Text = _producto.NombreUnidadSat ?? "";
            // Passes 1 as the last argument to FiscalUiSupport.Indice, along with the stored key.
            _objeto.SelectedIndex = FiscalUiSupport.Indice(FiscalUiSupport.ObjetosImpuesto, _producto.ObjetoImpuesto, 1);
            _iva.Text = Porcentaje(_producto.IvaTasa);
            _ieps.Text = Porcentaje(_producto.IepsTasa);
            _retIva.Text = Porcentaje(_producto.RetencionIvaTasa);
            _retIsr.Text = Porcentaje(_producto.RetencionIsrTasa);
            _revisado.Checked = _producto.FiscalValidado;
        }

        /// <summary>
        /// Converts a stored fraction into percentage text, for example 0.16 to "16" and 0.0125 to
        /// "1.25", with at most four decimals; null gives "" so the box shows as not applicable.
        /// </summary>
        private static string Porcentaje(decimal? tasa)
        {
            return tasa.HasValue ? (tasa.Value * 100m).ToString("0.####", CultureInfo.CurrentCulture) : "";
        }

        /// <summary>
        /// Reverses Porcentaje using the same culture: blank gives null, "16" gives 0.16, and
        /// values outside 0–100 inclusive or unparsable text throw an ArgumentException that names
        /// the rate for Guardar's message.
        /// </summary>
        private static decimal? LeerTasa(string texto, string nombre)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            if (!decimal.TryParse(texto.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal porcentaje) || porcentaje < 0 || porcentaje > 100)
                throw new ArgumentException("La tasa de " + nombre + " debe estar entre 0 y 100 por ciento.");
            return porcentaje / 100m;
        }

        private void Guardar()
        {
            try
            {
                string claveProd = _claveProducto.Text.Trim();
                string claveUnidad = _claveUnidad.Text.Trim().ToUpperInvariant();
                string nombreUnidad = _nombreUnidad.Text.Trim();
                var objeto = _objeto.SelectedItem as FiscalOption;
                // If any key text is entered or the box is checked, all four key fields become
                // mandatory; with everything empty and unchecked, blanks are saved.
                if (claveProd.Length > 0 || claveUnidad.Length > 0 || nombreUnidad.Length > 0 || _revisado.Checked)
                {
                    // Exactly eight ASCII digits.
                    if (!Regex.IsMatch(claveProd, "^[0-9]{8}$")) throw new ArgumentException("La clave de producto o servicio SAT debe tener 8 dígitos.");
                    // Two or three capital letters or digits, such as "H87".
                    if (!Regex.IsMatch(claveUnidad, "^[A-Z0-9]{2,3}$")) throw new ArgumentException("Captura una clave de unidad SAT válida.");
                    if (nombreUnidad.Length == 0) throw new ArgumentException("Captura el nombre de la unidad SAT.");
                    if (objeto == null) throw new ArgumentException("Selecciona el objeto de impuesto.");
                }
                // All rates are parsed before anything is written, so one invalid rate leaves the
                // product unchanged.
                decimal? iva = LeerTasa(_iva.Text, "IVA");
                decimal? ieps = LeerTasa(_ieps.Text, "IEPS");
                decimal? retencionIva = LeerTasa(_retIva.Text, "retención de IVA");
                decimal? retencionIsr = LeerTasa(_retIsr.Text, "retención de ISR");
                // For object "02" a rate is required, but 0 counts because it still HasValue.
                if (_revisado.Checked && objeto != null && objeto.Clave == "02" && !iva.HasValue)
                    throw new ArgumentException("Indica la tasa de IVA, incluso cuando sea 0 %, antes de marcar el producto como preparado.");
                // For other objects the IVA rate may be empty or 0; entering 16 (0.16) is
                // rejected.
                if (_revisado.Checked && objeto != null && objeto.Clave != "02" && (iva ?? 0m) != 0m)
                    throw new ArgumentException("Un producto que no usa el objeto de impuesto 02 no puede marcarse preparado con una tasa de IVA mayor que cero.");
                // Nonzero IEPS or retention rates can be saved only while the box is unchecked.
                if (_revisado.Checked && ((ieps ?? 0m) != 0m || (retencionIva ?? 0m) != 0m || (retencionIsr ?? 0m) != 0m))
                    throw new ArgumentException("IEPS y retenciones ya pueden capturarse, pero todavía no pueden marcarse como preparados en esta primera versión fiscal.");

                // All checks have passed at this point; an exception before here leaves every
                // property as it was.
                _producto.ClaveProdServ = claveProd;
                _producto.ClaveUnidad = claveUnidad;
                _producto.NombreUnidadSat = nombreUnidad;
                _producto.ObjetoImpuesto = objeto == null ? null : objeto.Clave;
                _producto.IvaTasa = iva;
                _producto.IepsTasa = ieps;
                _producto.RetencionIvaTasa = retencionIva;
                _producto.RetencionIsrTasa = retencionIsr;
                _producto.FiscalValidado = _revisado.Checked;
                // OK is the value the caller receives from ShowDialog.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Every failure, including validation, is shown as a warning and the dialog stays
                // open for correction.
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
