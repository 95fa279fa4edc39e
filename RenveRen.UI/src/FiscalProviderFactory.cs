/*
 * Builds the Facturama provider for the test or production environment and keeps a
 * connection-check status for each environment in app config. Crear uses the configured
 * environment, while CrearParaComprobante uses the receipt's own environment. Both require a
 * validated status before CrearParaAmbiente reads the username from config and the password from
 * FiscalCredentialStore. Status is stored under a key per environment, and a legacy global key is
 * read and written only for the active environment. Environment strings are normalized to
 * "pruebas" or "produccion"; any other value throws.
 */
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Fiscal.Contratos;
using RenveRen.Fiscal.Facturama;
using System;

namespace RenveRen.UI
{
    internal static class FiscalProviderFactory
    {
        /// <summary>Construye el proveedor activo y recupera la credencial protegida del ambiente.</summary>
        public static ProveedorFacturama Crear(AppServices servicios)
        {
            if (servicios == null) throw new ArgumentNullException(nameof(servicios));
            // The flag defaults to false, so invoicing stays blocked until it is explicitly
            // enabled.
            if (!servicios.Config.GetBool("fiscal.habilitada", false))
                throw new InvalidOperationException("Activa la facturación electrónica desde Configuración fiscal.");

            // Ambiente maps any value other than "produccion" to "pruebas", so a missing or
            // misspelt setting uses the test environment.
            var ambiente = Ambiente(servicios);
            // The check runs before any credential is read, so an unvalidated environment fails
            // without touching the password file.
            ExigirConexionComprobada(servicios, ambiente);
            return CrearParaAmbiente(servicios, ambiente);
        }

        /// <summary>Construye un proveedor para un comprobante usando exactamente su ambiente fiscal.</summary>
        public static ProveedorFacturama CrearParaComprobante(AppServices servicios, FiscalComprobante comprobante)
        {
            if (comprobante == null) throw new ArgumentNullException(nameof(comprobante));
            // A null or blank Proveedor counts as empty and is rejected. The comparison trims the
            // value and ignores case.
            if (!string.Equals((comprobante.Proveedor ?? string.Empty).Trim(), "facturama", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Este comprobante pertenece a un proveedor fiscal que esta versión no puede consultar.");
            // The receipt's stored environment is used instead of the current setting. A receipt
            // issued in production is therefore queried against production even when config points
            // to test. An invalid value throws from NormalizarAmbiente.
            ExigirConexionComprobada(servicios, comprobante.Ambiente);
            return CrearParaAmbiente(servicios, comprobante.Ambiente);
        }

        /// <summary>Construye el proveedor asociado explícitamente a pruebas o producción.</summary>
        public static ProveedorFacturama CrearParaAmbiente(AppServices servicios, string ambiente)
        {
            if (servicios == null) throw new ArgumentNullException(nameof(servicios));
            ambiente = NormalizarAmbiente(ambiente);
            // The username is read from a key per environment, for example
            // "fiscal.usuario.produccion".
            var usuario = servicios.Config.Get("fiscal.usuario." + ambiente, "").Trim();
            if (usuario.Length == 0)
                throw new InvalidOperationException("Configura el usuario de Facturama para el ambiente " + NombreAmbiente(ambiente) + ".");
            // TryLeer also fails when the username saved with the password differs from the
            // configured one, so changing the user requires saving the password again.
            if (!FiscalCredentialStore.TryLeer(ambiente, usuario, out var password))
                throw new InvalidOperationException("No se encontró la contraseña protegida de Facturama para este usuario de Windows y el ambiente " + NombreAmbiente(ambiente) + ". Vuelve a guardarla en Configuración fiscal.");

            // The environment was normalized above, so plain == picks the right enum value.
            return new ProveedorFacturama(new ConfiguracionFacturama
            {
                Ambiente = ambiente == "produccion" ? AmbienteFiscal.Produccion : AmbienteFiscal.Pruebas,
                Usuario = usuario,
                Contrasena = password
            });
        }

        /// <summary>Devuelve el código canónico del ambiente fiscal configurado.</summary>
        public static string Ambiente(AppServices servicios)
        {
            var valor = servicios.Config.Get("fiscal.ambiente", "");
            // The comparison ignores case, but the result is always the lowercase canonical code.
            return string.Equals(valor, "produccion", StringComparison.OrdinalIgnoreCase) ? "produccion" : "pruebas";
        }

        public static bool EsProduccion(AppServices servicios) => Ambiente(servicios) == "produccion";

        /// <summary>Obtiene el estado de conexión de un ambiente.</summary>
        public static string EstadoConexion(AppServices servicios, string ambiente)
        {
            if (servicios == null) throw new ArgumentNullException(nameof(servicios));
            ambiente = NormalizarAmbiente(ambiente);
            var estado = servicios.Config.Get(ClaveEstadoConexion(ambiente), "");
            // The global key is consulted only for the active environment. The other environment
            // reports "sin_configurar" until it is checked.
            // It is ignored once the other environment has its own key, because this version then
            // wrote the global key on behalf of that other environment.
            var otro = ambiente == "produccion" ? "pruebas" : "produccion";
            // Trace: the active environment is pruebas and neither
            // "fiscal.estado_conexion.pruebas" nor "fiscal.estado_conexion.produccion" is set, so
            // the global key is read, defaulting to "sin_configurar". If the produccion key
            // exists, pruebas reports "sin_configurar".
            if (estado.Length == 0 && string.Equals(Ambiente(servicios), ambiente, StringComparison.Ordinal) &&
                servicios.Config.Get(ClaveEstadoConexion(otro), "").Length == 0)
                estado = servicios.Config.Get("fiscal.estado_conexion", "sin_configurar");
            // An empty value stored under a key is also reported as "sin_configurar".
            return estado.Length == 0 ? "sin_configurar" : estado;
        }

        public static bool ConexionValidada(AppServices servicios, string ambiente)
        {
            var estado = EstadoConexion(servicios, ambiente);
            // Both spellings count as valid, ignoring case. Any other status, including
            // "sin_configurar" and "no_verificada", returns false.
            return string.Equals(estado, "valida", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(estado, "conexion_valida", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Guarda un estado de conexión independiente; no promueve la comprobación a otro ambiente.</summary>
        public static void GuardarEstadoConexion(AppServices servicios, string ambiente, string estado)
        {
            if (servicios == null) throw new ArgumentNullException(nameof(servicios));
            ambiente = NormalizarAmbiente(ambiente);
            estado = (estado ?? string.Empty).Trim();
            // A blank status is stored as "no_verificada", which ConexionValidada treats as not
            // validated.
            if (estado.Length == 0) estado = "no_verificada";
            var valores = new System.Collections.Generic.Dictionary<string, string>
            {
                { ClaveEstadoConexion(ambiente), estado }
            };
            // Mantener compatibilidad con versiones anteriores que escribían la clave global.
            if (string.Equals(Ambiente(servicios), ambiente, StringComparison.Ordinal))
                valores["fiscal.estado_conexion"] = estado;
            // The key for the environment, and the global key when that environment is active, are
            // written in a single GuardarVarios call.
            servicios.Config.GuardarVarios(valores);
        }

        /// <summary>
        /// The environment is normalized first, so an invalid value throws instead of building a
        /// stray key.
        /// </summary>
        public static string ClaveEstadoConexion(string ambiente) =>
            "fiscal.estado_conexion." + NormalizarAmbiente(ambiente);

        /// <summary>
        /// This method does not normalize or trim. Any value other than "produccion" (ignoring
        /// case) is shown as "Pruebas".
        /// </summary>
        public static string NombreAmbiente(string ambiente) =>
            string.Equals(ambiente, "produccion", StringComparison.OrdinalIgnoreCase) ? "Producción" : "Pruebas";

        private static void ExigirConexionComprobada(AppServices servicios, string ambiente)
        {
            if (ConexionValidada(servicios, ambiente)) return;
            throw new InvalidOperationException("Antes de comunicarte con Facturama abre Configuración fiscal, selecciona " + NombreAmbiente(ambiente) + " y usa ‘Guardar y comprobar acceso’. La comprobación valida la cuenta, los datos del emisor y que exista un CSD cargado sin consumir folios.");
        }

        private static string NormalizarAmbiente(string ambiente)
        {
            // Unlike Ambiente, null or unknown values are not mapped to test; they throw.
            var valor = (ambiente ?? string.Empty).Trim().ToLowerInvariant();
            if (valor == "pruebas" || valor == "produccion") return valor;
            throw new InvalidOperationException("El comprobante no tiene un ambiente fiscal válido (pruebas o producción).");
        }
    }
}
