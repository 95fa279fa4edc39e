/*
 * A modal dialog that captures a weight in kilograms for a product priced per kilo, either typed
 * in or read from an optional scale callback. It shows the total live and, after closing with OK,
 * exposes the accepted weight through Kilos. _pesoDeBascula records whether the current text came
 * from the scale. Manual edits clear it through TextChanged, while _actualizandoPeso suppresses
 * that clearing during the programmatic write in TomarPeso. On accept, a scale-sourced weight is
 * read again and must still match before the positive-weight check runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Captura el peso (kg) de un producto se vende por peso (granel).
    /// Se puede teclear el peso manualmente o tomarlo de la báscula conectada.
    /// </summary>
    public class PesoGranelForm : Form
    {
        private readonly decimal _precioKg;
        private readonly Func<decimal> _leerBascula;
        private TextBox _txtKilos;
        private Label _lblTotal;
        private bool _pesoDeBascula;
        private bool _actualizandoPeso;

        public decimal Kilos { get; private set; }

        public PesoGranelForm(string producto, decimal precioKg, decimal pesoInicial, Func<decimal> leerBascula)
        {
            _precioKg = precioKg;
            _leerBascula = leerBascula;
            // An initial weight counts as a scale reading only when it is positive and a reader
            // exists, so Aceptar will re-verify it against the scale.
            _pesoDeBascula = pesoInicial > 0 && leerBascula != null;

            Text = "Pesar producto";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(460, 310);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label
            {
                Text = producto,
                Left = 20, Top = 16, Width = 420, Height = 30,
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.Texto
            });

            Controls.Add(new Label
            {
                Text = UiTheme.Money(precioKg) + "  por kilo",
                Left = 20, Top = 50, Width = 420, Height = 28,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = UiTheme.Primario,
                TextAlign = ContentAlignment.MiddleCenter
            });

            Controls.Add(new Label
            {
                Text = "Kilos:", Left = 20, Top = 104, Width = 66, Height = 30,
                Font = new Font("Segoe UI", 12), TextAlign = ContentAlignment.MiddleLeft
            });
            // The text is set in the initializer before the TextChanged handler is attached, so
            // the initial weight neither clears _pesoDeBascula nor triggers Recalcular.
            _txtKilos = new TextBox
            {
                Left = 88, Top = 96, Width = 150, Height = 44,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                Text = pesoInicial > 0 ? pesoInicial.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) : ""
            };
            _txtKilos.TextChanged += (s, e) =>
            {
                // Any edit the user makes turns the weight into a manual one, which skips the
                // re-check on accept. Recalcular runs on every change, including scale writes.
                if (!_actualizandoPeso) _pesoDeBascula = false;
                Recalcular();
            };
            Controls.Add(_txtKilos);

            if (leerBascula != null)
            {
                var btnBasc = new Button { Text = "⚖  Leer báscula", Left = 250, Top = 96, Width = 190, Height = 44 };
                UiTheme.EstiloBoton(btnBasc, UiTheme.Acento);
                // The height is set again after EstiloBoton, so the final height is 44 whatever
                // the styling assigns.
                btnBasc.Height = 44;
                btnBasc.Click += (s, e) => TomarPeso();
                Controls.Add(btnBasc);
            }

            _lblTotal = new Label
            {
                Left = 20, Top = 158, Width = 420, Height = 58,
                Font = new Font("Segoe UI", 30, FontStyle.Bold),
                ForeColor = UiTheme.Exito, TextAlign = ContentAlignment.MiddleCenter,
                Text = "$0.00"
            };
            Controls.Add(_lblTotal);

            // OK has no DialogResult, so the form stays open until Aceptar's checks pass. Cancel
            // closes the form through its DialogResult.
            var ok = new Button { Text = "Agregar", Left = 20, Top = 248, Width = 250, Height = 46 };
            UiTheme.EstiloBoton(ok, UiTheme.Exito);
            ok.Height = 46;
            ok.Click += (s, e) => Aceptar();
            var cancel = new Button { Text = "Cancelar", Left = 300, Top = 248, Width = 140, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            cancel.Height = 46;
            Controls.Add(ok); Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;

            // This call is needed because the handler was not attached when the initial text was
            // set.
            Recalcular();
            Shown += (s, e) => { _txtKilos.Focus(); _txtKilos.SelectAll(); };
        }

        /// <summary>Toma el peso de la báscula y lo coloca en el campo de kilos.</summary>
        private void TomarPeso()
        {
            decimal p = 0;
            // Any exception from the scale reader is swallowed and treated as 0, so a failure
            // shows the message below instead of propagating.
            try { p = _leerBascula(); } catch { }
            if (p > 0)
            {
                // The guard keeps TextChanged from clearing the flag. The flag is then set after
                // the write, so it ends up true even if the text did not change. The finally block
                // resets the guard even if the write throws.
                _actualizandoPeso = true;
                try
                {
                    _txtKilos.Text = p.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
                    _pesoDeBascula = true;
                }
                finally
                {
                    _actualizandoPeso = false;
                }
            }
            else
            {
                MessageBox.Show("La báscula no está conectada o marca 0. Conéctala o teclea los kilos.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            _txtKilos.Focus();
            _txtKilos.SelectAll();
        }

        private decimal LeerKilos()
        {
            decimal p;
            // Empty, null or unparsable text yields 0 rather than an error. Parsing uses the
            // current culture with NumberStyles.Number, matching the format used when writing
            // scale readings.
            return decimal.TryParse((_txtKilos.Text ?? "").Trim(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out p) ? p : 0m;
        }

        private void Recalcular()
        {
            decimal k = LeerKilos();
            // Non-positive weights show 0. Rounding is away from zero: 0.5 kg at 12.25 per kilo
            // gives 6.125, shown as 6.13 rather than 6.12.
            _lblTotal.Text = UiTheme.Money(k > 0 ? Math.Round(k * _precioKg, 2, MidpointRounding.AwayFromZero) : 0m);
        }

        /// <summary>Si el peso vino de la báscula, confirma que la báscula sigue marcando lo mismo.</summary>
        private bool PesoAutomaticoVigente()
        {
            // Typed weights need no scale confirmation.
            if (!_pesoDeBascula) return true;
            decimal p = 0;
            try { p = _leerBascula(); } catch { }
            // Both values are compared at three decimals, so a reading of 1.2504 still matches a
            // field showing 1.25. A reader that throws or now reads 0 fails the check.
            return p > 0 && Math.Round(p, 3) == Math.Round(LeerKilos(), 3);
        }

        private void Aceptar()
        {
            if (!PesoAutomaticoVigente())
            {
                MessageBox.Show("El peso cambió o dejó de recibirse. Pulsa Leer báscula otra vez o captura los kilos manualmente.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            decimal k = LeerKilos();
            if (k <= 0)
            {
                MessageBox.Show("Ingresa los kilos (mayor a cero) o usa la báscula.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtKilos.Focus();
                _txtKilos.SelectAll();
                return;
            }
            // Kilos is only assigned here, so it stays 0 when the dialog is cancelled.
            Kilos = k;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
