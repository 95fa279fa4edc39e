/*
 * Lists suspended tickets and lets the caller either recover one or ask to suspend the current
 * sale. The constructor fills the grid once and stores each pending id in its row's Tag. Recuperar
 * reads the chosen pending ticket again from the service before closing with OK. The suspend
 * button sets SuspenderSolicitado and then closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Tickets suspendidos. Tras OK, o bien SuspenderSolicitado es true, o bien PendienteSeleccionado
    /// trae el pendiente completo a recuperar.
    /// </summary>
    public class TicketsPendientesForm : Form
    {
        private readonly AppServices _s;
        private readonly DataGridView _grid;
        public bool SuspenderSolicitado { get; private set; }
        public Pendiente PendienteSeleccionado { get; private set; }

        /// <summary>
        /// lineasActivas is the caller's count of lines; when it is zero, suspending is disabled.
        /// </summary>
        public TicketsPendientesForm(AppServices s, int lineasActivas)
        {
            _s = s;
            Text = "Tickets pendientes"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(720, 460); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            _grid = new DataGridView { Left = 16, Top = 16, Width = 688, Height = 360 };
            UiTheme.EstiloGrid(_grid);
            foreach (var c in new[] { "Ticket", "Usuario", "Partidas", "Total", "Fecha" }) _grid.Columns.Add(c, c);
            // Double-clicks on the header have row index -1 and are ignored.
            _grid.CellDoubleClick += (a, b) => { if (b.RowIndex >= 0) Recuperar(); };
            foreach (var p in _s.Pendientes.Listar())
            {
                // A pending ticket without a label shows its number instead, for example "#7".
                int i = _grid.Rows.Add(string.IsNullOrWhiteSpace(p.Etiqueta) ? "#" + p.Numero : p.Etiqueta, p.UsuarioNombre, p.Partidas,
                    UiTheme.Money(p.Total), p.Fecha.ToString("dd/MM/yyyy HH:mm"));
                _grid.Rows[i].Tag = p.Id;
            }

            // Recovering is disabled when there are no pending tickets.
            var btnRec = new Button { Text = "Recuperar", Left = 16, Top = 396, Width = 170, Enabled = _grid.Rows.Count > 0 };
            var btnSus = new Button { Text = "Suspender ticket actual", Left = 196, Top = 396, Width = 240, Enabled = lineasActivas > 0 };
            var btnCer = new Button { Text = "Cerrar", Left = 554, Top = 396, Width = 150, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnRec, UiTheme.Exito); UiTheme.EstiloBoton(btnSus); UiTheme.EstiloBoton(btnCer, UiTheme.TextoSuave);
            btnRec.Click += (a, b) => Recuperar();
            btnSus.Click += (a, b) => { SuspenderSolicitado = true; DialogResult = DialogResult.OK; };
            Controls.AddRange(new Control[] { _grid, btnRec, btnSus, btnCer });
            // Enter recovers the selected ticket.
            AcceptButton = btnRec; CancelButton = btnCer;
        }

        private void Recuperar()
        {
            if (_grid.CurrentRow == null || !(_grid.CurrentRow.Tag is int id)) { MessageBox.Show(this, "Seleccione un ticket pendiente.", "RenveRen"); return; }
            // Read again by id so the caller gets the complete ticket; one that was deleted after
            // the list was loaded is reported instead of returned.
            var p = _s.Pendientes.ObtenerPorId(id);
            if (p == null) { MessageBox.Show(this, "El ticket pendiente ya no existe.", "RenveRen"); return; }
            PendienteSeleccionado = p;
            DialogResult = DialogResult.OK;
        }
    }
}
