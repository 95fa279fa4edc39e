/*
 * Modal dialog that gathers a SAT cancellation reason and, for reason 01 only, the UUID of the
 * replacing CFDI, exposing both through Motivo and UuidSustituto once it closes with OK. Changing
 * the reason relabels the UUID box and enables it only for 01, clearing it otherwise; Aceptar
 * validates and fills the properties before closing.
 */
using System;
using System.Windows.Forms;

namespace RenveRen.UI.Forms
{
    internal sealed class FiscalCancelacionForm : Form
    {
        public string Motivo { get; private set; }
        public string UuidSustituto { get; private set; }
        private readonly ComboBox _motivo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 470 };
        /// <summary>
        /// 36 characters is the length of a hyphenated UUID; typed letters are forced to upper
        /// case.
        /// </summary>
        private readonly TextBox _uuid = new TextBox { Width = 470, CharacterCasing = CharacterCasing.Upper, MaxLength = 36 };
        private readonly Label _uuidEtiqueta = new Label { AutoSize = true };

        public FiscalCancelacionForm(string uuidActual)
        {
            Text = "Solicitar cancelación de CFDI";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new System.Drawing.Size(560, 390);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            _motivo.Items.Add(new MotivoItem("01", "Comprobante emitido con errores con relación"));
            _motivo.Items.Add(new MotivoItem("02", "Comprobante emitido con errores sin relación"));
            _motivo.Items.Add(new MotivoItem("03", "No se llevó a cabo la operación"));
            _motivo.Items.Add(new MotivoItem("04", "Operación nominativa en factura global"));
            // Index 1 preselects reason "02", whose UUID box stays disabled.
            _motivo.SelectedIndex = 1;
            _motivo.SelectedIndexChanged += delegate { ActualizarUuid(); };

            Label titulo = new Label { Text = "Cancelar CFDI", Left = 28, Top = 24, Width = 500, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Primario };
            Label actual = new Label { Text = "UUID actual: " + (string.IsNullOrWhiteSpace(uuidActual) ? "Sin UUID" : uuidActual), Left = 28, Top = 68, Width = 500, ForeColor = UiTheme.TextoSuave };
            Label etiquetaMotivo = new Label { Text = "Motivo SAT", Left = 28, Top = 108, Width = 470 };
            _motivo.Left = 28; _motivo.Top = 132;
            _uuidEtiqueta.Left = 28; _uuidEtiqueta.Top = 184;
            _uuid.Left = 28; _uuid.Top = 208;
            Label nota = new Label { Text = "La solicitud se guardará en la cola fiscal. El PAC la recibirá cuando uses ‘Enviar cancelaciones’ en el Centro de facturas.", Left = 28, Top = 258, Width = 500, Height = 46, ForeColor = UiTheme.TextoSuave };
            Button aceptar = new Button { Text = "Guardar solicitud", Width = 180, Height = 42, Left = 174, Top = 326 };
            Button cerrar = new Button { Text = "Cerrar", Width = 130, Height = 42, Left = 366, Top = 326, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(aceptar, UiTheme.Peligro); UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            aceptar.Click += delegate { Aceptar(); };
            Controls.Add(titulo); Controls.Add(actual); Controls.Add(etiquetaMotivo); Controls.Add(_motivo);
            Controls.Add(_uuidEtiqueta); Controls.Add(_uuid); Controls.Add(nota); Controls.Add(aceptar); Controls.Add(cerrar);
            AcceptButton = aceptar; CancelButton = cerrar;
            // The reason was selected before its change handler was attached, so the label and box
            // state are set here once for the initial reason.
            ActualizarUuid();
        }

        private void ActualizarUuid()
        {
            MotivoItem item = _motivo.SelectedItem as MotivoItem;
            // Only reason "01" demands a substitute UUID; a missing selection counts as not
            // required.
            bool obligatorio = item != null && item.Clave == "01";
            _uuidEtiqueta.Text = obligatorio ? "UUID del CFDI que sustituye a éste *" : "UUID sustituto (no aplica para este motivo)";
            _uuid.Enabled = obligatorio;
            // Clearing the box keeps a UUID typed for 01 from being saved after switching to
            // another reason.
            if (!obligatorio) _uuid.Clear();
        }

        private void Aceptar()
        {
            MotivoItem item = _motivo.SelectedItem as MotivoItem;
            // With no reason selected, the click does nothing and the dialog stays open.
            if (item == null) return;
            string uuid = _uuid.Text.Trim();
            // Only the hyphenated form, which the fiscal validation requires. The text is stored as
            // typed, not reformatted.
            if (item.Clave == "01" && !Guid.TryParseExact(uuid, "D", out Guid _))
            {
                MessageBox.Show("Captura un UUID sustituto válido para el motivo 01.", "RenveRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _uuid.Focus(); return;
            }
            // An empty box yields a null UuidSustituto; otherwise the trimmed text is stored
            // upper-cased.
            Motivo = item.Clave; UuidSustituto = uuid.Length == 0 ? null : uuid.ToUpperInvariant();
            DialogResult = DialogResult.OK; Close();
        }

        private sealed class MotivoItem
        {
            public string Clave { get; private set; }
            private string Texto { get; set; }
            public MotivoItem(string clave, string texto) { Clave = clave; Texto = texto; }
            public override string ToString() { return Clave + " · " + Texto; }
        }
    }
}
