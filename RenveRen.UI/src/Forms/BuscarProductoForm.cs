/*
 * Lets the user pick one product from a live search: every text change reruns the query, capped at
 * 100 results, and refills the grid. A double-click, Enter or the button all go through Elegir,
 * which stores the product as Seleccionado and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class BuscarProductoForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txt;
        private DataGridView _grid;
        public Producto Seleccionado { get; private set; }
        private List<Producto> _resultados = new List<Producto>();

        public BuscarProductoForm(AppServices s, string terminoInicial)
        {
            _s = s;
            Text = "Buscar producto";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            // A null initial term becomes an empty search; the Buscar call at the end of the
            // constructor shows its results right away.
            _txt = new TextBox { Dock = DockStyle.Top, Font = new System.Drawing.Font("Segoe UI", 14), Height = 36, Text = terminoInicial ?? "" };
            _txt.TextChanged += (s2, e2) => Buscar();
            _txt.KeyDown += (s2, e) =>
            {
                // Enter picks directly when exactly one product matches; otherwise it moves focus
                // to the grid. Down jumps to the first row.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (_resultados.Count == 1) Elegir(0); else _grid.Focus(); }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); _grid.CurrentCell = _grid.Rows[0].Cells[0]; }
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130));
            _grid.Columns.Add(Col("Nombre", "Producto", 320, true));
            _grid.Columns.Add(Col("Precio", "Precio", 110));
            _grid.Columns.Add(Col("Exist", "Exist.", 90));
            _grid.CellDoubleClick += (s2, e) => { if (e.RowIndex >= 0) Elegir(e.RowIndex); };
            // SuppressKeyPress keeps the grid from also moving to the next row when Enter chooses.
            _grid.KeyDown += (s2, e) => { if (e.KeyCode == Keys.Return && _grid.CurrentRow != null) { e.SuppressKeyPress = true; Elegir(_grid.CurrentRow.Index); } };

            var panel = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            var btn = new Button { Text = "Elegir (Enter)", Dock = DockStyle.Right, Width = 160 };
            UiTheme.EstiloBoton(btn);
            btn.Click += (s2, e) => { if (_grid.CurrentRow != null) Elegir(_grid.CurrentRow.Index); };
            panel.Controls.Add(btn);

            Controls.Add(_grid);
            Controls.Add(panel);
            Controls.Add(_txt);

            Buscar();
            // Focus is set on Shown because the text box cannot take focus before the form is
            // visible.
            Shown += (s2, e) => _txt.Focus();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Buscar()
        {
            // Each row keeps its product in Tag, so Elegir finds it even after the grid is sorted.
            _resultados = _s.Productos.Buscar(_txt.Text.Trim(), 100);
            // The grid is cleared and rebuilt on each search, so it always has one row per entry
            // in _resultados.
            _grid.Rows.Clear();
            foreach (var p in _resultados)
                _grid.Rows[_grid.Rows.Add(p.CodigoBarras, p.Nombre, UiTheme.Money(p.PrecioVenta), p.Existencia.ToString("0.###"))].Tag = p;
        }

        private void Elegir(int index)
        {
            // The bound is taken from _resultados because each search rebuilds the grid with one
            // row per result; indexes outside it are ignored.
            if (index < 0 || index >= _resultados.Count) return;
            Seleccionado = (Producto)_grid.Rows[index].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
