/*
 * Runs the checkout dialog for one sale. The user splits a fixed total across cash, card and
 * transfer, and then the caller reads Pagos and EfectivoRecibido. Every edit to the three amount
 * boxes goes through TryParseMonto and Recalcular, which update the paid and change labels and
 * turn the accept button on or off. Aceptar repeats the same checks before it builds the result.
 * Leaving every box blank counts as paying the exact total in cash. Card and transfer together may
 * never go over the total, so any change comes only out of cash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;

namespace RenveRen.UI.Forms
{
    public class CobroForm : Form
    {
        /// <summary>
        /// Amount due, fixed for the life of the dialog; Recalcular and Aceptar both check against
        /// it.
        /// </summary>
        private readonly decimal _total;
        private TextBox _txtEfectivo, _txtTarjeta, _txtTransfer;
        private Label _lblPagado, _lblCambio;
        private Button _btnAceptar;

        /// <summary>
        /// Null until Aceptar succeeds; callers should read it only after ShowDialog returns OK.
        /// </summary>
        public List<PagoInput> Pagos { get; private set; }
        public decimal EfectivoRecibido { get; private set; }

        public CobroForm(decimal total)
        {
            _total = total;
            ConstruirUi();
            // Has to run after ConstruirUi, because it writes to the labels and the button that
            // ConstruirUi creates.
            Recalcular();
        }

        private void ConstruirUi()
        {
            Text = "Cobro";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 548);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lblT = new Label { Text = "TOTAL A PAGAR", Left = 20, Top = 16, Width = 400, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
            var lblTotal = new Label { Text = UiTheme.Money(_total), Left = 20, Top = 38, Width = 400, Height = 56, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.Exito };

            _txtEfectivo = Campo("Efectivo", 108, "");
            _txtTarjeta = Campo("Tarjeta", 158, "");
            _txtTransfer = Campo("Transferencia", 208, "");

            // Atajos de efectivo rápido
            var panel = new FlowLayoutPanel { Left = 150, Top = 270, Width = 270, Height = 40 };
            // "Exacto" replaces the cash box with the total, while the bill buttons add to
            // whatever amount is already there.
            AgregarRapido(panel, "Exacto", () => SetEfectivo(_total), 58);
            foreach (decimal bill in new[] { 50m, 100m, 200m, 500m })
            {
                AgregarRapido(panel, "+" + bill.ToString("0"), () => SumarEfectivo(bill), 48);
            }

            _lblPagado = new Label { Left = 20, Top = 332, Width = 400, Height = 26, Font = UiTheme.FuenteGrande };
            _lblCambio = new Label { Left = 20, Top = 362, Width = 400, Height = 40, Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = UiTheme.Exito };

            _btnAceptar = new Button { Text = "Aceptar (Enter)", Left = 20, Top = 446, Width = 250, Height = 54 };
            var btnCancel = new Button { Text = "Cancelar", Left = 286, Top = 446, Width = 134, Height = 54, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnAceptar);
            UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);

            // Enter also reaches Aceptar through AcceptButton, so the checks there run however the
            // dialog is confirmed.
            _btnAceptar.Click += delegate { Aceptar(); } ;

            Controls.Add(lblT); Controls.Add(lblTotal); Controls.Add(panel); Controls.Add(_lblPagado);
            Controls.Add(_lblCambio); Controls.Add(_btnAceptar); Controls.Add(btnCancel);
            AcceptButton = _btnAceptar;
            CancelButton = btnCancel;
            // Focus goes to cash once the form is visible, so the cashier can type an amount
            // straight away.
            Shown += delegate { _txtEfectivo.Focus(); _txtEfectivo.SelectAll(); };
        }

        private TextBox Campo(string etiqueta, int top, string valor)
        {
            var lbl = new Label { Text = etiqueta, Left = 20, Top = top + 4, Width = 120 };
            var txt = new TextBox { Left = 150, Top = top, Width = 270, Height = 30, Font = UiTheme.FuenteGrande, Text = valor };
            // The handler is attached after Text is set in the initializer, so building the field
            // does not trigger a recalculation before the labels exist.
            txt.TextChanged += delegate { Recalcular(); };
            Controls.Add(lbl); Controls.Add(txt);
            return txt;
        }

        private void AgregarRapido(FlowLayoutPanel panel, string texto, Action accion, int ancho)
        {
            var b = new Button { Text = texto, Width = ancho, Height = 34, Margin = new Padding(2) };
            UiTheme.EstiloBoton(b, UiTheme.Acento);
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Click += delegate { accion(); };
            panel.Controls.Add(b);
        }

        private void SetEfectivo(decimal v)
        {
            _txtEfectivo.Text = v.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
            Recalcular();
        }

        /// <summary>
        /// Unreadable text counts as zero: with "abc" in the box, "+50" leaves 50.00.
        /// </summary>
        private void SumarEfectivo(decimal v)
        {
            decimal actual; if (!TryParseMonto(_txtEfectivo.Text, out actual)) actual = 0m;
            SetEfectivo(actual + v);
        }

        /// <summary>
        /// Blank text counts as a valid zero. "$" and spaces are removed before parsing with the
        /// current culture, so "$1,250.50" reads as 1250.50 where comma groups thousands. Negative
        /// values fail, even though the out value is set.
        /// </summary>
        private static bool TryParseMonto(string s, out decimal monto)
        {
            monto = 0m;
            if (string.IsNullOrWhiteSpace(s)) return true;
            s = s.Replace("$", "").Replace(" ", "").Trim();
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out monto) && monto >= 0m;
        }

        private bool TodoVacio()
        {
            return string.IsNullOrWhiteSpace(_txtEfectivo.Text)
                && string.IsNullOrWhiteSpace(_txtTarjeta.Text)
                && string.IsNullOrWhiteSpace(_txtTransfer.Text);
        }

        /// <summary>
        /// Updates the labels and the button's state without changing any amount. It checks three
        /// cases in order: all blank, unreadable input, and card/transfer over the total.
        /// </summary>
        private void Recalcular()
        {
            if (TodoVacio())
            {
                _lblPagado.Text = "Pago exacto en efectivo";
                _lblCambio.Text = "Cambio: " + UiTheme.Money(0m);
                _lblCambio.ForeColor = UiTheme.Acento;
                // Blank input means the exact total in cash, so there is nothing to type. A
                // negative total keeps the button off.
                _btnAceptar.Enabled = _total >= 0m;
                return;
            }

            decimal efectivo, tarjeta, transfer;
            if (!TryParseMonto(_txtEfectivo.Text, out efectivo) || !TryParseMonto(_txtTarjeta.Text, out tarjeta) || !TryParseMonto(_txtTransfer.Text, out transfer))
            {
                _lblPagado.Text = "Revise los importes capturados";
                _lblCambio.Text = "Use números válidos y no negativos";
                _lblCambio.ForeColor = UiTheme.Peligro;
                _btnAceptar.Enabled = false;
                return;
            }

            decimal tarjetaTransfer = tarjeta + transfer;
            decimal pagado = efectivo + tarjetaTransfer;
            // Only cash gives change, so cash covers what remains after card and transfer. Total
            // 300, card 100, cash 500: paid 600, change 500 − 200 = 300. With cash 150 instead,
            // the result is −50 and shows as "Falta".
            decimal cambio = efectivo - Math.Max(0m, _total - tarjetaTransfer);

            _lblPagado.Text = "Pagado: " + UiTheme.Money(pagado);
            // The 0.0001 tolerance keeps an exact match from being rejected because of a tiny
            // difference in the last digits.
            if (tarjetaTransfer > _total + 0.0001m)
            {
                _lblCambio.Text = "Tarjeta/transferencia excede el total";
                _lblCambio.ForeColor = UiTheme.Peligro;
                _btnAceptar.Enabled = false;
                return;
            }

            _lblCambio.Text = cambio >= 0 ? "Cambio: " + UiTheme.Money(cambio) : "Falta: " + UiTheme.Money(-cambio);
            _lblCambio.ForeColor = cambio >= 0 ? UiTheme.Acento : UiTheme.Peligro;
            // The same tolerance lets a payment equal to the total pass.
            _btnAceptar.Enabled = pagado + 0.0001m >= _total && _total >= 0m;
        }

        /// <summary>
        /// Runs the same checks as Recalcular again, this time as messages, because the button
        /// state alone is not relied on.
        /// </summary>
        private void Aceptar()
        {
            decimal efectivo, tarjeta, transfer;
            if (!TryParseMonto(_txtEfectivo.Text, out efectivo) || !TryParseMonto(_txtTarjeta.Text, out tarjeta) || !TryParseMonto(_txtTransfer.Text, out transfer))
            {
                MessageBox.Show("Capture importes numéricos válidos y no negativos.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Checked only after parsing, which has already turned the blank boxes into zero.
            if (TodoVacio()) efectivo = _total;
            if (tarjeta + transfer > _total + 0.0001m)
            {
                MessageBox.Show("Los pagos con tarjeta o transferencia no pueden superar el total.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Cash counts in full here, so cash over the amount still due is accepted and becomes
            // change.
            if (efectivo + tarjeta + transfer + 0.0001m < _total)
            {
                MessageBox.Show("El pago es menor al total.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Pagos = new List<PagoInput>();
            // Only methods with an amount are recorded. The cash entry holds all the cash handed
            // over, change included, the same as EfectivoRecibido. A zero total (fully discounted)
            // still sends one zero cash entry, since RegistrarVenta needs a payment method.
            if (efectivo > 0 || _total == 0m) Pagos.Add(new PagoInput(MetodoPago.Efectivo, efectivo));
            if (tarjeta > 0) Pagos.Add(new PagoInput(MetodoPago.Tarjeta, tarjeta));
            if (transfer > 0) Pagos.Add(new PagoInput(MetodoPago.Transferencia, transfer));
            // Holds the gross cash handed over, change included, so the caller can compute change
            // against the total.
            EfectivoRecibido = efectivo;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
