using System;
using System.Drawing;
using System.Windows.Forms;
using RenveRen.Updates;

namespace RenveRen.UI.Forms
{
    /// <summary>Muestra la actualización lista para instalar. OK = instalar ahora.</summary>
    public class ActualizacionesForm : Form
    {
        private readonly UpdateClient _client;
        private readonly bool _puedeInstalar;
        private readonly Label _lblEstado;
        private readonly TextBox _txtNotas;
        private readonly Button _btnInstalar, _btnBuscar;

        public ActualizacionesForm(UpdateClient client, bool puedeInstalar)
        {
            _client = client; _puedeInstalar = puedeInstalar;
            Text = "Actualizaciones - RenveRen"; Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ClientSize = new Size(540, 400);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Actualizaciones", Left = 20, Top = 14, Width = 500, Height = 32, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Primario });
            _lblEstado = new Label { Left = 20, Top = 52, Width = 500, Height = 48 };
            _txtNotas = new TextBox { Left = 20, Top = 104, Width = 500, Height = 210, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            _btnBuscar = new Button { Text = "Buscar", Left = 20, Top = 334, Width = 130 };
            _btnInstalar = new Button { Text = "Instalar ahora", Left = 230, Top = 334, Width = 170, DialogResult = DialogResult.OK };
            var btnCerrar = new Button { Text = "Cerrar", Left = 410, Top = 334, Width = 110, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnBuscar, UiTheme.Acento); UiTheme.EstiloBoton(_btnInstalar, UiTheme.Exito); UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            _btnBuscar.Click += async (s, e) =>
            {
                _btnBuscar.Enabled = false; _lblEstado.Text = "Buscando actualizaciones…";
                await _client.CheckAsync(typeof(ActualizacionesForm).Assembly.GetName().Version);
                if (IsDisposed) return;
                _btnBuscar.Enabled = true; Mostrar();
            };
            Controls.AddRange(new Control[] { _lblEstado, _txtNotas, _btnBuscar, _btnInstalar, btnCerrar });
            CancelButton = btnCerrar;

            // Changed may come from any thread, so it is marshalled to the UI thread.
            Action cambio = () => { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)Mostrar); };
            _client.Changed += cambio;
            FormClosed += (s, e) => _client.Changed -= cambio;
            Mostrar();
        }

        private void Mostrar()
        {
            var m = _client.Ready;
            _btnInstalar.Enabled = _puedeInstalar && m != null;
            if (m == null)
            {
                _lblEstado.Text = "Sin actualizaciones: tienes la versión más reciente disponible ("
                    + typeof(ActualizacionesForm).Assembly.GetName().Version.ToString(3) + ").";
                _txtNotas.Text = "";
                return;
            }
            _lblEstado.Text = "Versión " + m.Version + " lista para instalar."
                + (_puedeInstalar ? "" : "\nLa instalación no está disponible en este equipo o con este usuario.");
            _txtNotas.Text = m.Notes ?? "";
        }
    }
}
