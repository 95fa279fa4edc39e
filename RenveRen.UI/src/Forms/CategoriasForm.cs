/*
 * Lists categories and lets the user create, rename or delete one, each guarded by the
 * productos.administrar permission check. After every change, Cargar refetches from _s.Productos
 * and refills the list box. This keeps _datos and the displayed items aligned index for index, and
 * Sel relies on that to map the selection back to a Categoria.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms
{
    public class CategoriasForm : Form
    {
        private readonly AppServices _s;
        private ListBox _lista;
        /// <summary>
        /// This keeps the same order as _lista.Items and is replaced wholesale by Cargar.
        /// </summary>
        private List<Categoria> _datos = new List<Categoria>();
        public CategoriasForm(AppServices s)
        {
            _s = s;
            Text = "Categorías";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 420);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            _lista = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11), IntegralHeight = false };
            var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(6) };
            p.Controls.Add(Boton("Nueva", UiTheme.Primario, (a, b) => Nueva()));
            p.Controls.Add(Boton("Renombrar", UiTheme.Acento, (a, b) => Renombrar()));
            p.Controls.Add(Boton("Eliminar", UiTheme.Peligro, (a, b) => Eliminar()));
            Controls.Add(_lista); Controls.Add(p);
            Cargar();
        }
        private Button Boton(string t, System.Drawing.Color c, EventHandler h) { var b = new Button { Text = t, Width = 110, Height = 42, Margin = new Padding(4) }; UiTheme.EstiloBoton(b, c); b.Click += h; return b; }
        private void Cargar() { _datos = _s.Productos.ListarCategorias(true); _lista.Items.Clear(); foreach (var c in _datos) _lista.Items.Add(c.Nombre); }
        /// <summary>
        /// Returns null when nothing is selected or the index falls outside _datos; callers then
        /// simply return.
        /// </summary>
        private Categoria Sel() { int i = _lista.SelectedIndex; return i < 0 || i >= _datos.Count ? null : _datos[i]; }
        private void Nueva()
        {
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear categoría")) return;
            // An empty or whitespace answer aborts. Otherwise the name goes to CrearCategoria
            // untrimmed, and any error it throws is shown as a message.
            string n = PromptForm.Texto(this, "Nueva categoría", "Nombre:"); if (string.IsNullOrWhiteSpace(n)) return;
            try { _s.Productos.CrearCategoria(n); Cargar(); } catch (Exception ex) { MessageBox.Show(ex.Message, "RenveRen"); }
        }
        private void Renombrar()
        {
            // Selection is checked before permission, so no permission prompt appears when no row
            // is chosen.
            var c = Sel(); if (c == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Renombrar categoría")) return;
            string n = PromptForm.Texto(this, "Renombrar", "Nombre:", c.Nombre); if (string.IsNullOrWhiteSpace(n)) return;
            // The selected object in _datos is edited in place, trimmed and forced active, before
            // saving; Cargar then replaces it with fresh data.
            c.Nombre = n.Trim(); c.Activo = true; _s.Productos.ActualizarCategoria(c); Cargar();
        }
        private void Eliminar()
        {
            var c = Sel(); if (c == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Eliminar categoría")) return;
            // Deletion needs an explicit Yes after the permission check.
            if (MessageBox.Show($"¿Eliminar la categoría '{c.Nombre}'?", "RenveRen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _s.Productos.EliminarCategoria(c.Id); Cargar();
        }
    }
}
