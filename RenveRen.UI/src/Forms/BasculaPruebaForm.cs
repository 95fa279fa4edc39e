/*
 * Opens a serial scale as soon as the dialog is built and polls it every 250 ms, so the user can
 * compare the shown weight with the scale's own display. Conectar creates the reader unless one
 * was supplied. It starts the timer only after the port opens, and on failure it shows the error
 * instead. ActualizarEstado chooses between the weight and the reader's status text. Closing the
 * form disposes the timer and the reader.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.Services;

namespace RenveRen.UI.Forms
{
    public class BasculaPruebaForm : Form
    {
        private readonly string _puerto;
        private readonly int _baud;
        private readonly string _unidad;
        private BasculaSerial _bascula;
        private Timer _timer;
        private Label _lblPeso, _lblEstado;
        private readonly string _perfil;

        public BasculaPruebaForm(string puerto, int baud, string unidad, string perfil = "continuo") : this(puerto, baud, unidad, perfil, null) { }
        /// <summary>
        /// The internal overload takes an existing reader; the public one passes null, so Conectar
        /// creates a BasculaSerial. The UI must be built first because Conectar writes to the
        /// labels.
        /// </summary>
        internal BasculaPruebaForm(string puerto, int baud, string unidad, string perfil, BasculaSerial lector) { _puerto = puerto; _baud = baud; _unidad = unidad; _perfil = perfil; _bascula = lector; ConstruirUi(); Conectar(); }

        private void ConstruirUi()
        {
            Text = "Probar báscula";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 280);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var lblInfo = new Label { Text = "Puerto " + _puerto + " · " + _baud + " baudios", Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.TextoSuave };
            Controls.Add(lblInfo);

            var cajaPeso = new Panel { Left = 30, Top = 50, Width = 360, Height = 96, BackColor = Color.FromArgb(27, 31, 36) };
            _lblPeso = new Label { Dock = DockStyle.Fill, Text = "-- kg", ForeColor = Color.White, Font = new Font("Segoe UI", 34f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            cajaPeso.Controls.Add(_lblPeso);
            Controls.Add(cajaPeso);

            _lblEstado = new Label { Left = 30, Top = 156, Width = 360, Height = 64, TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(_lblEstado);

            var btnCerrar = new Button { Text = "Cerrar", Left = 140, Top = 230, Width = 140, Height = 36, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.Primario);
            Controls.Add(btnCerrar);
            CancelButton = btnCerrar;

            FormClosed += (s, e) =>
            {
                // Either field can still be null after a failed connection, so each is checked; a
                // reader whose Conectar threw is still disposed.
                if (_timer != null) _timer.Dispose();
                if (_bascula != null) _bascula.Dispose();
            };
        }

        private void ActualizarEstado()
        {
            // While data arrives, the weight shows with three decimals, for example 2.5 as "2.500
            // kg"; otherwise the reader's own status text is shown as a warning.
            if (_bascula.RecibiendoDatos)
            {
                _lblPeso.Text = _bascula.PesoActual.ToString("0.000") + " kg";
                _lblEstado.Text = "✔ Peso válido recibido. Compáralo con la pantalla de la báscula.";
                _lblEstado.ForeColor = UiTheme.ExitoOscuro;
            }
            else
            {
                _lblPeso.Text = "-- kg";
                _lblEstado.Text = _bascula.EstadoLectura;
                _lblEstado.ForeColor = UiTheme.Advertencia;
            }
        }

        private void Conectar()
        {
            try
            {
                if (_bascula == null) _bascula = new BasculaSerial();
                _bascula.Conectar(_puerto, _baud, _unidad, _perfil);
                _lblEstado.Text = "Puerto abierto. Esperando un peso válido…";
                _lblEstado.ForeColor = UiTheme.TextoSuave;

                // The timer starts only after Conectar succeeds, so ActualizarEstado never polls a
                // port that failed to open.
                _timer = new Timer { Interval = 250 };
                _timer.Tick += (s, e) => ActualizarEstado();
                _timer.Start();
            }
            catch (Exception ex)
            {
                // No polling starts after a failure; the dialog keeps showing the exception text
                // until it is closed.
                _lblPeso.Text = "✕";
                _lblEstado.Text = "No se pudo abrir el puerto:\n" + ex.Message;
                _lblEstado.ForeColor = UiTheme.Peligro;
            }
        }
    }
}
