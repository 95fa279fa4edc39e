/*
 * Closes the session's open cash register after the user counts the cash. The constructor computes
 * the register summary once, which requires `Session.CajaActual` to be set. The labels are then
 * laid out by hand with a running vertical offset passed by reference. Typing the counted amount
 * updates the difference and enables the close button. Closing asks for confirmation, closes the
 * register through the service, records an audit entry, clears the session's register and sends a
 * plain-text slip to the ticket printer.
 */
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using RenveRen.Printing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    /// <summary>Corte de caja / cierre de cajón de la caja de la sesión actual.</summary>
    public class CorteCajaForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// The summary is taken once at construction and is not recalculated while the dialog is
        /// open.
        /// </summary>
        private ResumenCorte _resumen;
        private TextBox _txtEfectivoReal;
        private Label _lblDiferencia;
        private Button _btnCerrar;

        public CorteCajaForm(AppServices s)
        {
            _s = s;
            _resumen = _s.Caja.CalcularResumen(_s.Session.CajaActual.Id);
            ConstruirUi();
        }

        private void ConstruirUi()
        {
            Text = "Corte de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 520);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // `y` is the top of the next row. Each helper adds its controls and advances it.
            int y = 16;
            Titulo("Resumen de caja", ref y);
            Fila("Cajero:", _resumen.CajeroNombre, ref y);
            Fila("Apertura:", _resumen.FechaApertura.ToString("dd/MM/yyyy HH:mm"), ref y);
            Fila("Monto inicial:", UiTheme.Money(_resumen.MontoInicial), ref y);
            Separador(ref y);
            Fila("N° de ventas:", _resumen.NumeroVentas.ToString(), ref y);
            Fila("Total ventas:", UiTheme.Money(_resumen.TotalVentas), ref y);
            Fila("  Efectivo:", UiTheme.Money(_resumen.TotalEfectivo), ref y);
            Fila("  Tarjeta:", UiTheme.Money(_resumen.TotalTarjeta), ref y);
            Fila("  Transferencia:", UiTheme.Money(_resumen.TotalTransferencia), ref y);
            Fila("Entradas:", UiTheme.Money(_resumen.TotalEntradas), ref y);
            Fila("Salidas:", UiTheme.Money(_resumen.TotalSalidas), ref y);
            Separador(ref y);
            Fila("Efectivo esperado:", UiTheme.Money(_resumen.EfectivoEsperado), ref y, true);
            var lbl = new Label { Text = "Efectivo contado en caja:", Left = 24, Top = y, Width = 380 }; y += 24;
            // Defaults to "0", so the first difference shown is the expected cash with a negative
            // sign.
            _txtEfectivoReal = new TextBox { Left = 24, Top = y, Width = 380, Height = 34, Font = UiTheme.FuenteGrande, Text = "0" };
            _txtEfectivoReal.TextChanged += (s, e) => Recalcular();
            Controls.Add(lbl); Controls.Add(_txtEfectivoReal); y += 44;
            _lblDiferencia = new Label { Left = 24, Top = y, Width = 380, Height = 30, Font = new Font("Segoe UI", 13f, FontStyle.Bold) };
            Controls.Add(_lblDiferencia); y += 40;
            _btnCerrar = new Button { Text = "Cerrar caja", Left = 24, Top = y, Width = 240, Height = 46 };
            var btnCan = new Button { Text = "Cancelar", Left = 276, Top = y, Width = 128, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnCerrar, UiTheme.Peligro); UiTheme.EstiloBoton(btnCan, UiTheme.TextoSuave);
            _btnCerrar.Click += (s, e) => Cerrar();
            Controls.Add(_btnCerrar); Controls.Add(btnCan);
            CancelButton = btnCan;
            // Sets the difference label and the close button state before the dialog is shown.
            Recalcular();
        }

        private void Titulo(string t, ref int y)
        {
            Controls.Add(new Label { Text = t, Left = 24, Top = y, Width = 380, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            y += 30;
        }

        /// <summary>
        /// The label spans 24 to 254 and the value is right-aligned from 254 to 404. Bold rows use
        /// the large font and advance 30 instead of 24.
        /// </summary>
        private void Fila(string etq, string val, ref int y, bool fuerte = false)
        {
            Controls.Add(new Label { Text = etq, Left = 24, Top = y, Width = 230, Font = fuerte ? UiTheme.FuenteGrande : UiTheme.FuenteBase });
            Controls.Add(new Label { Text = val, Left = 254, Top = y, Width = 150, TextAlign = ContentAlignment.MiddleRight, Font = fuerte ? UiTheme.FuenteGrande : UiTheme.FuenteBase });
            y += fuerte ? 30 : 24;
        }

        private void Separador(ref int y)
        {
            Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Left = 24, Top = y, Width = 380, Height = 2 });
            y += 10;
        }

        /// <summary>
        /// Parses with the current culture, so thousands separators and a sign are accepted. Under
        /// en-US, "1,250.50" gives 1250.50. "-5" parses but fails the non-negative check, and "abc"
        /// fails to parse.
        /// </summary>
        private bool TryEfectivoReal(out decimal efectivo)
        {
            return decimal.TryParse((_txtEfectivoReal.Text ?? "").Trim(),
                NumberStyles.Number, CultureInfo.CurrentCulture, out efectivo) && efectivo >= 0;
        }

        private void Recalcular()
        {
            decimal real;
            if (!TryEfectivoReal(out real))
            {
                _lblDiferencia.Text = "Capture un efectivo válido mayor o igual a cero.";
                _lblDiferencia.ForeColor = UiTheme.Peligro;
                _btnCerrar.Enabled = false;
                return;
            }
            _btnCerrar.Enabled = true;
            // Worked example with 1500 expected: counting 1450 gives -50, shown as "(falta)", and
            // counting 1520 gives +20, shown as "(sobra)". An exact match uses the fixed "$0.00"
            // text instead of the money formatter.
            var dif = real - _resumen.EfectivoEsperado;
            _lblDiferencia.Text = dif == 0
                ? "Diferencia: $0.00 (cuadra)"
                : "Diferencia: " + UiTheme.Money(dif) + (dif > 0 ? " (sobra)" : " (falta)");
            _lblDiferencia.ForeColor = dif == 0 ? UiTheme.Primario : UiTheme.Peligro;
        }

        private void Cerrar()
        {
            decimal real;
            // The amount is validated again here, and the difference stored comes from
            // `CerrarCaja`'s result rather than this form's calculation.
            if (!TryEfectivoReal(out real))
            {
                MessageBox.Show("Capture un efectivo contado válido.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("¿Cerrar la caja con este corte? Esta acción no se puede deshacer.",
                "RenveRen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                var corte = _s.Caja.CerrarCaja(_s.Session.CajaActual.Id, real, _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "caja.corte", "cortes_caja", corte.Id.ToString(), "Diferencia " + UiTheme.Money(corte.Diferencia));
                // Clearing the session register lets the rest of the application see that no
                // register is open.
                _s.Session.CajaActual = null;
                ImprimirCorte(corte);
                MessageBox.Show("Corte realizado.\nDiferencia: " + UiTheme.Money(corte.Diferencia), "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Any exception before this point keeps the dialog open and shows the message.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void ImprimirCorte(CorteCaja c)
        {
            // Printing is skipped when no ticket printer is configured.
            var printer = _s.Config.TicketImpresora;
            if (string.IsNullOrWhiteSpace(printer)) return;
            // A configured width of 58 gives 32 characters per line, and any other value gives 48.
            var w = _s.Config.TicketAncho == 58 ? 32 : 48;
            // The slip uses the values returned by `CerrarCaja`, not the summary loaded at
            // construction.
            var lin = new List<string>
            {
                Centrar(_s.Config.NegocioNombre, w), Centrar("CORTE DE CAJA", w), new string('-', w),
                "Cajero: " + c.UsuarioNombre, "Fecha:  " + c.Fecha.ToString("dd/MM/yyyy HH:mm"), new string('-', w),
                Par("Monto inicial:", UiTheme.Money(c.MontoInicial), w),
                Par("Total ventas:", UiTheme.Money(c.TotalVentas), w),
                Par("Efectivo:", UiTheme.Money(c.TotalEfectivo), w),
                Par("Tarjeta:", UiTheme.Money(c.TotalTarjeta), w),
                Par("Transferencia:", UiTheme.Money(c.TotalTransferencia), w), new string('-', w),
                Par("Esperado:", UiTheme.Money(c.EfectivoEsperado), w),
                Par("Contado:", UiTheme.Money(c.EfectivoReal), w),
                Par("Diferencia:", UiTheme.Money(c.Diferencia), w),
            };
            try
            {
                // Text is encoded with the same code page the printer is switched to by
                // `CodePage858`, so accented characters match. Each line ends with byte 10, a line
                // feed, and the slip ends with three feed lines and a cut.
                var enc = System.Text.Encoding.GetEncoding(858);
                var data = new List<byte>();
                data.AddRange(EscPos.Init());
                data.AddRange(EscPos.CodePage858());
                foreach (var l in lin) { data.AddRange(enc.GetBytes(l)); data.Add(10); }
                data.AddRange(EscPos.Feed(3)); data.AddRange(EscPos.Cut());
                RawPrinterHelper.EnviarBytes(printer, data.ToArray());
            }
            catch { /* no bloquea el cierre si falla la impresión */ }
        }

        /// <summary>
        /// Pads only on the left and truncates overflow. With w = 32, "CORTE DE CAJA" (13
        /// characters) gets (32 - 13) / 2 = 9 leading spaces.
        /// </summary>
        private static string Centrar(string t, int w)
        {
            t = t ?? "";
            return t.Length >= w ? t.Substring(0, w) : new string(' ', (w - t.Length) / 2) + t;
        }

        /// <summary>
        /// Right-aligns the value, always leaving at least one space, and never truncates. With w =
        /// 32, "Efectivo:" (9) and a 9-character amount are separated by 14 spaces.
        /// </summary>
        private static string Par(string izq, string der, int w)
        {
            izq = izq ?? ""; der = der ?? "";
            var esp = w - izq.Length - der.Length;
            return izq + new string(' ', esp < 1 ? 1 : esp) + der;
        }
    }
}
