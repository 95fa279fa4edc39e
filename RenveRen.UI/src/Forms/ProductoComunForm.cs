/*
 * A fixed-size dialog collects a description, price and quantity for an item entered by hand.
 * Campo stacks each label and box while advancing a shared vertical offset. Aceptar validates all
 * three before publishing them through the read-only properties and closing with OK, so on cancel
 * or failed validation the properties keep their defaults.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    public class ProductoComunForm : Form
    {
        TextBox _txtDesc, _txtPrecio, _txtCant;
        public string Descripcion { get; private set; }
        public decimal Precio { get; private set; }
        public decimal Cantidad { get; private set; }

        public ProductoComunForm()
        {
            Text = "Producto común"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new System.Drawing.Size(360, 280);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Each field takes 66 pixels (22 for the label, 44 for the box), so the labels start
            // at 16, 82 and 148. The last box sits at 170, above the buttons at 220.
            int y = 16;
            _txtDesc = Campo("Descripción *", ref y, "Producto");
            _txtPrecio = Campo("Precio *", ref y, "");
            _txtCant = Campo("Cantidad *", ref y, "1");

            var btnOk = new Button { Text = "Agregar", Left = 16, Top = 220, Width = 170, Height = 44 };
            var btnCan = new Button { Text = "Cancelar", Left = 194, Top = 220, Width = 150, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk);
            UiTheme.EstiloBoton(btnCan, UiTheme.TextoSuave);
            btnOk.Click += (s, e) => Aceptar();
            Controls.Add(btnOk); Controls.Add(btnCan);
            AcceptButton = btnOk; CancelButton = btnCan;
            // Focuses the description and selects its default "Producto" so that typing replaces
            // it.
            Shown += (s, e) => { _txtDesc.Focus(); _txtDesc.SelectAll(); };
        }

        TextBox Campo(string etq, ref int y, string val)
        {
            Controls.Add(new Label { Text = etq, Left = 16, Top = y, Width = 320 }); y += 22;
            var t = new TextBox { Left = 16, Top = y, Width = 320, Height = 28, Text = val, Font = UiTheme.FuenteGrande };
            Controls.Add(t); y += 44;
            return t;
        }

        void Aceptar()
        {
            if (string.IsNullOrWhiteSpace(_txtDesc.Text)) { MessageBox.Show("La descripción es obligatoria.", "RenveRen"); return; }
            // Parsed with the current culture and NumberStyles.Number, so sign and thousands
            // separators are accepted but a currency symbol is not. Zero and negative values are
            // rejected.
            if (!decimal.TryParse(_txtPrecio.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var p) || p <= 0) { MessageBox.Show("Precio inválido.", "RenveRen"); return; }
            if (!decimal.TryParse(_txtCant.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var c) || c <= 0) { MessageBox.Show("Cantidad inválida.", "RenveRen"); return; }
            // The properties are set only after all three checks pass.
            Descripcion = _txtDesc.Text.Trim(); Precio = p; Cantidad = c;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
