/*
 * Translates the provider-neutral fiscal contracts into calls against a JSON REST API whose base
 * address, credentials, routes, timeout and size limit come from ConfiguracionFacturama. The
 * covered operations are issuing, reading, searching by order, reading the issuer profile,
 * downloading, cancelling and emailing. Each public method validates its input locally, builds a
 * relative route from a configured template with escaped placeholders and query strings, and hands
 * it to EnviarJsonAsync. EnviarJsonAsync applies the per-call deadline, caps the body through
 * LeerLimitadoAsync, and turns HTTP, transport, timeout and contract failures into
 * ExcepcionProveedorFiscal. One HttpClient is built in the constructor and shared by every call
 * until Dispose. A mutability flag runs through every failure path so callers can tell when
 * issuing, cancelling or emailing may have taken effect despite the error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenveRen.Fiscal.Contratos;
using RenveRen.Fiscal.Validacion;

namespace RenveRen.Fiscal.Facturama
{
    /// <summary>
    /// Implementación del contrato fiscal agnóstico sobre la REST API observable de Facturama.
    /// </summary>
    public sealed class ProveedorFacturama : IProveedorFiscal, IFiscalGateway, IFiscalReconciliationGateway, IDisposable
    {
        /// <summary>
        /// Owned by this instance and configured once; its default headers carry the Basic
        /// credentials for every request, and Dispose releases it.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Upper bound in bytes for any response body, error bodies included. It is checked against
        /// Content-Length and again while streaming.
        /// </summary>
        private readonly int _maximoBytesRespuesta;
        /// <summary>
        /// Per-call deadline enforced through a linked CancellationTokenSource, because the
        /// HttpClient timeout itself is disabled.
        /// </summary>
        private readonly TimeSpan _tiempoEspera;
        /// <summary>
        /// Route templates stored without leading slashes. Consulta, descarga and cancelacion hold
        /// an {id} placeholder, and descarga also holds {format}; Reemplazar fills these per call.
        /// </summary>
        private readonly string _rutaEmision;
        private readonly string _rutaConsulta;
        private readonly string _rutaBusqueda;
        private readonly string _rutaPerfilFiscal;
        private readonly string _rutaDescarga;
        private readonly string _rutaCancelacion;
        private readonly string _rutaEnvioCorreo;

        /// <summary>
        /// Passing a null handler makes the other overload build its own handler, with redirects
        /// disabled.
        /// </summary>
        public ProveedorFacturama(ConfiguracionFacturama configuracion)
            : this(configuracion, null)
        {
        }

        /// <summary>
        /// An injected handler is used as given, so its redirect and certificate behaviour are
        /// whatever it was configured with.
        /// </summary>
        public ProveedorFacturama(ConfiguracionFacturama configuracion, HttpMessageHandler handler)
        {
            if (configuracion == null) throw new ArgumentNullException("configuracion");
            // Validar runs before any setting is read, so bad configuration fails at construction
            // instead of on the first call.
            configuracion.Validar();

            _maximoBytesRespuesta = configuracion.MaximoBytesRespuesta;
            _tiempoEspera = configuracion.TiempoEspera;
            _rutaEmision = LimpiarRuta(configuracion.RutaEmision);
            _rutaConsulta = LimpiarRuta(configuracion.RutaConsulta);
            _rutaBusqueda = LimpiarRuta(configuracion.RutaBusqueda);
            _rutaPerfilFiscal = LimpiarRuta(configuracion.RutaPerfilFiscal);
            _rutaDescarga = LimpiarRuta(configuracion.RutaDescarga);
            _rutaCancelacion = LimpiarRuta(configuracion.RutaCancelacion);
            _rutaEnvioCorreo = LimpiarRuta(configuracion.RutaEnvioCorreo);

            if (handler == null)
            {
                // With automatic redirects off, a 3xx response is not followed; it falls outside
                // the success range and is reported through CrearErrorHttp.
                _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            }
            else
            {
                _http = new HttpClient(handler);
            }

            _http.BaseAddress = configuracion.ObtenerEndpointBase();
            // An infinite client timeout leaves the linked token in EnviarJsonAsync as the only
            // deadline. That lets a timeout be told apart from the caller's own cancellation.
            _http.Timeout = Timeout.InfiniteTimeSpan;
            // Credentials are joined as "user:password", encoded as UTF-8 bytes and then as
            // Base64.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(configuracion.Usuario + ":" + configuracion.Contrasena)));
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Validates the request, maps it to the wire shape, POSTs it as a mutable operation, and
        /// accepts the result only when both the provider id and the stamp UUID are present.
        /// </summary>
        public async Task<ResultadoEmisionFiscal> EmitirAsync(
            SolicitudEmisionFiscal solicitud,
            CancellationToken cancellationToken)
        {
            // Validation happens before any network call, so an invalid request never reaches the
            // provider.
            ValidadorFiscal.ExigirValida(solicitud);
            var request = CrearSolicitudFacturama(solicitud);
            // The trailing true marks the call as mutable, so 5xx, 408 and 504 responses, timeouts
            // and transport errors all come back flagged as possibly applied.
            var response = await EnviarJsonAsync<FacturamaEmisionRequest, FacturamaCfdiResponse>(
                HttpMethod.Post,
                _rutaEmision,
                request,
                cancellationToken,
                true).ConfigureAwait(false);

            // Each missing level (no response, no Complement, no TaxStamp) yields a null stamp,
            // which the next check rejects.
            var timbre = response == null ? null : response.Complement == null ? null : response.Complement.TaxStamp;
            // A success status without an id and UUID cannot be verified. The fifth argument, the
            // slot EnviarJsonAsync fills with operacionMutable, is true because the document may
            // have been stamped anyway.
            if (response == null ||
                string.IsNullOrWhiteSpace(response.Id) ||
                timbre == null ||
                string.IsNullOrWhiteSpace(timbre.Uuid))
            {
                throw new ExcepcionProveedorFiscal(
                    "Facturama respondió a la emisión sin un identificador y UUID verificables.",
                    null,
                    null,
                    false,
                    true,
                    null);
            }

            // Dates go through LeerFecha, so an unparsable date becomes null instead of failing an
            // issue the provider already accepted.
            return new ResultadoEmisionFiscal
            {
                IdentificadorProveedor = response.Id,
                Uuid = timbre.Uuid,
                Serie = response.Serie,
                Folio = response.Folio,
                FechaEmision = LeerFecha(response.Date),
                FechaTimbrado = LeerFecha(timbre.Date),
                Subtotal = response.Subtotal,
                Descuento = response.Discount,
                Total = response.Total,
                NumeroCertificadoSat = timbre.SatCertNumber,
                RfcProveedorCertificacion = timbre.RfcProvCertif
            };
        }

        /// <summary>
        /// Reads one issued document by provider id; all failures are reported as non-mutable.
        /// </summary>
        public async Task<ConsultaDocumentoFiscal> ConsultarAsync(
            string identificadorProveedor,
            CancellationToken cancellationToken)
        {
            ExigirIdentificador(identificadorProveedor);
            // Reemplazar escapes the id, so "a/b" becomes "a%2Fb" and stays inside one path
            // segment.
            string ruta = Reemplazar(_rutaConsulta, "{id}", identificadorProveedor);
            // AgregarQuery uses "&" when the template already contains "?", and "?" otherwise.
            ruta = AgregarQuery(ruta, "type=issued");
            var response = await EnviarJsonAsync<object, FacturamaCfdiResponse>(
                HttpMethod.Get,
                ruta,
                null,
                cancellationToken,
                false).ConfigureAwait(false);

            // A missing id in a read is a contract violation, not an ambiguous write, so the fifth
            // argument is false.
            if (response == null || string.IsNullOrWhiteSpace(response.Id))
            {
                throw new ExcepcionProveedorFiscal(
                    "Facturama devolvió una consulta sin identificador.",
                    null,
                    null,
                    false,
                    false,
                    null);
            }

            return MapearConsulta(response);
        }

        /// <summary>
        /// Returns every non-null item from one search call, possibly an empty list. Unlike
        /// ConsultarAsync, it does not require each item to carry an id.
        /// </summary>
        public async Task<IReadOnlyList<ConsultaDocumentoFiscal>> BuscarEmitidosPorOrdenAsync(
            string numeroOrden,
            CancellationToken cancellationToken)
        {
            // The trimmed value is used from here on, so " A-1 " is searched as "A-1".
            numeroOrden = ExigirNumeroOrden(numeroOrden);
            // Only page=0 is requested, and this method issues a single call.
            string ruta = AgregarQuery(_rutaBusqueda, "type=issued&orderNumber=" + Escapar(numeroOrden) + "&page=0");
            var response = await EnviarJsonAsync<object, List<FacturamaCfdiResponse>>(
                HttpMethod.Get,
                ruta,
                null,
                cancellationToken,
                false).ConfigureAwait(false);

            // A JSON null body gives an empty list rather than an error.
            if (response == null)
            {
                return new List<ConsultaDocumentoFiscal>();
            }

            // Null entries are skipped before mapping, so MapearConsulta never receives null.
            return response
                .Where(item => item != null)
                .Select(MapearConsulta)
                .ToList();
        }

        /// <summary>
        /// Reads the issuer's tax profile and reports whether a certificate and key are on file.
        /// </summary>
        public async Task<PerfilFiscalProveedor> ObtenerPerfilFiscalAsync(CancellationToken cancellationToken)
        {
            var response = await EnviarJsonAsync<object, FacturamaTaxEntityResponse>(
                HttpMethod.Get,
                _rutaPerfilFiscal,
                null,
                cancellationToken,
                false).ConfigureAwait(false);

            // The RFC is the one field that must be present; the name, regime and postal code may
            // come back null.
            if (response == null || string.IsNullOrWhiteSpace(response.Rfc))
            {
                throw new ExcepcionProveedorFiscal(
                    "Facturama devolvió un perfil fiscal sin RFC verificable.",
                    null,
                    null,
                    false,
                    false,
                    null);
            }

            // The postal code from IssuedIn is preferred; TaxAddress is used only when IssuedIn is
            // missing or its code is blank.
            string codigoPostal = response.IssuedIn == null ? null : response.IssuedIn.ZipCode;
            if (string.IsNullOrWhiteSpace(codigoPostal) && response.TaxAddress != null)
            {
                codigoPostal = response.TaxAddress.ZipCode;
            }

            // TieneCsd is true only when both the certificate and the private key text are
            // non-blank. Their contents are not inspected.
            return new PerfilFiscalProveedor
            {
                Rfc = response.Rfc,
                NombreFiscal = response.TaxName,
                RegimenFiscal = response.FiscalRegime,
                CodigoPostalExpedicion = codigoPostal,
                TieneCsd = response.Csd != null &&
                    !string.IsNullOrWhiteSpace(response.Csd.Certificate) &&
                    !string.IsNullOrWhiteSpace(response.Csd.PrivateKey)
            };
        }

        /// <summary>
        /// Downloads the document in the requested format. The body is a JSON envelope whose
        /// Content field holds Base64 data.
        /// </summary>
        public async Task<DocumentoFiscalDescargado> DescargarAsync(
            string identificadorProveedor,
            FormatoDocumentoFiscal formato,
            CancellationToken cancellationToken)
        {
            ExigirIdentificador(identificadorProveedor);
            // FormatoApi runs before the request, so an unsupported enum value fails locally with
            // ArgumentOutOfRangeException.
            string apiFormat = FormatoApi(formato);
            string ruta = Reemplazar(_rutaDescarga, "{id}", identificadorProveedor);
            // The format is escaped through Reemplazar as well; the three mapped values are plain
            // lowercase words, so they pass through unchanged.
            ruta = Reemplazar(ruta, "{format}", apiFormat);
            var response = await EnviarJsonAsync<object, FacturamaFileResponse>(
                HttpMethod.Get,
                ruta,
                null,
                cancellationToken,
                false).ConfigureAwait(false);

            // A blank Content is rejected before decoding, so an empty download never reaches the
            // caller.
            if (response == null || string.IsNullOrWhiteSpace(response.Content))
            {
                throw new ExcepcionProveedorFiscal(
                    "Facturama devolvió un documento vacío.",
                    null,
                    null,
                    false,
                    false,
                    null);
            }

            byte[] content;
            try
            {
                // A malformed Base64 payload is wrapped with the FormatException as the inner
                // exception.
                content = Convert.FromBase64String(response.Content);
            }
            catch (FormatException ex)
            {
                throw new ExcepcionProveedorFiscal(
                    "Facturama devolvió un documento con codificación inválida.",
                    null,
                    null,
                    false,
                    false,
                    ex);
            }

            // ContentLength is compared with the decoded byte count, not the Base64 length. Twelve
            // Base64 characters decode to 9 bytes, so a declared 9 passes and a declared 12
            // throws. A declared value of zero or less skips the check.
            if (response.ContentLength > 0 && response.ContentLength != content.Length)
            {
                throw new ExcepcionProveedorFiscal(
                    "El tamaño del documento no coincide con la respuesta de Facturama.",
                    null,
                    null,
                    false,
                    false,
                    null);
            }

            return new DocumentoFiscalDescargado
            {
                Formato = formato,
                Contenido = content,
                TipoContenido = response.ContentType,
                Codificacion = response.ContentEncoding
            };
        }

        /// <summary>
        /// Cancels an issued document. The id goes into the path; the motive and the optional
        /// replacement UUID go into the query.
        /// </summary>
        public async Task<ResultadoCancelacionFiscal> CancelarAsync(
            SolicitudCancelacionFiscal solicitud,
            CancellationToken cancellationToken)
        {
            // The request is validated before its id and motive are read.
            ValidadorFiscal.ExigirValida(solicitud);
            string ruta = Reemplazar(_rutaCancelacion, "{id}", solicitud.IdentificadorProveedor);
            ruta = AgregarQuery(ruta, "type=issued&motive=" + Escapar(solicitud.Motivo));
            // The replacement UUID is added only when non-blank. By then the route already has
            // "?", so AgregarQuery joins it with "&".
            if (!string.IsNullOrWhiteSpace(solicitud.UuidSustitucion))
            {
                ruta = AgregarQuery(ruta, "uuidReplacement=" + Escapar(solicitud.UuidSustitucion));
            }

            // DELETE is sent as mutable, so server errors and timeouts are flagged as possibly
            // applied.
            var response = await EnviarJsonAsync<object, FacturamaCancellationResponse>(
                HttpMethod.Delete,
                ruta,
                null,
                cancellationToken,
                true).ConfigureAwait(false);

            // Both the status and the UUID must be present. The failure stays mutable because the
            // cancellation may already be registered.
            if (response == null ||
                string.IsNullOrWhiteSpace(response.Status) ||
                string.IsNullOrWhiteSpace(response.Uuid))
            {
                throw new ExcepcionProveedorFiscal(
                    "Facturama respondió a la cancelación sin estado o UUID verificables.",
                    null,
                    null,
                    false,
                    true,
                    null);
            }

            // The acknowledgement XML is optional; AcuseXml stays null when the provider sends
            // none.
            byte[] acuse = null;
            if (!string.IsNullOrWhiteSpace(response.AcuseXmlBase64))
            {
                try
                {
                    acuse = Convert.FromBase64String(response.AcuseXmlBase64);
                }
                catch (FormatException ex)
                {
                    // A decoding failure is still flagged as mutable, since a status and UUID were
                    // already returned for the cancellation.
                    throw new ExcepcionProveedorFiscal(
                        "Facturama devolvió un acuse con codificación inválida.",
                        null,
                        null,
                        false,
                        true,
                        ex);
                }
            }

            return new ResultadoCancelacionFiscal
            {
                Uuid = response.Uuid,
                EstadoProveedor = response.Status,
                FechaSolicitud = LeerFecha(response.RequestDate),
                FechaRespuesta = LeerFecha(response.ResponseDate),
                FechaExpiracion = LeerFecha(response.ExpirationDate),
                AcuseXml = acuse
            };
        }

        /// <summary>
        /// Asks the provider to email an issued document. Every parameter travels in the query
        /// string, and no request body is sent.
        /// </summary>
        public async Task EnviarCorreoAsync(
            string identificadorProveedor,
            string correo,
            CancellationToken cancellationToken)
        {
            ExigirIdentificador(identificadorProveedor);
            // ExigirCorreo returns the trimmed address, and that trimmed form is what gets sent.
            string correoLimpio = ExigirCorreo(correo);
            // Subject, Comments and IssuerEmail are sent empty and IncludePayBtn is fixed to
            // false. The id and address are escaped, so characters such as "+" or "&" in them
            // cannot break the query.
            string ruta = AgregarQuery(
                _rutaEnvioCorreo,
                "CfdiType=issued" +
                "&CfdiId=" + Escapar(identificadorProveedor) +
                "&Email=" + Escapar(correoLimpio) +
                "&Subject=&Comments=&IssuerEmail=&IncludePayBtn=false");

            // The last argument hides error detail. Provider messages and inner exceptions are
            // dropped from every failure of this call, leaving only the status code and generic
            // text.
            var response = await EnviarJsonAsync<object, FacturamaMailResponse>(
                HttpMethod.Post,
                ruta,
                null,
                cancellationToken,
                true,
                true).ConfigureAwait(false);

            // A missing body or Success == false both count as an unconfirmed send, reported as
            // mutable.
            if (response == null || !response.Success)
            {
                throw new ExcepcionProveedorFiscal(
                    "Facturama no confirmó el envío del correo.",
                    null,
                    null,
                    false,
                    true,
                    null);
            }
        }

        /// <summary>
        /// Shared pipeline for every call: linked deadline, optional JSON body, header-first send,
        /// bounded read, status check, typed deserialization and error translation.
        /// operacionMutable is copied into every exception it raises.
        /// </summary>
        private async Task<TResponse> EnviarJsonAsync<TRequest, TResponse>(
            HttpMethod metodo,
            string ruta,
            TRequest contenido,
            CancellationToken cancellationToken,
            bool operacionMutable,
            bool ocultarDetallesError = false)
            where TRequest : class
        {
            // The linked source is cancelled either by the caller's token or by the CancelAfter
            // timer. Disposing it at the end releases that timer.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(_tiempoEspera);
                // One token covers the send, the body read and the in-memory copy, so
                // _tiempoEspera bounds the whole exchange and not just the headers.
                CancellationToken tokenOperacion = timeout.Token;
                try
                {
                    using (var request = new HttpRequestMessage(metodo, ruta))
                    {
                        // GET, DELETE and the email POST pass null, so those requests carry no
                        // body and no Content-Type.
                        if (contenido != null)
                        {
                            // The body is serialized to bytes once and labelled as UTF-8 JSON.
                            request.Content = new ByteArrayContent(FacturamaJson.Serializar(contenido));
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                            {
                                CharSet = "utf-8"
                            };
                        }

                        // ResponseHeadersRead returns as soon as the headers arrive. HttpClient
                        // then never buffers the body, which lets LeerLimitadoAsync stop reading
                        // at the limit.
                        using (HttpResponseMessage response = await _http
                            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, tokenOperacion)
                            .ConfigureAwait(false))
                        {
                            // The body is read before the status is checked because CrearErrorHttp
                            // needs it, so error bodies are size-limited too.
                            byte[] payload = await LeerLimitadoAsync(response.Content, tokenOperacion, operacionMutable)
                                .ConfigureAwait(false);

                            if (!response.IsSuccessStatusCode)
                            {
                                // CrearErrorHttp receives the inverse of ocultarDetallesError:
                                // hidden details mean the error body is never parsed.
                                throw CrearErrorHttp(response.StatusCode, payload, operacionMutable, !ocultarDetallesError);
                            }

                            try
                            {
                                // Only SerializationException and InvalidCastException are
                                // translated here; any other exception from the deserializer
                                // propagates as is.
                                return FacturamaJson.Deserializar<TResponse>(payload);
                            }
                            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException)
                            {
                                throw new ExcepcionProveedorFiscal(
                                    "Facturama devolvió una respuesta que no cumple el contrato esperado.",
                                    response.StatusCode,
                                    null,
                                    false,
                                    operacionMutable,
                                    ocultarDetallesError ? null : ex);
                            }
                        }
                    }
                }
                catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter separates the two cancellation sources. If the caller cancelled,
                    // the original exception propagates unchanged; otherwise the deadline fired,
                    // and the fourth argument true marks the failure as a timeout.
                    throw new ExcepcionProveedorFiscal(
                        "Facturama no respondió dentro del tiempo configurado.",
                        null,
                        null,
                        true,
                        operacionMutable,
                        ocultarDetallesError ? null : ex);
                }
                catch (HttpRequestException ex)
                {
                    // Connection-level failures are still flagged as mutable for writes, because
                    // the request may have been sent before the failure.
                    throw new ExcepcionProveedorFiscal(
                        "No fue posible comunicarse con Facturama.",
                        null,
                        null,
                        false,
                        operacionMutable,
                        ocultarDetallesError ? null : ex);
                }
                catch (IOException ex)
                {
                    // An IOException here means the body stream broke partway through the read.
                    throw new ExcepcionProveedorFiscal(
                        "La respuesta de Facturama se interrumpió antes de completarse.",
                        null,
                        null,
                        false,
                        operacionMutable,
                        ocultarDetallesError ? null : ex);
                }
            }
        }

        /// <summary>
        /// Copies the body into memory, failing once it exceeds _maximoBytesRespuesta. The deadline
        /// token is observed on every read and write.
        /// </summary>
        private async Task<byte[]> LeerLimitadoAsync(HttpContent contenido, CancellationToken cancellationToken, bool operacionMutable)
        {
            // Null content yields an empty array, which is then handed to the deserializer or to
            // CrearErrorHttp.
            if (contenido == null) return new byte[0];
            // A declared oversized length is rejected before any byte is read. When the header is
            // absent, the streaming count below enforces the limit.
            if (contenido.Headers.ContentLength.HasValue &&
                contenido.Headers.ContentLength.Value > _maximoBytesRespuesta)
            {
                throw new ExcepcionProveedorFiscal(
                    "La respuesta de Facturama supera el tamaño permitido.",
                    null,
                    null,
                    false,
                    operacionMutable,
                    null);
            }

            using (Stream input = await contenido.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new MemoryStream())
            {
                // Reads in 81920-byte chunks, the same size Stream.CopyTo uses by default.
                byte[] buffer = new byte[81920];
                long total = 0;
                int leidos;
                while ((leidos = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // The total is checked before each write. With a limit of 100000, the first
                    // 81920-byte read passes, and a second read brings the total to 163840 and
                    // throws without writing that chunk.
                    total += leidos;
                    if (total > _maximoBytesRespuesta)
                    {
                        throw new ExcepcionProveedorFiscal(
                            "La respuesta de Facturama supera el tamaño permitido.",
                            null,
                            null,
                            false,
                            operacionMutable,
                            null);
                    }
                    await output.WriteAsync(buffer, 0, leidos, cancellationToken).ConfigureAwait(false);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Builds the exception for a non-success status, parsing the error body only when detail
        /// is allowed.
        /// </summary>
        private static ExcepcionProveedorFiscal CrearErrorHttp(
            HttpStatusCode codigo,
            byte[] contenido,
            bool operacionMutable,
            bool incluirDetalle)
        {
            string mensaje = null;
            string codigoProveedor = null;
            try
            {
                // With details hidden, the body is never parsed, so the message carries only the
                // status code.
                if (incluirDetalle)
                {
                    FacturamaErrorResponse error = FacturamaJson.Deserializar<FacturamaErrorResponse>(contenido);
                    // The provider's error code is cut to 100 characters.
                    codigoProveedor = Limitar(error == null ? null : error.ErrorCode, 100);
                    var partes = new List<string>();
                    // Parts are gathered in order: Message, then ExceptionMessage, then every
                    // non-blank ModelState entry, with null lists skipped.
                    if (error != null && !string.IsNullOrWhiteSpace(error.Message)) partes.Add(error.Message);
                    if (error != null && !string.IsNullOrWhiteSpace(error.ExceptionMessage)) partes.Add(error.ExceptionMessage);
                    if (error != null && error.ModelState != null)
                    {
                        partes.AddRange(error.ModelState
                            .Where(p => p.Value != null)
                            .SelectMany(p => p.Value)
                            .Where(v => !string.IsNullOrWhiteSpace(v)));
                    }

                    // Each part is collapsed to a single line by LimpiarMensaje, then the parts
                    // are joined with "; " and the result is cut to 1000 characters.
                    mensaje = Limitar(string.Join("; ", partes.Select(LimpiarMensaje)), 1000);
                }
            }
            catch
            {
                // Una respuesta de error no estructurada no oculta el código HTTP ni puede exponer el cuerpo completo.
            }

            // The numeric status always appears, for example "(HTTP 422)", even when the body
            // could not be parsed.
            string mensajeBase = "Facturama rechazó la solicitud (HTTP " + ((int)codigo).ToString() + ").";
            if (!string.IsNullOrWhiteSpace(mensaje))
            {
                mensajeBase += " " + mensaje;
            }

            // Only mutable operations can be ambiguous, and only on 5xx, 408 or 504. A 502 on
            // EmitirAsync is ambiguous, a 502 on ConsultarAsync is not, and a 400 on any call is a
            // definite rejection.
            bool rechazoAmbiguo = operacionMutable &&
                ((int)codigo >= 500 || codigo == HttpStatusCode.RequestTimeout || codigo == HttpStatusCode.GatewayTimeout);
            return new ExcepcionProveedorFiscal(
                mensajeBase,
                codigo,
                codigoProveedor,
                false,
                rechazoAmbiguo,
                null);
        }

        /// <summary>
        /// Field-by-field mapping from the neutral request to the wire request. Receptor and
        /// Conceptos are read without null checks, since ExigirValida has already run in
        /// EmitirAsync.
        /// </summary>
        private static FacturamaEmisionRequest CrearSolicitudFacturama(SolicitudEmisionFiscal solicitud)
        {
            return new FacturamaEmisionRequest
            {
                NameId = 1,
                Date = solicitud.FechaEmisionLocal.HasValue
                    ? solicitud.FechaEmisionLocal.Value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
                    : null,
                Serie = solicitud.Serie,
                CurrencyExchangeRate = solicitud.TipoCambio,
                Currency = solicitud.Moneda,
                Decimals = solicitud.Decimales,
                ExpeditionPlace = solicitud.LugarExpedicion,
                Exportation = solicitud.Exportacion,
                PaymentConditions = solicitud.CondicionesPago,
                GlobalInformation = solicitud.InformacionGlobal == null ? null : new FacturamaGlobalInformation
                {
                    Periodicity = solicitud.InformacionGlobal.Periodicidad,
                    Months = solicitud.InformacionGlobal.Meses,
                    Year = solicitud.InformacionGlobal.Anio
                },
                Relations = CrearRelaciones(solicitud.Relacion),
                IdCfdi = solicitud.IdentificadorProveedorPrevio,
                Folio = solicitud.Folio,
                CfdiType = solicitud.TipoComprobante,
                PaymentForm = solicitud.FormaPago,
                PaymentMethod = solicitud.MetodoPago,
                Receiver = new FacturamaReceiver
                {
                    Rfc = solicitud.Receptor.Rfc,
                    Name = solicitud.Receptor.Nombre,
                    CfdiUse = solicitud.Receptor.UsoCfdi,
                    FiscalRegime = solicitud.Receptor.RegimenFiscal,
                    TaxZipCode = solicitud.Receptor.CodigoPostalFiscal,
                    TaxResidence = solicitud.Receptor.ResidenciaFiscal,
                    TaxRegistrationNumber = solicitud.Receptor.RegistroTributario
                },
                Items = solicitud.Conceptos.Select(c => new FacturamaItem
                {
                    ProductCode = c.ClaveProductoServicio,
                    IdentificationNumber = c.NumeroIdentificacion,
                    Description = c.Descripcion,
                    Unit = c.Unidad,
                    UnitCode = c.ClaveUnidad,
                    UnitPrice = c.ValorUnitario,
                    Quantity = c.Cantidad,
                    Subtotal = c.Subtotal,
                    Discount = c.Descuento,
                    TaxObject = c.ObjetoImpuesto,
                    Taxes = (c.Impuestos ?? new List<ImpuestoFiscal>()).Select(i => new FacturamaTax
                    {
                        Total = i.Importe,
                        Name = i.Nombre,
                        Base = i.Base,
                        Rate = i.TasaOCuota,
                        IsRetention = i.EsRetencion,
                        IsQuota = i.EsCuota,
                        IsFederalTax = i.EsFederal
                    }).ToList(),
                    Total = c.Total
                }).ToList(),
                Observations = solicitud.Observaciones,
                OrderNumber = solicitud.NumeroOrden
            };
        }

        /// <summary>
        /// A null relation produces no Relations element; otherwise each UUID becomes one
        /// related-document entry, in the same order.
        /// </summary>
        private static FacturamaRelations CrearRelaciones(RelacionCfdiFiscal relacion)
        {
            if (relacion == null) return null;
            return new FacturamaRelations
            {
                Type = relacion.TipoRelacion,
                Cfdis = relacion.Uuids.Select(u => new FacturamaRelatedCfdi { Uuid = u }).ToList()
            };
        }

        /// <summary>
        /// Parses with invariant culture and RoundtripKind, so a value ending in "Z" keeps Utc kind
        /// and one without zone information stays Unspecified. Blank or unparsable input gives
        /// null.
        /// </summary>
        private static DateTime? LeerFecha(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return null;
            DateTime fecha;
            if (DateTime.TryParse(
                valor,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind,
                out fecha))
            {
                return fecha;
            }
            return null;
        }

        /// <summary>
        /// Maps one query or search item, filling gaps from fallbacks instead of failing.
        /// </summary>
        private static ConsultaDocumentoFiscal MapearConsulta(FacturamaCfdiResponse response)
        {
            string estado = response.Status;
            // When Status is blank, IsActive decides: true gives "active", false gives "canceled".
            // If IsActive is also null, the status stays blank.
            if (string.IsNullOrWhiteSpace(estado) && response.IsActive.HasValue)
            {
                estado = response.IsActive.Value ? "active" : "canceled";
            }

            return new ConsultaDocumentoFiscal
            {
                IdentificadorProveedor = response.Id,
                Uuid = string.IsNullOrWhiteSpace(response.Uuid)
                    ? (response.Complement == null || response.Complement.TaxStamp == null ? null : response.Complement.TaxStamp.Uuid)
                    : response.Uuid,
                EstadoProveedor = estado,
                TipoComprobante = response.CfdiType,
                Serie = response.Serie,
                Folio = response.Folio,
                FechaEmision = LeerFecha(response.Date),
                RfcEmisor = response.Issuer == null ? null : response.Issuer.Rfc,
                RfcReceptor = (response.Receiver == null ? null : response.Receiver.Rfc) ?? response.Rfc,
                Subtotal = response.Subtotal,
                Descuento = response.Discount,
                Total = response.Total,
                NumeroOrden = response.OrderNumber
            };
        }

        /// <summary>
        /// Rejects blank ids and ids longer than 200 characters. The id is not trimmed, so
        /// surrounding spaces are escaped into the route.
        /// </summary>
        private static void ExigirIdentificador(string identificador)
        {
            if (string.IsNullOrWhiteSpace(identificador))
            {
                throw new ArgumentException("El identificador del proveedor es requerido.", "identificador");
            }
            if (identificador.Length > 200)
            {
                throw new ArgumentException("El identificador del proveedor es demasiado largo.", "identificador");
            }
        }

        /// <summary>
        /// Trims and rejects an empty result or one longer than 200 characters, then returns the
        /// trimmed value.
        /// </summary>
        private static string ExigirNumeroOrden(string numeroOrden)
        {
            string valor = (numeroOrden ?? string.Empty).Trim();
            if (valor.Length == 0)
            {
                throw new ArgumentException("El número de orden es requerido.", "numeroOrden");
            }
            if (valor.Length > 200)
            {
                throw new ArgumentException("El número de orden es demasiado largo.", "numeroOrden");
            }
            return valor;
        }

        /// <summary>
        /// Accepts 1 to 254 characters after trimming, and requires MailAddress to parse the text
        /// back to the same bare address.
        /// </summary>
        private static string ExigirCorreo(string correo)
        {
            string valor = (correo ?? string.Empty).Trim();
            if (valor.Length == 0 || valor.Length > 254)
            {
                throw new ArgumentException("El correo del receptor no es válido.", "correo");
            }

            try
            {
                var address = new System.Net.Mail.MailAddress(valor);
                if (!string.Equals(address.Address, valor, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException();
                }
            }
            catch (FormatException)
            {
                throw new ArgumentException("El correo del receptor no es válido.", "correo");
            }

            return valor;
        }

        /// <summary>
        /// Explicit mapping, so any enum value not listed here throws instead of sending an unknown
        /// format.
        /// </summary>
        private static string FormatoApi(FormatoDocumentoFiscal formato)
        {
            switch (formato)
            {
                case FormatoDocumentoFiscal.Xml: return "xml";
                case FormatoDocumentoFiscal.Pdf: return "pdf";
                case FormatoDocumentoFiscal.Html: return "html";
                default: throw new ArgumentOutOfRangeException("formato");
            }
        }

        /// <summary>
        /// Only leading slashes are removed, so "//3/cfdi" becomes "3/cfdi"; trailing slashes and
        /// inner segments are kept.
        /// </summary>
        private static string LimpiarRuta(string ruta)
        {
            return ruta.TrimStart(new[] { '/' });
        }

        /// <summary>
        /// string.Replace swaps every occurrence of the marker, and the value is escaped first.
        /// </summary>
        private static string Reemplazar(string ruta, string marcador, string valor)
        {
            return ruta.Replace(marcador, Escapar(valor));
        }

        /// <summary>
        /// "cfdi/5" plus "type=issued" gives "cfdi/5?type=issued"; adding "x=1" after that gives
        /// "cfdi/5?type=issued&amp;x=1".
        /// </summary>
        private static string AgregarQuery(string ruta, string query)
        {
            return ruta + (ruta.IndexOf('?') >= 0 ? "&" : "?") + query;
        }

        /// <summary>
        /// Null becomes an empty string, so a null value leaves an empty segment or parameter. For
        /// example, "a b&amp;c" becomes "a%20b%26c".
        /// </summary>
        private static string Escapar(string valor)
        {
            return Uri.EscapeDataString(valor ?? string.Empty);
        }

        /// <summary>
        /// Every run of control or whitespace characters becomes one space and the ends are
        /// trimmed, so "Bad\r\n\tRFC" becomes "Bad RFC". This keeps provider text on a single line
        /// inside exception messages.
        /// </summary>
        private static string LimpiarMensaje(string valor)
        {
            if (valor == null) return null;
            var sb = new StringBuilder(valor.Length);
            bool ultimoFueEspacio = false;
            foreach (char c in valor)
            {
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    if (!ultimoFueEspacio) sb.Append(' ');
                    ultimoFueEspacio = true;
                }
                else
                {
                    sb.Append(c);
                    ultimoFueEspacio = false;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Truncates by UTF-16 code units; null, empty or short values are returned unchanged.
        /// </summary>
        private static string Limitar(string valor, int maximo)
        {
            if (string.IsNullOrEmpty(valor) || valor.Length <= maximo) return valor;
            return valor.Substring(0, maximo);
        }

        /// <summary>
        /// HttpClient was built with the handler constructor, which disposes the handler as well,
        /// including one that was injected.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
