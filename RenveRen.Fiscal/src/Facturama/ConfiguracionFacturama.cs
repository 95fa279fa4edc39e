/*
 * Holds the settings needed to call the fiscal provider's HTTP API: the environment, an optional
 * endpoint override, credentials, a timeout, a cap on response size and a relative route template
 * for each operation. The constructor fills working defaults, so a caller usually sets only the
 * credentials and, for production, Ambiente. ObtenerEndpointBase picks the base address, and
 * Validar checks every setting against it. All members are plain mutable properties, so Validar's
 * checks hold only for the values present when it runs.
 */
using RenveRen.Fiscal.Contratos;
using System;

namespace RenveRen.Fiscal.Facturama
{
    public sealed class ConfiguracionFacturama
    {
        /// <summary>
        /// Used only when EndpointBase is null; Ambiente then chooses between these two.
        /// </summary>
        public static readonly Uri EndpointPruebas = new Uri("https://apisandbox.facturama.mx/", UriKind.Absolute);
        public static readonly Uri EndpointProduccion = new Uri("https://api.facturama.mx/", UriKind.Absolute);

        public ConfiguracionFacturama()
        {
            Ambiente = AmbienteFiscal.Pruebas;
            TiempoEspera = TimeSpan.FromSeconds(30);
            // Default cap of 64 MiB (64 × 1024 × 1024 = 67,108,864 bytes), inside the 1 KB to 128
            // MB range that Validar accepts.
            MaximoBytesRespuesta = 64 * 1024 * 1024;
            RutaEmision = "3/cfdis";
            // {id} and {format} are placeholders: Validar requires {id} in the consultation,
            // download and cancellation routes, and {format} in the download route.
            RutaConsulta = "api/cfdi/{id}";
            RutaBusqueda = "cfdi";
            RutaPerfilFiscal = "api/TaxEntity";
            RutaDescarga = "Cfdi/{format}/issued/{id}";
            RutaCancelacion = "api/cfdi/{id}";
            RutaEnvioCorreo = "api/Cfdi";
        }

        public AmbienteFiscal Ambiente { get; set; }
        public Uri EndpointBase { get; set; }
        public string Usuario { get; set; }
        public string Contrasena { get; set; }
        public TimeSpan TiempoEspera { get; set; }
        public int MaximoBytesRespuesta { get; set; }
        public string RutaEmision { get; set; }
        public string RutaConsulta { get; set; }
        public string RutaBusqueda { get; set; }
        public string RutaPerfilFiscal { get; set; }
        public string RutaDescarga { get; set; }
        public string RutaCancelacion { get; set; }
        public string RutaEnvioCorreo { get; set; }

        internal Uri ObtenerEndpointBase()
        {
            // An explicit EndpointBase wins over Ambiente. Otherwise only Produccion selects the
            // production endpoint, and any other environment value falls back to the test
            // endpoint.
            Uri baseUri = EndpointBase ?? (Ambiente == AmbienteFiscal.Produccion ? EndpointProduccion : EndpointPruebas);
            // Trailing slashes are trimmed and exactly one is added back. A base ending in /api
            // becomes .../api/, so a relative route resolved against it goes below api instead of
            // replacing that segment.
            return new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/", UriKind.Absolute);
        }

        /// <summary>
        /// Throws on the first failing setting, in this order: endpoint, credentials, timeout, size
        /// limit, then each route.
        /// </summary>
        internal void Validar()
        {
            Uri baseUri = ObtenerEndpointBase();
            // A plain-HTTP override is refused; the scheme comparison ignores case.
            if (!baseUri.IsAbsoluteUri || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("El endpoint de Facturama debe ser una dirección HTTPS absoluta.", "EndpointBase");
            }
            if (string.IsNullOrWhiteSpace(Usuario))
            {
                throw new ArgumentException("El usuario de Facturama es requerido.", "Usuario");
            }
            // Unlike Usuario, only a null or empty password is refused; a password made of spaces
            // is accepted as given.
            if (string.IsNullOrEmpty(Contrasena))
            {
                throw new ArgumentException("La contraseña de Facturama es requerida.", "Contrasena");
            }
            if (TiempoEspera < TimeSpan.FromSeconds(1) || TiempoEspera > TimeSpan.FromMinutes(5))
            {
                throw new ArgumentOutOfRangeException("TiempoEspera", "El tiempo de espera debe estar entre 1 segundo y 5 minutos.");
            }
            if (MaximoBytesRespuesta < 1024 || MaximoBytesRespuesta > 128 * 1024 * 1024)
            {
                throw new ArgumentOutOfRangeException("MaximoBytesRespuesta", "El límite de respuesta debe estar entre 1 KB y 128 MB.");
            }

            ValidarRuta(RutaEmision, "RutaEmision", false, false);
            ValidarRuta(RutaConsulta, "RutaConsulta", true, false);
            ValidarRuta(RutaBusqueda, "RutaBusqueda", false, false);
            ValidarRuta(RutaPerfilFiscal, "RutaPerfilFiscal", false, false);
            ValidarRuta(RutaDescarga, "RutaDescarga", true, true);
            ValidarRuta(RutaCancelacion, "RutaCancelacion", true, false);
            ValidarRuta(RutaEnvioCorreo, "RutaEnvioCorreo", false, false);
        }

        /// <summary>
        /// The route's property name becomes the exception's parameter name, so the caller can tell
        /// which setting failed.
        /// </summary>
        private static void ValidarRuta(string ruta, string nombre, bool requiereId, bool requiereFormato)
        {
            if (string.IsNullOrWhiteSpace(ruta))
            {
                throw new ArgumentException("La ruta es requerida.", nombre);
            }

            Uri absoluta;
            // Absolute URIs and scheme-relative paths starting with // are refused, so that every
            // route stays under the configured endpoint.
            if (Uri.TryCreate(ruta, UriKind.Absolute, out absoluta) || ruta.StartsWith("//", StringComparison.Ordinal))
            {
                throw new ArgumentException("La ruta debe ser relativa al endpoint configurado.", nombre);
            }
            // Placeholder checks are ordinal and case-sensitive, so {ID} does not satisfy {id}.
            if (requiereId && ruta.IndexOf("{id}", StringComparison.Ordinal) < 0)
            {
                throw new ArgumentException("La ruta debe contener {id}.", nombre);
            }
            if (requiereFormato && ruta.IndexOf("{format}", StringComparison.Ordinal) < 0)
            {
                throw new ArgumentException("La ruta debe contener {format}.", nombre);
            }
        }
    }
}
