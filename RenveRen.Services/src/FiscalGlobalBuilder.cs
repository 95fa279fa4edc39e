/*
 * Builds one global CFDI issuance request out of several completed sales, addressed to a fixed
 * general-public receiver. Construir first checks the sale list and the period (periodicity, month
 * key, year) against each sale's status and date. It then runs every sale, ordered by date and Id,
 * through FiscalSaleBuilder with that receiver. Each sale's concepts are folded into one concept
 * per sale, and the header totals are the sums of those concepts. The header's payment form comes
 * from the payment with the largest amount, and the finished request must pass
 * ValidadorFiscal.ExigirValida before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenveRen.Core.Models;
using RenveRen.Fiscal.Contratos;
using RenveRen.Fiscal.Validacion;

namespace RenveRen.Services
{
    /// <summary>
    /// Agrupa varias ventas completadas en un único CFDI fiscal.
    /// Solo admite ventas en MXN cuyo total coincida al centavo.
    /// </summary>
    public sealed class FiscalGlobalBuilder
    {
        /// <summary>
        /// Supplies the place of issue and the series. The per-sale builder is given this same
        /// instance, so both read the same settings.
        /// </summary>
        private readonly ConfiguracionService _config;
        private readonly FiscalSaleBuilder _ventaBuilder;

        public FiscalGlobalBuilder(ConfiguracionService config)
        {
            _config = config ?? throw new ArgumentNullException("config");
            _ventaBuilder = new FiscalSaleBuilder(config);
        }

        /// <summary>
        /// Preconditions are a non-empty list, no null entries and no repeated Id. Every rejection,
        /// including those from the helpers, is an InvalidOperationException, except a null list,
        /// which throws ArgumentNullException.
        /// </summary>
        public SolicitudEmisionFiscal Construir(IList<Venta> ventas, string periodicidad, string meses, int anio, string folioControl)
        {
            if (ventas == null) throw new ArgumentNullException("ventas");
            if (ventas.Count == 0) throw new InvalidOperationException("Selecciona al menos una venta para la factura global.");
            if (ventas.Any(delegate(Venta v) { return v == null; })) throw new InvalidOperationException("Una de las ventas seleccionadas ya no existe.");
            // Repeats are detected by Id, so two different objects that share an Id still count as
            // the same sale.
            if (ventas.Select(delegate(Venta v) { return v.Id; }).Distinct().Count() != ventas.Count) throw new InvalidOperationException("Una venta no puede repetirse dentro de la factura global.");

            // Trimming happens before validation, so " 01" is accepted. A null value becomes empty
            // and then fails the period check.
            periodicidad = (periodicidad ?? string.Empty).Trim();
            meses = (meses ?? string.Empty).Trim();
            ValidarPeriodoVentas(ventas, periodicidad, meses, anio);

            // The same value becomes both the place of issue and the receiver's postal code. It is
            // not checked for emptiness here.
            string lugar = _config.Get("fiscal.lugar_expedicion", "").Trim();
            Cliente publico = new Cliente { Rfc = "XAXX010101000", NombreFiscal = "PUBLICO EN GENERAL", RegimenFiscal = "616", CodigoPostalFiscal = lugar, UsoCfdiPredeterminado = "S01" };
            // Each sale is built against the general-public client rather than its own customer.
            // The date-then-Id order fixes the order of the resulting concepts.
            List<VentaFiscalConstruida> construidas = ventas
                .OrderBy(delegate(Venta v) { return v.Fecha; })
                .ThenBy(delegate(Venta v) { return v.Id; })
                .Select(delegate(Venta v) { return new VentaFiscalConstruida { Venta = v, Solicitud = _ventaBuilder.Construir(v, publico) }; })
                .ToList();

            // These checks run on the per-sale requests after they are built, so a single non-MXN,
            // non-PUE or non-01 sale rejects the whole batch.
            if (construidas.Any(delegate(VentaFiscalConstruida x) { return !string.Equals(x.Solicitud.Moneda, "MXN", StringComparison.Ordinal); }))
                throw new InvalidOperationException("La primera versión de factura global sólo admite ventas en MXN.");
            if (construidas.Any(delegate(VentaFiscalConstruida x) { return !string.Equals(x.Solicitud.MetodoPago, "PUE", StringComparison.Ordinal); }))
                throw new InvalidOperationException("La factura global sólo admite ventas liquidadas en una exhibición (PUE).");
            if (construidas.Any(delegate(VentaFiscalConstruida x) { return !string.Equals(x.Solicitud.Exportacion, "01", StringComparison.Ordinal); }))
                throw new InvalidOperationException("La primera versión de factura global sólo admite exportación 01 (no aplica).");

            SolicitudEmisionFiscal solicitud = new SolicitudEmisionFiscal
            {
                TipoComprobante = "I",
                Serie = VacioANull(_config.Get("fiscal.serie", "")),
                Folio = VacioANull(folioControl),
                LugarExpedicion = lugar,
                FormaPago = FormaPagoMayor(ventas),
                MetodoPago = "PUE",
                Moneda = "MXN",
                Decimales = 2,
                Exportacion = "01",
                NumeroOrden = VacioANull(folioControl),
                Observaciones = "CFDI global de operaciones con el público en general.",
                InformacionGlobal = new InformacionGlobalFiscal { Periodicidad = periodicidad, Meses = meses, Anio = anio },
                Receptor = new ReceptorFiscal { Rfc = publico.Rfc, Nombre = publico.NombreFiscal, RegimenFiscal = publico.RegimenFiscal, CodigoPostalFiscal = publico.CodigoPostalFiscal, UsoCfdi = publico.UsoCfdiPredeterminado }
            };

            foreach (VentaFiscalConstruida item in construidas) solicitud.Conceptos.Add(ConstruirConceptoPorVenta(item.Venta, item.Solicitud));
            solicitud.Subtotal = Moneda(solicitud.Conceptos.Sum(delegate(ConceptoFiscal c) { return c.Subtotal; }));
            solicitud.Descuento = Moneda(solicitud.Conceptos.Sum(delegate(ConceptoFiscal c) { return c.Descuento; }));
            solicitud.Total = Moneda(solicitud.Conceptos.Sum(delegate(ConceptoFiscal c) { return c.Total; }));
            // Each concept already matched its own rounded sale total, so a mismatch can only come
            // from rounding. For example, two sales of 0.005 give concepts of 0.01 each (0.02 in
            // total), while their raw sum of 0.01 rounds to 0.01.
            decimal esperado = Moneda(ventas.Sum(delegate(Venta v) { return v.Total; }));
            if (solicitud.Total != esperado)
                throw new InvalidOperationException("El total de la factura global (" + solicitud.Total.ToString("N2", CultureInfo.CurrentCulture) + ") no coincide con las ventas seleccionadas (" + esperado.ToString("N2", CultureInfo.CurrentCulture) + ").");

            ValidadorFiscal.ExigirValida(solicitud);
            return solicitud;
        }

        /// <summary>
        /// Collapses one sale into a single concept with quantity 1, where the unit value equals
        /// the subtotal. Taxes are copied one by one and not merged, so two source concepts with
        /// the same tax give two tax entries.
        /// </summary>
        private static ConceptoFiscal ConstruirConceptoPorVenta(Venta venta, SolicitudEmisionFiscal origen)
        {
            if (origen == null || origen.Conceptos == null || origen.Conceptos.Count == 0)
                throw new InvalidOperationException("La venta " + ReferenciaVenta(venta) + " no contiene conceptos fiscales.");

            decimal subtotal = Moneda(origen.Conceptos.Sum(delegate(ConceptoFiscal c) { return c.Subtotal; }));
            decimal descuento = Moneda(origen.Conceptos.Sum(delegate(ConceptoFiscal c) { return c.Descuento; }));
            decimal total = Moneda(origen.Conceptos.Sum(delegate(ConceptoFiscal c) { return c.Total; }));

            // A concept with a null tax list contributes no taxes.
            List<ImpuestoFiscal> impuestos = origen.Conceptos
                .SelectMany(delegate(ConceptoFiscal c) { return c.Impuestos ?? new List<ImpuestoFiscal>(); })
                .Select(delegate(ImpuestoFiscal i) { return new ImpuestoFiscal { Nombre = i.Nombre, Base = i.Base, TasaOCuota = i.TasaOCuota, Importe = i.Importe, EsRetencion = i.EsRetencion, EsCuota = i.EsCuota, EsFederal = i.EsFederal }; })
                .ToList();

            string referencia = ReferenciaVenta(venta);
            ConceptoFiscal concepto = new ConceptoFiscal
            {
                Cantidad = 1m,
                ClaveProductoServicio = "01010101",
                ClaveUnidad = "ACT",
                Unidad = "Actividad",
                Descripcion = "VENTA TICKET " + referencia,
                NumeroIdentificacion = referencia,
                ValorUnitario = subtotal,
                Subtotal = subtotal,
                Descuento = descuento,
                ObjetoImpuesto = ObjetoImpuestoOperacion(origen.Conceptos, impuestos),
                Total = total
            };
            foreach (ImpuestoFiscal i in impuestos) concepto.Impuestos.Add(i);

            // Checks the sale against what was charged. The rounded fiscal total must equal the
            // rounded Venta.Total.
            decimal totalVenta = Moneda(venta.Total);
            if (concepto.Total != totalVenta)
                throw new InvalidOperationException("El total fiscal del ticket " + referencia + " (" + concepto.Total.ToString("N2", CultureInfo.CurrentCulture) + ") no coincide con el total cobrado (" + totalVenta.ToString("N2", CultureInfo.CurrentCulture) + ").");
            return concepto;
        }

        /// <summary>
        /// Returns "02" whenever any tax was copied. Otherwise it returns the single non-blank
        /// value the source concepts agree on, or "01" if there is none or they disagree. For
        /// example, "" and "03" give "03", while "01" and "03" give "01".
        /// </summary>
        private static string ObjetoImpuestoOperacion(IEnumerable<ConceptoFiscal> conceptos, IList<ImpuestoFiscal> impuestos)
        {
            if (impuestos.Count != 0) return "02";
            List<string> valores = conceptos
                .Select(delegate(ConceptoFiscal c) { return (c.ObjetoImpuesto ?? string.Empty).Trim(); })
                .Where(delegate(string x) { return x.Length != 0; })
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (valores.Count != 1) return "01";
            return valores[0];
        }

        /// <summary>
        /// Uses the trimmed folio, or "VENTA-" plus the Id when the folio is blank. The result is
        /// cut to 100 characters.
        /// </summary>
        private static string ReferenciaVenta(Venta venta)
        {
            string folio = (venta.Folio ?? string.Empty).Trim();
            if (folio.Length == 0) folio = "VENTA-" + venta.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return folio.Length <= 100 ? folio : folio.Substring(0, 100);
        }

        /// <summary>
        /// Checks the period keys first, then each sale's status and month, then the narrower day,
        /// week or half-month rule for the 01, 02 and 03 periodicities.
        /// </summary>
        private static void ValidarPeriodoVentas(IEnumerable<Venta> ventas, string periodicidad, string meses, int anio)
        {
            if (periodicidad != "01" && periodicidad != "02" && periodicidad != "03" && periodicidad != "04" && periodicidad != "05")
                throw new InvalidOperationException("La periodicidad debe ser diaria, semanal, quincenal, mensual o bimestral.");

            int inicioMes;
            int finMes;
            if (periodicidad == "05")
            {
                int mesBimestre;
                // NumberStyles.None rejects signs and spaces. A bimonthly key maps to a pair of
                // months: 13 gives January and February, 15 gives May and June, and 18 gives
                // November and December.
                if (!int.TryParse(meses, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out mesBimestre) || mesBimestre < 13 || mesBimestre > 18)
                    throw new InvalidOperationException("Para una factura bimestral, Meses debe ser una clave de 13 a 18.");
                inicioMes = (mesBimestre - 13) * 2 + 1;
                finMes = inicioMes + 1;
            }
            else
            {
                // Other periodicities need exactly two digits, so "1" is rejected while "01"
                // passes. The range is a single month.
                if (!int.TryParse(meses, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out inicioMes) || inicioMes < 1 || inicioMes > 12 || meses.Length != 2)
                    throw new InvalidOperationException("Meses debe ser una clave de 01 a 12.");
                finMes = inicioMes;
            }
            if (anio < 2000 || anio > 9999)
                throw new InvalidOperationException("El año del periodo global debe tener cuatro dígitos.");

            List<Venta> ordenadas = ventas.OrderBy(delegate(Venta v) { return v.Fecha; }).ThenBy(delegate(Venta v) { return v.Id; }).ToList();
            foreach (Venta venta in ordenadas)
            {
                // The status comparison ignores case. The message uses Folio, which may be blank.
                if (!string.Equals(venta.Estado, "completada", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("La venta " + venta.Folio + " no está completada.");
                if (venta.Fecha.Year != anio || venta.Fecha.Month < inicioMes || venta.Fecha.Month > finMes)
                    throw new InvalidOperationException("La venta " + venta.Folio + " no pertenece al periodo fiscal seleccionado.");
            }

            // The earliest sale is the reference point. The list cannot be empty here because
            // Construir rejects empty input.
            DateTime primera = ordenadas[0].Fecha.Date;
            if (periodicidad == "01" && ordenadas.Any(delegate(Venta v) { return v.Fecha.Date != primera; }))
                throw new InvalidOperationException("Una factura global diaria sólo puede incluir ventas del mismo día.");
            if (periodicidad == "02" && ordenadas.Any(delegate(Venta v) { return InicioSemana(v.Fecha) != InicioSemana(primera); }))
                throw new InvalidOperationException("Una factura global semanal sólo puede incluir ventas de la misma semana.");
            // Days 1 to 15 form the first half and days 16 onward the second. The month was
            // already pinned to a single month by the earlier check.
            if (periodicidad == "03")
            {
                int quincena = primera.Day <= 15 ? 1 : 2;
                if (ordenadas.Any(delegate(Venta v) { return ((v.Fecha.Day <= 15) ? 1 : 2) != quincena; }))
                    throw new InvalidOperationException("Una factura global quincenal sólo puede incluir ventas de la misma quincena.");
            }
        }

        private static DateTime InicioSemana(DateTime fecha)
        {
            DateTime d = fecha.Date;
            // DayOfWeek counts Sunday as 0, so Sunday gives (0+6)%7 = 6 and steps back to the
            // previous Monday, while Monday gives 0.
            int diasDesdeLunes = ((int)d.DayOfWeek + 6) % 7;
            return d.AddDays(-diasDesdeLunes);
        }

        /// <summary>
        /// Each payment line becomes a candidate. A sale without payments falls back to
        /// FormaPagoSat with the sale total. The largest single amount wins, and ties go to the
        /// lower Orden, meaning an earlier sale or an earlier payment within it. Amounts are not
        /// summed per form, so two cash payments of 60 lose to one card payment of 100.
        /// </summary>
        private static string FormaPagoMayor(IEnumerable<Venta> ventas)
        {
            var candidatas = new List<FormaPagoCandidata>();
            int orden = 0;
            foreach (Venta v in ventas.OrderBy(delegate(Venta x) { return x.Fecha; }).ThenBy(delegate(Venta x) { return x.Id; }))
            {
                if (v.Pagos != null && v.Pagos.Count > 0)
                {
                    foreach (PagoVenta p in v.Pagos) candidatas.Add(new FormaPagoCandidata { Forma = FormaPago(p.Metodo), Monto = p.Monto, Orden = orden++ });
                }
                else if (!string.IsNullOrWhiteSpace(v.FormaPagoSat))
                {
                    candidatas.Add(new FormaPagoCandidata { Forma = v.FormaPagoSat.Trim(), Monto = v.Total, Orden = orden++ });
                }
            }
            if (candidatas.Count == 0) throw new InvalidOperationException("Las ventas no contienen una forma de pago para la factura global.");
            return candidatas.OrderByDescending(delegate(FormaPagoCandidata c) { return c.Monto; }).ThenBy(delegate(FormaPagoCandidata c) { return c.Orden; }).First().Forma;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. Any method other than these three throws.
        /// </summary>
        private static string FormaPago(string metodo)
        {
            switch ((metodo ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "efectivo": return "01";
                case "tarjeta": return "04";
                case "transferencia": return "03";
                default: throw new InvalidOperationException("La forma de pago '" + metodo + "' todavía no tiene una clave SAT configurada.");
            }
        }

        /// <summary>
        /// A blank or null value becomes null, so optional fields are omitted instead of being set
        /// to empty text.
        /// </summary>
        private static string VacioANull(string valor)
        {
            valor = (valor ?? string.Empty).Trim();
            return valor.Length == 0 ? null : valor;
        }

        /// <summary>
        /// Rounds to cents with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35.
        /// </summary>
        private static decimal Moneda(decimal valor)
        {
            return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Orden records the order in which candidates were seen and breaks ties between equal
        /// amounts.
        /// </summary>
        private sealed class FormaPagoCandidata
        {
            public string Forma { get; set; }
            public decimal Monto { get; set; }
            public int Orden { get; set; }
        }

        /// <summary>
        /// Keeps each sale next to its per-sale request so that concept totals can be checked
        /// against Venta.Total.
        /// </summary>
        private sealed class VentaFiscalConstruida
        {
            public Venta Venta { get; set; }
            public SolicitudEmisionFiscal Solicitud { get; set; }
        }
    }
}
