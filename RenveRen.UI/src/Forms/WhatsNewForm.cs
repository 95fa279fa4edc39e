/*
 * Shows fixed release notes in a modal dialog titled with the running assembly's version. ShowOnce
 * asks a WhatsNewService kept in the data directory whether this version still needs showing. It
 * shows the dialog if so, then records the version as seen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.Data;
using RenveRen.Services;

namespace RenveRen.UI.Forms
{
    /// <summary>Novedades de la versión instalada; ShowOnce la muestra una vez por versión.</summary>
    public class WhatsNewForm : Form
    {
        private const string Notas =
            "• Varios tickets abiertos a la vez y tickets pendientes para suspender y recuperar ventas.\r\n" +
            "• Venta a granel con báscula serial y lectura de etiquetas de balanza.\r\n" +
            "• Verificador de precios, devoluciones y consulta de tickets.\r\n" +
            "• Etiquetas con código de barras por producto o por lote.\r\n" +
            "• Reporte de costos y beneficios del inventario.\r\n" +
            "• Facturación electrónica, traspasos entre sucursales y respaldos en la nube.\r\n" +
            "• Multicaja: varias cajas conectadas a un equipo servidor.";

        private static Version Actual => typeof(WhatsNewForm).Assembly.GetName().Version;

        public WhatsNewForm()
        {
            Text = "Novedades - RenveRen"; Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(540, 380);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            Controls.Add(new Label { Text = "Novedades de la versión " + Actual.ToString(3), Left = 20, Top = 16, Width = 500, Height = 32, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Primario });
            Controls.Add(new TextBox { Text = Notas, Left = 20, Top = 60, Width = 500, Height = 240, Multiline = true, ReadOnly = true, BackColor = UiTheme.Panel, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical, TabStop = false });
            var ok = new Button { Text = "Entendido", Left = 370, Top = 318, Width = 150, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(ok);
            Controls.Add(ok);
            // The single button is both accept and cancel, so Enter, Esc and a click all close the
            // dialog with OK.
            AcceptButton = ok; CancelButton = ok;
        }

        /// <summary>
        /// En la primera instalación sólo marca la versión como vista; después muestra las novedades
        /// una vez por versión. Nunca lanza excepciones.
        /// </summary>
        public static void ShowOnce(bool primerInicio)
        {
            try
            {
                var svc = new WhatsNewService(AppPaths.DataDirectory);
                // On first start the dialog is skipped, but MarkSeen below still runs, so this
                // version's notes are not shown on later starts either.
                if (!primerInicio && svc.ShouldShow(Actual))
                    using (var f = new WhatsNewForm()) f.ShowDialog();
                // If ShouldShow or the dialog throws, MarkSeen is not reached, so the next call
                // asks again.
                svc.MarkSeen(Actual);
            }
            catch { /* las novedades nunca impiden abrir la venta */ }
        }
    }
}
