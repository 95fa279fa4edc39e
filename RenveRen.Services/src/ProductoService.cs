/*
 * Catalogue service for categories and products. It trims and checks product data, including the
 * SAT fiscal fields. It reactivates an inactive category or product instead of adding a second one
 * with the same name or barcode. It also resolves point-of-sale scans, adjusts stock through
 * inventory movements and imports products from CSV. Product writes follow one chain: Normalizar,
 * then Validar (which ends in ValidarFiscal), then a repository call. The CSV import reuses that
 * chain row by row, together with CrearCategoria and Crear. Scale-label settings are re-read from
 * ConfiguracionService on every scan, and ResultadoImport carries the import counters and a capped
 * list of row messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenveRen.Core;
using RenveRen.Core.Interfaces;
using RenveRen.Core.Models;
using RenveRen.Core.Dtos;
using System.Text.RegularExpressions;

namespace RenveRen.Services
{
    public class ProductoService
    {
        private readonly IProductoRepository _productos;
        private readonly ICategoriaRepository _categorias;
        private readonly IInventarioRepository _inventario;
        /// <summary>
        /// May be null; LeerBalanzaConfig then falls back to built-in defaults.
        /// </summary>
        private readonly ConfiguracionService _config;

        public ProductoService(IProductoRepository productos, ICategoriaRepository categorias,
                               IInventarioRepository inventario, ConfiguracionService config)
        {
            _productos = productos; _categorias = categorias; _inventario = inventario; _config = config;
        }

        /* ----------------------- Categorías ----------------------- */

        public List<Categoria> ListarCategorias(bool soloActivas = true)
        {
            return _categorias.Listar(soloActivas);
        }

        /// <summary>
        /// Returns a category id. A blank name throws, and so does an active category with the
        /// trimmed name. An inactive one is reactivated under the trimmed name and keeps its id;
        /// otherwise a new active category is created. ImportarProductos calls this for category
        /// names it has not cached.
        /// </summary>
        public int CrearCategoria(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre))
                throw new ArgumentException("El nombre de la categoría es obligatorio.");
            var normalizado = nombre.Trim();
            var existente = _categorias.ObtenerPorNombreIncluyendoInactivas(normalizado);
            if (existente != null)
            {
                if (existente.Activo)
                    throw new ArgumentException("Ya existe una categoría con ese nombre.");
                existente.Activo = true;
                existente.Nombre = normalizado;
                _categorias.Actualizar(existente);
                return existente.Id;
            }
            return _categorias.Crear(new Categoria { Nombre = normalizado, Activo = true });
        }

        public void ActualizarCategoria(Categoria c)
        {
            _categorias.Actualizar(c);
        }

        public void EliminarCategoria(int id)
        {
            _categorias.Eliminar(id);
        }

        /* ----------------------- Productos ----------------------- */

        public List<Producto> Listar(bool soloActivos = true)
        {
            return _productos.Listar(soloActivos);
        }

        public List<Producto> Buscar(string termino, int limite = 50)
        {
            return _productos.Buscar(termino, limite);
        }

        public List<Producto> ListarBajoStock()
        {
            return _productos.ListarBajoStock();
        }

        public Producto ObtenerPorId(int id)
        {
            return _productos.ObtenerPorId(id);
        }

        /// <summary>
        /// Búsqueda optimizada para el POS: intenta primero por código de barras
        /// exacto y luego por clave interna. Devuelve null si no coincide.
        /// </summary>
        public Producto BuscarParaVenta(string codigoOClave)
        {
            // Blank input returns null before any lookup. The trimmed term is tried as a barcode
            // first, so a barcode match wins over a product whose internal key has the same text.
            if (string.IsNullOrWhiteSpace(codigoOClave)) return null;
            var termino = codigoOClave.Trim();
            var porCodigo = _productos.ObtenerPorCodigo(termino);
            if (porCodigo != null) return porCodigo;
            return _productos.ObtenerPorClave(termino);
        }

        /// <summary>
        /// Builds scale-label settings from configuration with defaults. With no configuration
        /// service the scale is inactive, the type is "peso", the divisor is 1000 and the prefix
        /// string is empty, so no prefixes are added.
        /// </summary>
        private BalanzaConfig LeerBalanzaConfig()
        {
            var cfg = new BalanzaConfig
            {
                Activa = _config != null && _config.GetBool("balanza.activa", false),
                Tipo = _config != null ? _config.Get("balanza.tipo", "peso") : "peso",
                Divisor = _config != null ? _config.GetDecimal("balanza.divisor", 1000m) : 1000m
            };
            var prefijos = _config != null
                ? _config.Get("balanza.prefijos", "20,21,22,23,24,25,26,27,28,29")
                : "";
            // Prefixes may be separated by commas, semicolons or spaces, and empty pieces are
            // dropped, so "20; 21" gives two prefixes.
            foreach (var p in prefijos.Split(new[] { ',', ';', ' ' },
                     StringSplitOptions.RemoveEmptyEntries))
                cfg.Prefijos.Add(p.Trim());
            return cfg;
        }

        /// <summary>
        /// Interpreta un escaneo: producto normal o etiqueta de balanza
        /// (EAN-13 con precio/peso). Devuelve la cantidad sugerida si aplica
        /// y el producto resuelto.
        /// </summary>
        public EscaneoResultado InterpretarEscaneo(string codigo)
        {
            var resultado = new EscaneoResultado();
            if (string.IsNullOrWhiteSpace(codigo)) return resultado;
            codigo = codigo.Trim();

            // Settings are read on every scan, so a configuration change applies to the next scan
            // without rebuilding the service.
            var cfg = LeerBalanzaConfig();
            if (BalanzaParser.TryParse(codigo, cfg, out var articulo, out var valor))
            {
                // The article key from the label is tried as is and then without leading zeros, so
                // a label key "00123" also finds a product stored with key "123".
                var prod = _productos.ObtenerPorClave(articulo)
                           ?? _productos.ObtenerPorClave(articulo.TrimStart('0'));
                if (prod != null)
                {
                    resultado.Producto = prod;
                    resultado.EsBalanza = true;
                    // In "precio" mode the label value is an amount, turned into a quantity by
                    // dividing by the sale price and rounding to three decimals: 45 over a price
                    // of 90 gives 0.5. A price of zero gives a quantity of 1, and any other type
                    // takes the value directly as the quantity.
                    if (string.Equals(cfg.Tipo, "precio", StringComparison.OrdinalIgnoreCase))
                        resultado.Cantidad = prod.PrecioVenta > 0 ? Math.Round(valor / prod.PrecioVenta, 3) : 1m;
                    else
                        resultado.Cantidad = valor; // peso directo
                    return resultado;
                }
            }

            // When the code is not a scale label, or its article matches no product, the whole
            // code goes through the normal barcode-then-key search, and EsBalanza and Cantidad are
            // left unset.
            resultado.Producto = BuscarParaVenta(codigo);
            return resultado;
        }

        /// <summary>
        /// Throws on the first broken rule: a required name, non-negative sale price, cost, stock
        /// and minimum stock. A null wholesale price is allowed; only a negative one is rejected.
        /// </summary>
        public void Validar(Producto p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            if (string.IsNullOrWhiteSpace(p.Nombre))
                throw new ArgumentException("El nombre del producto es obligatorio.");
            if (p.PrecioVenta < 0 || p.Costo < 0)
                throw new ArgumentException("Los precios no pueden ser negativos.");
            if (p.PrecioMayoreo.HasValue && p.PrecioMayoreo.Value < 0)
                throw new ArgumentException("El precio de mayoreo no puede ser negativo.");
            if (p.Existencia < 0)
                throw new ArgumentException("La existencia no puede ser negativa.");
            if (p.StockMinimo < 0)
                throw new ArgumentException("El stock mínimo no puede ser negativo.");

            // The duplicate-barcode check receives the product's own Id along with the trimmed
            // code; on the reactivation path Crear sets that Id before calling this.
            if (!string.IsNullOrWhiteSpace(p.CodigoBarras)
                && _productos.ExisteCodigo(p.CodigoBarras.Trim(), p.Id))
            {
                throw new ArgumentException("Ya existe un producto con ese código de barras.");
            }

            ValidarFiscal(p);
        }

        public int Crear(Producto p, int? usuarioId = null)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));

            // Runs before the lookup so the barcode is already trimmed, and a blank barcode has
            // become null and skips the lookup.
            Normalizar(p);

            var existente = string.IsNullOrWhiteSpace(p.CodigoBarras)
                ? null
                : _productos.ObtenerPorCodigoIncluyendoInactivos(p.CodigoBarras);

            // An inactive product with the same barcode is reused: the incoming data takes that
            // record's Id and is saved with stock, a reactivation reason and the barcode as
            // reference. No second record with that barcode is created.
            if (existente != null && !existente.Activo)
            {
                p.Id = existente.Id;
                p.Activo = true;
                Validar(p);
                _productos.ActualizarIncluyendoExistencia(
                    p, usuarioId, "Reactivación de producto", p.CodigoBarras);
                return p.Id;
            }

            Validar(p);
            p.Activo = true;
            return _productos.Crear(p);
        }

        public void Actualizar(Producto p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            // Same normalization and validation as Crear, but without the reactivation path; it
            // calls the plain repository update rather than the one that also takes stock and a
            // reason.
            Normalizar(p);
            Validar(p);
            _productos.Actualizar(p);
        }

        public void Eliminar(int id)
        {
            _productos.Eliminar(id);
        }

        /* ----------- Utilidades de normalización ----------- */

        private static void Normalizar(Producto p)
        {
            // Blank optional text becomes null rather than an empty string. The SAT unit key is
            // upper-cased, so lowercase input passes ValidarFiscal's pattern. Unidad defaults to
            // "pieza" only when null or empty.
            p.Nombre = p.Nombre.Trim();
            p.CodigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim();
            p.Clave = string.IsNullOrWhiteSpace(p.Clave) ? null : p.Clave.Trim();
            if (string.IsNullOrEmpty(p.Unidad)) p.Unidad = "pieza";
            p.ClaveProdServ = string.IsNullOrWhiteSpace(p.ClaveProdServ) ? null : p.ClaveProdServ.Trim();
            p.ClaveUnidad = string.IsNullOrWhiteSpace(p.ClaveUnidad) ? null : p.ClaveUnidad.Trim().ToUpperInvariant();
            p.NombreUnidadSat = string.IsNullOrWhiteSpace(p.NombreUnidadSat) ? null : p.NombreUnidadSat.Trim();
            p.ObjetoImpuesto = string.IsNullOrWhiteSpace(p.ObjetoImpuesto) ? null : p.ObjetoImpuesto.Trim();
        }

        private static void ValidarFiscal(Producto p)
        {
            // Nothing below runs unless FiscalValidado is set, so unreviewed products can be
            // stored with incomplete fiscal data. Null values are matched as empty strings, so
            // they fail the patterns instead of throwing.
            if (!p.FiscalValidado) return;
            if (!Regex.IsMatch(p.ClaveProdServ ?? string.Empty, "^[0-9]{8}$"))
                throw new ArgumentException("La clave de producto o servicio SAT debe tener 8 dígitos.");
            if (!Regex.IsMatch(p.ClaveUnidad ?? string.Empty, "^[A-Z0-9]{2,3}$"))
                throw new ArgumentException("La clave de unidad SAT debe tener 2 o 3 letras o números.");
            if (string.IsNullOrWhiteSpace(p.NombreUnidadSat))
                throw new ArgumentException("El nombre de la unidad SAT es obligatorio.");
            if (!Regex.IsMatch(p.ObjetoImpuesto ?? string.Empty, "^(01|02|03|04)$"))
                throw new ArgumentException("El objeto de impuesto debe ser 01, 02, 03 o 04.");
            // IvaTasa is a fraction, not a percentage, so 16 % is stored as 0.16. Object 02 needs
            // a rate even when it is zero, while the other objects accept only a null or zero
            // rate.
            if (p.ObjetoImpuesto == "02" && !p.IvaTasa.HasValue)
                throw new ArgumentException("La tasa de IVA es obligatoria para el objeto de impuesto 02, incluso si es 0 %.");
            if (p.IvaTasa.HasValue && (p.IvaTasa.Value < 0m || p.IvaTasa.Value > 1m))
                throw new ArgumentException("La tasa de IVA debe estar entre 0 y 100 por ciento.");
            if (p.ObjetoImpuesto != "02" && (p.IvaTasa ?? 0m) != 0m)
                throw new ArgumentException("Un producto con objeto de impuesto distinto de 02 no puede tener IVA mayor que cero.");
            // IEPS and both retention rates must be null or zero on any validated product.
            if ((p.IepsTasa ?? 0m) != 0m || (p.RetencionIvaTasa ?? 0m) != 0m || (p.RetencionIsrTasa ?? 0m) != 0m)
                throw new ArgumentException("IEPS y retenciones todavía no son compatibles con el timbrado de esta versión.");
        }

        /// <summary>
        /// Delta is signed: with stock 5, a delta of -7 would leave -2 and is rejected, while -5
        /// brings it to zero. The reason is required and trimmed, a null or empty type becomes
        /// "ajuste", and the movement is stamped with local time. The returned value comes straight
        /// from the inventory repository.
        /// </summary>
        public decimal AjustarInventario(int productoId, decimal delta, string tipo, string motivo, int usuarioId)
        {
            if (string.IsNullOrWhiteSpace(motivo))
                throw new ArgumentException("El motivo del ajuste es obligatorio.");

            var producto = _productos.ObtenerPorId(productoId)
                ?? throw new ArgumentException("El producto no existe.");
            if ((producto.Existencia + delta) < 0)
                throw new ArgumentException("La existencia resultante no puede ser negativa.");

            return _inventario.AplicarMovimiento(new InventarioMovimiento
            {
                ProductoId = productoId,
                Tipo = string.IsNullOrEmpty(tipo) ? "ajuste" : tipo,
                Cantidad = delta,
                Motivo = motivo.Trim(),
                UsuarioId = usuarioId,
                Fecha = DateTime.Now
            });
        }

        public List<InventarioMovimiento> HistorialInventario(int productoId, int limite = 100)
        {
            return _inventario.ListarPorProducto(productoId, limite);
        }

        /* --------------------------- Importación CSV --------------------------- */

        public ResultadoImport ImportarProductos(string ruta, int? usuarioId = null)
        {
            // Rows are handled one at a time; a row that fails to parse, validate or save is
            // counted with a message and does not stop the rest. A missing or unreadable file
            // throws before any row is handled.
            var resultado = new ResultadoImport();
            var lineas = File.ReadAllLines(ruta);
            if (lineas.Length == 0) return resultado;

            // The separator is chosen from the first line only: any semicolon there selects ';'
            // for the whole file, otherwise ','.
            char sep = lineas[0].Contains(";") ? ';' : ',';
            var categoriasPorNombre = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Active categories are cached by name ignoring case, so rows reuse ids. Categories
            // created during the import join the cache, and on duplicate names the first listed
            // wins.
            foreach (var c in _categorias.Listar(true)) if (!categoriasPorNombre.ContainsKey(c.Nombre)) categoriasPorNombre[c.Nombre] = c.Id;

            var header = PartirCsv(lineas[0], sep);
            // The first line is skipped when its third column is not a number, as in
            // "codigo,nombre,precio". When that column parses, as in "7501,Leche,25.50", the first
            // line is imported as a product.
            int inicio = (header.Length >= 2 && !decimal.TryParse(Limpia(Columna(header, 2)), NumberStyles.Number, CultureInfo.InvariantCulture, out _)) ? 1 : 0; // omite cabecero si es texto

            for (int i = inicio; i < lineas.Length; i++)
            {
                var linea = (lineas[i] ?? "").Trim();
                if (linea.Length == 0) continue;

                try
                {
                    var cols = PartirCsv(linea, sep);
                    // Columns by position: 0 barcode, 1 name, 2 price (required), 3 cost, 4 stock,
                    // 5 category, 6 key, 7 wholesale price, 8 minimum stock, 9 to 13 the SAT
                    // fields with VAT as a percentage, 14 the reviewed flag. Missing trailing
                    // columns read as empty.
                    string code = Columna(cols, 0);
                    string nombre = Columna(cols, 1);
                    // Messages use i + 1, the 1-based line in the file counting the header.
                    if (string.IsNullOrWhiteSpace(nombre)) { resultado.Errores++; Mensaje(resultado, "Fila " + (i + 1) + ": sin nombre."); continue; }

                    decimal precio = ParseDecRequerido(Columna(cols, 2), "precio");
                    decimal? costo = ParseDecOpcional(Columna(cols, 3), "costo");
                    decimal? existencia = ParseDecOpcional(Columna(cols, 4), "existencia");
                    string categoria = Columna(cols, 5);
                    string clave = Columna(cols, 6);
                    decimal? mayoreo = ParseDecOpcional(Columna(cols, 7), "precio mayoreo");
                    decimal? minimo = ParseDecOpcional(Columna(cols, 8), "stock mínimo");
                    string claveSat = Columna(cols, 9);
                    string unidadSat = Columna(cols, 10);
                    string nombreUnidadSat = Columna(cols, 11);
                    string objetoImpuesto = Columna(cols, 12);
                    decimal? ivaPorcentaje = ParseDecOpcional(Columna(cols, 13), "IVA porcentual");
                    if (ivaPorcentaje is decimal pct && (pct < 0m || pct > 100m))
                        throw new FormatException("El IVA porcentual debe estar entre 0 y 100.");
                    bool? fiscalRevisado = ParseBoolOpcional(Columna(cols, 14), "fiscal revisado");
                    // Fiscal fields are touched only when at least one fiscal column has content,
                    // so a short row leaves an existing product's fiscal data unchanged.
                    bool datosFiscales = claveSat.Length > 0 || unidadSat.Length > 0 || nombreUnidadSat.Length > 0 || objetoImpuesto.Length > 0 || ivaPorcentaje != null || fiscalRevisado != null;

                    int? catId = null;
                    if (!string.IsNullOrWhiteSpace(categoria))
                    {
                        categoria = categoria.Trim();
                        if (!categoriasPorNombre.TryGetValue(categoria, out var cid))
                        {
                            // An unknown name goes through CrearCategoria and is cached; if that
                            // throws, the row counts as an error and no product is written.
                            cid = CrearCategoria(categoria); categoriasPorNombre[categoria] = cid;
                        }
                        catId = cid;
                    }

                    // Matching is by barcode only, inactive products included; a row without a
                    // barcode is always passed to Crear as a new product.
                    var existentePorCodigo = string.IsNullOrWhiteSpace(code)
                        ? null
                        : _productos.ObtenerPorCodigoIncluyendoInactivos(code.Trim());

                    if (existentePorCodigo != null)
                    {
                        // Name and price are overwritten, while optional columns replace values
                        // only when present. The product is then reactivated, normalized,
                        // validated and saved with its stock, using the file name as reference.
                        existentePorCodigo.Nombre = nombre.Trim();
                        existentePorCodigo.PrecioVenta = precio;
                        if (costo != null) existentePorCodigo.Costo = costo.Value;
                        if (existencia != null) existentePorCodigo.Existencia = existencia.Value;
                        if (catId != null) existentePorCodigo.CategoriaId = catId;
                        if (!string.IsNullOrWhiteSpace(clave)) existentePorCodigo.Clave = clave.Trim();
                        // A wholesale price of zero or less clears it to null rather than storing
                        // zero.
                        if (mayoreo != null) existentePorCodigo.PrecioMayoreo = mayoreo.Value > 0 ? mayoreo.Value : (decimal?)null;
                        if (minimo != null) existentePorCodigo.StockMinimo = minimo.Value;
                        if (datosFiscales) AplicarFiscal(existentePorCodigo, claveSat, unidadSat, nombreUnidadSat, objetoImpuesto, ivaPorcentaje, fiscalRevisado);
                        existentePorCodigo.Activo = true;
                        Normalizar(existentePorCodigo);
                        Validar(existentePorCodigo);
                        _productos.ActualizarIncluyendoExistencia(existentePorCodigo, usuarioId,
                            "Importación CSV", Path.GetFileName(ruta));
                        resultado.Actualizados++;
                    }
                    else
                    {
                        // Missing cost, stock and minimum default to zero and the unit to "pieza";
                        // Crear then normalizes, validates and stores the product as active.
                        var p = new Producto
                        {
                            CodigoBarras = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
                            Clave = string.IsNullOrWhiteSpace(clave) ? null : clave.Trim(),
                            Nombre = nombre.Trim(),
                            CategoriaId = catId,
                            PrecioVenta = precio,
                            Costo = costo ?? 0m,
                            Existencia = existencia ?? 0m,
                            PrecioMayoreo = (mayoreo != null && mayoreo.Value > 0) ? mayoreo.Value : (decimal?)null,
                            StockMinimo = minimo ?? 0m,
                            Unidad = "pieza"
                        };
                        if (datosFiscales) AplicarFiscal(p, claveSat, unidadSat, nombreUnidadSat, objetoImpuesto, ivaPorcentaje, fiscalRevisado);
                        Crear(p, usuarioId);
                        resultado.Creados++;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from parsing, validation or the repository becomes an error
                    // count and message for this row only.
                    resultado.Errores++; Mensaje(resultado, "Fila " + (i + 1) + ": " + ex.Message);
                }
            }
            return resultado;
        }

        private static void Mensaje(ResultadoImport r, string m)
        {
            // Keeps at most 15 messages; later errors still raise Errores but add no text.
            if (r.Mensajes.Count < 15) r.Mensajes.Add(m);
        }

        private static string Columna(string[] cols, int i)
        {
            // An out-of-range index returns an empty string, so short rows leave optional columns
            // blank.
            return i >= 0 && i < cols.Length ? cols[i].Trim() : "";
        }
        private static string Limpia(string s)
        {
            // Removes dollar signs and all spaces, so "$ 1 200" becomes "1200".
            return (s ?? "").Replace("$", "").Replace(" ", "").Trim();
        }

        private static decimal ParseDecRequerido(string s, string campo)
        {
            s = Limpia(s);
            if (s.Length == 0) throw new FormatException("El " + campo + " es obligatorio.");
            // Commas are read as decimal points after cleaning, so "25,50" and "$25.50" both give
            // 25.50 under invariant culture.
            s = s.Replace(",", ".");
            if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) throw new FormatException("El " + campo + " no es un número válido.");
            return v;
        }

        private static decimal? ParseDecOpcional(string s, string campo)
        {
            s = Limpia(s);
            // Empty after cleaning means null; anything else must parse or the row fails.
            if (s.Length == 0) return null;
            return ParseDecRequerido(s, campo);
        }

        private static bool? ParseBoolOpcional(string valor, string campo)
        {
            // Accepts 1, si, sí, true or x as true and 0, no or false as false, ignoring case and
            // surrounding spaces; other text throws.
            var limpio = (valor ?? string.Empty).Trim().ToLowerInvariant();
            if (limpio.Length == 0) return null;
            if (limpio == "1" || limpio == "si" || limpio == "sí" || limpio == "true" || limpio == "x") return true;
            if (limpio == "0" || limpio == "no" || limpio == "false") return false;
            throw new FormatException("El campo " + campo + " debe ser sí/no o 1/0.");
        }

        private static void AplicarFiscal(Producto producto, string claveSat, string unidadSat,
            string nombreUnidadSat, string objetoImpuesto, decimal? ivaPorcentaje, bool? fiscalRevisado)
        {
            // Only non-empty values overwrite, so blank fiscal columns keep what the product
            // already has. The unit key is upper-cased and the VAT percentage is divided by 100
            // into a fraction.
            if (claveSat.Length > 0) producto.ClaveProdServ = claveSat;
            if (unidadSat.Length > 0) producto.ClaveUnidad = unidadSat.ToUpperInvariant();
            if (nombreUnidadSat.Length > 0) producto.NombreUnidadSat = nombreUnidadSat;
            if (objetoImpuesto.Length > 0) producto.ObjetoImpuesto = objetoImpuesto;
            if (ivaPorcentaje.HasValue) producto.IvaTasa = ivaPorcentaje.Value / 100m;
            if (fiscalRevisado.HasValue) producto.FiscalValidado = fiscalRevisado.Value;
        }

        private static string[] PartirCsv(string linea, char sep)
        {
            // Splits on the separator outside double quotes. Quote characters toggle the quoted
            // state and are never kept, so a quoted "a;b" stays one field, and a trailing
            // separator yields a final empty field.
            var partes = new List<string>(); var cur = new StringBuilder(); bool entreComillas = false;
            foreach (char ch in linea)
            {
                if (ch == '"') { entreComillas = !entreComillas; continue; }
                if (ch == sep && !entreComillas) { partes.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(ch);
            }
            partes.Add(cur.ToString());
            return partes.ToArray();
        }
    }

    /// <summary>
    /// Counters for one import run plus row messages, filled through Mensaje and capped at 15.
    /// </summary>
    public class ResultadoImport
    {
        public int Creados { get; set; }
        public int Actualizados { get; set; }
        public int Errores { get; set; }
        public List<string> Mensajes { get; } = new List<string>();
    }
}
