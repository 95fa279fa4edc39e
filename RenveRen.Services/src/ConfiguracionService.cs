using System;
using System.Collections.Generic;
using System.Globalization;
using RenveRen.Core.Interfaces;

namespace RenveRen.Services
{
    /// <summary>
    /// Lectura tipada de la configuración. Cachea en memoria la tabla completa para no
    /// golpear la base en cada consulta.
    /// Llama a <see cref="Recargar"/> para volver a leerla.
    /// </summary>
    public class ConfiguracionService
    {
        private readonly IConfiguracionRepository _repo;
        private Dictionary<string, string> _cache;
        private readonly object _gate = new object();

        public ConfiguracionService(IConfiguracionRepository repo) { _repo = repo; }

        private Dictionary<string, string> Cache
        {
            get
            {
                // The full table is loaded lazily on first use. This getter is not locked itself,
                // and every caller here reads it while holding _gate.
                if (_cache == null) _cache = _repo.ObtenerTodos();
                return _cache;
            }
        }

        /// <summary>Vuelve a leer la configuración desde la base.</summary>
        public void Recargar() { lock (_gate) { _cache = _repo.ObtenerTodos(); } }

        /// <summary>Valor de una clave, o <paramref name="porDefecto"/> si no existe.</summary>
        public string Get(string clave, string porDefecto = "")
        {
            lock (_gate)
            {
                string v;
                // A key stored with a null value falls back to porDefecto, the same as a missing
                // key.
                return (Cache.TryGetValue(clave, out v) && v != null) ? v : porDefecto;
            }
        }

        public bool GetBool(string clave, bool porDefecto = false)
        {
            // The default is passed through as "1" or "0" so that a missing key returns
            // porDefecto. Only "1" or "true" in any case reads as true, so "yes" reads as false.
            var v = Get(clave, porDefecto ? "1" : "0");
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        public int GetInt(string clave, int porDefecto = 0)
        {
            int r;
            // A missing key yields "", which fails to parse and returns porDefecto. A value with
            // group separators such as "1,000" also falls back, because NumberStyles.Integer does
            // not allow them.
            return int.TryParse(Get(clave), NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : porDefecto;
        }

        public decimal GetDecimal(string clave, decimal porDefecto = 0m)
        {
            decimal r;
            // Invariant culture means "0.16" reads as 0.16. A comma is taken as a group separator,
            // not as a decimal point.
            return decimal.TryParse(Get(clave), NumberStyles.Number, CultureInfo.InvariantCulture, out r) ? r : porDefecto;
        }

        /// <summary>Guarda un valor y actualiza la caché local.</summary>
        public void Guardar(string clave, string valor)
        {
            lock (_gate)
            {
                // The store is written first, and the cache changes only if that call returns. If
                // the save throws, the cache keeps its previous value.
                _repo.Guardar(clave, valor);
                Cache[clave] = valor;
            }
        }

        /// <summary>Guarda varios valores y actualiza la caché local.</summary>
        public void GuardarVarios(IDictionary<string, string> valores)
        {
            lock (_gate)
            {
                _repo.GuardarVarios(valores);
                foreach (var kv in valores) Cache[kv.Key] = kv.Value;
            }
        }

        // ---- Accesos directos a los datos más usados ----
        public string NegocioNombre   { get { return Get("negocio.nombre", "RENVEREN"); } }
        public string MonedaSimbolo   { get { return Get("moneda.simbolo", "$"); } }
        public int TicketAncho        { get { return GetInt("ticket.ancho", 80); } }
        public string TicketImpresora { get { return Get("ticket.impresora", ""); } }
        public bool AbrirCajon        { get { return GetBool("ticket.abrir_cajon", true); } }
        public bool ImpuestoActivo    { get { return GetBool("impuesto.activo", false); } }
        public decimal ImpuestoTasa   { get { return GetDecimal("impuesto.tasa", 0.16m); } }
        public bool ImpuestoIncluido  { get { return GetBool("impuesto.incluido", true); } }
        public string RespaldoCarpeta { get { return Get("respaldo.carpeta", ""); } }
    }
}
