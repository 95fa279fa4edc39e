/*
 * Shows the event history of one fiscal document in a dialog. The header shows the document's
 * folio and UUID, a grid lists its events newest first, and a bottom bar holds a close button. The
 * constructor builds the whole layout in one pass. Folio and Legible only turn model values into
 * display text for it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    internal sealed class FiscalHistorialForm : Form
    {
        public FiscalHistorialForm(FiscalComprobante comprobante, System.Collections.Generic.IEnumerable<FiscalEvento> eventos)
        {
            // Only the document is required. A null event sequence is treated as empty and leaves
            // the grid with no rows.
            if (comprobante == null) throw new ArgumentNullException("comprobante");
            Text = "Historial fiscal"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(760, 430); ClientSize = new Size(880, 520);
            BackColor = UiTheme.Fondo; Font = UiTheme.FuenteBase;
            var encabezado = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = UiTheme.Header };
            encabezado.Controls.Add(new Label { Text = "Historial fiscal · " + Folio(comprobante), Left = 24, Top = 13, Width = 760, Height = 34, Font = UiTheme.FuenteTitulo, ForeColor = Color.White });
            encabezado.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(comprobante.Uuid) ? "Sin UUID confirmado" : "UUID " + comprobante.Uuid, Left = 26, Top = 49, Width = 780, Height = 22, ForeColor = Color.White });
            var tabla = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(tabla); tabla.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            tabla.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fecha", HeaderText = "Fecha", Width = 145 });
            tabla.Columns.Add(new DataGridViewTextBoxColumn { Name = "Evento", HeaderText = "Evento", Width = 175 });
            tabla.Columns.Add(new DataGridViewTextBoxColumn { Name = "Detalle", HeaderText = "Detalle", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            // Events sort newest first by Fecha. Events with the same timestamp fall back to the
            // higher Id first, so the order stays stable.
            foreach (var evento in (eventos ?? Enumerable.Empty<FiscalEvento>()).OrderByDescending(x => x.Fecha).ThenByDescending(x => x.Id))
                tabla.Rows.Add(evento.Fecha.ToString("dd/MM/yyyy HH:mm:ss"), Legible(evento.Tipo), evento.Detalle);
            var acciones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(14,9,14,8), FlowDirection = FlowDirection.RightToLeft, BackColor = UiTheme.Panel };
            var cerrar = new Button { Text = "Cerrar", Width = 125, Height = 40, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            acciones.Controls.Add(cerrar);
            // The grid is added first so that it docks last. It then fills only the space left by
            // the header and the action bar.
            Controls.Add(tabla); Controls.Add(acciones); Controls.Add(encabezado);
            // Enter and Escape both trigger the same button, so either key closes the dialog with
            // OK.
            AcceptButton = cerrar; CancelButton = cerrar;
        }
        /// <summary>
        /// Picks the first non-empty label. FolioLocal comes first, then Serie and Folio joined and
        /// trimmed ("A" + "102" gives "A102"), and finally the numeric Id when both parts are
        /// empty.
        /// </summary>
        private static string Folio(FiscalComprobante comprobante)
        {
            if (!string.IsNullOrWhiteSpace(comprobante.FolioLocal)) return comprobante.FolioLocal;
            string serieFolio = ((comprobante.Serie ?? "") + (comprobante.Folio ?? "")).Trim();
            return serieFolio.Length == 0 ? comprobante.Id.ToString() : serieFolio;
        }
        /// <summary>
        /// A blank type shows as the generic "Evento". Otherwise underscores become spaces, so
        /// "TIMBRADO_OK" reads "TIMBRADO OK".
        /// </summary>
        private static string Legible(string tipo)
        {
            return string.IsNullOrWhiteSpace(tipo) ? "Evento" : tipo.Replace('_',' ');
        }
    }
}
