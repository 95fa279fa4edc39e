/*
 * Provides static WinForms helpers shared by the transfer screens. One group builds themed labels,
 * button rows, buttons and read-only grids. Another group turns transfer data into display text:
 * ids, quantities, units, statuses and dates. Setup styles a form and hooks its Shown and resize
 * events to FitLabels, so auto-sized labels re-wrap to the current width. Available and
 * ValidateQuantity hold the quantity rules that screens check before sending or receiving. The
 * class keeps no state.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;

namespace RenveRen.UI.Transfers
{
    internal static class TransferUi
    {
        /// <summary>
        /// MaximumSize with width 1100 and height 0 makes the auto-sized label wrap at 1100 px and
        /// grow in height; FitLabels later narrows that width to the parent.
        /// </summary>
        internal static Label Copy(string text, int size = 10, bool bold = false)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(1100, 0),
                ForeColor = UiTheme.Texto,
                Font = new Font("Segoe UI", size, bold
                    ? FontStyle.Bold
                    : FontStyle.Regular),
                Margin = new Padding(0, 0, 0, 10)
            };
        }
        internal static FlowLayoutPanel Row()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Padding = Padding.Empty, Margin = new Padding(0, 0, 0, 8)
            };
        }
        /// <summary>
        /// The action runs on every click; AccessibleName mirrors the visible text for screen
        /// readers.
        /// </summary>
        internal static Button Action(string text, string name,
            Action action, int width = 160)
        {
            var button = new Button
            {
                Name = name, AccessibleName = text, Text = text, Width = width,
                Height = 40, Margin = new Padding(0, 0, 8, 8)
            };
            UiTheme.EstiloBoton(button);
            button.Click += (_, __) => action();
            return button;
        }
        /// <summary>
        /// Columns are not generated automatically, so every displayed field must be added through
        /// Column. The grid is read-only and allows a single full-row selection.
        /// </summary>
        internal static DataGridView Grid(string name)
        {
            var grid = new DataGridView
            {
                Name = name, AccessibleName = name, Dock = DockStyle.Fill, ReadOnly = true,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AutoGenerateColumns = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false
            };
            UiTheme.EstiloGrid(grid);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowTemplate.Height = 34;
            return grid;
        }
        /// <summary>
        /// The property name serves as both the column Name and the DataPropertyName, so the column
        /// can be looked up by the bound property. FillWeight is a relative share under Fill mode:
        /// weights of 100 and 200 split the width 1:2.
        /// </summary>
        internal static void Column(DataGridView g, string property,
            string header, int weight = 100)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn {
                Name = property,
                DataPropertyName = property, HeaderText = header,
                FillWeight = weight, MinimumWidth = 75, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Automatic
            });
        }
        /// <summary>
        /// Labels are fitted once on Shown and then on each resize while the form is visible.
        /// Fitting is skipped before the form is shown, when control sizes are not final.
        /// </summary>
        internal static void Setup(Form form, string title, int width = 1080, int height = 720)
        {
            form.Text = title;
            form.Icon = UiTheme.AppIcon;
            form.Font = UiTheme.FuenteBase;
            form.BackColor = UiTheme.Panel;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ClientSize = new Size(width, height);
            form.MinimumSize = new Size(800, 560);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Shown += (_, __) => FitLabels(form);
            form.ClientSizeChanged += (_, __) => { if (form.Visible) FitLabels(form); };
            UiTheme.AjustarAlMonitor(form);
        }
        /// <summary>
        /// Keeps the first 12 characters, uppercased: "a1b2c3d4e5f6g7h8" becomes "TR-A1B2C3D4E5F6".
        /// Shorter ids are used whole, and a null or empty id becomes "Sin folio".
        /// </summary>
        internal static string Folio(string id)
        {
            return string.IsNullOrEmpty(id) ? "Sin folio"
                : "TR-" + id.Substring(0, Math.Min(12, id.Length)).ToUpperInvariant();
        }
        /// <summary>
        /// Shows up to three decimals with trailing zeros dropped, using the current culture's
        /// separator: 2.500 gives "2.5" and 3 gives "3".
        /// </summary>
        internal static string Quantity(decimal value) { return value.ToString("0.###", CultureInfo.CurrentCulture); }
        /// <summary>
        /// "granel" in any case displays as "kg", a blank value as "Sin unidad", and anything else
        /// as given.
        /// </summary>
        internal static string Unit(string value) { return string.Equals(value, "granel", StringComparison.OrdinalIgnoreCase) ? "kg" : string.IsNullOrWhiteSpace(value) ? "Sin unidad" : value; }
        internal static bool SameUnit(string a, string b)
        {
            return string.Equals(a, b,
                StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the unreceived, unreserved balance, floored at zero. For example, Quantity 10,
        /// Received 4 and Reserved 3 give 3; Received 8 and Reserved 3 would give -1, which is
        /// shown as 0.
        /// </summary>
        internal static decimal Available(TransferLine line)
        {
            return Math.Max(0, line.Quantity - line.ReceivedQuantity - line.ReservedQuantity);
        }
        /// <summary>
        /// Several English and Spanish codes map to one label, compared case-insensitively. Null or
        /// blank is treated as pending sync, and unknown codes are shown as raw text.
        /// </summary>
        internal static string Status(string status)
        {
            switch ((status ?? "").ToLowerInvariant())
            {
                case "draft": case "borrador": return "Borrador";
                case "draft_cancelled": return "Borrador cancelado";
                case "pending": case "pending_dispatch": case "pending_send": return "Pendiente de envío";
                case "in_transit": case "dispatched": case "en_transito": return "En tránsito";
                case "partial": case "recibido_parcial": case "received_partial": case "partially_received": return "Recibido parcial";
                case "received": case "complete": case "recibido_completo": case "completed": return "Recibido completo";
                case "reserved": case "pending_sync": return "Pendiente de sincronizar";
                case "requires_review": case "reconciliation_required": return "Requiere revisión";
                default: return string.IsNullOrWhiteSpace(status) ? "Pendiente de sincronizar" : status;
            }
        }
        /// <summary>
        /// Null or unparsable text yields the no-communication message. Parsed values are shown in
        /// local time as day/month and hour:minute, without the year.
        /// </summary>
        internal static string Date(string utc)
        {
            if (!DateTimeOffset.TryParse(utc, out DateTimeOffset date)) return "Sin comunicación confirmada";
            return date.LocalDateTime.ToString("dd/MM HH:mm");
        }
        /// <summary>
        /// The range is checked first: with a maximum of 5, the value 5 passes and 5.5 fails. For
        /// units other than "granel", a fraction such as 2.5 then fails the whole-number rule,
        /// while "granel" accepts 2.5.
        /// </summary>
        internal static void ValidateQuantity(decimal quantity, string unit, decimal maximum)
        {
            if (quantity <= 0 || quantity > maximum)
                throw new ArgumentException("Captura una cantidad mayor que cero y menor o igual al saldo disponible.");
            if (!string.Equals(unit, "granel", StringComparison.OrdinalIgnoreCase) && quantity != Math.Truncate(quantity))
                throw new ArgumentException("Los productos por pieza requieren cantidades enteras.");
        }
        /// <summary>
        /// Returns true only for Yes; closing the dialog counts as No.
        /// </summary>
        internal static bool Confirm(IWin32Window owner, string text)
        {
            return MessageBox.Show(owner, text, "Confirmar traspaso",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        /// <summary>
        /// Recurses through child controls but skips the insides of grids. An auto-sized label gets
        /// the parent's client width minus its horizontal padding minus 16, with a floor of 220.
        /// For example, width 900 with padding 20 gives 864.
        /// </summary>
        internal static void FitLabels(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Label l && l.AutoSize)
                    l.MaximumSize = new Size(Math.Max(220, parent.ClientSize.Width - parent.Padding.Horizontal - 16), 0);
                if (!(child is DataGridView)) FitLabels(child);
            }
        }
    }
}
