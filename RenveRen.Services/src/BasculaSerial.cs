/*
 * Reads weights from a serial scale through an IBasculaSerialTransport created by an injected
 * factory, with an injected clock and timer scheduler. Conectar validates its arguments, drops any
 * previous connection, subscribes Recibir to the new port under _lock and opens it; for the
 * PerfilRhinoBar8Rs profile it also sends "P" at once and on every scheduled tick. Recibir feeds
 * incoming text to a frame buffer and parses each complete record into the shared weight, status
 * and timestamps. The readers report a weight only while the port is open and the last valid
 * reading is under 3 seconds old. Desconectar bumps a generation counter so that late callbacks
 * from a replaced port change nothing.
 */
using System;
using System.IO.Ports;

namespace RenveRen.Services
{
    public sealed class BasculaSerial : IDisposable
    {
        /// <summary>
        /// Conectar accepts only these two profile values; a null or blank profile falls back to
        /// PerfilContinuo.
        /// </summary>
        public const string PerfilContinuo = "continuo";
        public const string PerfilRhinoBar8Rs = "rhino-bar8rs";

        /// <summary>
        /// The factory, clock and scheduler can be replaced through the second constructor; the
        /// parameterless one uses the real serial port, UTC time and a 500 ms timer.
        /// </summary>
        private readonly Func<string, int, IBasculaSerialTransport> _crearPuerto;
        private readonly Func<DateTime> _reloj;
        private readonly Func<Action, IDisposable> _programar;
        /// <summary>
        /// Guards every mutable field below, because port events and timer ticks arrive on threads
        /// other than the caller's.
        /// </summary>
        private readonly object _lock = new object();
        private IBasculaSerialTransport _port;
        private EventHandler _suscripcion;
        private IDisposable _consulta;
        /// <summary>
        /// Reassembles records split across reads; Desconectar replaces it so leftover partial text
        /// from an old port is never joined with new data.
        /// </summary>
        private RenveRen.Core.BasculaFrameBuffer _tramas = new RenveRen.Core.BasculaFrameBuffer();
        private decimal _peso;
        private decimal _maximoKg = 5000m;
        private string _unidad = "kg";
        private bool _valido;
        private bool _disposed;
        private string _estado = "Esperando peso de la báscula.";
        private DateTime _ultimoValido;
        private DateTime _ultimoByte;
        /// <summary>
        /// Incremented by each Desconectar; callbacks carry the generation they were created with
        /// and do nothing when it no longer matches.
        /// </summary>
        private int _generacion;
        /// <summary>
        /// 0 or 1, set with Interlocked so the immediate query and a timer tick never write to the
        /// port at the same time.
        /// </summary>
        private int _solicitando;

        public BasculaSerial() : this(
            (puerto, baud) => new PuertoBascula(puerto, baud),
            () => DateTime.UtcNow,
            accion => new System.Threading.Timer(_ => accion(), null, 500, 500)) { }

        public BasculaSerial(Func<string, int, IBasculaSerialTransport> crearPuerto, Func<DateTime> reloj,
            Func<Action, IDisposable> programar) { _crearPuerto = crearPuerto ?? throw new ArgumentNullException(nameof(crearPuerto)); _reloj = reloj ?? throw new ArgumentNullException(nameof(reloj)); _programar = programar ?? throw new ArgumentNullException(nameof(programar)); }

        /// <summary>
        /// A real zero reading and having no fresh reading both return 0 here; TryLeerPeso tells
        /// them apart.
        /// </summary>
        public decimal PesoActual { get { return TryLeerPeso(out var p) ? p : 0m; } }
        public bool Conectada { get { lock (_lock) { return PuertoAbierto(); } } }
        public bool RecibiendoDatos { get { return TryLeerPeso(out _); } }
        /// <summary>
        /// True as soon as any text arrived in the last 3 seconds, even if it never parsed, unlike
        /// RecibiendoDatos.
        /// </summary>
        public bool RecibiendoBytes { get { lock (_lock) return PuertoAbierto() && Reciente(_ultimoByte); } }
        public string PuertoActual { get { lock (_lock) return _port?.PortName; } }

        public string EstadoLectura
        {
            get
            {
                lock (_lock)
                {
                    // Checked in order: disconnected first, then a stale valid reading, otherwise
                    // the last status, which may be a parser error.
                    if (!PuertoAbierto()) return "Báscula sin conexión.";
                    // Example: last valid reading 4 seconds ago gives 4 ≥ 3, so this message
                    // replaces "Peso recibido correctamente."
                    if (_valido && !Reciente(_ultimoValido)) return "Sin peso reciente. Revisa la conexión o captura los kilos.";
                    return _estado;
                }
            }
        }

        public bool TryLeerPeso(out decimal kg)
        {
            lock (_lock)
            {
                bool recibiendo = _valido && PuertoAbierto() && Reciente(_ultimoValido);
                kg = recibiendo ? _peso : 0m;
                return recibiendo;
            }
        }

        /// <summary>
        /// Window is [0, 3) seconds: 2.9 s is recent, 3.0 s is not, and a negative gap from a clock
        /// moving back also counts as not recent.
        /// </summary>
        private bool Reciente(DateTime fecha) { double s = (_reloj() - fecha).TotalSeconds; return s >= 0 && s < 3.0; }
        /// <summary>
        /// Any exception from IsOpen is reported as a closed port.
        /// </summary>
        private bool PuertoAbierto() { try { return _port != null && _port.IsOpen; } catch { return false; } }

        public static string[] ListarPuertos()
        {
            // Returns an empty array when port enumeration throws.
            try { return SerialPort.GetPortNames(); }
            catch { return new string[0]; }
        }

        public void Conectar(string puerto, int baud, string unidad, string perfil = PerfilContinuo)
        {
            // All checks run before Desconectar, so invalid arguments leave the current connection
            // untouched.
            if (_disposed) throw new ObjectDisposedException(nameof(BasculaSerial));
            if (string.IsNullOrWhiteSpace(puerto)) throw new ArgumentException("Selecciona el puerto de la báscula.");
            if (RenveRen.Core.BasculaWeightParser.NormalizarUnidad(unidad) == null) throw new ArgumentException("Selecciona kg, g o lb como unidad de la báscula.");
            if (string.IsNullOrWhiteSpace(perfil)) perfil = PerfilContinuo;
            if (perfil != PerfilContinuo && perfil != PerfilRhinoBar8Rs) throw new ArgumentException("Selecciona un perfil de báscula válido.");
            // Increments the generation; the value captured at the next lock is that new one.
            Desconectar();
            IBasculaSerialTransport port = _crearPuerto(puerto, baud); int generacion;
            lock (_lock)
            {
                generacion = _generacion; _unidad = unidad; _maximoKg = perfil == PerfilRhinoBar8Rs ? 40 : 5000; _port = port;
                // The handler captures this port and generation, so events it raises after a later
                // reconnection fail the checks in Recibir.
                _suscripcion = (_, __) => Recibir(port, generacion);
                // Subscribed before Open so data arriving right after opening is already handled.
                port.DatosDisponibles += _suscripcion;
            }
            // On any failure Desconectar unsubscribes and disposes the half-opened port before the
            // exception is rethrown.
            try
            {
                port.Open();
                if (perfil == PerfilRhinoBar8Rs)
                {
                    Consultar(port, generacion);
                    IDisposable consulta = _programar(() => Consultar(port, generacion));
                    // If a Desconectar ran while the timer was being created, the port or
                    // generation no longer match and the timer is disposed instead of stored.
                    lock (_lock) { if (ReferenceEquals(_port, port) && _generacion == generacion) _consulta = consulta; else consulta.Dispose(); }
                }
            }
            catch { Desconectar(); throw; }
        }

        private void Consultar(IBasculaSerialTransport port, int generacion)
        {
            // Ignores ticks from a disconnected or replaced port.
            lock (_lock) if (!ReferenceEquals(_port, port) || _generacion != generacion) return;
            if (System.Threading.Interlocked.CompareExchange(ref _solicitando, 1, 0) != 0) return;
            // A failed write marks the reading invalid with a message but keeps the port open; the
            // next tick tries again.
            try { port.Write("P"); }
            catch { Invalidar(port, generacion, "No se pudo solicitar el peso. Revisa la conexión."); }
            finally { System.Threading.Interlocked.Exchange(ref _solicitando, 0); }
        }

        private void Recibir(IBasculaSerialTransport port, int generacion)
        {
            try
            {
                // Read outside the lock; an empty read changes nothing, not even the byte
                // timestamp.
                string trama = port.ReadExisting();
                if (string.IsNullOrEmpty(trama)) return;
                lock (_lock)
                {
                    if (!ReferenceEquals(_port, port) || _generacion != generacion) return;
                    // Set for any text from the current port, even when it completes no record.
                    _ultimoByte = _reloj();
                    // Every complete record overwrites the state, so when one chunk holds two
                    // records the last one decides weight and status.
                    foreach (string registro in _tramas.Agregar(trama))
                    {
                        decimal kg; string error;
                        _valido = RenveRen.Core.BasculaWeightParser.TryDeTrama(registro, _unidad, out kg, out error);
                        // Example: a parsed 45 on the PerfilRhinoBar8Rs profile exceeds its cap of
                        // 40 and is rejected like a parse error.
                        if (_valido && kg > _maximoKg) { _valido = false; error = "El peso excede la capacidad del perfil de báscula seleccionado."; }
                        _peso = _valido ? kg : 0m;
                        _estado = _valido ? "Peso recibido correctamente." : error;
                        // An invalid record leaves _ultimoValido as it was, but _valido is false
                        // so TryLeerPeso still fails.
                        if (_valido) _ultimoValido = _reloj();
                    }
                }
            }
            catch { Invalidar(port, generacion, "No se pudo leer el peso. Revisa la conexión."); }
        }

        /// <summary>
        /// Only changes state when the port and generation are still the current ones.
        /// </summary>
        private void Invalidar(IBasculaSerialTransport port, int generacion, string estado)
        {
            lock (_lock)
                if (ReferenceEquals(_port, port) && _generacion == generacion) { _valido = false; _peso = 0m; _estado = estado; }
        }

        public void Desconectar()
        {
            IBasculaSerialTransport port; EventHandler handler; IDisposable consulta;
            lock (_lock)
            {
                // Fields are swapped out under the lock; the timer and port are released only
                // after it is left.
                _generacion++; port = _port; handler = _suscripcion; consulta = _consulta;
                _port = null; _suscripcion = null; _consulta = null; _peso = 0m; _valido = false; _ultimoValido = _ultimoByte = DateTime.MinValue;
                _tramas = new RenveRen.Core.BasculaFrameBuffer(); _estado = "Esperando peso de la báscula.";
            }
            if (consulta != null) consulta.Dispose();
            // Unsubscribes before disposing; exceptions from disposing the port are swallowed.
            if (port != null) { port.DatosDisponibles -= handler; try { port.Dispose(); } catch { } }
        }

        /// <summary>
        /// _disposed is set first so later Conectar calls throw; calling again just runs
        /// Desconectar on empty state.
        /// </summary>
        public void Dispose() { _disposed = true; Desconectar(); }

        /// <summary>
        /// Wraps SerialPort as 8 data bits, no parity, one stop bit, 600 ms read and write
        /// timeouts, with DTR and RTS on.
        /// </summary>
        private sealed class PuertoBascula : IBasculaSerialTransport
        {
            private readonly SerialPort puerto;
            // Mono never raises DataReceived, so there the port is polled every 50 ms instead.
            private System.Threading.Timer sondeo;
            /// <summary>
            /// Set by Dispose and read by the polling timer thread, so late ticks stop raising
            /// events.
            /// </summary>
            private volatile bool cerrado;
            private int sondeando;
            public event EventHandler DatosDisponibles;
            public PuertoBascula(string nombre, int baud)
            {
                puerto = new SerialPort(nombre, baud, Parity.None, 8, StopBits.One) { ReadTimeout = 600, WriteTimeout = 600, DtrEnable = true, RtsEnable = true };
                puerto.DataReceived += AlRecibir;
            }
            private void AlRecibir(object sender, SerialDataReceivedEventArgs args) => DatosDisponibles?.Invoke(this, EventArgs.Empty);
            public bool IsOpen { get { return puerto.IsOpen; } }
            public string PortName { get { return puerto.PortName; } }
            public void Open()
            {
                puerto.Open();
                // Mono is detected by the Mono.Runtime type; the first poll runs 50 ms after
                // opening.
                if (Type.GetType("Mono.Runtime") != null) sondeo = new System.Threading.Timer(_ => Sondear(), null, 50, 50);
            }
            private void Sondear()
            {
                // Skips a tick while the previous one is still reading, so fragments keep their order.
                if (cerrado || System.Threading.Interlocked.CompareExchange(ref sondeando, 1, 0) != 0) return;
                // Raises the event only when bytes are waiting; errors on a closing port are
                // ignored.
                try { if (!cerrado && puerto.IsOpen && puerto.BytesToRead > 0) DatosDisponibles?.Invoke(this, EventArgs.Empty); }
                catch { }
                finally { System.Threading.Interlocked.Exchange(ref sondeando, 0); }
            }
            public string ReadExisting() { return puerto.ReadExisting(); }
            public void Write(string texto) { puerto.Write(texto); }
            /// <summary>
            /// cerrado is set before the timer and port are disposed so a tick already running
            /// returns early.
            /// </summary>
            public void Dispose() { cerrado = true; sondeo?.Dispose(); puerto.DataReceived -= AlRecibir; puerto.Dispose(); }
        }
    }
}
