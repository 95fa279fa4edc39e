/*
 * Prices a point-of-sale ticket, checks it against the catalog and current promotions, validates
 * the payments and hands the finished sale to the sale repository; it also cancels sales, lists
 * tickets and builds, previews and prints receipts. CalcularTotales and RegistrarVenta both go
 * through CalcularVenta. CalcularVenta first rewrites each line's promotion fields, then computes
 * per-line bases, spreads the ticket discount across them and derives VAT per line. RegistrarVenta
 * loads each product once and passes that map to the fiscal check and to CalcularVenta.
 * Configuration flags decide whether tax is charged, whether prices already include it and whether
 * SAT data is required. The VentaLinea objects passed in are modified, because their promotion
 * fields are overwritten on every calculation.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RenveRen.Core.Dtos;
using RenveRen.Core.Enums;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;

namespace RenveRen.Services
{
    public class VentaService
    {
        private readonly IVentaRepository _ventas;
        private readonly IProductoRepository _productos;
        private readonly ConfiguracionService _config;
        private readonly ITicketPrinter _printer;
        /// <summary>
        /// Optional. When null, no promotion is applied and promotion prices are not rechecked at
        /// registration.
        /// </summary>
        private readonly IPromocionRepository _promociones;

        public VentaService(IVentaRepository ventas, IProductoRepository productos,
                            ConfiguracionService config, ITicketPrinter printer,
                            IPromocionRepository promociones = null)
        {
            _ventas     = ventas;
            _productos  = productos;
            _config     = config;
            _printer    = printer;
            _promociones = promociones;
        }

        // ----------------------------------------------------------
        //  Cálculo de totales
        // ----------------------------------------------------------
        public TotalesVenta CalcularTotales(IList<VentaLinea> lineas, decimal descuentoGeneral)
        {
            // Passes no product map, so CalcularVenta loads the products itself. Like every
            // calculation, this resets and recomputes the promotion fields on the given lines.
            return CalcularVenta(lineas, descuentoGeneral, null).Totales;
        }

        /// <summary>
        /// Verifica antes de abrir la ventana de cobro que, con la facturación habilitada, todas las
        /// líneas del ticket correspondan a productos del catálogo con datos fiscales preparados.
        /// La validación se repite al registrar la venta.
        /// </summary>
        public void ValidarPreparacionFiscal(IList<VentaLinea> lineas)
        {
            // Returns without any check when fiscal.habilitada is false, which is its default, so
            // a null list is accepted in that case.
            if (!_config.GetBool("fiscal.habilitada", false)) return;
            if (lineas == null) throw new ArgumentNullException(nameof(lineas));

            var productos = new Dictionary<int, Producto>();
            // Null lines and manual lines are not looked up. Products that are not found are left
            // out of the map, so ExigirPreparacionFiscal reports them as pending.
            foreach (int productoId in lineas.Where(x => x != null && x.ProductoId > 0)
                                           .Select(x => x.ProductoId).Distinct())
            {
                var producto = _productos.ObtenerPorId(productoId);
                if (producto != null) productos[productoId] = producto;
            }
            ExigirPreparacionFiscal(lineas, productos);
        }

        /// <summary>
        /// Subtotal is the sum of the rounded gross line amounts. The discount is the sum of line
        /// and promotion discounts plus the general discount, floored at zero. Tax is computed line
        /// by line from fiscal bases. When productosConocidos is given, tax rates use only that map
        /// and nothing is reloaded. When it is null, every distinct product id is fetched from the
        /// repository.
        /// </summary>
        private CalculoVenta CalcularVenta(IList<VentaLinea> lineas, decimal descuentoGeneral,
                                           IDictionary<int, Producto> productosConocidos)
        {
            if (lineas == null) throw new ArgumentNullException("lineas");
            // Must run before the sums below, because they read PromocionDescuento, which this
            // call sets.
            ActualizarPromociones(lineas);
            decimal subtotal = 0m, descuentosLineas = 0m;
            // These arrays run in parallel with lineas by index. bases is later overwritten with
            // each line's fiscal base, and both it and ivasLinea are returned for the sale
            // details.
            decimal[] bases = new decimal[lineas.Count];
            decimal[] importes = new decimal[lineas.Count];
            decimal[] ivasLinea = new decimal[lineas.Count];
            foreach (var linea in lineas)
            {
                subtotal += Moneda(linea.PrecioUnitario * linea.Cantidad);
                descuentosLineas += Moneda(linea.Descuento +
                                           linea.PromocionDescuento);
            }
            subtotal = Moneda(subtotal);

            decimal descuento = Moneda(descuentosLineas +
                                       descuentoGeneral);
            if (descuento < 0m) descuento = 0m;

            // Example: subtotal 100.00 with 15.00 of total discount gives a base of 85.00, floored
            // at zero if the discounts exceed the subtotal.
            decimal baseImponible = Moneda(subtotal - descuento);
            if (baseImponible < 0m) baseImponible = 0m;

            decimal impuesto = 0m;
            bool impuestoActivo = _config.ImpuestoActivo;
            bool impuestoIncluido = _config.ImpuestoIncluido;
            // The rate is a fraction, for example 0.16. A value above 1, such as 16, is rejected.
            decimal tasaGeneral = impuestoActivo ? _config.ImpuestoTasa : 0m;
            if (impuestoActivo && (tasaGeneral < 0m || tasaGeneral > 1m))
                throw new VentaException("La tasa general de impuesto no es válida.");
            // Only a positive general discount is spread across the lines. A negative value counts
            // as zero here.
            decimal descuentoTicket = Moneda(Math.Max(0m, descuentoGeneral));
            decimal baseTotal = 0m;
            for (int i = 0; i < lineas.Count; i++)
            {
                decimal bruto = Moneda(lineas[i].PrecioUnitario * lineas[i].Cantidad);
                // The line base is the gross amount minus the manual and promotion discounts,
                // floored at zero. Example: 3 × 10.00 with a 10.00 two-for-one discount gives a
                // base of 20.00.
                bases[i] = Math.Max(0m, bruto - Moneda(lineas[i].Descuento +
                                                       lineas[i].PromocionDescuento));
                baseTotal += bases[i];
            }
            // Returns one share per line, aligned with bases. The shares add up to the ticket
            // discount, capped at baseTotal.
            var descuentos = RepartirDescuento(bases, descuentoTicket, baseTotal);

            // A caller-supplied map is copied and never extended. Products missing from it fall
            // back to the general rate in TasaIva.
            var productosFiscalesDentro = productosConocidos == null
                ? new Dictionary<int, Producto>()
                : new Dictionary<int, Producto>(productosConocidos);
            if (productosConocidos == null)
            {
                foreach (int productoId in lineas.Where(x => x.ProductoId > 0)
                                               .Select(x => x.ProductoId).Distinct())
                {
                    var producto = _productos.ObtenerPorId(productoId);
                    if (producto != null) productosFiscalesDentro[productoId] = producto;
                }
            }

            for (int i = 0; i < lineas.Count; i++)
            {
                // The fiscal base is the line base less its share of the ticket discount, never
                // below zero.
                decimal baseFiscal = Math.Max(0m, bases[i] - descuentos[i]);
                bases[i] = baseFiscal;
                importes[i] = 0m;
                // With tax off, no VAT is recorded. The only check is that no product configured
                // with a positive VAT rate is sold.
                if (!impuestoActivo)
                {
                    ExigirCompatibleSinImpuesto(lineas[i], productosFiscalesDentro);
                    continue;
                }
                decimal tasaLinea = TasaIva(lineas[i], productosFiscalesDentro, tasaGeneral);
                // Lines with a zero rate keep their full base and a VAT of zero.
                if (tasaLinea <= 0m) continue;
                if (impuestoIncluido)
                {
                    // El precio mostrado y el total pagado no cambian; se desglosa el IVA
                    // sin sumarlo dos veces.
                    decimal iva = Moneda(baseFiscal - (baseFiscal / (1m + tasaLinea)));
                    bases[i] = baseFiscal - iva;
                    importes[i] = iva;
                }
                else
                {
                    // Example: a base of 100.00 at 0.16 adds 16.00 of VAT on top.
                    importes[i] = Moneda(baseFiscal * tasaLinea);
                }
                ivasLinea[i] = importes[i];
                impuesto += importes[i];
            }

            if (impuestoActivo) impuesto = Moneda(impuesto);
            // The total is built from baseImponible, not from the per-line bases. When tax is
            // included, the VAT is already inside the price and is not added again.
            decimal total = impuestoActivo
                ? (impuestoIncluido ? baseImponible : baseImponible + impuesto)
                : baseImponible;
            return new CalculoVenta
            {
                Totales = new TotalesVenta { Subtotal = subtotal, Descuento = descuento, Impuesto = impuesto, Total = Moneda(total) },
                BasesFiscales = bases,
                Ivas = ivasLinea
            };
        }

        /// <summary>
        /// Clears every promotion field on each line before looking up the current promotion, so
        /// values from an earlier calculation or from the caller do not survive. Only the types
        /// "dos_por_uno" and "precio" are applied.
        /// </summary>
        private void ActualizarPromociones(IList<VentaLinea> lineas)
        {
            foreach (var linea in lineas)
            {
                linea.PromocionId = null;
                linea.PromocionNombre = null;
                linea.PromocionTipo = null;
                linea.PromocionVeces = 0;
                linea.PromocionDescuento = 0m;
                linea.PromocionAhorro = 0m;

                if (_promociones == null || linea.ProductoId <= 0) continue;
                var promocion = _promociones.ObtenerVigentePorProducto(linea.ProductoId);
                if (promocion == null) continue;

                if (promocion.Tipo == "dos_por_uno")
                {
                    // Two-for-one does not apply to bulk (granel) units, fractional quantities,
                    // wholesale lines, lines already at a promotion price or lines with a manual
                    // discount.
                    if (string.Equals(linea.Unidad, "granel", StringComparison.OrdinalIgnoreCase) ||
                        linea.Cantidad != decimal.Truncate(linea.Cantidad) || linea.Mayoreo ||
                        linea.EsPromocion || linea.Descuento > 0m)
                        continue;
                    // Example: a quantity of 5 gives 2 free units, so at 12.50 the discount is
                    // 25.00.
                    linea.PromocionVeces = (int)(linea.Cantidad / 2m);
                    // A quantity of 1 records the promotion name and type with no discount and no
                    // PromocionId.
                    if (linea.PromocionVeces == 0)
                    {
                        linea.PromocionNombre = promocion.Nombre;
                        linea.PromocionTipo = promocion.Tipo;
                        continue;
                    }
                    linea.PromocionDescuento = Moneda(linea.PromocionVeces * linea.PrecioUnitario);
                    linea.PromocionAhorro = linea.PromocionDescuento;
                }
                else if (promocion.Tipo == "precio")
                {
                    // A price promotion only applies when the line is already marked as
                    // promotional, is not wholesale and carries exactly the promotion price. No
                    // discount is added; only the savings are recorded. Example: regular price
                    // 20.00, promotion price 15.00, quantity 3 gives savings of 15.00.
                    if (!linea.EsPromocion || linea.Mayoreo ||
                        linea.PrecioUnitario != promocion.PrecioPromo) continue;
                    var producto = _productos.ObtenerPorId(linea.ProductoId);
                    if (producto != null)
                        linea.PromocionAhorro = Moneda(Math.Max(0m, producto.PrecioVenta -
                                                               promocion.PrecioPromo) * linea.Cantidad);
                }
                else continue;

                linea.PromocionId = promocion.Id;
                linea.PromocionNombre = promocion.Nombre;
                linea.PromocionTipo = promocion.Tipo;
            }
        }

        /// <summary>
        /// Lines without a catalog product use the general rate. So do products that are missing
        /// from the map, not validated or have a blank ObjetoImpuesto. Any ObjetoImpuesto other
        /// than "02" gives 0. "02" uses the product's IvaTasa, where null counts as 0, and a value
        /// outside 0–1 throws.
        /// </summary>
        private static decimal TasaIva(VentaLinea linea, IDictionary<int, Producto> productos,
                                      decimal tasaGeneral)
        {
            if (linea.ProductoId <= 0) return tasaGeneral;
            Producto producto;
            if (!productos.TryGetValue(linea.ProductoId, out producto) || !producto.FiscalValidado ||
                string.IsNullOrWhiteSpace(producto.ObjetoImpuesto))
                return tasaGeneral;
            if (!string.Equals(producto.ObjetoImpuesto.Trim(), "02", StringComparison.Ordinal))
                return 0m;
            decimal tasa = producto.IvaTasa ?? 0m;
            if (tasa < 0m || tasa > 1m) throw new VentaException(
                "La tasa de IVA de '" + producto.Nombre + "' no es válida.");
            return tasa;
        }

        /// <summary>
        /// Used only while tax is off. It checks validated products whose ObjetoImpuesto is "02":
        /// their rate must exist and lie within 0–1, and any rate above zero blocks the sale. A
        /// rate of exactly 0 passes.
        /// </summary>
        private static void ExigirCompatibleSinImpuesto(VentaLinea linea, IDictionary<int, Producto> productos)
        {
            if (linea.ProductoId <= 0) return;
            Producto producto;
            if (!productos.TryGetValue(linea.ProductoId, out producto)) return;
            if (!producto.FiscalValidado ||
                !string.Equals((producto.ObjetoImpuesto ?? string.Empty).Trim(), "02", StringComparison.Ordinal))
                return;
            if (!producto.IvaTasa.HasValue || producto.IvaTasa.Value < 0m ||
                producto.IvaTasa.Value > 1m)
                throw new VentaException("La tasa de IVA de '" + producto.Nombre + "' no es válida.");
            if (producto.IvaTasa.Value > 0m)
                throw new VentaException("El producto '" + producto.Nombre +
                                         "' está configurado con IVA. Activa ‘Cobrar impuesto (IVA)’ " +
                                         "antes de venderlo.");
        }

        /// <summary>
        /// Reparte el descuento general (en pesos) entre las líneas en proporción a su base,
        /// redondeando a centavos y asignando el resto a la última línea con base positiva
        /// para que la suma coincida.
        /// </summary>
        private static decimal[] RepartirDescuento(decimal[] bases, decimal descuento, decimal baseTotal)
        {
            var resultado = new decimal[bases.Length];
            // Returns all zeros when there is no discount, no base, or no lines.
            if (descuento <= 0m || baseTotal <= 0m || bases.Length == 0) return resultado;

            // The discount is capped at the total base. Example: a 50.00 discount over 30.00 of
            // base distributes only 30.00.
            decimal objetivo = Math.Min(descuento, Moneda(baseTotal));
            decimal restante = objetivo;
            int ultimoConBase = -1;
            // The last line with a positive base takes the remainder, so the rounded shares add up
            // exactly to the target.
            for (int i = bases.Length - 1; i >= 0; i--)
                if (bases[i] > 0m) { ultimoConBase = i; break; }

            for (int i = 0; i < bases.Length; i++)
            {
                if (bases[i] <= 0m) continue;
                decimal asignado = (i == ultimoConBase)
                    ? restante
                    : Moneda(objetivo * bases[i] / baseTotal);
                if (asignado > bases[i]) asignado = bases[i]; // nunca deja una línea negativa
                resultado[i] = asignado;
                restante -= asignado;
            }
            return resultado;
        }

        /// <summary>
        /// Rounds to cents with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35.
        /// </summary>
        private static decimal Moneda(decimal valor)
        {
            return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Compatibilidad histórica: no captura folio de red.</summary>
        public Venta RegistrarVenta(IList<VentaLinea> lineas,
                                    IList<PagoInput> pagos,
                                    decimal descuentoGeneral,
                                    int usuarioId,
                                    int cajaSesionId,
                                    out decimal cambio)
        {
            // Calls the full overload with no pending-ticket id and no network fields.
            return RegistrarVenta(lineas, pagos, descuentoGeneral, usuarioId, cajaSesionId,
                null, out cambio, null);
        }

        // ----------------------------------------------------------
        //  Registro de una venta
        // ----------------------------------------------------------
        public Venta RegistrarVenta(IList<VentaLinea> lineas,
                                    IList<PagoInput> pagos,
                                    decimal descuentoGeneral,
                                    int usuarioId,
                                    int cajaSesionId,
                                    int? pendienteId,
                                    out decimal cambio,
                                    string redOperacion = null,
                                    string redEquipo = null,
                                    string redContenido = null)
        {
            // Change stays zero unless every check below passes.
            cambio = 0m;

            if (lineas == null || lineas.Count == 0)
                throw new VentaException("No hay productos en el ticket.");
            if (pagos == null || pagos.Count == 0)
                throw new VentaException("No se indicó una forma de pago.");
            // This method rejects a negative general discount outright. CalcularVenta on its own
            // would only ignore it when spreading the discount.
            if (descuentoGeneral < 0m)
                throw new VentaException("El descuento general no puede ser negativo.");

            // -------- revalidación contra la base ANTES de la transacción --------

            // totales por producto en el ticket (un mismo producto puede aparecer en varias líneas)
            var requeridoPorProducto = new Dictionary<int, decimal>();
            // Checks quantity, price and discount on every line. It sums the quantities per
            // product so the stock check covers repeats. Example: lines of 2 and 3 of the same
            // product require 5 in stock.
            foreach (var linea in lineas)
            {
                if (linea.Cantidad <= 0m)
                    throw new VentaException("La cantidad de '" + linea.Nombre + "' debe ser mayor a cero.");
                if (linea.PrecioUnitario < 0m)
                    throw new VentaException("El precio de '" + linea.Nombre + "' no puede ser negativo.");
                decimal importe = Moneda(linea.PrecioUnitario * linea.Cantidad);
                // The manual discount must lie between zero and the rounded gross amount of the
                // line.
                if (linea.Descuento < 0m || linea.Descuento > importe)
                    throw new VentaException("El descuento de '" + linea.Nombre + "' no es válido.");
                // Manual lines skip the catalog and stock checks. They are still blocked by
                // ExigirPreparacionFiscal when invoicing is enabled.
                if (linea.ProductoId <= 0) continue; // producto común: sin existencias que validar

                decimal acumulado;
                requeridoPorProducto.TryGetValue(linea.ProductoId, out acumulado);
                requeridoPorProducto[linea.ProductoId] = acumulado + linea.Cantidad;
            }

            var productosFiscales = new Dictionary<int, Producto>();
            foreach (var kv in requeridoPorProducto)
            {
                // One lookup per distinct product. A missing or inactive product rejects the whole
                // sale.
                var producto = _productos.ObtenerPorId(kv.Key);
                if (producto == null)
                    throw new VentaException("Uno de los productos del ticket ya no existe.");
                if (!producto.Activo)
                    throw new VentaException("El producto '" + producto.Nombre +
                                             "' fue dado de baja. Retírelo del ticket.");
                // el precio/nombre/código/unidad no debe haber cambiado desde que se agregó al ticket
                foreach (var linea in lineas)
                {
                    if (linea.ProductoId != kv.Key) continue;
                    // The line's copy of the product must match the catalog. Name and barcode are
                    // compared exactly and the unit ignores case. The regular price is compared
                    // only on non-promotional lines, and the wholesale price is always compared.
                    if (!string.Equals(linea.Nombre, producto.Nombre, StringComparison.Ordinal) ||
                        !string.Equals(linea.CodigoBarras ?? "", producto.CodigoBarras ?? "", StringComparison.Ordinal) ||
                        !string.Equals(linea.Unidad ?? "", producto.Unidad ?? "", StringComparison.OrdinalIgnoreCase) ||
                        (!linea.EsPromocion && linea.PrecioNormal != producto.PrecioVenta) ||
                        linea.PrecioMayoreo != producto.PrecioMayoreo)
                        throw new VentaException("El producto '" + linea.Nombre + "' cambió después de agregarlo. " +
                                                 "Retírelo y vuelva a escanearlo.");
                    // Promotion-priced lines must still match a current "precio" promotion at the
                    // same price. This check is skipped when there is no promotion repository.
                    if (linea.EsPromocion && !linea.Mayoreo && _promociones != null)
                    {
                        var promocion = _promociones.ObtenerVigentePorProducto(kv.Key);
                        if (promocion == null || promocion.Tipo != "precio" ||
                            promocion.PrecioPromo != linea.PrecioUnitario)
                            throw new VentaException("La promoción de '" + producto.Nombre +
                                                     "' cambió. Retírelo y vuelva a escanearlo.");
                    }
                }
                // granel vendido por peso: stock informativo y no bloqueante
                if (!string.Equals(producto.Unidad, "granel", StringComparison.OrdinalIgnoreCase)
                    && producto.Existencia < kv.Value)
                    throw new VentaException("Existencia insuficiente de '" + producto.Nombre +
                                             "'. Disponible: " + producto.Existencia + ".");
                // Only products that passed every check enter this map. It is then reused for the
                // fiscal check, the tax calculation, unit cost and SAT fields.
                productosFiscales[kv.Key] = producto;
            }

            // Runs before pricing, so a product without SAT data stops the sale before any total
            // is computed.
            ExigirPreparacionFiscal(lineas, productosFiscales);

            // Recomputes the promotions and overwrites any promotion fields sent with the lines.
            var calculo = CalcularVenta(lineas, descuentoGeneral, productosFiscales);
            var totales = calculo.Totales;
            // CalcularVenta floors the base at zero, so excessive discounts would otherwise
            // produce a zero total. Here they are rejected instead.
            if (totales.Descuento > totales.Subtotal)
                throw new VentaException("El descuento total no puede superar el subtotal de la venta.");

            // -------- verificación de pagos --------
            decimal pagado = 0m;
            decimal efectivoRecibido = 0m;
            decimal noEfectivo = 0m;
            // Zero-amount payments are skipped before the method check. Negative amounts,
            // undefined methods and credit are rejected.
            foreach (var p in pagos)
            {
                if (p == null) throw new VentaException("La forma de pago no es válida.");
                if (p.Monto < 0m) throw new VentaException("Los importes de pago no pueden ser negativos.");
                if (p.Monto == 0m) continue;
                if (!Enum.IsDefined(typeof(MetodoPago), p.Metodo))
                    throw new VentaException("La forma de pago no es válida.");
                // las ventas a crédito no se aceptan sin cuentas por cobrar ni cliente asociado
                if (p.Metodo == MetodoPago.Credito)
                    throw new VentaException("Las ventas a crédito están deshabilitadas hasta contar con cuentas por cobrar y un cliente asociado.");
                pagado += p.Monto;
                if (p.Metodo == MetodoPago.Efectivo) efectivoRecibido += p.Monto;
                else noEfectivo += p.Monto;
            }
            // A tolerance of 0.0001 absorbs rounding. Non-cash payments cannot exceed the total,
            // because change is only returned from cash.
            if (noEfectivo > totales.Total + 0.0001m)
                throw new VentaException("Los pagos con tarjeta o transferencia superan el total de la venta.");
            if (pagado + 0.0001m < totales.Total)
                throw new VentaException("El pago (" + pagado.ToString("N2") + ") es menor al total (" +
                                         totales.Total.ToString("N2") + ").");

            // Example: total 100.00, card 30.00, cash received 100.00. The cash needed is 70.00,
            // so the change is 30.00.
            decimal efectivoParaTotal = totales.Total - noEfectivo;
            if (efectivoParaTotal < 0m) efectivoParaTotal = 0m;
            cambio = Moneda(efectivoRecibido - efectivoParaTotal);
            if (cambio < 0m) cambio = 0m;

            // -------- construcción del objeto venta --------
            var venta = new Venta
            {
                RedOperacion   = redOperacion,
                RedEquipo      = redEquipo,
                RedContenido   = redContenido,
                UsuarioId      = usuarioId,
                CajaSesionId   = cajaSesionId,
                Subtotal       = totales.Subtotal,
                Descuento      = totales.Descuento,
                Impuesto       = totales.Impuesto,
                Total          = totales.Total,
                PendienteId    = pendienteId
            };

            // The index i keeps each detail aligned with the BasesFiscales and Ivas arrays from
            // the calculation.
            for (int i = 0; i < lineas.Count; i++)
            {
                var linea = lineas[i];
                Producto prod = null;
                // prod stays null for manual lines, so their SAT fields are stored as null.
                if (linea.ProductoId > 0) productosFiscales.TryGetValue(linea.ProductoId, out prod);

                venta.Detalles.Add(new DetalleVenta
                {
                    ProductoId     = linea.ProductoId,
                    Descripcion    = linea.Nombre,
                    Cantidad       = linea.Cantidad,
                    PrecioUnitario = linea.PrecioUnitario,
                    CostoUnitario  = (linea.ProductoId > 0 && productosFiscales.ContainsKey(linea.ProductoId))
                                       ? productosFiscales[linea.ProductoId].Costo
                                       : 0m,
                    Descuento      = Moneda(linea.Descuento + linea.PromocionDescuento),
                    Subtotal       = Moneda(linea.Importe),
                    PromocionId     = linea.PromocionId,
                    PromocionNombre = linea.PromocionNombre,
                    PromocionTipo   = linea.PromocionTipo,
                    PromocionVeces  = linea.PromocionVeces,
                    PromocionDescuento = linea.PromocionAhorro,
                    ClaveProdServ  = prod == null ? null : prod.ClaveProdServ,
                    ClaveUnidad    = prod == null ? null : prod.ClaveUnidad,
                    NombreUnidadSat = prod == null ? null : prod.NombreUnidadSat,
                    ObjetoImpuesto = prod == null ? null : prod.ObjetoImpuesto,
                    IvaTasa        = prod == null ? null : prod.IvaTasa,
                    IepsTasa       = prod == null ? null : prod.IepsTasa,
                    RetencionIvaTasa = prod == null ? null : prod.RetencionIvaTasa,
                    RetencionIsrTasa = prod == null ? null : prod.RetencionIsrTasa,
                    BaseFiscal     = calculo.BasesFiscales[i],
                    IvaImporte     = calculo.Ivas[i]
                });
            }

            // -------- construcción de los pagos --------
            foreach (var p in pagos)
            {
                // Non-cash payments are stored as given. Cash is stored once, below, net of
                // change.
                if (p.Monto <= 0m || p.Metodo == MetodoPago.Efectivo) continue;
                venta.Pagos.Add(new PagoVenta { Metodo = MetodoTexto(p.Metodo), Monto = p.Monto });
            }
            // Example: 100.00 received with 30.00 change records a 70.00 cash payment. Nothing is
            // recorded when cash covers none of the total.
            decimal efectivoComoPago = efectivoRecibido - cambio;
            if (efectivoComoPago > 0m)
                venta.Pagos.Add(new PagoVenta { Metodo = "efectivo", Monto = efectivoComoPago });

            // -------- transacción: stock + caja + venta --------
            return _ventas.Registrar(venta);
        }


        /// <summary>
        /// Collects every offending line, then throws once with a readable list. Nothing happens
        /// when invoicing is disabled.
        /// </summary>
        private void ExigirPreparacionFiscal(IList<VentaLinea> lineas,
                                             IDictionary<int, Producto> productos)
        {
            if (!_config.GetBool("fiscal.habilitada", false)) return;
            var pendientes = new List<string>();
            foreach (var linea in lineas)
            {
                if (linea == null) continue;
                if (linea.ProductoId <= 0)
                {
                    // Las líneas libres del ticket no tienen datos SAT en el catálogo; se bloquean
                    // mientras la facturación esté habilitada.
                    pendientes.Add((linea.Nombre ?? "Producto común") + " (línea manual)");
                    continue;
                }
                Producto producto;
                if (!productos.TryGetValue(linea.ProductoId, out producto) || !ProductoFiscalListo(producto))
                    pendientes.Add(linea.Nombre ?? "Producto sin nombre");
            }
            if (pendientes.Count == 0) return;
            // Duplicate names are merged ignoring case. Only four are listed; for example, six
            // distinct names read "a, b, c, d y 2 más".
            var distintos = pendientes.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            string lista = string.Join(", ", distintos.Take(4));
            if (distintos.Count > 4) lista += " y " + (distintos.Count - 4) + " más";
            throw new VentaException("La facturación está habilitada y este ticket contiene productos sin datos SAT preparados: " + lista +
                ". Completa cada producto en Productos > Editar > Datos fiscales y vuelve a cobrar. Las líneas de Producto común deben darse de alta primero en el catálogo.");
        }

        /// <summary>
        /// A product is ready when all of these hold: it is validated, has an 8-digit
        /// ClaveProdServ, a 2–3 character alphanumeric ClaveUnidad, a unit name and an
        /// ObjetoImpuesto from 01 to 04. If ObjetoImpuesto is "02", it needs an IvaTasa within 0–1;
        /// otherwise IvaTasa must be null or zero. IEPS and both withholding rates must also be
        /// null or zero.
        /// </summary>
        private static bool ProductoFiscalListo(Producto producto)
        {
            if (producto == null || !producto.FiscalValidado) return false;
            if (!System.Text.RegularExpressions.Regex.IsMatch((producto.ClaveProdServ ?? string.Empty).Trim(), "^[0-9]{8}$")) return false;
            if (!System.Text.RegularExpressions.Regex.IsMatch((producto.ClaveUnidad ?? string.Empty).Trim(), "^[A-Z0-9]{2,3}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
            if (string.IsNullOrWhiteSpace(producto.NombreUnidadSat)) return false;
            string objeto = (producto.ObjetoImpuesto ?? string.Empty).Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(objeto, "^(01|02|03|04)$")) return false;
            if (objeto == "02")
            {
                if (!producto.IvaTasa.HasValue || producto.IvaTasa.Value < 0m || producto.IvaTasa.Value > 1m) return false;
            }
            if (objeto != "02" && producto.IvaTasa.GetValueOrDefault() != 0m) return false;
            if (producto.IepsTasa.GetValueOrDefault() != 0m ||
                producto.RetencionIvaTasa.GetValueOrDefault() != 0m ||
                producto.RetencionIsrTasa.GetValueOrDefault() != 0m) return false;
            return true;
        }

        // ----------------------------------------------------------
        //  Devolución / cancelación
        // ----------------------------------------------------------
        public DevolucionResultado Cancelar(int ventaId, int usuarioId, string motivo,
                                            bool reintegrarStock, int? cajaSesionDevolucionId = null)
        {
            // A blank reason is rejected, and the reason is trimmed before it is passed on.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new VentaException("El motivo de cancelación es obligatorio.");
            return _ventas.Cancelar(ventaId, usuarioId, motivo.Trim(), reintegrarStock, cajaSesionDevolucionId);
        }

        public Venta ObtenerPorId(int id) { return _ventas.ObtenerPorId(id); }

        // ----------------------------------------------------------
        //  Consultas para reportes y pantalla de ventas
        // ----------------------------------------------------------
        public List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta)
        {
            // Widens the range to whole days, from midnight on desde to the last tick of hasta.
            // Example: 10:30 on day A through day B covers 00:00 on A to 23:59:59.9999999 on B.
            return _ventas.ListarTickets(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));
        }

        // ----------------------------------------------------------
        //  Construcción del ticket para impresión
        // ----------------------------------------------------------
        public TicketData ConstruirTicket(Venta venta, string cajeroNombre,
                                          decimal recibido, decimal cambio)
        {
            // The raster logo key depends on the paper width: 58 selects the 58 mm logo and any
            // other width the 80 mm one.
            var ticket = new TicketData
            {
                NegocioNombre = _config.NegocioNombre,
                LogoPng        = _config.Get("negocio.logo_png", ""),
                LogoRaster     = _config.Get(_config.TicketAncho == 58
                                            ? "negocio.logo_raster58"
                                            : "negocio.logo_raster80", ""),
                Sucursal      = _config.Get("negocio.sucursal", ""),
                Direccion     = _config.Get("negocio.direccion", ""),
                Telefono      = _config.Get("negocio.telefono", ""),
                Rfc           = _config.Get("negocio.rfc", ""),
                Mensaje       = _config.Get("ticket.mensaje", ""),
                Folio         = venta.Folio,
                Fecha         = venta.Fecha,
                Cajero        = cajeroNombre,
                Subtotal      = venta.Subtotal,
                Descuento     = venta.Descuento,
                Impuesto      = venta.Impuesto,
                Total         = venta.Total,
                Recibido      = recibido,
                Cambio        = cambio,
                MonedaSimbolo = _config.MonedaSimbolo,
                AnchoMm       = _config.TicketAncho,
                AbrirCajon    = _config.AbrirCajon
            };

            // Each ticket line prints the stored detail, with Importe taken from the detail's
            // Subtotal.
            foreach (var d in venta.Detalles)
                ticket.Lineas.Add(new TicketLinea
                {
                    Nombre         = d.Descripcion,
                    Cantidad       = d.Cantidad,
                    PrecioUnitario = d.PrecioUnitario,
                    Importe        = d.Subtotal
                });

            // Payments print as stored, so cash already appears net of change. Recibido and Cambio
            // come from the caller.
            foreach (var p in venta.Pagos)
                ticket.Pagos.Add(new TicketPago { Metodo = p.Metodo, Monto = p.Monto });

            return ticket;
        }

        public void ImprimirTicket(TicketData ticket)
        {
            // The target printer comes from the configuration.
            _printer.Imprimir(ticket, _config.TicketImpresora);
        }

        public string VistaPreviaTicket(TicketData ticket)
        {
            return _printer.VistaPreviaTexto(ticket);
        }

        // ----------------------------------------------------------
        //  Helpers
        // ----------------------------------------------------------
        private static string MetodoTexto(MetodoPago m)
        {
            // Any value that is not listed maps to "efectivo".
            switch (m)
            {
                case MetodoPago.Tarjeta:       return "tarjeta";
                case MetodoPago.Transferencia: return "transferencia";
                case MetodoPago.Credito:       return "credito";
                default:                       return "efectivo";
            }
        }
        /// <summary>
        /// Holds the totals plus per-line fiscal bases and VAT amounts, indexed the same as the
        /// lines passed to CalcularVenta.
        /// </summary>
        private sealed class CalculoVenta
        {
            public TotalesVenta Totales { get; set; }
            public decimal[] BasesFiscales { get; set; }
            public decimal[] Ivas { get; set; }
        }
    }
}
