/*
 * Runs a multi-page WinForms wizard: the user picks shared-account services, signs in or
 * registers, enters an emailed six-digit code and then reviews the result for each service.
 * ClearBody rebuilds the page content and Footer rebuilds the buttons. Every footer button runs
 * through Run, which sets the busy state, shows errors in the status label and then applies any
 * pendingFinish through Finish. Choices move from ReadEntry into Start, which prepares the plan
 * and requests the code, then into Confirm and ShowResults, which check the server reply against
 * the prepared plan. Secrets in text boxes and the emergency codes are cleared on navigation,
 * finish, close and dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using Dalrarel.Access.SharedServices;
using RenveRen.App;
using RenveRen.Services;
using RenveRen.UI.Controls;

namespace RenveRen.UI.Forms
{
    /// <summary>
    /// Shared account and optional services: access recovery, cloud backups,
    /// email reports and branch transfers, authorized with one email code.
    /// </summary>
    public sealed class AccountServicesForm : Form
    {
        /// <summary>
        /// Records which page is showing. UpdateExpiry only acts on Challenge, and SaveDraft reads
        /// the live controls only on Services or Account; on other pages it uses the stored
        /// entryChoices instead.
        /// </summary>
        private enum Page { Services, Account, Challenge, Results }
        /// <summary>
        /// Item type for the business combo box. A null Id marks the single "create a new business"
        /// entry, and ShowBusinessChoice passes that to SelectBusiness as the create-new flag.
        /// </summary>
        private sealed class BusinessItem
        {
            public string Id;
            public string Name;
            /// <summary>
            /// The ComboBox shows this text; only the create-new entry gets the prefix in front of
            /// the proposed business name.
            /// </summary>
            public override string ToString() => Id == null ? "Crear un negocio nuevo: " + Name : Name;
        }

        private readonly AppServices services;
        private readonly bool firstRun;
        /// <summary>
        /// Set directly by the Settings constructor. In the first-run constructor it stays null
        /// until InitializeFlow builds it from flowFactory during Start. Dispose only drops this
        /// reference and does not dispose it.
        /// </summary>
        private IAccountServicesFlow flow;
        private Func<IAccountServicesFlow> flowFactory;
        /// <summary>
        /// Runs at most once through EnsureLocalOnce, guarded by localReady. It is null with the
        /// Settings constructor, where localReady starts true, so it is not called there.
        /// SkipButton also uses its presence to decide whether to write a skip draft.
        /// </summary>
        private Action<EmailServicesSetupDraft> ensureLocal;
        /// <summary>
        /// When supplied on first run, this replaces the typed local password in Start if recovery
        /// is chosen and the defaults need one. UpdateCredentials then hides the local-password
        /// field and the PIN option.
        /// </summary>
        private Func<string> freshLocalPassword;
        private AccountServicesDefaults defaults;
        private readonly Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        private readonly Panel header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.White };
        private readonly Panel footer = new Panel { Name = "PieCuentaServicios", Dock = DockStyle.Bottom, Height = 94, BackColor = Color.FromArgb(244, 248, 252) };
        /// <summary>
        /// Because the flow runs right to left, the first button each page adds sits at the right
        /// edge. Each page adds its primary action first so it lands there. WrapContents lets a
        /// narrow footer wrap the buttons onto more rows, and LayoutFrame grows the footer to fit
        /// them.
        /// </summary>
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 44 };
        private readonly Label title = new Label { AutoSize = false, ForeColor = AccessStyle.Ink };
        private readonly Label step = new Label { Name = "PasoCuentaServicios", AutoSize = false, ForeColor = AccessStyle.Muted };
        private readonly Label status = new Label { Name = "EstadoCuentaServicios", AccessibleName = "Estado de tu cuenta y servicios", AutoSize = false, AutoEllipsis = true, ForeColor = AccessStyle.Ink };
        /// <summary>
        /// Ticks once per second while the challenge page shows and calls UpdateExpiry. ClearBody,
        /// Finish, close and dispose all stop it.
        /// </summary>
        private readonly Timer expiryTimer = new Timer { Interval = 1000 };
        private readonly ToolTip statusHelp = new ToolTip { AutoPopDelay = 15000, InitialDelay = 350 };
        private Control logo;
        private TableLayoutPanel stack, servicePage, accountPage, reportOptions, existingAccountNotice;
        private Label existingAccountMessage, passwordLabel, confirmationLabel, localPasswordLabel, pinLabel, expiresLabel, accountSummary;
        private ComboBox action, purpose;
        private TextBox email, branch, password, confirmation, localPassword, pin, code;
        private TextBox emergencyText;
        private CheckBox recovery, cloud, reports, transfers, cuts, daily, weekly, alerts, authorizePin;
        private NumericUpDown hour;
        private Button reportToggle, send, confirm;
        private AccountServicesPreparation prepared;
        /// <summary>
        /// mode is one of "register", "login" or "reset". UpdateCredentials derives it from the
        /// action combo, and BuildAccountPage uses it to pick the combo's initial index when pages
        /// are rebuilt.
        /// </summary>
        private string operationId, mode;
        /// <summary>
        /// These values repopulate the services page each time ShowEntry rebuilds it. Start
        /// replaces them with the submitted choices once a code has been requested, so a later
        /// "change selection" starts from what was actually sent.
        /// </summary>
        private EmailServicesSetupDraft entryChoices;
        private string entryEmail, entryBranch;
        private string[] emergencyCodes;
        /// <summary>
        /// Holds digests of emergency-code sets already shown in this window, so RememberCodes
        /// shows each set only once. ClearEmergencyCodes empties it.
        /// </summary>
        private readonly HashSet<string> shownEmergencyCodes = new HashSet<string>();
        /// <summary>
        /// Expiry time of the pending code, in Unix seconds.
        /// </summary>
        private long expires;
        /// <summary>
        /// hasResult turns true once a server result passes the checks in ShowResults or
        /// ShowBusinessChoice. From then on, skip and save-draft report ContinuedAfterPartial
        /// instead of writing a draft. finished makes Finish and Run one-shot.
        /// </summary>
        private bool busy, localReady, reportOptionsOpen, hasResult, finished;
        /// <summary>
        /// Guard against re-entry: LayoutFrame changes footer.Height, which raises footer.Resize,
        /// which calls LayoutFrame again.
        /// </summary>
        private bool layingOutFrame;
        private Page page = Page.Services;
        /// <summary>
        /// Handlers set this instead of calling Finish directly, because Finish returns early while
        /// busy. Run applies it in its finally block after SetBusy(false).
        /// </summary>
        private AccountServicesFinish? pendingFinish;

        /// <summary>True while an operation runs.</summary>
        public bool IsBusy => busy;
        /// <summary>
        /// Raised from SetBusy with the new state, but only while the form is not disposed or
        /// disposing.
        /// </summary>
        public event Action<bool> BusyChanged;
        /// <summary>
        /// Raised at most once, from Finish, after the secrets have been cleared.
        /// </summary>
        public event Action<AccountServicesFinish> Finished;

        /// <summary>Normal manual setup from Settings.</summary>
        public AccountServicesForm(AppServices services, IAccountServicesFlow flow, bool firstRun = false)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
            this.flow = flow ?? throw new ArgumentNullException(nameof(flow));
            this.firstRun = firstRun;
            // The host of this constructor handles local setup itself, so marking it ready keeps
            // EnsureLocalOnce from calling the null ensureLocal.
            localReady = true;
            defaults = flow.Defaults() ?? new AccountServicesDefaults();
            Initialize();
        }

        /// <summary>
        /// First-run constructor. The flow is created lazily, on the first Start, from flowFactory.
        /// localReady stays false, so the first skip, save or start runs ensureLocal exactly once.
        /// </summary>
        public AccountServicesForm(
            AppServices services,
            Func<IAccountServicesFlow> flowFactory,
            AccountServicesDefaults seed,
            Action<EmailServicesSetupDraft> ensureLocal,
            Func<string> freshLocalPassword = null)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
            this.flowFactory = flowFactory ?? throw new ArgumentNullException(nameof(flowFactory));
            this.ensureLocal = ensureLocal ?? throw new ArgumentNullException(nameof(ensureLocal));
            this.freshLocalPassword = freshLocalPassword;
            defaults = seed ?? new AccountServicesDefaults();
            firstRun = true;
            Initialize();
        }

        private void Initialize()
        {
            entryChoices = defaults.Choices;
            entryEmail = string.IsNullOrEmpty(defaults.BoundAccountId) ? entryChoices?.Email ?? defaults.Email ?? ""
                : !string.IsNullOrEmpty(defaults.BoundEmail) ? defaults.BoundEmail : defaults.Email ?? "";
            entryBranch = entryChoices?.Branch ?? defaults.Branch ?? "";
            // A "new-branch" purpose always starts on login. Otherwise only a first run without
            // cloud already configured starts on register. BuildAccountPage maps the result to
            // action index 0 (register) or 1 (login).
            mode = defaults.BranchPurpose == "new-branch"
                ? "login"
                : firstRun && !defaults.CloudConfigured ? "register" : "login";
            Name = "CuentaYServicios";
            Text = "Cuenta y servicios · RenveRen";
            Icon = UiTheme.AppIcon;
            Font = AccessStyle.Font(10);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(730, 620);
            MinimumSize = new Size(620, 490);
            StartPosition = FormStartPosition.CenterParent;
            title.Font = AccessStyle.Font(17, FontStyle.Bold);
            step.Font = AccessStyle.Font(9);
            header.Controls.Add(title);
            header.Controls.Add(step);
            logo = IntegratedLogo.Create(112, 38);
            header.Controls.Add(logo);
            footer.Controls.Add(status);
            footer.Controls.Add(actions);
            // Docking is laid out from the last-added control backwards, so header and footer
            // claim their edges before body fills what remains.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
            // Header and footer resizes, and buttons added to or removed from the footer, all call
            // LayoutFrame. The footer height therefore tracks how many rows the wrapped buttons
            // need.
            header.Resize += (s, e) => LayoutFrame();
            footer.Resize += (s, e) => LayoutFrame();
            // The status label truncates with an ellipsis, so the full text is copied to its
            // accessible description and tooltip on every change.
            status.TextChanged += (s, e) =>
            {
                status.AccessibleDescription = status.Text;
                statusHelp.SetToolTip(status, status.Text);
            };
            actions.ControlAdded += (s, e) => LayoutFrame();
            actions.ControlRemoved += (s, e) => LayoutFrame();
            expiryTimer.Tick += (s, e) => UpdateExpiry();
            // ShowEntry builds the first page before ApplyHostLayout sets the header size for a
            // top-level window or an embedded one.
            ShowEntry();
            ApplyHostLayout();
            // Embedded hosts enable autoscroll to make themselves fit important
            // wizard content. Keep this task form at its known size and constrain
            // only the body, preventing the permanent footer from being displaced.
            AutoScroll = false;
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (header != null) ApplyHostLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            ApplyHostLayout();
            // For a top-level window, the minimum and current size are clamped to the screen's
            // working area less 12 px, and the window is centered. On a 600×480 working area the
            // minimum becomes 588×468 and the window shrinks to fit. The minimum is lowered first
            // so it cannot block the smaller Size.
            if (TopLevel)
            {
                Rectangle work = Screen.FromControl(this).WorkingArea;
                MinimumSize = new Size(Math.Min(620, Math.Max(1, work.Width - 12)), Math.Min(490, Math.Max(1, work.Height - 12)));
                Size = new Size(Math.Min(Width, work.Width - 12), Math.Min(Height, work.Height - 12));
                Location = new Point(work.X + Math.Max(0, (work.Width - Width) / 2), work.Y + Math.Max(0, (work.Height - Height) / 2));
            }
            base.OnShown(e);
        }

        private void ApplyHostLayout()
        {
            // Embedded in a host: no minimum size, a 54 px header instead of 84, no logo, and a 13
            // pt title instead of 17 pt.
            bool embedded = !TopLevel;
            if (embedded) MinimumSize = Size.Empty;
            header.Height = embedded ? 54 : 84;
            logo.Visible = !embedded;
            title.Font = AccessStyle.Font(embedded ? 13 : 17, FontStyle.Bold);
            LayoutFrame();
        }

        /// <summary>Keeps any notice from overlapping the actions at any host size.</summary>
        private void LayoutFrame()
        {
            // Returns until the logo exists and while a layout is already running, because setting
            // footer.Height below raises footer.Resize.
            if (layingOutFrame || logo == null) return;
            layingOutFrame = true;
            try
            {
            bool embedded = !TopLevel;
            int headerWidth = Math.Max(1, header.ClientSize.Width - 36);
            // When top-level, the title keeps 130 px clear on the right for the logo, which is
            // pinned 18 px from the header's right edge.
            title.SetBounds(18, embedded ? 4 : 12, Math.Max(1, headerWidth - (embedded ? 0 : 130)), embedded ? 25 : 30);
            step.SetBounds(18, embedded ? 30 : 49, headerWidth, 21);
            logo.Location = new Point(Math.Max(18, header.ClientSize.Width - logo.Width - 18), 15);

            int availableWidth = Math.Max(1, footer.ClientSize.Width - 24);
            // The minimum is cleared first so the old minimum cannot hold the panel wider than the
            // new maximum when the footer narrows. Then both are pinned to availableWidth, so
            // GetPreferredSize measures wrapping at exactly that width.
            actions.MinimumSize = Size.Empty;
            actions.MaximumSize = new Size(availableWidth, 0);
            actions.MinimumSize = new Size(availableWidth, 0);
            // One row of buttons at least 40 px high plus 2 px margins above and below gives 44; a
            // wrapped second row roughly doubles that.
            int actionsHeight = Math.Max(44,
                actions.GetPreferredSize(new Size(availableWidth, 0)).Height);
            // The status area fits two lines of text. With a 17 px font, status is 38 and one
            // button row is 44, so the footer becomes 38 + 44 + 16 = 98 px.
            int statusHeight = Math.Max(35, status.Font.Height * 2 + 4);
            footer.Height = statusHeight + actionsHeight + 16;
            status.SetBounds(18, 4, Math.Max(1, footer.ClientSize.Width - 36), statusHeight);
            actions.SetBounds(12, statusHeight + 6, availableWidth, actionsHeight);
            }
            finally { layingOutFrame = false; }
        }

        private void Heading(string heading, string progress)
        {
            // Every page change also clears the status line and resets its color, so an error from
            // the previous page does not carry over.
            title.Text = heading;
            step.Text = progress;
            status.Text = "";
            status.ForeColor = AccessStyle.Ink;
        }

        private void ClearBody()
        {
            // Stopping the timer keeps UpdateExpiry off the controls disposed below. Every body
            // control is disposed, so fields pointing into the old page refer to disposed controls
            // until the next page reassigns them.
            expiryTimer.Stop();
            foreach (Control c in body.Controls.Cast<Control>().ToArray()) { body.Controls.Remove(c); c.Dispose(); }
            body.AutoScrollPosition = Point.Empty;
            stack = AccessStyle.Stack();
            // The page itself owns its vertical scroll, so keep it exactly
            // within the fixed form. Page-level adapters below use AutoSize
            // backgrounds instead of extra bands around an already scrollable page.
            stack.Padding = new Padding(18, 8, 18, 14);
            body.Controls.Add(stack);
        }

        private void Footer()
        {
            // The old Accept and Cancel buttons and the send/confirm references are dropped before
            // the buttons are disposed. UpdateExpiry relies on confirm being null or disposed to
            // skip its work.
            AcceptButton = null;
            CancelButton = null;
            send = null;
            confirm = null;
            foreach (Control c in actions.Controls.Cast<Control>().ToArray()) { actions.Controls.Remove(c); c.Dispose(); }
        }

        private Button FooterAction(string text, string name, Func<Task> handler, bool primary = false, int width = 145)
        {
            Button b = AccessStyle.Action(text);
            b.Name = name;
            b.AccessibleName = text;
            Size textSize = TextRenderer.MeasureText(text, b.Font);
            // The width is the larger of the requested width and the measured text plus padding
            // plus 20. For example, 150 px of text with 16 px of horizontal padding against a
            // requested 135 gives 186. The height is at least 40.
            b.Width = Math.Max(width, textSize.Width + b.Padding.Horizontal + 20);
            b.Height = Math.Max(40, textSize.Height + b.Padding.Vertical + 12);
            b.Margin = new Padding(4, 2, 4, 2);
            if (!primary) { b.BackColor = Color.FromArgb(232, 239, 245); b.ForeColor = Color.FromArgb(31, 64, 93); }
            // Every footer click goes through Run. That gives each action the busy lock, error
            // reporting in the status line and the pendingFinish handling.
            b.Click += async (s, e) => await Run(handler);
            actions.Controls.Add(b);
            return b;
        }

        // Inline disclosures (not child/modal windows). Expanding information
        // resizes normal page content and the page's own scroll container, so
        // permanent actions remain visually and visibly above the footer.
        private Button InlineAction(TableLayoutPanel container, string text, string name, Action handler)
        {
            Button button = new Button { Name = name, Text = text, AccessibleName = text, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = AccessStyle.Accent, BackColor = Color.White, Margin = new Padding(0, 3, 0, 8) };
            button.FlatAppearance.BorderSize = 0;
            // Measure the actual label text so the minimum size never clips
            // letters with larger or high-contrast fonts.
            button.Padding = new Padding(8, 3, 8, 3);
            // The minimum size is recomputed whenever the text or font changes. For example, the
            // report toggle switches between two captions of different lengths.
            Action fitText = () =>
            {
                Size textSize = TextRenderer.MeasureText(button.Text, button.Font);
                button.MinimumSize = new Size(textSize.Width + button.Padding.Horizontal + 12,
                    textSize.Height + button.Padding.Vertical + 8);
            };
            button.TextChanged += (s, e) => fitText();
            button.FontChanged += (s, e) => fitText();
            button.Click += (s, e) => { if (!busy) handler(); };
            container.Add(button);
            fitText();
            return button;
        }

        /// <summary>
        /// Adds a caption label named name + "Etiqueta" above the box. BuildAccountPage and
        /// UpdateOptions find that label by this name to show or hide it along with the box. Secret
        /// fields are capped at 128 characters and the others at 254.
        /// </summary>
        private TextBox Field(TableLayoutPanel container, string caption, string name, bool secret = false)
        {
            Label l = AccessStyle.Copy(caption, 10, true);
            l.Name = name + "Etiqueta";
            l.Margin = new Padding(0, 0, 0, 4);
            container.Add(l);
            TextBox t = new TextBox
            {
                Name = name,
                AccessibleName = caption,
                UseSystemPasswordChar = secret,
                MaxLength = secret ? 128 : 254,
                Dock = DockStyle.Top,
                Font = AccessStyle.Font(11),
                Margin = new Padding(0, 0, 0, 12)
            };
            container.Add(t);
            return t;
        }

        private CheckBox Choice(TableLayoutPanel container, string text, string name, bool selected)
        {
            CheckBox c = new CheckBox { Name = name, Text = text, AccessibleName = text, Checked = selected, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 6) };
            container.Add(c);
            return c;
        }

        // A touchable two-column service selector keeps the form compact.
        // Existing CheckBox names remain the automation/accessibility seam.
        private CheckBox ServiceCard(TableLayoutPanel grid, int index, string text, string name, bool selected)
        {
            Panel card = new Panel { Dock = DockStyle.Fill, Height = 62, Margin = new Padding(index % 2 == 0 ? 0 : 5, 0, index % 2 == 1 ? 0 : 5, 0), BorderStyle = BorderStyle.FixedSingle };
            CheckBox choice = new CheckBox { Name = name, Text = text, AccessibleName = text, Checked = selected, Dock = DockStyle.Fill, Padding = new Padding(9), AutoSize = false, Font = AccessStyle.Font(10, FontStyle.Bold), ForeColor = AccessStyle.Ink };
            Action paint = () => { card.BackColor = choice.Checked ? AccessStyle.Soft : Color.White; choice.BackColor = card.BackColor; };
            choice.CheckedChanged += (s, e) => { paint(); UpdateOptions(); };
            card.Controls.Add(choice);
            grid.Controls.Add(card, index % 2, index / 2);
            paint();
            return choice;
        }

        private void ShowEntry()
        {
            // Rebuilding the entry pages throws away any prepared plan and pending operation, so
            // changing the selection always needs a new code.
            ClearEntrySecrets();
            prepared = null;
            operationId = null;
            ClearBody();
            // These are nulled before ClearBody's replacements exist, so UpdateOptions returns
            // early instead of touching the controls disposed from the previous build.
            branch = null;
            reportToggle = null;
            reportOptions = null;
            transfers = null;
            purpose = null;
            servicePage = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty };
            servicePage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            stack.Add(servicePage);
            servicePage.Add(AccessStyle.Copy("Un correo para lo que elijas. Tus usuarios y PIN siguen funcionando sin internet.", 10, false));
            email = Field(servicePage, "Correo de tu cuenta compartida", "CorreoCuentaServicios");
            email.Text = entryEmail;
            // The email is locked only when an account id is bound and its bound email is
            // non-empty.
            email.ReadOnly = defaults.BoundAccountId != null && !string.IsNullOrEmpty(defaults.BoundEmail);
            if (email.ReadOnly) servicePage.Add(AccessStyle.Copy("Esta sucursal ya está vinculada al dueño indicado. Aquí autorizas sus servicios; el correo y el negocio se conservan.", 9, false));
            TableLayoutPanel cardsGrid = new TableLayoutPanel { ColumnCount = 2, RowCount = 2, Dock = DockStyle.Top, Height = 136, Margin = new Padding(0, 0, 0, 10) };
            for (int column = 0; column < 2; column++) { cardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); cardsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); }
            servicePage.Add(cardsGrid);
            recovery = ServiceCard(cardsGrid, 0, "Recuperar mi acceso", "ServiciosRecuperacion", entryChoices?.Recovery ?? false);
            // Cloud defaults to the draft value. Without a draft, it starts checked only when the
            // purpose is "new-branch".
            cloud = ServiceCard(cardsGrid, 1, "Respaldos en la nube", "ServiciosNube", entryChoices?.Cloud ?? defaults.BranchPurpose == "new-branch");
            reports = ServiceCard(cardsGrid, 2, "Informes por correo", "ServiciosInformes", entryChoices?.Reports ?? false);
            // Transfers default to the draft value. Without a draft, they start checked if already
            // configured or if the purpose is "new-branch".
            transfers = ServiceCard(cardsGrid, 3, "Traspasos entre sucursales", "ServiciosTraspasos", entryChoices?.Transfers ?? (defaults.TransfersConfigured || defaults.BranchPurpose == "new-branch"));
            servicePage.Add(AccessStyle.Copy("Para conectar locales, elige el negocio existente después de verificar tu cuenta. Los traspasos requieren vincular esta principal a nube.", 9, false));
            Label branchModeLabel = AccessStyle.Copy("¿Qué deseas conectar?", 10, true);
            branchModeLabel.Name = "TipoSucursalServiciosEtiqueta";
            servicePage.Add(branchModeLabel);
            purpose = new ComboBox { Name = "TipoSucursalServicios", AccessibleName = "Conectar esta sucursal", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 10) };
            purpose.Items.AddRange(new object[] { "Crear mi primer negocio o un negocio independiente", "Agregar una sucursal a un negocio existente" });
            string intent = entryChoices?.BranchPurpose ?? defaults.BranchPurpose;
            // "new-branch" maps to index 1 and "new-business" to 0. Any other value leaves no
            // selection (-1), which ReadEntry rejects while cloud needs a purpose.
            purpose.SelectedIndex = intent == "new-branch" ? 1 : intent == "new-business" ? 0 : -1;
            purpose.SelectedIndexChanged += (s, e) =>
            {
                // Choosing "add a branch" switches the account action to login, and clears a
                // branch name of "Principal" in any letter case. The disposed check covers the
                // combo left over from a previous build before BuildAccountPage replaces it.
                if (purpose.SelectedIndex == 1 && action != null && !action.IsDisposed) action.SelectedIndex = 1;
                if (purpose.SelectedIndex == 1 && branch != null && string.Equals(branch.Text, "Principal", StringComparison.OrdinalIgnoreCase))
                    branch.Clear();
            };
            servicePage.Add(purpose);
            branch = Field(servicePage, "Nombre de esta sucursal", "SucursalCuentaServicios");
            branch.MaxLength = 100;
            branch.Text = entryBranch;
            // Any non-null bound account id locks the branch name, even an empty one.
            branch.ReadOnly = defaults.BoundAccountId != null;
            reportToggle = InlineAction(servicePage, "Opciones de informes", "OpcionesInformesServicios", () =>
            {
                reportOptionsOpen = !reportOptionsOpen;
                UpdateOptions();
            });
            reportOptions = new TableLayoutPanel { Name = "PreferenciasInformesServicios", ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 8), BackColor = AccessStyle.Soft };
            reportOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            servicePage.Add(reportOptions);
            TableLayoutPanel reportChoices = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top };
            reportChoices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            reportChoices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cuts = new CheckBox { Name = "ServiciosCortes", Text = "Cada corte de caja", AutoSize = true, Checked = entryChoices?.Cuts ?? true };
            daily = new CheckBox { Name = "ServiciosDiario", Text = "Diario de todas las cajas", AutoSize = true, Checked = entryChoices?.Daily ?? true };
            weekly = new CheckBox { Name = "ServiciosSemanal", Text = "Acumulado semanal", AutoSize = true, Checked = entryChoices?.Weekly ?? false };
            alerts = new CheckBox { Name = "ServiciosAlertas", Text = "Alertas de inventario", AutoSize = true, Checked = entryChoices?.Alerts ?? true };
            reportChoices.Controls.Add(cuts, 0, 0); reportChoices.Controls.Add(daily, 1, 0); reportChoices.Controls.Add(weekly, 0, 1); reportChoices.Controls.Add(alerts, 1, 1);
            reportOptions.Add(reportChoices);
            FlowLayoutPanel hourRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 0) };
            hourRow.Controls.Add(new Label { Text = "Hora de envío", AutoSize = true, Margin = new Padding(0, 5, 10, 0) });
            // The send hour is limited to 0–23 and defaults to 8.
            hour = new NumericUpDown { Name = "HoraCuentaServicios", AccessibleName = "Hora de envío de informes", Minimum = 0, Maximum = 23, Value = entryChoices?.Hour ?? 8, Width = 68 };
            hourRow.Controls.Add(hour);
            reportOptions.Add(hourRow);
            servicePage.Add(AccessStyle.Copy("Cada producto, cliente y sucursal conserva sus datos separados. El respaldo local automático sigue disponible.", 10, false));
            if (!string.IsNullOrWhiteSpace(defaults.Summary))
                servicePage.Add(AccessStyle.Copy(defaults.Summary, 9, false));
            if (defaults.TransfersConfigured)
                servicePage.Add(AccessStyle.Copy("Los traspasos de esta sucursal ya están configurados. Desmarcar un servicio aquí no elimina su autorización anterior.", 9, false));
            BuildAccountPage();
            // Applies the visibility rules once, now that every control they touch exists, and
            // then shows the services page.
            UpdateOptions();
            ShowServices();
        }

        private void BuildAccountPage()
        {
            // Built inside the same stack as the services page and only hidden. Moving between
            // Services and Account keeps the typed values, and ShowChallenge's ClearBody disposes
            // both pages.
            accountPage = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty };
            accountPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            stack.Add(accountPage);
            accountSummary = AccessStyle.Copy("", 10, false);
            accountSummary.Name = "ResumenSeleccionServicios";
            accountPage.Add(accountSummary);
            action = new ComboBox { Name = "AccionCuentaServicios", AccessibleName = "Crear, iniciar sesión o recuperar contraseña", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 0, 0, 10) };
            // The item order defines the mode mapping used throughout: index 0 register, 1 login,
            // 2 reset.
            action.Items.AddRange(new object[] { string.IsNullOrEmpty(defaults.BoundAccountId) ? "Crear mi cuenta compartida" : "Activar cuenta compartida con este correo", "Ya tengo cuenta: iniciar sesión", "Recuperar mi contraseña compartida" });
            action.SelectedIndex = mode == "register" ? 0 : mode == "reset" ? 2 : 1;
            accountPage.Add(action);
            if (!string.IsNullOrEmpty(defaults.BoundAccountId))
                accountPage.Add(AccessStyle.Copy("Si antes usabas sólo la cuenta de respaldos de este producto, activa la cuenta compartida con el mismo correo del dueño. La verificación conserva su cuenta, negocio, sucursal y copias anteriores.", 10, false));
            // Hidden until Start gets a 409 while registering. Its two buttons then switch the
            // action to login or reset.
            existingAccountNotice = new TableLayoutPanel { Name = "AvisoCuentaExistenteServicios", ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 12), BackColor = Color.FromArgb(255, 246, 224), Visible = false };
            existingAccountNotice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            existingAccountMessage = AccessStyle.Copy("", 10, true);
            existingAccountMessage.Name = "MensajeCuentaExistenteServicios";
            existingAccountNotice.Add(existingAccountMessage);
            InlineAction(existingAccountNotice, "Iniciar sesión", "IniciarSesionCuentaExistenteServicios", () => SelectExistingAccountAction(1));
            InlineAction(existingAccountNotice, "Recuperar contraseña", "RecuperarCuentaExistenteServicios", () => SelectExistingAccountAction(2));
            accountPage.Add(existingAccountNotice);
            accountPage.Add(AccessStyle.Copy("Si ya la usas en otro punto de venta, inicia sesión. Una cuenta anterior sólo de respaldos se vincula al crear la cuenta compartida con ese correo.", 9, false));
            password = Field(accountPage, "Contraseña compartida", "PasswordGlobalServicios", true);
            // Single throws unless exactly one label of that name exists, so the caption must stay
            // unique within the account page.
            passwordLabel = accountPage.Controls.Find("PasswordGlobalServiciosEtiqueta", false).OfType<Label>().Single();
            confirmation = Field(accountPage, "Confirma la contraseña compartida", "ConfirmarPasswordGlobalServicios", true);
            confirmationLabel = accountPage.Controls.Find("ConfirmarPasswordGlobalServiciosEtiqueta", false).OfType<Label>().Single();
            localPassword = Field(accountPage, "Tu contraseña actual de este punto de venta", "PasswordLocalServicios", true);
            localPasswordLabel = accountPage.Controls.Find("PasswordLocalServiciosEtiqueta", false).OfType<Label>().Single();
            authorizePin = Choice(accountPage, "Autorizar con el PIN de un usuario autorizado", "UsarPinCuentaServicios", false);
            pin = Field(accountPage, "PIN para esta acción", "PinCuentaServicios", true);
            pinLabel = accountPage.Controls.Find("PinCuentaServiciosEtiqueta", false).OfType<Label>().Single();
            if (!string.IsNullOrWhiteSpace(defaults.CurrentRecoveryEmail))
                accountPage.Add(AccessStyle.Copy("Recuperación actual: " + defaults.CurrentRecoveryEmail + ". Cambiar un correo verificado requiere su procedimiento de cambio.", 9, false));
            if (!string.IsNullOrWhiteSpace(defaults.CurrentReportEmail))
                accountPage.Add(AccessStyle.Copy("Informes actuales: " + defaults.CurrentReportEmail + ". Se conservan y no se redirigen automáticamente.", 9, false));
            // The handlers are attached after the initial SelectedIndex is set, so they do not
            // fire during construction. UpdateCredentials is called explicitly at the end instead.
            action.SelectedIndexChanged += (s, e) => UpdateCredentials();
            authorizePin.CheckedChanged += (s, e) => UpdateCredentials();
            InlineAction(accountPage, "Olvidé mi contraseña", "RecuperarPasswordServicios", () => SelectExistingAccountAction(2));
            UpdateCredentials();
        }

        private void ShowServices()
        {
            page = Page.Services;
            servicePage.Visible = true;
            accountPage.Visible = false;
            Heading("Elige tus servicios", "Servicios / Cuenta / Código");
            Footer();
            Button next = FooterAction("Continuar", "ContinuarServicios", () =>
            {
                // A selection with no service makes ReadEntry return null. Throwing here lets Run
                // show the message in the status line instead of moving on.
                if (ReadEntry() == null)
                    throw new ArgumentException("Elige al menos un servicio o selecciona Omitir.");
                ShowAccount();
                return Task.CompletedTask;
            }, true, 135);
            FooterAction("Guardar para después", "GuardarBorradorServicios", SaveDraft, false, 165);
            SkipButton();
            AcceptButton = next;
            body.AutoScrollPosition = Point.Empty;
        }

        private void ShowAccount()
        {
            page = Page.Account;
            servicePage.Visible = false;
            accountPage.Visible = true;
            Heading("Tu cuenta compartida", "Servicios / Cuenta / Código");
            // Shows the email, plus " · branch" when a branch is filled in, from the services
            // page's current fields.
            accountSummary.Text = email.Text.Trim() + (string.IsNullOrWhiteSpace(branch.Text) ? "" : " · " + branch.Text.Trim());
            UpdateCredentials();
            Footer();
            send = FooterAction("Enviar código", "SolicitarCodigoServicios", Start, true, 145);
            FooterAction("Guardar para después", "GuardarBorradorServicios", SaveDraft, false, 165);
            SkipButton();
            FooterAction("Volver", "VolverServicios", () => { ShowServices(); return Task.CompletedTask; }, false, 88);
            AcceptButton = send;
            body.AutoScrollPosition = Point.Empty;
            password.Focus();
        }

        private void SkipButton()
        {
            // On first run, local setup runs once with no choices. A skip draft is written only
            // when no server result exists and the first-run constructor supplied ensureLocal.
            // Outside first run, closing saves nothing.
            Button skip = FooterAction(firstRun ? "Omitir" : "Cerrar", "CerrarCuentaServicios", () =>
            {
                if (firstRun)
                {
                    EnsureLocalOnce(null);
                    if (!hasResult && ensureLocal != null) PersistDraft(null);
                    pendingFinish = hasResult ? AccountServicesFinish.ContinuedAfterPartial
                        : AccountServicesFinish.SavedForLater;
                }
                else
                {
                    pendingFinish = hasResult ? AccountServicesFinish.ContinuedAfterPartial
                        : AccountServicesFinish.ClosedWithoutSaving;
                }
                return Task.CompletedTask;
            }, false, 88);
            CancelButton = skip;
        }

        private void SelectExistingAccountAction(int selected)
        {
            // Both passwords are cleared because the selected action changes what the password
            // field means. Setting SelectedIndex fires UpdateCredentials, which shows or hides the
            // confirmation field.
            password.Clear();
            confirmation.Clear();
            action.SelectedIndex = selected;
            existingAccountNotice.Visible = false;
            status.ForeColor = AccessStyle.Ink;
            status.Text = selected == 1
                ? "Escribe la contraseña de tu cuenta compartida para solicitar el código de inicio de sesión."
                : "Elige y confirma una nueva contraseña compartida. Sólo cambiará después de verificar el código recibido.";
            body.ScrollControlIntoView(password);
            password.Focus();
        }

        private void UpdateOptions()
        {
            if (reports == null || branch == null || reportToggle == null || reportOptions == null) return;
            // Transfers need the cloud connection, so selecting them keeps cloud on.
            if (transfers != null && transfers.Checked && !cloud.Checked) cloud.Checked = true;
            cloud.Enabled = transfers == null || !transfers.Checked;
            if (purpose != null)
            {
                // The branch-purpose question only appears when cloud is chosen and not yet
                // configured, matching the condition under which ReadEntry requires an answer.
                purpose.Visible = cloud.Checked && !defaults.CloudConfigured;
                Control label = servicePage.Controls
                    .Find("TipoSucursalServiciosEtiqueta", false).FirstOrDefault();
                if (label != null) label.Visible = purpose.Visible;
            }
            // A branch name is asked for when cloud or reports are chosen. The report options
            // panel shows only when reports are chosen and the toggle is open.
            bool branchNeeded = cloud.Checked || reports.Checked;
            branch.Visible = branchNeeded;
            Control branchLabel = servicePage.Controls
                .Find("SucursalCuentaServiciosEtiqueta", false).FirstOrDefault();
            if (branchLabel != null) branchLabel.Visible = branchNeeded;
            reportToggle.Enabled = reports.Checked;
            reportToggle.Text = reportOptionsOpen ? "Ocultar opciones de informes" : "Opciones de informes";
            reportOptions.Visible = reports.Checked && reportOptionsOpen;
        }

        private void UpdateCredentials()
        {
            if (action == null || confirmation == null || localPassword == null || pin == null) return;
            mode = action.SelectedIndex == 0 ? "register" : action.SelectedIndex == 2 ? "reset" : "login";
            // A first-run account whose local password is generated here has
            // no existing authorizer yet, so no PIN is collected for it.
            bool firstRunAccount = firstRun && ensureLocal != null
                && freshLocalPassword != null;
            authorizePin.Visible = !firstRunAccount;
            if (firstRunAccount && authorizePin.Checked) authorizePin.Checked = false;
            bool createOrReset = mode != "login";
            confirmation.Visible = confirmationLabel.Visible = createOrReset;
            passwordLabel.Text = createOrReset ? "Nueva contraseña compartida (mínimo 12 caracteres)" : "Tu contraseña compartida";
            // The local password is shown only when recovery is chosen, the defaults need one, and
            // no generated password will replace it.
            bool showLocalPassword = recovery != null && recovery.Checked && defaults.NeedsLocalPassword
                && (!firstRun || freshLocalPassword == null);
            localPassword.Visible = localPasswordLabel.Visible = showLocalPassword;
            // Hidden credential fields are emptied so values typed while they were visible are not
            // submitted.
            if (!showLocalPassword) localPassword.Clear();
            pin.Visible = pinLabel.Visible = authorizePin != null && authorizePin.Checked;
            if (!pin.Visible) pin.Clear();
        }

        private EmailServicesSetupDraft ReadEntry()
        {
            // Returns null when no service is chosen. Callers treat that as "nothing to do" and
            // throw their own message.
            if (!recovery.Checked && !cloud.Checked && !reports.Checked
                && (transfers == null || !transfers.Checked)) return null;
            if (cloud.Checked && !defaults.CloudConfigured && purpose.SelectedIndex < 0)
                throw new ArgumentException("Elige si crearás un negocio o agregarás una sucursal al existente.");
            // Only cuts, daily and weekly count here; alerts alone do not satisfy the report-type
            // check.
            if (reports.Checked && !cuts.Checked && !daily.Checked && !weekly.Checked)
                throw new ArgumentException("Elige al menos un tipo de informe o desmarca Informes por correo.");
            // Each report flag is ANDed with reports.Checked, so unchecking reports sends all four
            // as false even though the sub-boxes keep their state. The purpose is null without
            // cloud and "existing" when cloud is configured; otherwise it comes from the combo.
            // For example, cloud chosen, not configured, combo index 1 gives "new-branch".
            return new EmailServicesSetupDraft(email.Text, branch.Text,
                recovery.Checked, cloud.Checked, reports.Checked && cuts.Checked,
                reports.Checked && daily.Checked, reports.Checked && weekly.Checked,
                reports.Checked && alerts.Checked, (int)hour.Value, transfers != null && transfers.Checked,
                !cloud.Checked ? null : defaults.CloudConfigured ? "existing"
                    : purpose.SelectedIndex == 1 ? "new-branch" : "new-business");
        }

        private void EnsureLocalOnce(EmailServicesSetupDraft choices)
        {
            // localReady is set only after ensureLocal returns. If ensureLocal throws, the next
            // attempt calls it again.
            if (!localReady) { ensureLocal(choices); localReady = true; }
        }

        private void InitializeFlow()
        {
            if (flow != null) return;
            IAccountServicesFlow created = flowFactory()
                ?? throw new InvalidOperationException("No se pudo preparar la cuenta. Puedes continuar y configurarla después.");
            AccountServicesDefaults loaded = created.Defaults() ?? new AccountServicesDefaults();
            // Never retain or release a partially-initialized dependency. The
            // caller may retry the setup step with a fresh factory call.
            flow = created;
            defaults = loaded;
            // The newly loaded defaults may change NeedsLocalPassword, so the credential fields
            // are recomputed.
            UpdateCredentials();
        }

        private async Task Start()
        {
            EmailServicesSetupDraft choices = ReadEntry() ?? throw new ArgumentException("Elige un servicio o selecciona Omitir.");
            // Credentials are read before EnsureLocalOnce and InitializeFlow, because
            // InitializeFlow's UpdateCredentials can hide and clear the local-password box.
            string sharedPassword = password.Text;
            string confirmationText = mode == "login" ? null : confirmation.Text;
            // Validation messages from CloudAccountValidation are reworded from "backups
            // account/password" to "shared account/password" before Run displays them.
            try { CloudAccountValidation.Validate(mode, choices.Email, sharedPassword, confirmationText); }
            catch (ArgumentException ex) { throw new ArgumentException(ex.Message.Replace("cuenta de respaldos", "cuenta compartida").Replace("contraseña de respaldos", "contraseña compartida")); }
            string requestedMode = mode;
            string localValue = localPassword.Text;
            string pinValue = authorizePin.Checked ? pin.Text : "";
            EnsureLocalOnce(choices);
            InitializeFlow();
            // With a generated local password available on first run, recovery uses the generated
            // value instead of anything typed.
            if (choices.Recovery && defaults.NeedsLocalPassword && firstRun && freshLocalPassword != null)
            {
                localValue = freshLocalPassword();
            }
            AccountServicesPreparation next = flow.Prepare(choices, localValue ?? "", pinValue);
            // The plan and its hash must both be present before any code is requested.
            if (next?.Plan == null || string.IsNullOrEmpty(next.PlanHash))
                throw new InvalidOperationException("No se pudo preparar tu selección. Vuelve a intentarlo.");
            CloudReply result;
            try { result = await flow.Start(next, requestedMode, sharedPassword, confirmationText); }
            catch (CloudRequestException ex) when (requestedMode == "register" && ex.StatusCode == 409)
            {
                // Creating an account for an existing owner: offer login or
                // password recovery instead.
                if (!IsDisposed && !Disposing)
                {
                    // The failed register attempt leaves no pending operation: the expiry is reset
                    // and the passwords are cleared. The exception is rethrown so Run still shows
                    // its message.
                    prepared = null; operationId = null; expires = 0; expiryTimer.Stop();
                    password.Clear(); confirmation.Clear();
                    existingAccountMessage.Text = ex.Message;
                    existingAccountNotice.Visible = true;
                    body.ScrollControlIntoView(existingAccountNotice);
                }
                throw;
            }
            // If the form was closed while the request ran, the reply is dropped without touching
            // disposed controls.
            if (IsDisposed || Disposing) return;
            // A code counts as requested only when the state is "challenge-requested" and
            // OperationId is a GUID in "N" format: 32 hex digits with no hyphens.
            if (result == null || result.State != "challenge-requested" || !Guid.TryParseExact(result.OperationId, "N", out _))
                throw new InvalidOperationException(result?.Message ?? "No se solicitó un código. Revisa el correo, la contraseña y la opción de cuenta.");
            // The ten-minute fallback applies only when the server returned no expiry.
            prepared = next;
            operationId = result.OperationId;
            // For example, with no server expiry and the current time at 1,000,000 s, expires
            // becomes 1,000,600.
            expires = result.Expires > 0 ? result.Expires
                : DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds();
            entryChoices = choices;
            entryEmail = choices.Email;
            entryBranch = choices.Branch;
            // Passwords, local password and PIN are wiped as soon as the code is requested; only
            // the prepared plan and the operation id remain.
            ClearEntrySecrets();
            ShowChallenge(result.Message);
        }

        private string SelectedSummary()
        {
            ServicesPlan plan = prepared.Plan;
            List<string> parts = new List<string>();
            if (plan.Transfers) parts.Add("traspasos entre sucursales");
            if (plan.Recovery) parts.Add("recuperar el acceso local");
            if (plan.Cloud) parts.Add("respaldo en la nube");
            if (plan.Reports) parts.Add("informes por correo");
            return plan.Email + (string.IsNullOrEmpty(plan.Branch) ? "" : " · " + plan.Branch) + "\n" + string.Join(", ", parts) + ".";
        }

        private void ShowChallenge(string notice)
        {
            ClearBody();
            page = Page.Challenge;
            Heading("Verifica tu correo", "Servicios / Cuenta / Código");
            Label summary = AccessStyle.Copy(SelectedSummary(), 11, true);
            summary.Name = "ResumenAutorizacionServicios";
            stack.Add(summary);
            stack.Add(AccessStyle.Copy("Escribe los seis números recibidos. El código autoriza sólo esta selección; cambiarla requiere uno nuevo.", 10, false));
            if (!string.IsNullOrWhiteSpace(notice)) stack.Add(AccessStyle.Copy(notice, 9, false));
            code = Field(stack, "Código de seis dígitos", "CodigoCuentaServicios");
            code.MaxLength = 6; code.TextAlign = HorizontalAlignment.Center; code.Font = AccessStyle.Font(18);
            expiresLabel = AccessStyle.Copy("", 10, false);
            expiresLabel.Name = "VigenciaCodigoServicios";
            stack.Add(expiresLabel);
            Footer();
            confirm = FooterAction("Verificar", "ConfirmarCodigoServicios", Confirm, true, 135);
            FooterAction("Guardar para después", "GuardarBorradorServicios", SaveDraft, false, 165);
            // Going back through ShowEntry discards prepared and operationId, so the old code can
            // no longer be confirmed.
            FooterAction("Cambiar selección", "RevisarSeleccionServicios", () => { ShowEntry(); return Task.CompletedTask; }, false, 135);
            Button skip = FooterAction("Después", "CerrarCuentaServicios", () =>
            {
                // Before any result, "later" on first run reports InitialSkipped, and reports
                // ClosedWithoutSaving otherwise. Unlike the skip on the earlier pages, it writes
                // no draft.
                pendingFinish = hasResult ? AccountServicesFinish.ContinuedAfterPartial
                    : firstRun ? AccountServicesFinish.InitialSkipped : AccountServicesFinish.ClosedWithoutSaving;
                return Task.CompletedTask;
            }, false, 88);
            CancelButton = skip; AcceptButton = confirm;
            expiryTimer.Start(); UpdateExpiry(); code.Focus();
        }

        private void UpdateExpiry()
        {
            if (page != Page.Challenge || expiresLabel == null || expiresLabel.IsDisposed ||
                confirm == null || confirm.IsDisposed) return;
            // For example, 125 seconds remaining shows "Vence en 2:05". At zero the message asks
            // for a new selection and Verificar stays disabled. Run's finally block calls this
            // too, so the button is re-enabled only once the operation has ended.
            long remaining = Math.Max(0, expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            expiresLabel.Text = remaining == 0 ? "La solicitud venció. Cambia la selección para solicitar un código nuevo." : "Vence en " + (remaining / 60) + ":" + (remaining % 60).ToString("00", CultureInfo.InvariantCulture) + ". Revisa también Correo no deseado.";
            confirm.Enabled = !busy && remaining > 0;
        }

        private async Task Confirm()
        {
            string otp = (code.Text ?? "").Trim();
            // Accepts exactly six ASCII digits after trimming; other digit characters and spaces
            // inside the code are rejected.
            if (otp.Length != 6 || otp.Any(c => c < '0' || c > '9')) throw new ArgumentException("Escribe los seis números del código recibido.");
            // The code is confirmed against the plan and operation it was requested for. Both must
            // still exist, because ShowEntry and results pages clear them.
            AccountServicesPreparation approved = prepared; string id = operationId;
            if (approved == null || string.IsNullOrEmpty(id)) throw new InvalidOperationException("Vuelve a preparar tu selección para solicitar un código.");
            AccountServicesResult result = await flow.Confirm(approved, id, otp);
            if (!IsDisposed && !Disposing) ShowResults(approved, result);
        }

        private void ShowResults(AccountServicesPreparation approved, AccountServicesResult result)
        {
            // A stale or mismatched response is never authoritative UI state.
            if (result == null || result.Email != approved.Email || result.SetupId != approved.SetupId)
                throw new InvalidOperationException("La respuesta no corresponde a la cuenta y selección preparadas. No se confirma la configuración.");
            // Confirm the complete server-processed selection before any local
            // or external artifact is presented as complete. Cloud is explicit
            // too: an account-only success must never imply a backup.
            if (result.Recovery == null || result.Reports == null || result.Cloud == null ||
                result.Recovery.Requested != approved.Plan.Recovery ||
                result.Reports.Requested != approved.Plan.Reports ||
                result.Cloud.Requested != approved.Plan.Cloud)
                throw new InvalidOperationException("La respuesta no confirma exactamente los servicios elegidos. No se da por terminada la configuración.");
            // Transfers are checked separately, and only when the plan asked for them. The reply
            // must then carry a transfers result marked as requested.
            if (approved.Plan.Transfers)
            {
                if (result.Transfers == null || !result.Transfers.Requested)
                    throw new InvalidOperationException("Falta el resultado de traspasos de esta selección.");
            }
            // Present the reviewable business/branch choice only after the
            // authoritative server result identifies cloud's two-step state.
            if (result.NeedsBranchSelection)
            {
                ShowBusinessChoice(approved, result);
                return;
            }
            // mode is reset to login so that a later ShowEntry, through BuildAccountPage, starts
            // the action combo on sign-in.
            hasResult = true; mode = "login"; ClearEntrySecrets();
            RememberCodes(result.EmergencyCodes);
            ClearBody();
            // The operation's code has been used, so its id is dropped.
            page = Page.Results; operationId = null;
            Heading(result.Complete ? "Tu cuenta está lista" : "Revisa cada servicio", "Resultado de la configuración");
            stack.Add(AccessStyle.Copy(result.Email, 10, true));
            if (!string.IsNullOrEmpty(result.BusinessName))
                stack.Add(AccessStyle.Copy("Negocio: " + result.BusinessName + "\nSucursal: " + result.BranchName + "\nConfiguración de esta computadora principal.", 11, true));
            Outcome("Recuperación de acceso", "ResultadoRecuperacion", result.Recovery);
            Outcome("Informes por correo", "ResultadoInformes", result.Reports);
            Outcome("Respaldo en la nube", "ResultadoNube", result.Cloud);
            if (result.Transfers != null) Outcome("Traspasos entre sucursales", "ResultadoTraspasos", result.Transfers);
            // This note is added only when cloud was requested and reported complete.
            if (result.Cloud.Requested && result.Cloud.Complete)
                stack.Add(AccessStyle.Copy("Nube configurada. El avance y la fecha de una copia confirmada se consultan en Respaldos y nube; configurar la cuenta no confirma una subida.", 9, false));
            InlineEmergencyCodes();
            Footer();
            if (emergencyCodes != null && emergencyCodes.Length > 0) status.Text = "Guarda tus códigos de emergencia antes de finalizar.";
            // Retry is offered only for an incomplete result that allows it. The retried reply
            // goes through the same checks against the same approved plan.
            if (!result.Complete && result.CanRetry)
                FooterAction("Reintentar pendientes", "ReintentarServicios", async () =>
                {
                    AccountServicesResult retried = await flow.Retry(approved);
                    if (!IsDisposed && !Disposing) ShowResults(approved, retried);
                }, true, 175);
            Button done = FooterAction(result.Complete ? "Listo" : "Continuar después", "CerrarCuentaServicios", () =>
            {
                pendingFinish = result.Complete ? AccountServicesFinish.Completed
                    : AccountServicesFinish.ContinuedAfterPartial;
                return Task.CompletedTask;
            }, result.Complete, 160);
            if (!result.Complete)
                FooterAction("Verificar de nuevo", "ReverificarServicios", () =>
                {
                    // Reloads the defaults so the rebuilt entry pages reflect what the server
                    // already configured, then starts over, which requires a new code.
                    defaults = flow.Defaults() ?? defaults;
                    ShowEntry();
                    return Task.CompletedTask;
                }, false, 155);
            // "Done" is both the Enter and the Esc action, so either key ends the wizard with the
            // matching outcome.
            AcceptButton = done; CancelButton = done;
        }

        private void ShowBusinessChoice(AccountServicesPreparation approved, AccountServicesResult result)
        {
            // Picking a business needs the branch-capable flow interface. Otherwise the error
            // reaches the status line through Run.
            IAccountBranchServicesFlow branchFlow = flow as IAccountBranchServicesFlow
                ?? throw new InvalidOperationException("Actualiza el asistente para elegir el negocio de esta sucursal.");
            hasResult = true; mode = "login"; ClearEntrySecrets();
            ClearBody();
            page = Page.Results; operationId = null;
            Heading("Elige el negocio de esta sucursal", "Cuenta verificada / Sucursal / Resumen");
            stack.Add(AccessStyle.Copy("Cuenta verificada: " + result.Email, 11, true));
            stack.Add(AccessStyle.Copy("Sucursal nueva: " + approved.Plan.Branch + ". Esta computadora será su principal. Crear una sucursal no restaura ni combina bases de otros locales.", 10, false));
            ComboBox list = new ComboBox { Name = "NegocioExistenteServicios", AccessibleName = "Negocio de esta sucursal", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Margin = new Padding(0, 10, 0, 12) };
            // Branches are grouped by BusinessId, giving one entry per business, named after the
            // first branch's business.
            foreach (IGrouping<string, CloudBranch> group in result.Branches.GroupBy(x => x.BusinessId))
                list.Items.Add(new BusinessItem { Id = group.Key, Name = group.First().Business });
            // Creating a new business is offered only once the server has
            // confirmed the list of existing ones.
            if (result.BusinessListConfirmed && approved.Plan.BranchPurpose == "new-business")
                list.Items.Add(new BusinessItem { Name = approved.Plan.Business });
            stack.Add(list);
            if (result.BusinessListConfirmed && result.Branches.Count == 0)
                stack.Add(AccessStyle.Copy(approved.Plan.BranchPurpose == "new-branch"
                    ? "No hay negocios disponibles de RenveRen en esta cuenta. Revisa la cuenta o configura primero el negocio de la primera sucursal."
                    : "No se encontró un negocio existente en la lista consultada. Revisa el resultado antes de crear uno.", 10, false));
            stack.Add(AccessStyle.Copy(result.Cloud.Message ?? "Selecciona el negocio correcto. Escribir el mismo nombre no enlaza sucursales automáticamente.", 9, false));
            Label summary = AccessStyle.Copy("Selecciona el negocio para revisar el resumen.", 11, true);
            stack.Add(summary);
            CheckBox accept = Choice(stack, "Confirmo el negocio y la sucursal de esta computadora", "ConfirmarSucursalServicios", false);
            Footer();
            Button apply = FooterAction("Autorizar sucursal", "AplicarSucursalServicios", async () =>
            {
                BusinessItem selected = list.SelectedItem as BusinessItem;
                if (selected == null || !accept.Checked) throw new ArgumentException("Selecciona el negocio y confirma esta sucursal.");
                // A null Id asks the flow to create the business named in the plan. The reply
                // re-enters ShowResults, which may finish or ask again.
                AccountServicesResult bound = await branchFlow.SelectBusiness(approved, selected.Id, selected.Id == null);
                if (!IsDisposed && !Disposing) ShowResults(approved, bound);
            }, true, 170);
            Action refreshSummary = () =>
            {
                BusinessItem item = list.SelectedItem as BusinessItem;
                summary.Text = item == null ? "Selecciona el negocio para revisar el resumen."
                    : "Negocio: " + item.Name + "\nSucursal nueva: " + approved.Plan.Branch + "\nFunción de este equipo: principal";
                // Applying needs both a business and the confirmation tick.
                apply.Enabled = item != null && accept.Checked;
            };
            // Changing the business unticks the confirmation, so the tick always refers to the
            // business currently shown in the summary.
            list.SelectedIndexChanged += (s, e) => { accept.Checked = false; refreshSummary(); };
            accept.CheckedChanged += (s, e) => refreshSummary(); refreshSummary();
            FooterAction("Volver a consultar", "ConsultarNegociosServicios", async () =>
            {
                AccountServicesResult refreshed = await flow.Retry(approved);
                if (!IsDisposed && !Disposing) ShowResults(approved, refreshed);
            }, false, 165);
            FooterAction("Cambiar selección", "CambiarSucursalServicios", () => { ShowEntry(); return Task.CompletedTask; }, false, 145);
            FooterAction("Configurar después", "CerrarCuentaServicios", () =>
            {
                pendingFinish = AccountServicesFinish.ContinuedAfterPartial;
                return Task.CompletedTask;
            }, false, 150);
        }

        private void Outcome(string caption, string name, AccountServiceResult result)
        {
            // "No solicitado" if not requested, "Configurado" if complete, "Pendiente" if the
            // state is "pendiente", otherwise "Requiere atención". The color follows: green for
            // complete, amber for requested but incomplete, muted for not requested.
            string label = !result.Requested ? "No solicitado" : result.Complete ? "Configurado" : result.State == "pendiente" ? "Pendiente" : "Requiere atención";
            Label row = AccessStyle.Copy(caption + ": " + label + (string.IsNullOrWhiteSpace(result.Message) ? "" : "\n" + result.Message), 10, false);
            row.Name = name; row.AccessibleName = caption + ": " + label; row.Margin = new Padding(0, 0, 0, 10);
            row.ForeColor = result.Requested && result.Complete ? Color.FromArgb(22, 101, 52) : result.Requested ? Color.FromArgb(130, 82, 12) : AccessStyle.Muted;
            stack.Add(row);
        }

        private void RememberCodes(string[] values)
        {
            // The whole set is identified by a digest of the codes joined with newlines. If the
            // same set arrives again, from a retry or a repeated reply, it is ignored and not
            // shown again.
            if (values == null || values.Length == 0) return;
            string digest = ServicesPlan.Digest(string.Join("\n", values));
            // Never re-display one-time recovery secrets after navigation,
            // retry, or an idempotent result. The first display is unavoidable.
            if (!shownEmergencyCodes.Add(digest)) return;
            // The previous array's contents are overwritten before it is replaced, so a superseded
            // set does not linger in memory.
            if (emergencyCodes != null) Array.Clear(emergencyCodes, 0, emergencyCodes.Length);
            emergencyCodes = values.ToArray();
        }

        private void InlineEmergencyCodes()
        {
            if (emergencyCodes == null || emergencyCodes.Length == 0) return;
            TableLayoutPanel panel = new TableLayoutPanel { Name = "EmergenciaInlineServicios", ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(12), BackColor = AccessStyle.Soft };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            stack.Add(panel);
            panel.Add(AccessStyle.Copy("Guarda tus códigos de emergencia", 11, true));
            panel.Add(AccessStyle.Copy("Permiten recuperar tu acceso sin internet. Cada código sirve una vez. Guárdalos en un lugar seguro fuera de esta computadora.", 9, false));
            List<string> rows = new List<string>();
            // Two codes per row, separated by five spaces. With eight codes there are four rows
            // and the box is 4 × 21 + 12 = 96 px high; an odd last code sits alone.
            for (int i = 0; i < emergencyCodes.Length; i += 2)
                rows.Add(emergencyCodes[i] + (i + 1 < emergencyCodes.Length ? "     " + emergencyCodes[i + 1] : ""));
            emergencyText = new TextBox { Name = "CodigosEmergenciaServicios", AccessibleName = "Códigos de emergencia", Multiline = true, ReadOnly = true, Dock = DockStyle.Top, Height = Math.Max(50, rows.Count * 21 + 12), Font = new Font("Consolas", 10), Text = string.Join(Environment.NewLine, rows), ScrollBars = ScrollBars.Horizontal, WordWrap = false };
            panel.Add(emergencyText);
            InlineAction(panel, "Copiar códigos", "CopiarCodigosServicios", () =>
            {
                // If the clipboard cannot be set, the user is told to copy the codes from the box
                // by hand.
                try { Clipboard.SetText(emergencyText.Text); status.Text = "Códigos copiados. Guárdalos en un lugar seguro."; }
                catch { status.Text = "Selecciona y copia los códigos del recuadro."; }
            });
        }

        private Task SaveDraft()
        {
            // Once a server result exists, saving only finishes with ContinuedAfterPartial and
            // writes no draft.
            if (hasResult)
            {
                // A server result already exists; do not overwrite it with a draft.
                pendingFinish = AccountServicesFinish.ContinuedAfterPartial;
                return Task.CompletedTask;
            }
            // On the services or account page the live controls are read. On the challenge page
            // the choices stored by Start are used.
            EmailServicesSetupDraft choices = page == Page.Services || page == Page.Account
                ? ReadEntry() : entryChoices;
            if (choices == null) throw new ArgumentException("Elige un servicio o selecciona Omitir.");
            EnsureLocalOnce(choices);
            PersistDraft(choices);
            pendingFinish = AccountServicesFinish.SavedForLater;
            return Task.CompletedTask;
        }

        private void PersistDraft(EmailServicesSetupDraft choices)
        {
            // A missing service object is the only valid “skip” draft state.
            if (services.Config == null) throw new InvalidOperationException("No se pudo guardar la selección. Puedes continuar y configurarla después.");
            services.Config.GuardarVarios(new Dictionary<string, string>
            {
                ["inicio.servicios.eleccion"] = choices == null ? "omitido" : "configurar",
                ["inicio.servicios.estado"] = choices == null ? "omitido" : "pendiente",
                ["inicio.servicios.correo-borrador"] = choices?.Email ?? "",
                ["inicio.servicios.sucursal-borrador"] = choices?.Branch ?? "",
                ["inicio.servicios.recuperacion"] = choices?.Recovery == true ? "1" : "0",
                ["inicio.servicios.nube"] = choices?.Cloud == true ? "1" : "0",
                ["inicio.servicios.cortes"] = choices?.Cuts == true ? "1" : "0",
                ["inicio.servicios.diario"] = choices?.Daily == true ? "1" : "0",
                ["inicio.servicios.semanal"] = choices?.Weekly == true ? "1" : "0",
                ["inicio.servicios.alertas"] = choices?.Alerts == true ? "1" : "0",
                ["inicio.servicios.traspasos"] = choices?.Transfers == true ? "1" : "0",
                ["inicio.servicios.tipo-sucursal"] = choices?.BranchPurpose ?? "",
                ["inicio.servicios.hora"] = (choices?.Hour ?? 8).ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// While busy, the whole body and footer are disabled, which blocks every button and field
        /// until the operation ends.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            if (!IsDisposed && !Disposing)
            {
                body.Enabled = !value; footer.Enabled = !value; UseWaitCursor = value;
                BusyChanged?.Invoke(value);
            }
        }

        private async Task Run(Func<Task> operation)
        {
            // Calls are ignored while another operation runs, after the wizard has finished, or
            // once the form is disposed.
            if (busy || finished || IsDisposed) return;
            try { SetBusy(true); status.ForeColor = AccessStyle.Ink; status.Text = "Procesando…"; await operation(); }
            catch (Exception ex)
            {
                if (!IsDisposed && !Disposing)
                {
                    status.ForeColor = Color.FromArgb(158, 36, 28);
                    // Messages of argument and invalid-operation errors are shown as written,
                    // since this form throws them with user-facing text. Any other error gets a
                    // generic message.
                    status.Text = ex is ArgumentException || ex is InvalidOperationException
                        ? ex.Message : "No se pudo completar la operación. Tu información local se conserva; puedes volver a intentar.";
                }
            }
            finally
            {
                // busy is cleared before the pending finish is applied, because Finish returns
                // early while busy. The pending value is taken and nulled before Finish runs, so
                // it is applied only once.
                SetBusy(false); if (!IsDisposed && !Disposing) UpdateExpiry();
                if (pendingFinish.HasValue && !IsDisposed && !Disposing)
                {
                    AccountServicesFinish value = pendingFinish.Value;
                    pendingFinish = null;
                    Finish(value);
                }
            }
        }

        private void Finish(AccountServicesFinish result)
        {
            // One-shot: after the first call, both Run and Finish return early.
            if (busy || finished) return;
            finished = true;
            expiryTimer.Stop();
            // Secrets and emergency codes are wiped before Finished is raised. In a top-level
            // window, only Completed closes with OK; every other outcome closes with Cancel.
            ClearEntrySecrets();
            ClearEmergencyCodes();
            prepared = null; operationId = null;
            Finished?.Invoke(result);
            if (TopLevel && !IsDisposed && !Disposing)
            {
                DialogResult = result == AccountServicesFinish.Completed
                    ? DialogResult.OK : DialogResult.Cancel;
                Close();
            }
        }

        private void ClearEntrySecrets()
        {
            // Boxes may be null or already disposed depending on which pages were built, so each
            // is checked before clearing.
            foreach (TextBox item in new[] { password, confirmation, localPassword, pin, code })
                if (item != null && !item.IsDisposed) item.Clear();
        }

        private void ClearEmergencyCodes()
        {
            if (emergencyText != null && !emergencyText.IsDisposed) emergencyText.Clear();
            // The array is overwritten before the reference is dropped. The shown-set record is
            // reset for this window as well.
            if (emergencyCodes != null) Array.Clear(emergencyCodes, 0, emergencyCodes.Length);
            emergencyCodes = null;
            // A later request for the same operation legitimately receives
            // its original one-time secrets again. Reset only for this window.
            shownEmergencyCodes.Clear();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is refused while an operation runs, so the running request cannot act on a
            // closed form.
            if (busy)
            {
                e.Cancel = true;
                status.Text = "Espera a que termine esta operación antes de cerrar.";
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Any way of closing wipes the entered secrets, the emergency codes and the pending
            // operation.
            expiryTimer.Stop(); ClearEntrySecrets(); ClearEmergencyCodes(); prepared = null; operationId = null;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and tooltip are owned here and disposed. The delegates supplied by the
                // caller are only released.
                expiryTimer.Stop(); ClearEntrySecrets(); ClearEmergencyCodes();
                expiryTimer.Dispose(); statusHelp.Dispose();
                prepared = null; operationId = null;
                flowFactory = null; ensureLocal = null; freshLocalPassword = null;
                // Do not dispose the caller-owned flow.
                flow = null;
            }
            base.Dispose(disposing);
        }
    }
}
