/*
 * Checks emission and cancellation requests against format, catalog and arithmetic rules. Every
 * error is collected into one ResultadoValidacionFiscal instead of stopping at the first. An
 * emission request goes through header fields, the receiver, the optional global-invoice block,
 * each concept with its taxes, recomputed totals, and the optional CFDI relation. ExigirValida
 * runs the matching Validar and throws ExcepcionValidacionFiscal with the full result when it has
 * any error. Amounts are rounded half away from zero to the request's Decimales and must match
 * within one unit of the last decimal place.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RenveRen.Fiscal.Validacion
{
    public static class ValidadorFiscal
    {
        /// <summary>
        /// The pattern is three or four uppercase letters, &amp; or Ñ, then six digits and three
        /// alphanumerics. \A and \z anchor the whole string, so a trailing newline fails. The match
        /// is case-sensitive, so a lowercase RFC fails.
        /// </summary>
        private static readonly Regex Rfc = new Regex(
            @"\A[A-Z&Ñ]{3,4}[0-9]{6}[A-Z0-9]{3}\z", RegexOptions.CultureInvariant);
        private static readonly Regex CodigoPostal = new Regex(@"\A[0-9]{5}\z", RegexOptions.CultureInvariant);
        private static readonly Regex Regimen = new Regex(@"\A[0-9]{3}\z", RegexOptions.CultureInvariant);
        private static readonly Regex UsoCfdi = new Regex(@"\A[A-Z0-9]{3,4}\z", RegexOptions.CultureInvariant);
        private static readonly Regex ClaveProducto = new Regex(@"\A[0-9]{8}\z", RegexOptions.CultureInvariant);
        private static readonly Regex ClaveUnidad = new Regex(@"\A[A-Z0-9]{2,3}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only the listed two-digit codes pass. Through Requerir, a null or blank value fails with
        /// the same message.
        /// </summary>
        private static readonly Regex FormaPago = new Regex(
            @"\A(01|02|03|04|05|06|08|12|13|14|15|17|23|24|25|26|27|28|29|30|31|99)\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Case-insensitive. The third group must start with 1–5 and the fourth group with 8, 9, A
        /// or B, so a hex string of the right shape can still fail.
        /// </summary>
        private static readonly Regex Uuid = new Regex(
            @"\A[0-9A-F]{8}-[0-9A-F]{4}-[1-5][0-9A-F]{3}-[89AB][0-9A-F]{3}-[0-9A-F]{12}\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Checks are independent, so one field can collect several errors. For example, FormaPago
        /// "00" with PPD gets both the catalog error and the PPD error. A null request returns a
        /// single error and nothing else.
        /// </summary>
        public static ResultadoValidacionFiscal Validar(RenveRen.Fiscal.Contratos.SolicitudEmisionFiscal solicitud)
        {
            ResultadoValidacionFiscal resultado = new ResultadoValidacionFiscal();
            if (solicitud == null)
            {
                Agregar(resultado, "Solicitud", "Es requerida.");
                return resultado;
            }

            RequerirIgual(resultado, "TipoComprobante", solicitud.TipoComprobante, "I",
                "La primera versión sólo admite CFDI de ingreso.");

            Requerir(resultado, "LugarExpedicion", solicitud.LugarExpedicion, CodigoPostal,
                "Debe ser un código postal de cinco dígitos.");
            Requerir(resultado, "FormaPago", solicitud.FormaPago, FormaPago,
                "No pertenece al catálogo admitido de formas de pago.");

            // The comparison is ordinal and exact, so null, "pue" or " PUE" all fail.
            if (solicitud.MetodoPago != "PUE" && solicitud.MetodoPago != "PPD")
            {
                Agregar(resultado, "MetodoPago", "Debe ser PUE o PPD.");
            }

            if (solicitud.MetodoPago == "PPD" && solicitud.FormaPago != "99")
            {
                Agregar(resultado, "FormaPago", "Un CFDI PPD debe usar la forma de pago 99.");
            }

            // Only the length is checked, so any three characters pass this rule.
            if (string.IsNullOrWhiteSpace(solicitud.Moneda) || solicitud.Moneda.Length != 3)
            {
                Agregar(resultado, "Moneda", "Debe usar una clave de moneda de tres caracteres.");
            }

            if (solicitud.Decimales < 0 || solicitud.Decimales > 6)
            {
                Agregar(resultado, "Decimales", "Debe estar entre 0 y 6.");
            }

            // Adds to the range check above. MXN with Decimales 3 fails only here, while MXN with
            // Decimales 7 fails both checks.
            if (solicitud.Moneda == "MXN" && solicitud.Decimales != 2)
            {
                Agregar(resultado, "Decimales", "MXN debe conciliarse con dos decimales.");
            }

            // TipoCambio is optional; a value is checked only when one is present.
            if (solicitud.TipoCambio.HasValue && solicitud.TipoCambio.Value <= 0m)
            {
                Agregar(resultado, "TipoCambio", "Debe ser mayor que cero.");
            }

            if (!Regex.IsMatch(solicitud.Exportacion ?? string.Empty, @"\A0[1-4]\z"))
            {
                Agregar(resultado, "Exportacion", "Debe ser 01, 02, 03 o 04.");
            }

            if (!string.IsNullOrEmpty(solicitud.Serie) && solicitud.Serie.Length > 25)
            {
                Agregar(resultado, "Serie", "No puede exceder 25 caracteres.");
            }

            // A null or empty Folio is allowed. When present, it must be at most 40 characters and
            // contain no '|'.
            if (!string.IsNullOrEmpty(solicitud.Folio)
                && (solicitud.Folio.Length > 40 || solicitud.Folio.Contains("|")))
            {
                Agregar(resultado, "Folio", "No puede exceder 40 caracteres ni contener '|'.");
            }

            if (!string.IsNullOrEmpty(solicitud.IdentificadorProveedorPrevio)
                && solicitud.IdentificadorProveedorPrevio.Length > 200)
            {
                Agregar(resultado, "IdentificadorProveedorPrevio", "Es demasiado largo.");
            }

            ValidarReceptor(solicitud.Receptor, resultado);
            // Runs after ValidarReceptor, so on a global invoice a receiver field can collect both
            // a format error and a fixed-value error.
            ValidarInformacionGlobal(solicitud, resultado);

            // Totals are reconciled only when there is at least one concept. A null concept counts
            // as zero in every sum below.
            if (solicitud.Conceptos == null || solicitud.Conceptos.Count == 0)
            {
                Agregar(resultado, "Conceptos", "Debe existir al menos un concepto.");
            }
            else
            {
                for (int i = 0; i < solicitud.Conceptos.Count; i++)
                {
                    ValidarConcepto(solicitud.Conceptos[i], i, solicitud.Decimales, resultado);
                }

                // Each sum is rounded before comparison. For example, concept subtotals 10.005 and
                // 20.004 with Decimales 2 sum to 30.009, which rounds to 30.01, so a header
                // Subtotal of 30.01 passes.
                decimal subtotal = Redondear(System.Linq.Enumerable.Sum(
                    solicitud.Conceptos, delegate (RenveRen.Fiscal.Contratos.ConceptoFiscal c) { return c == null ? 0m : c.Subtotal; }),
                    solicitud.Decimales);
                decimal descuento = Redondear(System.Linq.Enumerable.Sum(
                    solicitud.Conceptos, delegate (RenveRen.Fiscal.Contratos.ConceptoFiscal c) { return c == null ? 0m : c.Descuento; }),
                    solicitud.Decimales);
                decimal total = Redondear(System.Linq.Enumerable.Sum(
                    solicitud.Conceptos, delegate (RenveRen.Fiscal.Contratos.ConceptoFiscal c) { return c == null ? 0m : c.Total; }),
                    solicitud.Decimales);

                Comparar(resultado, "Subtotal", solicitud.Subtotal, subtotal, solicitud.Decimales);
                Comparar(resultado, "Descuento", solicitud.Descuento, descuento, solicitud.Decimales);
                Comparar(resultado, "Total", solicitud.Total, total, solicitud.Decimales);
            }

            ValidarRelacion(solicitud.Relacion, resultado);

            return resultado;
        }

        /// <summary>
        /// Does nothing when InformacionGlobal is null. Otherwise it checks period, months and
        /// year, then forces the receiver and payment method to the fixed values a global invoice
        /// uses.
        /// </summary>
        private static void ValidarInformacionGlobal(
            RenveRen.Fiscal.Contratos.SolicitudEmisionFiscal solicitud,
            ResultadoValidacionFiscal resultado)
        {
            RenveRen.Fiscal.Contratos.InformacionGlobalFiscal global = solicitud.InformacionGlobal;
            if (global == null)
            {
                return;
            }

            if (!Regex.IsMatch(global.Periodicidad ?? string.Empty, @"\A0[1-5]\z"))
            {
                Agregar(resultado, "InformacionGlobal.Periodicidad", "Debe ser 01, 02, 03, 04 o 05.");
            }

            // An invalid Periodicidad counts as not bimonthly, so Meses is then checked against 01
            // to 12.
            bool bimestral = string.Equals(global.Periodicidad, "05", StringComparison.Ordinal);
            string patronMeses = bimestral ? @"\A1[3-8]\z" : @"\A(0[1-9]|1[0-2])\z";
            if (!Regex.IsMatch(global.Meses ?? string.Empty, patronMeses))
            {
                Agregar(resultado, "InformacionGlobal.Meses",
                    bimestral ? "Para periodicidad bimestral debe ser 13 a 18." : "Debe ser un mes de 01 a 12.");
            }

            if (global.Anio < 2000 || global.Anio > 9999)
            {
                Agregar(resultado, "InformacionGlobal.Anio", "Debe ser un año de cuatro dígitos.");
            }

            RenveRen.Fiscal.Contratos.ReceptorFiscal receptor = solicitud.Receptor;
            // A missing receiver was already reported by ValidarReceptor, so it is not reported
            // again here.
            if (receptor == null)
            {
                return;
            }

            RequerirIgual(resultado, "Receptor.Rfc", receptor.Rfc, "XAXX010101000",
                "Una factura global debe usar el RFC genérico nacional.");
            RequerirIgual(resultado, "Receptor.Nombre", receptor.Nombre, "PUBLICO EN GENERAL",
                "Una factura global debe usar el nombre PUBLICO EN GENERAL.");
            RequerirIgual(resultado, "Receptor.RegimenFiscal", receptor.RegimenFiscal, "616",
                "Una factura global debe usar el régimen 616.");
            RequerirIgual(resultado, "Receptor.UsoCfdi", receptor.UsoCfdi, "S01",
                "Una factura global debe usar S01.");
            RequerirIgual(resultado, "Receptor.CodigoPostalFiscal", receptor.CodigoPostalFiscal, solicitud.LugarExpedicion,
                "En una factura global debe coincidir con el lugar de expedición.");
            RequerirIgual(resultado, "MetodoPago", solicitud.MetodoPago, "PUE",
                "Una factura global debe usar PUE.");
        }

        /// <summary>
        /// Motivo must be one of four codes. Only 01 requires a valid replacement UUID, and every
        /// other motivo must leave UuidSustitucion blank. For example, Motivo "05" with a UUID gets
        /// two errors.
        /// </summary>
        public static ResultadoValidacionFiscal Validar(RenveRen.Fiscal.Contratos.SolicitudCancelacionFiscal solicitud)
        {
            ResultadoValidacionFiscal resultado = new ResultadoValidacionFiscal();
            if (solicitud == null)
            {
                Agregar(resultado, "Solicitud", "Es requerida.");
                return resultado;
            }

            if (string.IsNullOrWhiteSpace(solicitud.IdentificadorProveedor))
            {
                Agregar(resultado, "IdentificadorProveedor", "Es requerido.");
            }

            if (solicitud.Motivo != "01" && solicitud.Motivo != "02" && solicitud.Motivo != "03"
                && solicitud.Motivo != "04")
            {
                Agregar(resultado, "Motivo", "Debe ser 01, 02, 03 o 04.");
            }

            if (solicitud.Motivo == "01")
            {
                if (string.IsNullOrWhiteSpace(solicitud.UuidSustitucion)
                    || !Uuid.IsMatch(solicitud.UuidSustitucion))
                {
                    Agregar(resultado, "UuidSustitucion", "El motivo 01 requiere el UUID válido del comprobante sustituto.");
                }
            }
            else if (!string.IsNullOrWhiteSpace(solicitud.UuidSustitucion))
            {
                Agregar(resultado, "UuidSustitucion", "Sólo debe enviarse para el motivo 01.");
            }

            return resultado;
        }

        /// <summary>
        /// Callers that need a result rather than an exception call Validar directly.
        /// </summary>
        public static void ExigirValida(RenveRen.Fiscal.Contratos.SolicitudEmisionFiscal solicitud)
        {
            ResultadoValidacionFiscal resultado = Validar(solicitud);
            if (!resultado.EsValido)
            {
                throw new ExcepcionValidacionFiscal(resultado);
            }
        }

        public static void ExigirValida(RenveRen.Fiscal.Contratos.SolicitudCancelacionFiscal solicitud)
        {
            ResultadoValidacionFiscal resultado = Validar(solicitud);
            if (!resultado.EsValido)
            {
                throw new ExcepcionValidacionFiscal(resultado);
            }
        }

        /// <summary>
        /// A null receiver gives one error and skips the field checks.
        /// </summary>
        private static void ValidarReceptor(RenveRen.Fiscal.Contratos.ReceptorFiscal receptor, ResultadoValidacionFiscal resultado)
        {
            if (receptor == null)
            {
                Agregar(resultado, "Receptor", "Es requerido.");
                return;
            }

            Requerir(resultado, "Receptor.Rfc", receptor.Rfc, Rfc, "No tiene el formato de RFC esperado.");
            if (string.IsNullOrWhiteSpace(receptor.Nombre))
            {
                Agregar(resultado, "Receptor.Nombre", "Es requerido.");
            }
            else if (receptor.Nombre != receptor.Nombre.ToUpperInvariant())
            {
                Agregar(resultado, "Receptor.Nombre", "Debe coincidir con la constancia fiscal y escribirse en mayúsculas.");
            }

            Requerir(resultado, "Receptor.RegimenFiscal", receptor.RegimenFiscal, Regimen,
                "Debe ser una clave de tres dígitos.");
            Requerir(resultado, "Receptor.CodigoPostalFiscal", receptor.CodigoPostalFiscal, CodigoPostal,
                "Debe ser un código postal de cinco dígitos.");
            Requerir(resultado, "Receptor.UsoCfdi", receptor.UsoCfdi, UsoCfdi,
                "Debe ser una clave válida de tres o cuatro caracteres.");
        }

        /// <summary>
        /// Error fields are prefixed with the concept's position, as in "Conceptos[2].Cantidad", so
        /// the caller can map each error to its line.
        /// </summary>
        private static void ValidarConcepto(RenveRen.Fiscal.Contratos.ConceptoFiscal concepto, int indice,
            int decimales, ResultadoValidacionFiscal resultado)
        {
            string prefijo = "Conceptos[" + indice + "]";
            if (concepto == null)
            {
                Agregar(resultado, prefijo, "El concepto es requerido.");
                return;
            }

            if (concepto.Cantidad <= 0m)
            {
                Agregar(resultado, prefijo + ".Cantidad", "Debe ser mayor que cero.");
            }

            Requerir(resultado, prefijo + ".ClaveProductoServicio", concepto.ClaveProductoServicio,
                ClaveProducto, "Debe tener ocho dígitos.");
            Requerir(resultado, prefijo + ".ClaveUnidad", concepto.ClaveUnidad, ClaveUnidad,
                "Debe tener de dos a tres caracteres.");
            if (string.IsNullOrWhiteSpace(concepto.Unidad))
            {
                Agregar(resultado, prefijo + ".Unidad", "Es requerida.");
            }

            if (string.IsNullOrWhiteSpace(concepto.Descripcion))
            {
                Agregar(resultado, prefijo + ".Descripcion", "Es requerida.");
            }
            else if (concepto.Descripcion.Length > 1000)
            {
                Agregar(resultado, prefijo + ".Descripcion", "No puede exceder 1000 caracteres.");
            }

            if (concepto.ValorUnitario < 0m)
            {
                Agregar(resultado, prefijo + ".ValorUnitario", "No puede ser negativo.");
            }

            if (concepto.Subtotal < 0m)
            {
                Agregar(resultado, prefijo + ".Subtotal", "No puede ser negativo.");
            }

            // A discount larger than the concept's own subtotal is refused even when the subtotal
            // is itself invalid.
            if (concepto.Descuento < 0m || concepto.Descuento > concepto.Subtotal)
            {
                Agregar(resultado, prefijo + ".Descuento", "Debe estar entre cero y el subtotal.");
            }

            if (concepto.Total < 0m)
            {
                Agregar(resultado, prefijo + ".Total", "No puede ser negativo.");
            }

            if (concepto.ObjetoImpuesto != "01" && concepto.ObjetoImpuesto != "02"
                && concepto.ObjetoImpuesto != "03" && concepto.ObjetoImpuesto != "04")
            {
                Agregar(resultado, prefijo + ".ObjetoImpuesto", "Debe ser 01, 02, 03 o 04.");
            }

            // The subtotal must equal quantity times unit value, rounded. For example, 3 × 33.333
            // = 99.999 rounds to 100.00 with 2 decimals, so a Subtotal of 100.00 passes and 99.99
            // fails, since the difference of 0.01 is not below 0.01.
            Comparar(resultado, prefijo + ".Subtotal", concepto.Subtotal,
                Redondear(concepto.Cantidad * concepto.ValorUnitario, decimales), decimales);

            // A null tax list is treated as empty, so the "02" rule below still reports it.
            List<RenveRen.Fiscal.Contratos.ImpuestoFiscal> impuestos =
                concepto.Impuestos ?? new List<RenveRen.Fiscal.Contratos.ImpuestoFiscal>();
            // Only ObjetoImpuesto "02" must carry taxes, and every other value must carry none.
            if (concepto.ObjetoImpuesto == "02" && impuestos.Count == 0)
            {
                Agregar(resultado, prefijo + ".Impuestos", "Un concepto objeto de impuesto debe incluir su desglose.");
            }
            if (concepto.ObjetoImpuesto != "02" && impuestos.Count > 0)
            {
                Agregar(resultado, prefijo + ".Impuestos", "Este objeto de impuesto no debe incluir desglose.");
            }

            decimal trasladado = 0m;
            decimal retenido = 0m;
            for (int j = 0; j < impuestos.Count; j++)
            {
                RenveRen.Fiscal.Contratos.ImpuestoFiscal impuesto = impuestos[j];
                string prefijoImpuesto = prefijo + ".Impuestos[" + j + "]";
                if (impuesto == null)
                {
                    Agregar(resultado, prefijoImpuesto, "El impuesto es requerido.");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(impuesto.Nombre))
                {
                    Agregar(resultado, prefijoImpuesto + ".Nombre", "Es requerido.");
                }
                if (impuesto.Base < 0m)
                {
                    Agregar(resultado, prefijoImpuesto + ".Base", "No puede ser negativa.");
                }
                if (impuesto.TasaOCuota < 0m)
                {
                    Agregar(resultado, prefijoImpuesto + ".TasaOCuota", "No puede ser negativa.");
                }
                if (impuesto.Importe < 0m)
                {
                    Agregar(resultado, prefijoImpuesto + ".Importe", "No puede ser negativo.");
                }
                // For rate taxes, Importe must equal Base × TasaOCuota, rounded. For example, 100
                // × 0.16 = 16.00. Taxes flagged EsCuota skip this check.
                if (!impuesto.EsCuota)
                {
                    Comparar(resultado, prefijoImpuesto + ".Importe", impuesto.Importe,
                        Redondear(impuesto.Base * impuesto.TasaOCuota, decimales), decimales);
                }

                // Null taxes were skipped by continue and contribute nothing. The sums are not
                // rounded here but inside totalEsperado.
                if (impuesto.EsRetencion)
                {
                    retenido += impuesto.Importe;
                }
                else
                {
                    trasladado += impuesto.Importe;
                }
            }

            // For example, subtotal 100, discount 10, transferred 14.40 and retained 0 give
            // 104.40, which Total must match within one unit of the last decimal.
            decimal totalEsperado = Redondear(concepto.Subtotal - concepto.Descuento + trasladado - retenido, decimales);
            Comparar(resultado, prefijo + ".Total", concepto.Total, totalEsperado, decimales);
        }

        /// <summary>
        /// A relation is optional. When one is present, it needs a two-digit type and a non-empty
        /// UUID list, and each UUID is checked on its own index.
        /// </summary>
        private static void ValidarRelacion(RenveRen.Fiscal.Contratos.RelacionCfdiFiscal relacion,
            ResultadoValidacionFiscal resultado)
        {
            if (relacion == null)
            {
                return;
            }

            if (!Regex.IsMatch(relacion.TipoRelacion ?? string.Empty, @"\A[0-9]{2}\z"))
            {
                Agregar(resultado, "Relacion.TipoRelacion", "Debe ser una clave de dos dígitos.");
            }

            if (relacion.Uuids == null || relacion.Uuids.Count == 0)
            {
                Agregar(resultado, "Relacion.Uuids", "Debe incluir al menos un UUID.");
                // Without any UUIDs there is nothing to check one by one.
                return;
            }

            for (int i = 0; i < relacion.Uuids.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(relacion.Uuids[i]) || !Uuid.IsMatch(relacion.Uuids[i]))
                {
                    Agregar(resultado, "Relacion.Uuids[" + i + "]", "No tiene formato UUID.");
                }
            }
        }

        /// <summary>
        /// A null or blank value gets the same message as a value that does not match the pattern.
        /// </summary>
        private static void Requerir(ResultadoValidacionFiscal resultado, string campo,
            string valor, Regex patron, string mensaje)
        {
            if (string.IsNullOrWhiteSpace(valor) || !patron.IsMatch(valor))
            {
                Agregar(resultado, campo, mensaje);
            }
        }

        /// <summary>
        /// Ordinal and case-sensitive; a null value fails against any non-null expected value.
        /// </summary>
        private static void RequerirIgual(ResultadoValidacionFiscal resultado, string campo,
            string valor, string esperado, string mensaje)
        {
            if (!string.Equals(valor, esperado, StringComparison.Ordinal))
            {
                Agregar(resultado, campo, mensaje);
            }
        }

        /// <summary>
        /// Tolerance is 10^-decimales, so with 2 decimals a difference of 0.009 passes and 0.01
        /// fails. Decimales of zero or less use a tolerance of 1, and the exponent is capped at 28,
        /// the most fractional digits a decimal holds. The message shows the expected amount using
        /// the current culture's decimal formatting.
        /// </summary>
        private static void Comparar(ResultadoValidacionFiscal resultado, string campo,
            decimal real, decimal esperado, int decimales)
        {
            decimal diferencia = Math.Abs(real - esperado);
            decimal minimo = decimales <= 0 ? 1m : 1m / PotenciaDiez(Math.Min(decimales, 28));
            if (diferencia >= minimo)
            {
                Agregar(resultado, campo, "No concilia con el importe calculado (" + esperado + ").");
            }
        }

        private static decimal Redondear(decimal valor, int decimales)
        {
            // Decimales is clamped to 0–6, so rounding still runs when the range check has already
            // failed. MidpointRounding.AwayFromZero turns 2.345 into 2.35 rather than the banker's
            // 2.34.
            int digitos = Math.Max(0, Math.Min(6, decimales));
            return Math.Round(valor, digitos, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Multiplies by 10 repeatedly. Comparar passes at most 28, which keeps 10^28 within
        /// decimal's range.
        /// </summary>
        private static decimal PotenciaDiez(int exponente)
        {
            decimal resultado = 1m;
            for (int i = 0; i < exponente; i++)
            {
                resultado *= 10m;
            }
            return resultado;
        }

        /// <summary>
        /// Errors keep the order in which the checks run.
        /// </summary>
        private static void Agregar(ResultadoValidacionFiscal resultado, string campo, string mensaje)
        {
            resultado.Errores.Add(new ErrorValidacionFiscal(campo, mensaje));
        }
    }
}
