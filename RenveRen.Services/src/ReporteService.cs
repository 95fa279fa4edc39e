/*
 * Builds sales and business reports from the sales repository over whole-day ranges. It exports
 * them to PDF, CSV or Excel, or inventory to PDF or Excel, taking business name and currency
 * symbol from configuration where an exporter needs them.
 */
using System;
using RenveRen.Core.Dtos;
using RenveRen.Core.Interfaces;
using RenveRen.Reports;

namespace RenveRen.Services
{
    public class ReporteService
    {
        private readonly IVentaRepository _ventas;
        private readonly ConfiguracionService _config;

        public ReporteService(IVentaRepository ventas, ConfiguracionService config)
        {
            _ventas = ventas;
            _config = config;
        }

        public ReporteVentas VentasDelDia(DateTime dia, int topProductos = 20)
        {
            // límites inclusivos: desde el inicio del día hasta su último tick
            var desde = dia.Date;
            // Time of day in the input is ignored; a call made at 15:30 still covers the whole
            // day.
            var hasta = dia.Date.AddDays(1).AddTicks(-1);
            return _ventas.GenerarReporte(desde, hasta, topProductos);
        }

        public ReporteVentas VentasRango(DateTime desde, DateTime hasta, int topProductos = 20)
        {
            // Both ends are widened to whole days, so desde at 15:30 and hasta at 08:00 two days
            // later cover three full days.
            return _ventas.GenerarReporte(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), topProductos);
        }

        public ResumenNegocio ResumenNegocio(DateTime desde, DateTime hasta)
        {
            // The third argument is hasta with its time part dropped.
            return _ventas.GenerarResumenNegocio(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), hasta.Date);
        }

        public void ExportarPdf(ReporteVentas rep, string rutaArchivo)
        {
            PdfReporter.GenerarReporteVentas(rep, _config.NegocioNombre, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarCsv(ReporteVentas rep, string rutaArchivo)
        {
            CsvExporter.ExportarReporteVentas(rep, rutaArchivo);
        }

        public void ExportarExcel(ReporteVentas rep, string rutaArchivo)
        {
            XlsxExporter.ExportarReporteVentas(rep, _config.MonedaSimbolo, rutaArchivo);
        }

        public void ExportarInventario(ReporteInventario reporte, bool pdf, string path)
        {
            // The flag chooses between the two inventory exporters, which receive the same name
            // and currency symbol.
            if (pdf) InventarioExporter.ExportarPdf(reporte, _config.NegocioNombre, _config.MonedaSimbolo, path);
            else InventarioExporter.ExportarExcel(reporte, _config.NegocioNombre, _config.MonedaSimbolo, path);
        }
    }
}
