/*
 * Exports either the whole product list or a caller-supplied filtered list to an Excel or PDF
 * file. The user picks the scope with radio buttons. CrearReporte turns that choice into a
 * ReporteInventario stamped with the current time. Guardar asks for a destination, has the report
 * service write to a temporary file beside it, and then moves or replaces the target. A leftover
 * temporary file is removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;

namespace RenveRen.UI.Forms;

public sealed class ExportarInventarioForm : Form
{
    private readonly AppServices _s;
    /// <summary>
    /// Used for the "whole inventory" scope; its count label shows only the active products.
    /// </summary>
    private readonly List<Producto> _todos;
    private readonly List<Producto> _filtrados;
    /// <summary>
    /// Description of the caller's filter, shown under the filtered option and used as the report
    /// scope text.
    /// </summary>
    private readonly string _alcanceFiltrado;
    private readonly RadioButton _todo;
    private readonly RadioButton _filtrado;
    private readonly CheckBox _inactivos;

    public ExportarInventarioForm(AppServices s, IEnumerable<Producto> filtrados, string alcanceFiltrado)
    {
        _s = s;
        _todos = s.Productos.Listar(false);
        _filtrados = new List<Producto>(filtrados);
        _alcanceFiltrado = alcanceFiltrado;
        Text = "Exportar inventario";
        ClientSize = new Size(520, 310);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.Panel;
        Font = UiTheme.FuenteBase;

        Controls.Add(new Label { Text = "Elige qué productos guardar", Left = 20, Top = 18, Width = 480, Height = 28, Font = new Font("Segoe UI", 13F, FontStyle.Bold) });
        _todo = new RadioButton { Text = "Todo el inventario activo (" + Cantidad(_todos.FindAll(p => p.Activo).Count) + ")", Left = 22, Top = 56, Width = 475, Height = 25, Checked = true };
        _inactivos = new CheckBox { Text = "Incluir también productos inactivos", Left = 44, Top = 86, Width = 450, Height = 25 };
        _filtrado = new RadioButton { Text = "Lista filtrada (" + Cantidad(_filtrados.Count) + ")", Left = 22, Top = 120, Width = 475, Height = 25 };
        // The inactive-products option applies only to the whole-inventory scope, so it is
        // disabled while the filtered list is chosen.
        _todo.CheckedChanged += (_, _) => _inactivos.Enabled = _todo.Checked;
        Controls.Add(_todo); Controls.Add(_inactivos); Controls.Add(_filtrado);
        Controls.Add(new Label { Text = alcanceFiltrado, Left = 44, Top = 149, Width = 450, Height = 40, ForeColor = UiTheme.TextoSuave, AutoEllipsis = true });
        Controls.Add(new Label { Text = "Incluye productos con existencia cero. No modifica el inventario.\nEl archivo incluye costos, precios y la fecha de generación.", Left = 22, Top = 196, Width = 475, Height = 40, ForeColor = UiTheme.TextoSuave });

        var excel = Boton("Guardar Excel", 22, UiTheme.Primario, (_, _) => Guardar(false));
        var pdf = Boton("Guardar PDF", 186, UiTheme.Acento, (_, _) => Guardar(true));
        var cerrar = Boton("Cerrar", 350, UiTheme.TextoSuave, (_, _) => Close());
        Controls.Add(excel); Controls.Add(pdf); Controls.Add(cerrar);
        AcceptButton = excel; CancelButton = cerrar;
    }

    /// <summary>
    /// Singular for exactly one, otherwise plural. For example, 0 gives "0 productos".
    /// </summary>
    private static string Cantidad(int cantidad) => cantidad == 1 ? "1 producto" : cantidad + " productos";
    private Button Boton(string texto, int izquierda, Color color, EventHandler accion)
    {
        var boton = new Button { Text = texto, Left = izquierda, Top = 254, Width = 148, Height = 38 };
        UiTheme.EstiloBoton(boton, color);
        boton.Click += accion;
        return boton;
    }

    private ReporteInventario CrearReporte()
    {
        // The filtered list is exported exactly as received; the inactive checkbox does not filter
        // it.
        var productos = _todo.Checked ? _todos.FindAll(p => _inactivos.Checked || p.Activo) : _filtrados;
        var alcance = _todo.Checked ? (_inactivos.Checked ? "Todo el inventario (activos e inactivos)" : "Todo el inventario activo") : _alcanceFiltrado;
        return new ReporteInventario(productos, alcance, DateTime.Now);
    }

    private void Guardar(bool pdf)
    {
        var reporte = CrearReporte();
        // An empty scope is reported before any file dialog opens, so no empty file is created.
        if (reporte.Productos.Count == 0)
        {
            MessageBox.Show(this, "No hay productos para exportar en el alcance seleccionado.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialogo = new SaveFileDialog
        {
            Filter = pdf ? "Documento PDF (*.pdf)|*.pdf" : "Libro de Excel (*.xlsx)|*.xlsx",
            DefaultExt = pdf ? "pdf" : "xlsx",
            AddExtension = true,
            Title = pdf ? "Guardar inventario PDF" : "Guardar inventario Excel",
            FileName = "inventario_" + (_todo.Checked ? "completo_" : "filtrado_") + reporte.Generado.ToString("yyyyMMdd_HHmmss")
        };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        // The temporary file sits in the destination folder with a random name, so the final move
        // or replace stays within one directory. An existing file is only touched after the export
        // has fully succeeded.
        var temporal = Path.Combine(Path.GetDirectoryName(dialogo.FileName), ".inventario-" + Guid.NewGuid().ToString("N") + (pdf ? ".pdf" : ".xlsx"));
        try
        {
            UseWaitCursor = true;
            _s.Reportes.ExportarInventario(reporte, pdf, temporal);
            // File.Replace is used when the target exists, because File.Move throws if the
            // destination is already there.
            if (File.Exists(dialogo.FileName)) File.Replace(temporal, dialogo.FileName, null);
            else File.Move(temporal, dialogo.FileName);
            MessageBox.Show(this, "Inventario exportado: " + Cantidad(reporte.Productos.Count) + ".\n\n" + dialogo.FileName, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure, such as a target locked by another program, is reported in a message
            // box. An earlier file at the destination is left as it was if the export itself
            // failed.
            MessageBox.Show(this, "No se pudo guardar el inventario.\nSi el archivo está abierto, ciérralo e intenta de nuevo.\n\n" + ex.Message, "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            // Cleanup errors are ignored so they cannot hide the message already shown. The
            // temporary file only remains here when the export or the move failed.
            if (File.Exists(temporal)) try { File.Delete(temporal); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
