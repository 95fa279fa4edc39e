/*
 * Shows, read-only, the registers that are still open and the cash closings within a date range.
 * Cargar refills both grids from the Caja service, once at construction and again each time Buscar
 * is pressed. The open list ignores the date range, while the closings are filtered by it. Grid
 * builds each grid with text columns named after their headers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;

namespace RenveRen.UI.Forms
{
    /// <summary>Historial de turnos: cajas abiertas y cortes realizados (sólo consulta).</summary>
    public class TurnosForm : Form
    {
        private readonly AppServices _s;
        private readonly DateTimePicker _dtDesde, _dtHasta;
        private readonly DataGridView _gAbiertas, _gCortes;

        public TurnosForm(AppServices s)
        {
            _s = s;
            Text = "Turnos"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 620); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Turnos", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            var bar = new Panel { Dock = DockStyle.Top, Height = 50 };
            bar.Controls.Add(new Label { Text = "Del:", Left = 12, Top = 16, Width = 32 });
            // The default range covers the last seven days up to today.
            _dtDesde = new DateTimePicker { Left = 46, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-7) };
            bar.Controls.Add(new Label { Text = "Al:", Left = 176, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 204, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            var btnBuscar = new Button { Text = "Buscar", Left = 340, Top = 10 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 30; btnBuscar.Width = 100;
            btnBuscar.Click += (a, b) => Cargar();
            var btnCerrar = new Button { Text = "Cerrar", Left = 450, Top = 10, Width = 100, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave); btnCerrar.Height = 30;
            bar.Controls.Add(_dtDesde); bar.Controls.Add(_dtHasta); bar.Controls.Add(btnBuscar); bar.Controls.Add(btnCerrar);
            CancelButton = btnCerrar;

            var lblA = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Cajas abiertas", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = UiTheme.Primario };
            // A fixed-height top grid for open registers; the closings grid fills the remaining
            // space.
            _gAbiertas = Grid(DockStyle.Top, "Cajero", "Apertura", "Monto inicial");
            _gAbiertas.Height = 140;
            var lblC = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Cortes de caja", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = UiTheme.Primario };
            _gCortes = Grid(DockStyle.Fill, "Fecha de corte", "Cajero", "Apertura", "Inicial", "Ventas", "Efectivo", "Tarjeta", "Transferencia", "Esperado", "Contado", "Diferencia");

            // Added in reverse of their visual order because WinForms docks the last-added control
            // first. The result, from top to bottom, is the header, the bar, the open label and
            // grid, the closings label, and the closings grid filling the rest.
            Controls.Add(_gCortes); Controls.Add(lblC); Controls.Add(_gAbiertas); Controls.Add(lblA); Controls.Add(bar); Controls.Add(hdr);
            Cargar();
        }

        private static DataGridView Grid(DockStyle dock, params string[] columnas)
        {
            var g = new DataGridView { Dock = dock };
            UiTheme.EstiloGrid(g);
            // Each column's name and header text are the same string, so cells can be addressed by
            // their header text.
            foreach (var c in columnas) g.Columns.Add(c, c);
            return g;
        }

        private void Cargar()
        {
            _gAbiertas.Rows.Clear();
            // Open registers are listed regardless of the selected dates.
            foreach (var c in _s.Caja.ListarAbiertas())
                _gAbiertas.Rows.Add(c.UsuarioNombre, c.FechaApertura.ToString("dd/MM/yyyy HH:mm"), UiTheme.Money(c.MontoInicial));
            _gCortes.Rows.Clear();
            foreach (var c in _s.Caja.ListarCortes(_dtDesde.Value, _dtHasta.Value))
                _gCortes.Rows.Add(c.Fecha.ToString("dd/MM/yyyy HH:mm"), c.UsuarioNombre,
                    c.FechaApertura == default(DateTime) ? "" : c.FechaApertura.ToString("dd/MM/yyyy HH:mm"),
                    UiTheme.Money(c.MontoInicial), UiTheme.Money(c.TotalVentas), UiTheme.Money(c.TotalEfectivo),
                    UiTheme.Money(c.TotalTarjeta), UiTheme.Money(c.TotalTransferencia), UiTheme.Money(c.EfectivoEsperado),
                    UiTheme.Money(c.EfectivoReal), UiTheme.Money(c.Diferencia));
        }
    }
}
