/*
 * First-run dialog that asks how this computer will be used. Four cards each close the dialog with
 * OK, and three of them first set one of the flags Recover, AddBranch or Connect. The "new
 * business" card sets none, so OK with every flag false means a fresh setup. Salir closes without
 * setting OK, so the caller should check DialogResult before reading the flags.
 */
using System.Drawing;
using System.Windows.Forms;
using RenveRen.UI.Controls;

namespace RenveRen.UI.Forms
{
    public sealed class InstallationChoiceForm : Form
    {
        /// <summary>
        /// At most one of these three flags is set per run, and only by the card that was clicked.
        /// </summary>
        public bool Recover { get; private set; }
        public bool Connect { get; private set; }
        public bool AddBranch { get; private set; }

        public InstallationChoiceForm()
        {
            Name = "ElegirUsoEquipo";
            Text = "Bienvenido a RenveRen";
            Icon = UiTheme.AppIcon;
            Font = AccessStyle.Font(10f, FontStyle.Regular);
            BackColor = Color.FromArgb(244, 247, 250);
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(620, 460);
            StartPosition = FormStartPosition.CenterScreen;
            // Layout scales with the screen DPI so the fixed pixel sizes above stay readable on
            // high-resolution displays.
            AutoScaleMode = AutoScaleMode.Dpi;

            var header = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(24, 16, 24, 10), BackColor = Color.White };
            var logo = IntegratedLogo.Create(160, 60);
            logo.Dock = DockStyle.Right;
            header.Controls.Add(logo);
            var title = new Panel { Dock = DockStyle.Fill };
            title.Controls.Add(new Label { Text = "Configura este equipo", Dock = DockStyle.Top, Height = 36, Font = AccessStyle.Font(19f, FontStyle.Bold), ForeColor = AccessStyle.Ink });
            title.Controls.Add(new Label { Text = "Elige cómo vas a utilizarlo. Te guiaremos paso a paso.", Dock = DockStyle.Bottom, Height = 36, ForeColor = AccessStyle.Muted });
            header.Controls.Add(title);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(22, 8, 22, 8), BackColor = Color.White };
            var cancel = AccessStyle.Action("Salir");
            cancel.Name = "SalirEleccionInicial";
            cancel.Dock = DockStyle.Right; cancel.Width = 100;
            cancel.Click += (s, e) => Close();
            // Escape triggers Salir, which closes without OK and leaves every flag false.
            footer.Controls.Add(cancel); CancelButton = cancel;
            footer.Controls.Add(new Label { Text = "Tus negocios y sucursales conservan sus datos separados.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AccessStyle.Muted });

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(16) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Cards sit in a 2×2 grid given as (column, row). This first card calls Finish with no
            // flag set.
            Card(grid, 0, 0, "Un negocio nuevo", "Empezar con una base nueva. Los servicios en línea son opcionales.", "Configurar negocio", "ConfigurarNegocioInicial", () => Finish());
            Card(grid, 1, 0, "Otra sucursal de mi negocio", "Iniciar con datos propios y elegir tu negocio con la misma cuenta.", "Agregar sucursal", "AgregarSucursalInicial", () => { AddBranch = true; Finish(); });
            Card(grid, 0, 1, "Cambiar de computadora", "Elegir y recuperar un respaldo de la sucursal que ya utilizabas.", "Recuperar información", "RecuperarSucursalInicial", () => { Recover = true; Finish(); });
            Card(grid, 1, 1, "Otra caja de esta sucursal", "Conectar esta caja a la principal existente, dentro de la misma sucursal.", "Conectar otra caja", "ConectarCajaInicial", () => { Connect = true; Finish(); });
            Controls.Add(grid); Controls.Add(footer); Controls.Add(header);
            UiTheme.AjustarAlMonitor(this);
        }
        /// <summary>
        /// OK is set before closing so the caller can tell a chosen card apart from Salir or the
        /// window's close box. Those other two leave a modal dialog's result as Cancel.
        /// </summary>
        private void Finish() { DialogResult = DialogResult.OK; Close(); }
        /// <summary>
        /// Builds one bordered card. The description label is added first so that it docks last and
        /// fills the space between the title and the button. The button carries the description as
        /// its accessible text and runs the given handler when clicked.
        /// </summary>
        private void Card(TableLayoutPanel parent, int column, int row, string title, string description, string action, string name, System.Action handler)
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(6), BorderStyle = BorderStyle.FixedSingle };
            var button = AccessStyle.Action(action); button.Name = name; button.AccessibleDescription = description; button.Dock = DockStyle.Bottom; button.Height = 40;
            button.Click += (s, e) => handler();
            var titleLabel = new Label { Text = title, Dock = DockStyle.Top, Height = 32, Font = AccessStyle.Font(12f, FontStyle.Bold), ForeColor = AccessStyle.Ink };
            var text = new Label { Text = description, Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 6), ForeColor = AccessStyle.Muted };
            panel.Controls.Add(text); panel.Controls.Add(button); panel.Controls.Add(titleLabel);
            parent.Controls.Add(panel, column, row);
        }
    }
}
