/*
 * Turns a saved sale and its receiving customer into a fiscal issuance request, and throws
 * InvalidOperationException rather than adjusting any amount that does not reconcile. Construir
 * checks the sale's state, the expedition postal code and how the discounts add up. It then
 * spreads the sale-level discount over the lines with RepartirDescuentoGeneral and builds each
 * concept from the line's stored fiscal snapshot in ConstruirConcepto. ConstruirConcepto relies on
 * BaseQueConcilia and PrecioUnitarioQueConcilia to find cent-exact figures. The summed totals and
 * tax are compared with what was charged, and ValidadorFiscal.ExigirValida is called on the
 * request before it is returned.
 */
using System.Globalization;
using System.Linq;
using RenveRen.Core.Models;
using RenveRen.Fiscal.Contratos;
using RenveRen.Fiscal.Validacion;

namespace RenveRen.Services
{
    /// <summary>
    /// Construye la solicitud fiscal a partir de una venta ya persistida y de su
    /// cliente receptor. Nunca inventa impuestos: si el producto histórico no
    /// tiene la fotografía fiscal completa (BaseFiscal/IvaImporte vacíos), la
    /// facturación se bloquea para ese concepto.
    /// </summary>
    public sealed class FiscalSaleBuilder
    {
        /// <summary>
        /// Read on every call for the expedition postal code and the series, so a change to
        /// configuration shows up in the next request built.
        /// </summary>
        private readonly ConfiguracionService _config;

        public FiscalSaleBuilder(ConfiguracionService config)
        {
            _config = config ?? throw new System.ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// The order is fixed: the sale-level checks and the discount split come first, the
        /// concepts are built in line order, and the header totals are summed from the finished
        /// concepts before they are compared with the stored sale.
        /// </summary>
        public SolicitudEmisionFiscal Construir(Venta venta, Cliente receptor)
        {
            if (venta == null) throw new System.ArgumentNullException(nameof(venta));
            if (receptor == null) throw new System.ArgumentNullException(nameof(receptor));

            if (!string.Equals(venta.Estado, "completada", System.StringComparison.OrdinalIgnoreCase))
                throw new System.InvalidOperationException("Sólo se puede facturar una venta completada.");
            if (venta.Detalles == null || venta.Detalles.Count == 0)
                throw new System.InvalidOperationException("La venta no contiene conceptos para facturar.");

            // After trimming, exactly five characters that are all digits are required: " 01234 "
            // passes, while "1234" or a blank setting throws.
            string cpExpedicion = _config.Get("fiscal.lugar_expedicion", "").Trim();
            if (cpExpedicion.Length != 5 || !cpExpedicion.All(char.IsDigit))
                throw new System.InvalidOperationException("Configura el código postal de expedición antes de facturar.");

            // The general discount is what remains after subtracting the line discounts from the
            // sale discount. A shortfall of under one cent from rounding is clamped to zero; for
            // example, 10.00 against lines summing to 10.005 gives -0.005, which becomes 0. A
            // shortfall of -0.01 throws.
            decimal descuentoGeneralRestante = venta.Descuento - venta.Detalles.Sum(x => x.Descuento);
            if (descuentoGeneralRestante < -0.009m)
                throw new System.InvalidOperationException("Los descuentos guardados en la venta no concilian.");
            if (descuentoGeneralRestante < 0)
                descuentoGeneralRestante = 0m;
            // The returned array runs parallel to venta.Detalles, so index i in the concept loop
            // below picks the share for line i.
            var descuentosGenerales = RepartirDescuentoGeneral(venta.Detalles, descuentoGeneralRestante);

            // Stored SAT values win when they are not blank. Otherwise the method defaults to PUE,
            // MXN and export code 01, and the payment form is taken from the largest payment.
            var solicitud = new SolicitudEmisionFiscal
            {
                TipoComprobante = "I",
                Serie = EmptyToNull(_config.Get("fiscal.serie", "")),
                Folio = venta.Folio,
                LugarExpedicion = cpExpedicion,
                FormaPago = !string.IsNullOrWhiteSpace(venta.FormaPagoSat) ? venta.FormaPagoSat.Trim() : FormaPagoDesdeVenta(venta),
                MetodoPago = string.IsNullOrWhiteSpace(venta.MetodoPagoSat) ? "PUE" : venta.MetodoPagoSat.Trim(),
                Moneda = string.IsNullOrWhiteSpace(venta.MonedaSat) ? "MXN" : venta.MonedaSat.Trim().ToUpperInvariant(),
                Decimales = 2,
                Exportacion = string.IsNullOrWhiteSpace(venta.ExportacionSat) ? "01" : venta.ExportacionSat.Trim(),
                NumeroOrden = venta.Folio,
                Receptor = new ReceptorFiscal
                {
                    Rfc = NormalizarMayusculas(receptor.Rfc),
                    Nombre = NormalizarMayusculas(receptor.NombreFiscal),
                    RegimenFiscal = (receptor.RegimenFiscal ?? "").Trim(),
                    CodigoPostalFiscal = (receptor.CodigoPostalFiscal ?? "").Trim(),
                    UsoCfdi = (receptor.UsoCfdiPredeterminado ?? "").Trim().ToUpperInvariant()
                }
            };

            for (int i = 0; i < venta.Detalles.Count; i++)
                solicitud.Conceptos.Add(ConstruirConcepto(venta.Detalles[i], descuentosGenerales[i]));

            // Concept amounts are already at two decimals, so the header sums only pass through
            // Moneda again to keep the format consistent.
            solicitud.Subtotal = Moneda(solicitud.Conceptos.Sum(x => x.Subtotal));
            solicitud.Descuento = Moneda(solicitud.Conceptos.Sum(x => x.Descuento));
            solicitud.Total = Moneda(solicitud.Conceptos.Sum(x => x.Total));

            // El total calculado para el CFDI debe cuadrar con lo cobrado.
            if (solicitud.Total != Moneda(venta.Total))
                throw new System.InvalidOperationException(
                    "El total fiscal (" + solicitud.Total.ToString("N2", CultureInfo.CurrentCulture) +
                    ") no coincide con el total cobrado (" + venta.Total.ToString("N2", CultureInfo.CurrentCulture) +
                    "). Revisa impuestos, descuentos y redondeos antes de emitir.");

            // The net tax is transfers minus withholdings. Concepts built here hold at most one
            // non-withholding IVA entry, so this is the summed IVA. It must be within one cent of
            // the tax stored on the sale.
            decimal impuestosTrasladados = Moneda(solicitud.Conceptos.Sum(c =>
                c.Impuestos.Where(t => !t.EsRetencion).Sum(t => t.Importe) -
                c.Impuestos.Where(t => t.EsRetencion).Sum(t => t.Importe)));
            if (System.Math.Abs(impuestosTrasladados - Moneda(venta.Impuesto)) > 0.01m)
                throw new System.InvalidOperationException(
                    "El impuesto fiscal no coincide con el impuesto cobrado. Revisa la configuración fiscal de los productos.");

            // The request is returned only once ExigirValida has returned.
            ValidadorFiscal.ExigirValida(solicitud);
            return solicitud;
        }

        /// <summary>
        /// Builds one concept from the base and IVA saved at sale time, never recomputing them from
        /// current product settings. Each inconsistency throws and names the line's description.
        /// </summary>
        private ConceptoFiscal ConstruirConcepto(DetalleVenta detalle, decimal descuentoGeneralAsignado)
        {
            if (detalle == null)
                throw new System.InvalidOperationException("La venta contiene un concepto vacío.");

            // Fotografía fiscal obligatoria: se escribió al vender con la
            // configuración vigente en ese momento.
            if (!detalle.BaseFiscal.HasValue || !detalle.IvaImporte.HasValue)
                throw new System.InvalidOperationException(
                    "La venta histórica no conserva la fotografía fiscal completa de '" + detalle.Descripcion +
                    "' (base e IVA). No se puede reconstruir con la configuración actual.");

            if (string.IsNullOrWhiteSpace(detalle.ClaveProdServ) ||
                string.IsNullOrWhiteSpace(detalle.ClaveUnidad) ||
                string.IsNullOrWhiteSpace(detalle.ObjetoImpuesto))
                throw new System.InvalidOperationException(
                    "El producto '" + detalle.Descripcion + "' no tiene completa su clasificación SAT.");

            // A null rate counts as zero, so only an explicit non-zero IEPS or withholding rate is
            // rejected.
            if (detalle.IepsTasa.GetValueOrDefault() != 0 ||
                detalle.RetencionIvaTasa.GetValueOrDefault() != 0 ||
                detalle.RetencionIsrTasa.GetValueOrDefault() != 0)
                throw new System.InvalidOperationException(
                    "El producto '" + detalle.Descripcion + "' usa IEPS o retenciones, conceptos reservados para una siguiente versión fiscal.");

            // The line's own discount plus its share of the general discount must lie between zero
            // and the rounded gross amount; cobrado is what the customer actually paid for the
            // line.
            decimal bruto = Moneda(detalle.Cantidad * detalle.PrecioUnitario);
            decimal descuento = Moneda(detalle.Descuento + descuentoGeneralAsignado);
            if (descuento < 0 || descuento > bruto)
                throw new System.InvalidOperationException("El descuento de '" + detalle.Descripcion + "' no es válido.");
            decimal cobrado = bruto - descuento;

            var objeto = detalle.ObjetoImpuesto;
            // Only the exact, untrimmed code "02" is treated as taxed. A missing IvaTasa becomes
            // -1 so that it fails the range check below.
            bool gravado = string.Equals(objeto, "02", System.StringComparison.Ordinal);
            decimal tasa = gravado ? (detalle.IvaTasa ?? -1m) : 0m;
            if (gravado && (tasa < 0 || tasa > 1m))
                throw new System.InvalidOperationException(
                    "Configura una tasa de IVA válida para '" + detalle.Descripcion + "'.");

            decimal subtotal;
            decimal descuentoFiscal;
            decimal baseFiscal = Moneda(detalle.BaseFiscal.Value);
            decimal ivaFiscal = Moneda(detalle.IvaImporte.Value);
            if (baseFiscal < 0 || ivaFiscal < 0)
                throw new System.InvalidOperationException("La fotografía fiscal de '" + detalle.Descripcion + "' contiene importes negativos.");

            // The stored IVA must equal the rounded base times the rate; for example, a base of
            // 100.00 at 0.16 requires exactly 16.00, and an untaxed line requires 0.
            decimal ivaTeoricoSnapshot = gravado ? Moneda(baseFiscal * tasa) : 0m;
            if (ivaFiscal != ivaTeoricoSnapshot)
                throw new System.InvalidOperationException(
                    "La base y el IVA guardados de '" + detalle.Descripcion + "' no concilian con su tasa fiscal.");

            // The amount charged is read in one of two ways: either tax is included (base plus IVA
            // equals cobrado) or base equals cobrado. The tax-included reading is checked first
            // and needs a positive rate.
            bool ivaIncluido = gravado && tasa > 0m && Moneda(baseFiscal + ivaFiscal) == cobrado;
            bool baseSinImpuesto = baseFiscal == cobrado;

            if (ivaIncluido)
            {
                // The subtotal is the gross price with tax removed, and the fiscal discount is the
                // gap down to the stored base. Example: gross 116.00 with a discount of 11.60
                // gives 104.40 charged; with a base of 90.00 and IVA of 14.40 the subtotal is
                // 100.00 and the discount is 10.00.
                subtotal = BaseQueConcilia(bruto, tasa);
                if (baseFiscal > subtotal)
                    throw new System.InvalidOperationException("El descuento fiscal de '" + detalle.Descripcion + "' no concilia.");
                descuentoFiscal = subtotal - baseFiscal;
            }
            else if (baseSinImpuesto)
            {
                // The price carries no tax, so the subtotal is the gross amount; for example,
                // gross 100.00 with a base of 95.00 gives a fiscal discount of 5.00.
                subtotal = bruto;
                descuentoFiscal = subtotal - baseFiscal;
            }
            else
            {
                throw new System.InvalidOperationException(
                    "La base y el IVA guardados de '" + detalle.Descripcion + "' no concilian con el importe cobrado.");
            }
            if (descuentoFiscal < 0 || descuentoFiscal > subtotal)
                throw new System.InvalidOperationException("El descuento fiscal guardado de '" + detalle.Descripcion + "' no concilia.");

            // In the tax-included case this equals cobrado. In the base-only case it is cobrado
            // plus any IVA, and the header check against venta.Total decides whether that matches.
            decimal total = baseFiscal + ivaFiscal;

            var concepto = new ConceptoFiscal
            {
                Cantidad = detalle.Cantidad,
                ClaveProductoServicio = detalle.ClaveProdServ.Trim(),
                ClaveUnidad = detalle.ClaveUnidad.Trim().ToUpperInvariant(),
                Unidad = string.IsNullOrWhiteSpace(detalle.NombreUnidadSat) ? "Unidad" : detalle.NombreUnidadSat.Trim(),
                Descripcion = (detalle.Descripcion ?? "").Trim(),
                NumeroIdentificacion = detalle.ProductoId > 0 ? detalle.ProductoId.ToString(CultureInfo.InvariantCulture) : null,
                ValorUnitario = PrecioUnitarioQueConcilia(subtotal, detalle.Cantidad),
                Subtotal = subtotal,
                Descuento = descuentoFiscal,
                ObjetoImpuesto = objeto.Trim(),
                Total = total
            };

            if (gravado)
            {
                // A taxed line always gets one IVA transfer entry, even at a zero rate, which
                // feeds the tax check in Construir.
                concepto.Impuestos.Add(new ImpuestoFiscal
                {
                    Nombre = tasa == 0 ? "IVA" : "IVA",
                    Base = baseFiscal,
                    TasaOCuota = tasa,
                    Importe = ivaFiscal,
                    EsRetencion = false,
                    EsCuota = false,
                    EsFederal = true
                });
            }
            return concepto;
        }

        /// <summary>
        /// Reparte el descuento general entre conceptos de forma proporcional a su
        /// importe bruto, con el resto absorbido en el último concepto con valor
        /// para garantizar suma exacta a centavos.
        /// </summary>
        private static decimal[] RepartirDescuentoGeneral(System.Collections.Generic.IList<DetalleVenta> detalles, decimal descuento)
        {
            // Example: net line values of 60.00 and 40.00 and a discount of 10.01. The first line
            // gets Moneda(10.01*60/100) = 6.01, and the last line with value takes the remaining
            // 4.00, so the shares add up exactly.
            var asignados = new decimal[detalles.Count];
            descuento = Moneda(descuento);
            if (descuento == 0 || detalles.Count == 0) return asignados;

            // Each line's value is its rounded gross amount less its own discount, floored at
            // zero. The same formula is repeated in both loops below.
            decimal totalBruto = detalles.Sum(x => System.Math.Max(0m, Moneda(x.Cantidad * x.PrecioUnitario) - x.Descuento));
            if (totalBruto <= 0 || descuento > totalBruto)
                throw new System.InvalidOperationException("El descuento general no puede distribuirse entre los conceptos.");

            decimal restante = descuento;
            int ultimoConValor = -1;
            // Finds the last line with a positive value so that the rounding remainder lands on a
            // line able to take it.
            for (int i = detalles.Count - 1; i >= 0; i--)
            {
                if (System.Math.Max(0m, Moneda(detalles[i].Cantidad * detalles[i].PrecioUnitario) - detalles[i].Descuento) > 0m)
                { ultimoConValor = i; break; }
            }
            for (int i = 0; i < detalles.Count; i++)
            {
                decimal bruto = System.Math.Max(0m, Moneda(detalles[i].Cantidad * detalles[i].PrecioUnitario) - detalles[i].Descuento);
                decimal parte = i == ultimoConValor ? restante : Moneda(descuento * bruto / totalBruto);
                // A share is capped at the line's value. If the capped line is the remainder
                // holder, restante stays non-zero and the check below throws.
                if (parte > bruto) parte = bruto;
                asignados[i] = parte;
                restante -= parte;
            }
            if (restante != 0m)
                throw new System.InvalidOperationException("El descuento general no pudo conciliarse a centavos.");
            return asignados;
        }

        /// <summary>
        /// Searches for a base that, plus its rounded tax, reproduces the tax-included amount
        /// exactly. It starts at the rounded quotient and tries +0, then +0.01 and -0.01, and so on
        /// out to 0.08. For 116.00 at 0.16, the base 100.00 plus 16.00 matches at once. A zero rate
        /// returns the amount itself.
        /// </summary>
        private static decimal BaseQueConcilia(decimal totalConImpuesto, decimal tasa)
        {
            if (tasa == 0) return Moneda(totalConImpuesto);
            // Search a tiny cent-sized neighborhood, nearest first, so
            // tax-included prices remain decomposable without changing the total.
            decimal baseAprox = Moneda(totalConImpuesto / (1 + tasa));
            for (int delta = 0; delta <= 8; delta++)
            {
                decimal candidate = baseAprox + delta / 100m;
                if (candidate >= 0 && candidate + Moneda(candidate * tasa) == totalConImpuesto) return candidate;
                if (delta != 0)
                {
                    candidate = baseAprox - delta / 100m;
                    if (candidate >= 0 && candidate + Moneda(candidate * tasa) == totalConImpuesto) return candidate;
                }
            }
            throw new System.InvalidOperationException("No fue posible desglosar el impuesto incluido sin alterar el total cobrado.");
        }

        /// <summary>
        /// Rounds to six decimals and accepts the result if it multiplies back to the subtotal at
        /// cents; for example, 100.00 over 3 gives 33.333333, and 99.999999 rounds to 100.00.
        /// Otherwise it steps by millionths, up then down, for at most 100 steps in each direction.
        /// </summary>
        private static decimal PrecioUnitarioQueConcilia(decimal subtotal, decimal cantidad)
        {
            if (cantidad <= 0)
                throw new System.InvalidOperationException("La cantidad debe ser mayor a cero.");

            decimal unitario = System.Math.Round(subtotal / cantidad, 6, System.MidpointRounding.AwayFromZero);
            if (Moneda(unitario * cantidad) == subtotal) return unitario;

            // Búsqueda local pequeña para reconciliar a centavos sin alterar el
            // cálculo monetario interno de la aplicación.
            for (int delta = 1; delta <= 100; delta++)
            {
                decimal candidate = unitario + (delta * 0.000001m);
                if (Moneda(candidate * cantidad) == subtotal) return candidate;
                candidate = unitario - (delta * 0.000001m);
                // Downward candidates are tried only while they stay non-negative.
                if (unitario >= delta * 0.000001m && Moneda(candidate * cantidad) == subtotal) return candidate;
            }
            throw new System.InvalidOperationException("No fue posible conciliar el valor unitario del concepto.");
        }

        /// <summary>
        /// Picks the payment with the largest amount, with ties going to the earliest one in the
        /// list. With cash 50 and card 50, cash wins and gives "01". Only cash, transfer and card
        /// are mapped; a missing or unmapped method throws.
        /// </summary>
        public static string FormaPagoDesdeVenta(Venta venta)
        {
            if (venta.Pagos == null || venta.Pagos.Count == 0)
                throw new System.InvalidOperationException("La venta no tiene una forma de pago registrada.");
            var principal = venta.Pagos
                .Select((p, i) => new { Pago = p, Indice = i })
                .OrderByDescending(x => x.Pago.Monto)
                .ThenBy(x => x.Indice)
                .Select(x => x.Pago)
                .First();
            switch ((principal.Metodo ?? "").Trim().ToLowerInvariant())
            {
                case "efectivo": return "01";
                case "transferencia": return "03";
                case "tarjeta": return "04";
                default: throw new System.InvalidOperationException(
                    "La forma de pago '" + principal.Metodo + "' todavía no tiene una clave SAT configurada.");
            }
        }

        /// <summary>
        /// Rounds half away from zero, so 2.345 becomes 2.35 rather than the banker's result of
        /// 2.34; all cent comparisons in this class go through it.
        /// </summary>
        private static decimal Moneda(decimal valor) => System.Math.Round(valor, 2, System.MidpointRounding.AwayFromZero);
        private static string NormalizarMayusculas(string valor) => (valor ?? "").Trim().ToUpperInvariant();
        /// <summary>
        /// A blank series setting becomes null instead of an empty string.
        /// </summary>
        private static string EmptyToNull(string valor) => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
    }
}
