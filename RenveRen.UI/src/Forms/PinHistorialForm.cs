/*
 * A read-only dialog that lists a user's PIN change events with time, kind of change and the
 * acting account, and never any PIN value. A top label shows whether a PIN is set and a bottom
 * note adapts to whether the list is empty. The grid fills the space between the two labels.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    /// <summary>Consulta de cambios de PIN; nunca muestra el PIN actual ni anterior.</summary>
    public class PinHistorialForm : Form
    {
        public PinHistorialForm(Usuario usuario, List<PinCambio> cambios)
        {
            Text = "Historial de PIN · " + usuario.NombreUsuario;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(850, 460);
            MinimumSize = new Size(690, 360);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var info = new Label
            {
                Dock = DockStyle.Top, Height = 72,
                Text = "Cuenta: " + usuario.NombreUsuario + "   ·   PIN: " + (usuario.TienePin ? "configurado" : "sin PIN") +
                       "\nSe registra la cuenta usada para el cambio, no la identidad física. El PIN nunca se puede consultar.",
                Padding = new Padding(14, 8, 14, 5), ForeColor = UiTheme.TextoSuave,
                TextAlign = ContentAlignment.MiddleLeft
            };

            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true };
            UiTheme.EstiloGrid(grid);
            grid.AllowUserToAddRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add("Fecha", "Fecha y hora");
            grid.Columns.Add("Cambio", "Registro");
            grid.Columns.Add("Cuenta", "Cuenta que intervino");
            foreach (var c in cambios)
            {
                // RegistroAnterior takes precedence over Accion. Any action other than "asignado"
                // or "quitado" is shown as a reset.
                string tipo = c.RegistroAnterior ? "Operación anterior; tipo sin registrar" : c.Accion == "asignado" ? "PIN asignado" : c.Accion == "quitado" ? "PIN retirado" : "PIN restablecido";
                // The date uses a fixed day/month/year 24-hour format regardless of culture. A
                // blank or whitespace actor is shown as an unidentified account.
                grid.Rows.Add(c.Fecha.ToString("dd/MM/yyyy HH:mm:ss"), tipo,
                    string.IsNullOrWhiteSpace(c.ActorUsuario) ? "Sin cuenta identificada" : c.ActorUsuario);
            }

            var nota = new Label
            {
                Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(14, 6, 14, 6),
                Text = cambios.Count == 0
                    ? "No hay eventos registrados. Si ya existía un PIN, no se conoce cuándo ni quién lo asignó."
                    : "Los registros anteriores pueden estar incompletos. Ninguna fecha sin evento se presume como fecha de asignación.",
                ForeColor = UiTheme.TextoSuave, TextAlign = ContentAlignment.MiddleLeft
            };

            // Docking is laid out from the last-added control backwards. Info takes the top and
            // nota the bottom, and the grid, added first, fills what remains.
            Controls.Add(grid);
            Controls.Add(nota);
            Controls.Add(info);
        }
    }
}
