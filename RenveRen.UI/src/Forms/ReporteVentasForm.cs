/*
 * Builds a sales-report window in which the user picks a date range and sees the results across
 * several tabs. Generar asks the report service for a ReporteVentas covering the range, fills the
 * sales, best-seller, promotion and per-user grids plus a two-line summary label, and then calls
 * GenerarResumenNegocio. That method makes a separate service call for the same dates to fill the
 * business-health cards and the weekday grid. The last report returned is kept in _reporte so the
 * PDF, Excel and CSV buttons can export it. The costs tab hosts its own CostosBeneficiosPanel, and
 * while that tab is selected the date bar and summary label are hidden.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;

namespace RenveRen.UI.Forms
{
    public class ReporteVentasForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde;
        private DateTimePicker _dtHasta;
        private DataGridView _gVentas;
        private DataGridView _gMas;
        private DataGridView _gUsuarios;
        private DataGridView _gDias;
        private DataGridView _gPromo;
        private Label _lblResumen;
        /// <summary>
        /// Value labels returned by Tarjeta; GenerarResumenNegocio rewrites their text on every
        /// run.
        /// </summary>
        private Label _vEstrella, _vMejorDia, _vTicket, _vMargen, _vComparativa, _vVentasNum, _vUtilidad;
        /// <summary>
        /// Stays null until VentasRango first succeeds; if a later Generar fails, the previous
        /// report is kept here and is what Exportar writes.
        /// </summary>
        private ReporteVentas _reporte;

        public ReporteVentasForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Both pickers start at today, so the window opens already showing today's report.
            Generar();
        }

        private void ConstruirUi()
        {
            Text = "Reportes de ventas";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(880, 620);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(_dtDesde); top.Controls.Add(_dtHasta);
            // Resets both pickers to today and regenerates in one click.
            top.Controls.Add(Boton("Hoy", 344, 84, (a, e) => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); }));
            top.Controls.Add(Boton("Generar", 434, 90, (a, e) => Generar()));
            // The format string also becomes the file extension in Exportar.
            top.Controls.Add(Boton("PDF", 532, 80, (a, e) => Exportar("pdf")));
            top.Controls.Add(Boton("Excel", 620, 90, (a, e) => Exportar("xlsx")));
            top.Controls.Add(Boton("CSV", 718, 80, (a, e) => Exportar("csv")));

            _lblResumen = new Label
            {
                Dock = DockStyle.Top,
                Height = 70,
                Padding = new Padding(12, 6, 12, 6),
                BackColor = UiTheme.Fondo
            };

            var tabs = new TabControl { Dock = DockStyle.Fill };
            _gVentas = NuevaGrid();
            _gMas = NuevaGrid();
            _gUsuarios = NuevaGrid();
            // _gDias is created later, inside ConstruirResumenNegocio, because it lives on the
            // business-health tab.
            _gPromo = NuevaGrid();
            tabs.TabPages.Add(ConstruirResumenNegocio());
            tabs.TabPages.Add(Pestana("Ventas", _gVentas));
            tabs.TabPages.Add(Pestana("Más vendidos", _gMas));
            tabs.TabPages.Add(Pestana("Promociones", _gPromo));
            tabs.TabPages.Add(Pestana("Por usuario", _gUsuarios));
            var costos = new TabPage("Costos y beneficios");
            costos.Controls.Add(new CostosBeneficiosPanel(_s));
            tabs.TabPages.Add(costos);
            // CostosBeneficiosPanel receives only the services and not the pickers, so the date
            // bar and summary label are hidden while its tab is active and shown again for every
            // other tab.
            tabs.SelectedIndexChanged += delegate
            {
                bool costosActiva = tabs.SelectedTab == costos;
                top.Visible = !costosActiva;
                _lblResumen.Visible = !costosActiva;
            };

            _gVentas.Columns.Add(Col("Folio", "Folio", 120));
            _gVentas.Columns.Add(Col("Fecha", "Fecha", 160));
            _gVentas.Columns.Add(Col("Cajero", "Cajero", 130));
            _gVentas.Columns.Add(Col("Conceptos", "Qué se vendió", 330, true));
            // The concepts column fills the remaining width but never shrinks below 260 pixels;
            // with wrapping and row auto-sizing, long concept lists grow the row height instead of
            // being cut off.
            _gVentas.Columns["Conceptos"].MinimumWidth = 260;
            _gVentas.Columns["Conceptos"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _gVentas.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            _gVentas.ShowCellToolTips = true;
            _gVentas.Columns.Add(Col("Desc", "Descuento", 120, false, true));
            _gVentas.Columns.Add(Col("Total", "Total", 130, false, true));
            _gMas.Columns.Add(Col("Producto", "Artículo o concepto", 320, true));
            _gMas.Columns.Add(Col("Cantidad", "Cantidad", 120, false, true));
            _gMas.Columns.Add(Col("Importe", "Importe", 140, false, true));
            _gMas.Columns.Add(Col("Utilidad", "Utilidad estimada", 160, false, true));
            _gUsuarios.Columns.Add(Col("Cajero", "Cajero", 320, true));
            _gUsuarios.Columns.Add(Col("Num", "N° ventas", 140, false, true));
            _gUsuarios.Columns.Add(Col("Total", "Total", 160, false, true));
            _gPromo.Columns.Add(Col("Promo", "Promoción", 250, true));
            _gPromo.Columns.Add(Col("Tipo", "Tipo", 80));
            _gPromo.Columns.Add(Col("Tickets", "Tickets", 75, false, true));
            _gPromo.Columns.Add(Col("Veces", "2x1 usados", 95, false, true));
            _gPromo.Columns.Add(Col("Unidades", "Unidades", 85, false, true));
            _gPromo.Columns.Add(Col("Ingresos", "Ingresos", 115, false, true));
            _gPromo.Columns.Add(Col("Ahorro", "Ahorro", 105, false, true));

            // Tabs are added first and the top bar last, so the top bar docks at the very top, the
            // summary label docks below it, and the tab control fills the rest.
            Controls.Add(tabs);
            Controls.Add(_lblResumen);
            Controls.Add(top);
        }

        private TabPage ConstruirResumenNegocio()
        {
            var tab = new TabPage("Salud del negocio") { BackColor = UiTheme.Fondo, Padding = new Padding(14) };
            // Fixed height with scrolling off, so cards that wrap past 270 pixels are clipped
            // rather than scrolled.
            var tarjetas = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 270, AutoScroll = false, Padding = new Padding(4) };
            _vVentasNum = Tarjeta(tarjetas, "Ventas en el periodo", UiTheme.Primario);
            _vUtilidad = Tarjeta(tarjetas, "Utilidad estimada", UiTheme.Exito);
            _vTicket = Tarjeta(tarjetas, "Ticket promedio", UiTheme.Acento);
            _vMargen = Tarjeta(tarjetas, "Margen de ganancia", UiTheme.Acento);
            _vEstrella = Tarjeta(tarjetas, "⭐ Producto estrella", UiTheme.Primario, 280);
            _vMejorDia = Tarjeta(tarjetas, "📅 Mejor día de la semana", UiTheme.Primario, 220);
            _vComparativa = Tarjeta(tarjetas, "📈 Este mes vs. mes anterior", UiTheme.Exito, 280, 132);

            var tituloDias = new Label
            {
                Text = "Ventas por día de la semana",
                Dock = DockStyle.Top,
                Height = 30,
                Padding = new Padding(6, 6, 0, 0),
                Font = UiTheme.FuenteGrande,
                ForeColor = UiTheme.Primario
            };
            _gDias = NuevaGrid();
            _gDias.Dock = DockStyle.Fill;
            _gDias.Columns.Add(Col("Dia", "Día", 200, true));
            _gDias.Columns.Add(Col("Num", "N° ventas", 130, false, true));
            _gDias.Columns.Add(Col("Total", "Total vendido", 180, false, true));

            // Same docking order as the form: cards on top, the title below them, and the weekday
            // grid filling what remains.
            tab.Controls.Add(_gDias);
            tab.Controls.Add(tituloDias);
            tab.Controls.Add(tarjetas);
            return tab;
        }

        /// <summary>
        /// Adds a card to the flow panel and returns only its value label, which is the part later
        /// code updates. The value label's height is alto minus 44, so the default 96 gives 52
        /// pixels and the comparison card's 132 gives 88, enough for its three lines.
        /// </summary>
        private Label Tarjeta(FlowLayoutPanel parent, string titulo, Color color, int ancho = 190, int alto = 96)
        {
            var card = new Panel { Width = ancho, Height = alto, Margin = new Padding(6), BackColor = UiTheme.Panel };
            card.Paint += (s, e) =>
            {
                // DrawRectangle covers width plus one pixel, so Width - 1 and Height - 1 keep the
                // border inside the panel.
                using (var pen = new Pen(Color.FromArgb(225, 225, 225))) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                // A 5-pixel strip in the card's accent color along the left edge.
                using (var barra = new SolidBrush(color)) e.Graphics.FillRectangle(barra, 0, 0, 5, card.Height);
            };
            var lblTitulo = new Label { Text = titulo, Left = 14, Top = 12, Width = ancho - 24, Height = 22, ForeColor = UiTheme.TextoSuave };
            var lblValor = new Label { Left = 12, Top = 36, Width = ancho - 22, Height = alto - 44, Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Bold), ForeColor = color, Text = "—" };
            card.Controls.Add(lblTitulo);
            card.Controls.Add(lblValor);
            parent.Controls.Add(card);
            return lblValor;
        }

        private TabPage Pestana(string titulo, DataGridView grid)
        {
            var page = new TabPage(titulo) { BackColor = UiTheme.Panel };
            grid.Dock = DockStyle.Fill;
            page.Controls.Add(grid);
            return page;
        }

        private DataGridView NuevaGrid()
        {
            var g = new DataGridView();
            UiTheme.EstiloGrid(g);
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            return g;
        }

        private Button Boton(string t, int left, int width, EventHandler h)
        {
            var b = new Button { Text = t, Left = left, Top = 12, Width = width, Height = 34 };
            UiTheme.EstiloBoton(b, UiTheme.Acento);
            // Height is set again after EstiloBoton so the final height is 34 whatever that call
            // applies.
            b.Height = 34;
            b.Click += h;
            return b;
        }

        /// <summary>
        /// fill makes the column take leftover width; right aligns numeric and money cells to the
        /// right.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Generar()
        {
            try
            {
                _reporte = _s.Reportes.VentasRango(_dtDesde.Value, _dtHasta.Value, 20);
                _gVentas.Rows.Clear();
                foreach (var v in _reporte.Ventas)
                    _gVentas.Rows.Add(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre,
                        v.Conceptos, UiTheme.Money(v.Descuento), UiTheme.Money(v.Total));

                _gMas.Rows.Clear();
                foreach (var p in _reporte.MasVendidos)
                    _gMas.Rows.Add(p.Nombre, p.CantidadVendida.ToString("0.###"), UiTheme.Money(p.ImporteTotal), UiTheme.Money(p.UtilidadEstimada));

                _gUsuarios.Rows.Clear();
                foreach (var u in _reporte.PorUsuario)
                    _gUsuarios.Rows.Add(u.UsuarioNombre, u.NumeroVentas.ToString(), UiTheme.Money(u.Total));

                _gPromo.Rows.Clear();
                foreach (var pr in _reporte.Promociones)
                    _gPromo.Rows.Add(pr.Nombre,
                        pr.Tipo == "dos_por_uno" ? "2x1" : "Precio",
                        pr.Tickets, pr.VecesAplicada, pr.Unidades.ToString("0.###"),
                        UiTheme.Money(pr.Ingresos), UiTheme.Money(pr.Ahorro));

                // The \n splits the summary into a totals line and a payment-method line, which
                // fits the label's 70-pixel height.
                _lblResumen.Text = "Ventas: " + _reporte.NumeroVentas + "    Total: " + UiTheme.Money(_reporte.TotalVendido)
                    + "    Descuentos: " + UiTheme.Money(_reporte.TotalDescuentos)
                    + "    Utilidad estimada: " + UiTheme.Money(_reporte.UtilidadEstimada)
                    + "\nEfectivo: " + UiTheme.Money(_reporte.TotalEfectivo)
                    + "    Tarjeta: " + UiTheme.Money(_reporte.TotalTarjeta)
                    + "    Transferencia: " + UiTheme.Money(_reporte.TotalTransferencia);

                // Called inside the try, so a failure here is reported by the same message box
                // while the grids already filled stay on screen.
                GenerarResumenNegocio();
            }
            catch (Exception ex)
            {
                // Any exception from either service call ends up here; _reporte may already hold
                // the new report if the failure came after VentasRango.
                MessageBox.Show(ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void GenerarResumenNegocio()
        {
            // A second, independent service call for the same range; nothing on the cards is
            // derived from _reporte.
            var r = _s.Reportes.ResumenNegocio(_dtDesde.Value, _dtHasta.Value);
            _vVentasNum.Text = r.NumeroVentas.ToString();
            _vUtilidad.Text = UiTheme.Money(r.UtilidadEstimada);
            _vTicket.Text = UiTheme.Money(r.TicketPromedio);
            // One decimal in the current culture, so 23.46 shows as "23.5 %".
            _vMargen.Text = r.MargenPorcentaje.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " %";
            _vEstrella.Text = string.IsNullOrEmpty(r.ProductoEstrella) ? "Sin ventas" :
                r.ProductoEstrella + "\n" + r.ProductoEstrellaCantidad.ToString("0.###") + " uds · " + UiTheme.Money(r.ProductoEstrellaImporte);
            _vMejorDia.Text = string.IsNullOrEmpty(r.MejorDiaNombre) ? "Sin datos" :
                r.MejorDiaNombre + "\n" + UiTheme.Money(r.MejorDiaTotal);
            // A positive change gets ▲, a negative one ▼ and zero "=". Zero still uses the success
            // color, so only a drop turns red; for example, -4.2 shows as "▼ -4.2 %" in the danger
            // color.
            string flecha = r.VariacionPorcentaje > 0 ? "▲ " : r.VariacionPorcentaje < 0 ? "▼ " : "= ";
            _vComparativa.ForeColor = r.VariacionPorcentaje >= 0 ? UiTheme.Exito : UiTheme.Peligro;
            _vComparativa.Text = flecha + r.VariacionPorcentaje.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " %\n"
                + r.MesActualNombre + ": " + UiTheme.Money(r.MesActualTotal) + "\n"
                + r.MesAnteriorNombre + ": " + UiTheme.Money(r.MesAnteriorTotal);

            _gDias.Rows.Clear();
            foreach (var d in r.PorDiaSemana)
            {
                int idx = _gDias.Rows.Add(d.Nombre, d.NumeroVentas.ToString(), UiTheme.Money(d.Total));
                // A row is highlighted only if a best day exists, its name matches this row and
                // its total is above zero, so a range with no sales highlights nothing.
                if (!string.IsNullOrEmpty(r.MejorDiaNombre) && d.Nombre == r.MejorDiaNombre && d.Total > 0)
                {
                    _gDias.Rows[idx].DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(232, 245, 233);
                    _gDias.Rows[idx].DefaultCellStyle.Font = new System.Drawing.Font(UiTheme.FuenteBase, System.Drawing.FontStyle.Bold);
                }
            }
        }

        private void Exportar(string formato)
        {
            // With no report yet, one generation is attempted; if it fails again, Generar has
            // already shown the error, so the export stops.
            if (_reporte == null) { Generar(); if (_reporte == null) return; }
            using (var sfd = new SaveFileDialog())
            {
                // Any format other than pdf or xlsx falls through to the CSV filter, matching the
                // export branch below.
                sfd.Filter = formato == "pdf" ? "PDF|*.pdf" :
                             formato == "xlsx" ? "Excel|*.xlsx" : "CSV|*.csv";
                // The suggested name carries a yyyyMMdd_HHmm timestamp, so repeated exports on
                // different minutes don't share a default name.
                sfd.FileName = "reporte_ventas_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + "." + formato;
                // Cancelling the dialog exits without writing anything.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The export goes to whatever path the user picked, even if its extension was
                    // changed in the dialog; any format other than pdf or xlsx is written as CSV.
                    if (formato == "pdf") _s.Reportes.ExportarPdf(_reporte, sfd.FileName);
                    else if (formato == "xlsx") _s.Reportes.ExportarExcel(_reporte, sfd.FileName);
                    else _s.Reportes.ExportarCsv(_reporte, sfd.FileName);
                    MessageBox.Show("Reporte exportado:\n" + sfd.FileName, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo exportar:\n" + ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
