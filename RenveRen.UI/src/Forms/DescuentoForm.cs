using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Descuento a la línea seleccionada o a todo el ticket, en porcentaje o importe. AToda,
    /// EsPorcentaje y Valor sólo son válidos tras OK.
    /// </summary>
    public class DescuentoForm : Form
    {
        private readonly RadioButton _rbToda, _rbPorcentaje;
        private readonly TextBox _txtValor;
        public bool AToda { get; private set; }
        public bool EsPorcentaje { get; private set; }
        public decimal Valor { get; private set; }

        public DescuentoForm(bool hayLinea, string nombreLinea)
        {
            Text = "Descuento"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(380, 300); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var gAplica = new GroupBox { Text = "Aplicar a", Left = 16, Top = 10, Width = 348, Height = 80 };
            // With no selected line this option is disabled and unchecked, and the whole-ticket
            // option below starts checked instead, so one of the two is always selected.
            var rbLinea = new RadioButton { Text = hayLinea ? "Línea: " + nombreLinea : "Línea (ninguna seleccionada)", Left = 12, Top = 22, Width = 328, Enabled = hayLinea, Checked = hayLinea };
            _rbToda = new RadioButton { Text = "Todo el ticket", Left = 12, Top = 48, Width = 328, Checked = !hayLinea };
            gAplica.Controls.Add(rbLinea); gAplica.Controls.Add(_rbToda);
            var gTipo = new GroupBox { Text = "Tipo", Left = 16, Top = 96, Width = 348, Height = 56 };
            _rbPorcentaje = new RadioButton { Text = "Porcentaje (%)", Left = 12, Top = 22, Width = 150, Checked = true };
            // The amount option is not kept in a field: when EsPorcentaje is false, Valor is an
            // amount.
            gTipo.Controls.Add(_rbPorcentaje); gTipo.Controls.Add(new RadioButton { Text = "Importe ($)", Left = 170, Top = 22, Width = 150 });
            Controls.Add(new Label { Text = "Valor:", Left = 16, Top = 166, Width = 348 });
            _txtValor = new TextBox { Left = 16, Top = 188, Width = 348, Font = UiTheme.FuenteGrande };

            // This button has no DialogResult, so the dialog closes with OK only after Aceptar
            // accepts the value. Enter goes through the same check.
            var ok = new Button { Text = "Aplicar", Left = 16, Top = 240, Width = 170 };
            var can = new Button { Text = "Cancelar", Left = 214, Top = 240, Width = 150, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(can, UiTheme.TextoSuave);
            ok.Click += (s, e) => Aceptar();
            Controls.AddRange(new Control[] { gAplica, gTipo, _txtValor, ok, can });
            AcceptButton = ok; CancelButton = can;
            Shown += (s, e) => _txtValor.Focus();
        }

        private void Aceptar()
        {
            // The value is parsed in the current culture, with group separators allowed. Negatives
            // are rejected and zero is accepted.
            if (!decimal.TryParse(_txtValor.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var v) || v < 0)
            { MessageBox.Show(this, "Valor inválido.", "RenveRen"); return; }
            // Only a percentage is capped, at 100. An amount has no upper bound here.
            if (_rbPorcentaje.Checked && v > 100) { MessageBox.Show(this, "El porcentaje no puede ser mayor a 100.", "RenveRen"); return; }
            // These results are written only here, just before OK.
            AToda = _rbToda.Checked; EsPorcentaje = _rbPorcentaje.Checked; Valor = v;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
