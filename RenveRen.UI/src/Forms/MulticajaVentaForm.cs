/*
 * Runs a point-of-sale window for a register that works against a server through a Client, with
 * the ticket in progress held in a Draft that is written to the local "ticket.json" after nearly
 * every change. Each button goes through Safe, which runs one operation at a time using the busy
 * flag and turns exceptions into warning boxes. A one-second timer shows the scale weight and
 * polls server status, and it reruns the product search when the server revision changes. A charge
 * or suspend first stores the outgoing request in Draft.Pending with a fresh operation id and
 * saves it, then sends it. If sending fails, the code asks the server for a receipt of that
 * operation to decide whether the pending request can be dropped. Login must come first, because
 * most actions refuse to run while userId is 0.
 */
#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS8622
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenveRen.App.Multicaja;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using RenveRen.Printing;
using RenveRen.Services;

namespace RenveRen.UI.Forms
{
    public sealed class MulticajaVentaForm : Form
    {
        /// <summary>
        /// The ticket being built, saved whole to disk. User 0 means no owner yet, Pending is a
        /// request sent or about to be sent whose outcome is not yet known, and Last is the most
        /// recent confirmed sale response, kept for reprinting.
        /// </summary>
        public sealed class Draft
        {
            public int User { get; set; }
            /// <summary>
            /// Set only when the ticket was recovered from the shared list. It is sent as PendingId
            /// with the sale, and it stops the ticket from being suspended again.
            /// </summary>
            public int? SharedId { get; set; }
            public decimal Discount { get; set; }
            public List<VentaLinea> Lines { get; set; } = new List<VentaLinea>();
            public Request Pending { get; set; }
            public Response Last { get; set; }
        }
        private readonly Client client;
        private readonly Connection connection;
        /// <summary>
        /// Replaced with a new instance after a confirmed sale, a successful suspend or a recovered
        /// shared ticket; edited in place otherwise.
        /// </summary>
        private Draft draft;
        /// <summary>
        /// A value of 0 means no open box or no logged-in session; the actions check these values
        /// before calling the server.
        /// </summary>
        private int box, userId;
        /// <summary>
        /// busy is owned by Safe, polling stops Poll calls from overlapping, and closing marks a
        /// deliberate close so the busy check in FormClosing and later poll updates are skipped.
        /// </summary>
        private bool busy, polling, closing;
        /// <summary>
        /// Last revision reported by the status call; it starts as null, so the first successful
        /// poll differs from it and triggers a search.
        /// </summary>
        private string revision;
        private readonly TextBox user = new TextBox { Width = 155 }, password = new TextBox { Width = 155, UseSystemPasswordChar = true }, search = new TextBox { Width = 350 };
        /// <summary>
        /// Three decimals and a minimum of 0.001 allow fractional amounts to be typed; for piece
        /// products, Add rejects values that are not whole.
        /// </summary>
        private readonly NumericUpDown quantity = new NumericUpDown { Width = 80, Minimum = 0.001M, Maximum = 99999, DecimalPlaces = 3, Value = 1M };
        private readonly ComboBox printer = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label status = new Label { AutoSize = true, Text = "Inicia sesión con un usuario del servidor." }, total = new Label { AutoSize = true, Font = new Font("Segoe UI", 20, FontStyle.Bold), Text = "$0.00" };
        private readonly DataGridView products = Grid(), cart = Grid();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly MulticajaBascula scale = new MulticajaBascula();
        private readonly Label weight = new Label { AutoSize = true, Padding = new Padding(5, 8, 0, 0) };
        public MulticajaVentaForm(Connection connection)
        {
            // A draft left from an earlier run, including a pending charge, is restored here so it
            // can be finished or recovered after a restart.
            this.connection = connection; client = new Client(connection); draft = LocalState.Read<Draft>("ticket.json") ?? new Draft();
            Text = "RenveRen · " + connection.Name; Icon = UiTheme.AppIcon; Width = 1140; Height = 760; MinimumSize = new Size(960, 650); StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(241, 246, 253);
            // Eight rows from top to bottom: login, status text, search tools, the two grids (the
            // only row that stretches), printer, total and checkout, shared tickets and scale, and
            // other operations.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 8 };
            foreach (int height in new[] { 55, 45, 42 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); foreach (int height in new[] { 48, 55, 48, 48 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(layout);
            var login = Row(); login.Controls.Add(new Label { Text = "Usuario", AutoSize = true }); login.Controls.Add(user); login.Controls.Add(new Label { Text = "Contraseña", AutoSize = true }); login.Controls.Add(password);
            AddButton(login, "Entrar", Login); AddButton(login, "Reconectar", Reconnect); AddButton(login, "Abrir caja", OpenBox);
            AddButton(login, "Corte", Cut); layout.Controls.Add(login, 0, 0); layout.Controls.Add(status, 0, 1);
            var tools = Row(); tools.Controls.Add(search); tools.Controls.Add(quantity); AddButton(tools, "Buscar", Search); AddButton(tools, "Agregar", Add); AddButton(tools, "Quitar", Remove);
            layout.Controls.Add(tools, 0, 2);
            // Enter searches, and if exactly one product comes back (as with a scanned barcode) it
            // adds that product at once. Both steps run inside a single Safe call, so busy covers
            // the whole sequence.
            search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await Safe(async () => { await Search(); if (products.DataSource is List<Producto> found && found.Count == 1) await Add(); }); } };
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48)); split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            split.Controls.Add(products, 0, 0); split.Controls.Add(cart, 1, 0); layout.Controls.Add(split, 0, 3);
            products.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await Safe(Add); };
            // The printer list is read only once, when the form is built; the first printer found
            // is preselected.
            foreach (var item in new ThermalTicketPrinter().ListarImpresoras()) printer.Items.Add(item); if (printer.Items.Count > 0) printer.SelectedIndex = 0;
            var paper = Row(); paper.Controls.Add(new Label { Text = "Impresora de esta caja", AutoSize = true }); paper.Controls.Add(printer); AddButton(paper, "Reimprimir último ticket", PrintLast); layout.Controls.Add(paper, 0, 4);
            // Setting closing before Close makes FormClosing skip its busy check, since this
            // button itself runs inside Safe while busy is true.
            var finish = Row(); finish.Controls.Add(total); AddButton(finish, "Cobrar / recuperar cobro", Checkout); AddButton(finish, "Guardar y salir", () => { closing = true; Close(); return Task.CompletedTask; }); layout.Controls.Add(finish, 0, 5);
            var shared = Row(); AddButton(shared, "Suspender / recuperar guardado", Suspend); AddButton(shared, "Tickets compartidos", SharedTickets);
            AddButton(shared, "Báscula", () => { scale.Configure(this); return Task.CompletedTask; }); shared.Controls.Add(weight); layout.Controls.Add(shared, 0, 6);
            var operations = Row(); AddButton(operations, "Traspasos", () => { MessageBox.Show(this, "Los traspasos entre sucursales se administran desde la computadora principal. Esta caja puede seguir vendiendo normalmente.", "Traspasos entre sucursales", MessageBoxButtons.OK, MessageBoxIcon.Information); return Task.CompletedTask; });
            AddButton(operations, "Novedades", () => { using var form = new WhatsNewForm(); form.ShowDialog(this); return Task.CompletedTask; });
            AddButton(operations, "Preparar red", async () => { using (var network = new MulticajaNetworkForm(false)) { if (network.ShowDialog(this) != DialogResult.OK) return; } await Reconnect(); });
            AddButton(operations, "Devoluciones", ReturnTicket); AddButton(operations, "Actualizaciones", UpdateTerminal);
            AddButton(operations, "Centro de soporte", () => { Process.Start(new ProcessStartInfo("https://soporte.example/ayuda/") { UseShellExecute = true }); return Task.CompletedTask; });
            layout.Controls.Add(operations, 0, 7); UiTheme.EstiloGrid(products); UiTheme.EstiloGrid(cart);
            RefreshCart(); scale.Start();
            // On closing, the form refuses to close while an operation is running, unless the
            // close is deliberate. It saves the draft, and if saving throws it cancels the close
            // and resets closing so the ticket is not lost. Errors from the background update
            // check are ignored.
            timer.Tick += async (_, __) => { weight.Text = scale.Display; await Poll(); }; timer.Start(); FormClosing += (_, e) => { if (busy && !closing) { e.Cancel = true; MessageBox.Show(this, "Espera a que termine la operación en curso."); return; } try { Save(); closing = true; timer.Stop(); } catch (Exception exception) { closing = false; e.Cancel = true; MessageBox.Show(this, "No se pudo guardar el ticket: " + exception.Message); } }; Shown += async (_, __) => { try { await UpdateCoordinator.BackgroundCheck(); } catch { } }; FormClosed += (_, __) => { timer.Dispose(); scale.Dispose(); };
        }
        private static DataGridView Grid() => new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, BackgroundColor = Color.White };
        private static FlowLayoutPanel Row() => new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        /// <summary>
        /// Every button action is wrapped in Safe, so clicks made while another action runs are
        /// dropped and errors appear as message boxes.
        /// </summary>
        private void AddButton(FlowLayoutPanel row, string text, Func<Task> action) { var b = new Button { Text = text, AutoSize = true, Height = 36 }; UiTheme.EstiloBoton(b, Color.FromArgb(54, 113, 187)); b.Font = new Font("Segoe UI", 10, FontStyle.Bold); b.Height = 34; row.Controls.Add(b); b.Click += async (_, __) => await Safe(action); }
        /// <summary>
        /// A second action is ignored rather than queued while busy is true. The finally block
        /// always clears busy, even when the action throws.
        /// </summary>
        private async Task Safe(Func<Task> action) { if (busy) return; busy = true; try { await action(); } catch (Exception e) { MessageBox.Show(this, e.Message, "Multicaja", MessageBoxButtons.OK, MessageBoxIcon.Warning); } finally { busy = false; } }
        /// <summary>
        /// The blocking client call runs on the thread pool so the window stays responsive.
        /// Exceptions come back to the caller when it awaits the task.
        /// </summary>
        private Task<Response> Send(Request request) => Task.Run(() => client.Send(request));
        /// <summary>
        /// Finds servers on the network, picks the one whose fingerprint matches the saved
        /// connection, and updates and saves its host. It does not log in again, so an expired
        /// session still needs Entrar.
        /// </summary>
        private async Task Reconnect() { var found = (await Task.Run(Client.Find)).FirstOrDefault(x => Wire.EqualsSecret(x.Fingerprint, connection.Fingerprint)); if (found == null) throw new InvalidOperationException("No se encuentra el servidor vinculado. Comprueba que esté encendido y que ambos equipos estén en la misma red privada."); connection.Host = found.Address; LocalState.Save("connection.json", connection); status.Text = "Servidor encontrado. Entra de nuevo si tu sesión venció."; }
        private async Task Login()
        {
            // The session and box are reset before the call, so a failed login leaves the form
            // with no session instead of the old one.
            userId = 0; box = 0; var result = await Send(new Request { Action = "login", Name = user.Text, Password = password.Text });
            password.Clear(); userId = result.UserId;
            // The box id comes from the status call; a missing box leaves it at 0, which means no
            // register is open.
            var state = await Send(new Request { Action="status" }); box = state.Box?.Id ?? 0;
            status.Text = "Conectada · " + result.Name + (box > 0 ? " · Caja abierta" : " · Abre tu caja");
            // An empty draft that belongs to someone else is replaced by a fresh one for this
            // user. A draft that has lines or a pending request keeps its owner, and the check
            // below then refuses to continue.
            if (draft.Pending == null && draft.Lines.Count == 0 && draft.User != userId)
            {
                draft = new Draft { User = userId };
                Save();
            }
            if (draft.User != 0 && draft.User != userId) throw new InvalidOperationException("Hay un ticket guardado de otro cajero. Entra con ese usuario para terminarlo.");
            await Search(); await UpdateTotal();
        }
        /// <summary>
        /// An owner of 0 counts as anyone's draft; any other owner must match the logged-in user.
        /// </summary>
        private void RequireSession() { if (userId == 0) throw new InvalidOperationException("Inicia sesión primero."); if (draft.User != 0 && draft.User != userId) throw new InvalidOperationException("El ticket guardado pertenece a otro cajero."); }
        /// <summary>
        /// Editing is blocked while a charge is pending, so the cart stays the same as the request
        /// already sent.
        /// </summary>
        private void RequireEditable() { RequireSession(); if (draft.Pending != null) throw new InvalidOperationException("Primero recupera el resultado del cobro pendiente."); }
        private async Task OpenBox()
        {
            // PromptAmount returns null when cancelled, and then nothing is sent.
            RequireSession(); var amount = PromptAmount("Fondo inicial de caja", 0); if (!amount.HasValue) return;
            var r = await Send(new Request { Action = "open", Amount = amount.Value }); box = r.Box.Id; status.Text = "Conectada · Caja abierta";
        }
        /// <summary>
        /// Binds the server results to the grid and hides every column except name, sale price and
        /// stock.
        /// </summary>
        private async Task Search() { RequireSession(); var r = await Send(new Request { Action = "search", Search = search.Text }); products.DataSource = r.Products; foreach (DataGridViewColumn column in products.Columns) column.Visible = column.Name == "Nombre" || column.Name == "PrecioVenta" || column.Name == "Existencia"; }
        private async Task Add()
        {
            // The product used is the selected row of the results grid; with no selection the
            // method does nothing.
            RequireEditable(); if (!(products.CurrentRow?.DataBoundItem is Producto p)) return;
            decimal amount = quantity.Value;
            // For bulk products the weighing dialog replaces the typed quantity. It gets the
            // current scale reading plus a function for live readings, and returns kilos.
            if (string.Equals(p.Unidad, "granel", StringComparison.OrdinalIgnoreCase))
            {
                using (var peso = new PesoGranelForm(p.Nombre, p.PrecioVenta, scale.Peso, () => scale.Peso)) { if (peso.ShowDialog(this) != DialogResult.OK) return; amount = peso.Kilos; }
            }
            // For a piece product, a quantity such as 1.5 throws, while 2 passes because it equals
            // its truncated value.
            if (p.Unidad != "granel" && quantity.Value != decimal.Truncate(quantity.Value)) throw new InvalidOperationException("Para productos por pieza captura una cantidad entera.");
            // Adding a product already in the cart adds to its quantity (2 plus 3 gives 5) and
            // sets both prices again to the current sale price.
            var line = draft.Lines.Find(x => x.ProductoId == p.Id); if (line != null) { line.Cantidad += amount; line.PrecioUnitario = p.PrecioVenta; line.PrecioNormal = p.PrecioVenta; }
            else draft.Lines.Add(new VentaLinea
            {
                ProductoId = p.Id,
                Nombre = p.Nombre,
                CodigoBarras = p.CodigoBarras,
                Unidad = p.Unidad,
                Cantidad = amount,
                PrecioUnitario = p.PrecioVenta,
                PrecioNormal = p.PrecioVenta,
                PrecioMayoreo = p.PrecioMayoreo
            });
            // The first added line claims the draft for this user. The draft is saved before the
            // server quote, so a failed quote does not lose the line.
            draft.User = userId; Save(); RefreshCart(); await UpdateTotal(); search.SelectAll(); search.Focus();
        }
        /// <summary>
        /// Once the last line is removed, the shared-ticket link and the general discount are
        /// cleared, so an empty draft starts clean.
        /// </summary>
        private async Task Remove() { RequireEditable(); if (cart.CurrentRow?.DataBoundItem is VentaLinea line) draft.Lines.Remove(line); if (draft.Lines.Count == 0) { draft.SharedId=null; draft.Discount=0; } Save(); RefreshCart(); await UpdateTotal(); }
        /// <summary>
        /// The grid is bound to a copy of the list. The local subtotal is shown at once and is
        /// replaced when UpdateTotal gets the server quote.
        /// </summary>
        private void RefreshCart() { cart.DataSource = null; cart.DataSource = draft.Lines.ToList(); foreach (DataGridViewColumn c in cart.Columns) { c.Visible = c.Name == "Nombre" || c.Name == "Cantidad" || c.Name == "PrecioUnitario" || c.Name == "Importe"; c.FillWeight = c.Name == "Nombre" ? 220 : 90; if (c.Name == "PrecioUnitario") c.HeaderText = "Precio"; if (c.Name == "PrecioUnitario" || c.Name == "Importe") c.DefaultCellStyle.Format = "C2"; } total.Text = "Subtotal " + draft.Lines.Sum(x => x.Importe).ToString("C2"); }
        private async Task UpdateTotal()
        {
            // With no session the local subtotal stays on screen; otherwise the label shows the
            // Change value of the server quote.
            if (userId == 0) return; var quote = await Send(new Request { Action = "quote", Lines = draft.Lines, Discount = draft.Discount }); total.Text = quote.Change.ToString("C2");
        }
        private async Task Checkout()
        {
            RequireSession();
            // A pending suspend is finished by Suspend instead of being charged.
            if (draft.Pending?.Action == "pending-save") { await Suspend(); return; }
            if (draft.Pending == null)
            {
                // A new charge needs lines and an open box. The payment dialog works from the
                // server quote, not from the local subtotal.
                if (draft.Lines.Count == 0) throw new InvalidOperationException("Agrega productos al ticket."); if (box == 0) throw new InvalidOperationException("Abre tu caja antes de cobrar.");
                var quote = await Send(new Request { Action = "quote", Lines = draft.Lines, Discount = draft.Discount });
                // The lines are deep-copied by encoding and decoding them, so the request does not
                // change later. The new operation id lets the server recognise a resent charge.
                using (var pay = new CobroForm(quote.Change)) { if (pay.ShowDialog(this) != DialogResult.OK) return; draft.Pending = new Request { Action = "sale", Box = box, PendingId=draft.SharedId, Operation = Guid.NewGuid().ToString("N"), Lines = Wire.Decode<List<VentaLinea>>(Wire.Encode(draft.Lines)), Discount = draft.Discount, Payments = pay.Pagos }; }
                // The pending request is written to disk before it is sent, so a crash or lost
                // reply still leaves it to recover.
                Save();
            }
            // When the charge was already pending, this point is reached directly and the same
            // request, with the same operation id, is sent again.
            Save(); Response result;
            try { result = await Send(draft.Pending); }
            catch (InvalidOperationException)
            {
                // After an InvalidOperationException, a copy of the pending request is sent as
                // "receipt". If the server shows no sale for it, the pending request is dropped so
                // the cashier can edit and try again. The original error is rethrown either way.
                var state = Wire.Decode<Request>(Wire.Encode(draft.Pending)); state.Action = "receipt";
                var recovery = await Send(state);
                if (recovery.Sale == null) { draft.Pending = null; Save(); }
                throw;
            }
            // A confirmed sale starts a new draft for the same cashier and keeps only Last, which
            // PrintLast uses.
            draft = new Draft { User = userId, Last = result };
            LocalState.Save("ticket.json", draft); RefreshCart(); await UpdateTotal();
            MessageBox.Show(this, "Venta confirmada: " + result.Sale.Folio + "\nCambio: " + result.Change.ToString("C2"));
            // The print prompt is offered only when a printer is selected.
            if (printer.SelectedItem != null && MessageBox.Show(this, "¿Imprimir ticket?", "Venta confirmada", MessageBoxButtons.YesNo) == DialogResult.Yes) await PrintLast();
        }
        private async Task UpdateTerminal()
        {
            // Updating requires an empty ticket with nothing pending.
            RequireSession(); if (draft.Lines.Count > 0 || draft.Pending != null) throw new InvalidOperationException("Termina o comparte tu ticket antes de actualizar.");
            await Send(new Request { Action = "update-check" });
            // The dialog is given the update client and a flag that is true when the install is
            // not portable.
            using (var form = new ActualizacionesForm(UpdateCoordinator.Client, !Data.AppPaths.EsPortable)) { if (form.ShowDialog(this) != DialogResult.OK) return; }
            await Send(new Request { Action = "update-check" });
            // Portable installs stop after the dialog. Others save the draft and hand installation
            // to UpdateCoordinator, with a callback that backs up the local database if it exists.
            if (Data.AppPaths.EsPortable) return;
            Save(); UpdateCoordinator.Install(this, path => { Directory.CreateDirectory(path); if (File.Exists(Data.AppPaths.DatabasePath)) new BackupService(Data.AppPaths.DatabasePath).CrearRespaldo(path); }, () => closing = true);
        }
        private async Task ReturnTicket()
        {
            RequireSession(); if (draft.Pending != null) throw new InvalidOperationException("Recupera primero la operación pendiente.");
            // A small dialog asks for the folio and a reason; the sale is looked up only after OK.
            var form = new Form { Text = "Devolver ticket completo", ClientSize = new Size(500, 225), StartPosition = FormStartPosition.CenterParent };
            using (form) {
            var folio = new TextBox { Left = 25, Top = 45, Width = 445 }; var reason = new TextBox { Left = 25, Top = 112, Width = 445, MaxLength = 500 };
            form.Controls.AddRange(new Control[]{new Label{Text="Folio del ticket",Left=25,Top=20,Width=440}, folio, new Label{Text="Motivo de devolución",Left=25,Top=87,Width=440}, reason});
            var button = new Button { Text = "Consultar ticket", Left = 250, Top = 165, Width = 220, Height = 35, DialogResult = DialogResult.OK }; form.Controls.Add(button); form.AcceptButton = button;
            if (form.ShowDialog(this) != DialogResult.OK) return;
            var sale = await Send(new Request { Action = "return-get", Search = folio.Text.Trim() });
            // A sale whose state is "cancelada" has already been returned, and the flow stops
            // before any refund is recorded.
            if (sale.Sale.Estado == "cancelada") { MessageBox.Show(this, "Este ticket ya fue devuelto. No entregues dinero otra vez."); return; }
            if (MessageBox.Show(this, "Ticket " + sale.Sale.Folio + " · " + sale.Sale.Total.ToString("C2") + "\nSe devolverá el ticket completo y se reintegrará el inventario.\n¿Registrar la devolución?", "Devolución", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The server reply either carries a refund split by payment method or only a Name
            // message, which is shown instead.
            try { var done = await Send(new Request { Action = "return-sale", SaleId = sale.Sale.Id, Box = box, Name = reason.Text }); MessageBox.Show(this, done.Refund == null ? done.Name : "Devolución registrada. Efectivo: " + done.Refund.Efectivo.ToString("C2") + "\nTarjeta: " + done.Refund.Tarjeta.ToString("C2") + " · Transferencia: " + done.Refund.Transferencia.ToString("C2") + "\nLos reembolsos de tarjeta y transferencia se realizan por separado."); }
            catch (IOException) { throw new InvalidOperationException("Se perdió la respuesta. Consulta de nuevo este folio antes de entregar dinero; no repitas el reembolso sin verificarlo."); }
            }
        }
        private async Task Suspend()
        {
            // Only a pending suspend may be resumed here; a pending charge must be recovered
            // through Checkout first.
            RequireSession(); if (draft.Pending != null && draft.Pending.Action != "pending-save") throw new InvalidOperationException("Recupera primero el cobro pendiente.");
            // A ticket recovered from the shared list cannot be suspended again.
            if (draft.SharedId.HasValue) throw new InvalidOperationException("Este ticket ya está compartido. Termínalo aquí; no se creará otra copia.");
            if (draft.Pending == null)
            {
                if (draft.Lines.Count == 0) throw new InvalidOperationException("Agrega productos al ticket.");
                await UpdateTotal();
                // Like a charge, the suspend request gets a new operation id and a deep copy of
                // the lines, and it is saved before it is sent.
                draft.Pending = new Request { Action = "pending-save", Operation = Guid.NewGuid().ToString("N"), Lines = Wire.Decode<List<VentaLinea>>(Wire.Encode(draft.Lines)), Discount = draft.Discount };
                Save();
            }
            Save();
            Response result;
            try { result = await Send(draft.Pending); }
            catch (InvalidOperationException)
            {
                // Recovery asks "pending-receipt". A SavedPendingId of 0 means the server did not
                // store it, so the pending request is cleared and the error rethrown; otherwise
                // the recovered result is used as success.
                var state = Wire.Decode<Request>(Wire.Encode(draft.Pending)); state.Action = "pending-receipt";
                result = await Send(state); if (result.SavedPendingId == 0) { draft.Pending = null; Save(); throw; }
            }
            // After a successful suspend the cart is emptied but Last is kept, and the status
            // shows the shared ticket number.
            draft = new Draft { User = userId, Last = draft.Last }; LocalState.Save("ticket.json", draft); RefreshCart(); status.Text = "Ticket compartido #" + result.SavedPendingId + " · Disponible en las otras cajas";
        }
        private async Task SharedTickets()
        {
            // Recovering a shared ticket needs an empty, editable cart.
            RequireEditable(); if (draft.Lines.Count > 0) throw new InvalidOperationException("Termina o suspende el ticket actual antes de recuperar otro.");
            var list = await Send(new Request { Action = "pending-list" });
            var form = new Form { Text = "Tickets compartidos", Size = new Size(760, 450), StartPosition = FormStartPosition.CenterParent };
            using (form) {
            // The columns are fixed by hand, so only id, cashier, line count, total and date
            // appear, with two headers renamed.
            var grid = Grid(); grid.AutoGenerateColumns = false; foreach (string name in new[] { "Id", "UsuarioNombre", "Partidas", "Total", "Fecha" }) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, DataPropertyName = name, HeaderText = name == "UsuarioNombre" ? "Atendió" : name == "Id" ? "Ticket" : name }); grid.DataSource = list.Tickets;
            form.Controls.Add(grid); var open = new Button { Text = "Recuperar ticket seleccionado", Dock = DockStyle.Bottom, Height = 45, DialogResult = DialogResult.OK }; form.Controls.Add(open);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            if (!(grid.CurrentRow?.DataBoundItem is Pendiente selected)) return;
            var pending = await Send(new Request { Action = "pending-get", PendingId = selected.Id });
            // The recovered ticket becomes this cashier's draft and keeps SharedId. The sale later
            // sends that id as PendingId, and suspending the ticket again is refused.
            var retrieved = new Draft { User = userId, SharedId = selected.Id, Discount = pending.PendingTicket.DescuentoGeneral, Lines = pending.PendingTicket.Lineas, Last = draft.Last };
            // The recovered draft is written to disk before it replaces the current one.
            LocalState.Save("ticket.json", retrieved); draft = retrieved; RefreshCart(); await UpdateTotal();
            }
        }
        /// <summary>
        /// Reprints Last.Ticket on the selected printer. It runs synchronously and returns a
        /// completed task so it fits the button signature.
        /// </summary>
        private Task PrintLast() { RequireSession(); if (draft.Last?.Ticket == null) throw new InvalidOperationException("Aún no hay un ticket confirmado en esta caja."); if (printer.SelectedItem == null) throw new InvalidOperationException("Selecciona la impresora de esta computadora."); new ThermalTicketPrinter().Imprimir(draft.Last.Ticket, printer.SelectedItem.ToString()); return Task.CompletedTask; }
        private async Task Cut()
        {
            // A cut needs an empty ticket. The prompt title shows the expected cash from the
            // server summary, and the cashier types the counted amount.
            RequireSession(); if (draft.Lines.Count > 0 || draft.Pending != null) throw new InvalidOperationException("Termina el ticket antes de hacer corte.");
            var summary = await Send(new Request { Action = "summary", Box = box });
            var counted = PromptAmount("Corte · Efectivo esperado " + summary.Summary.EfectivoEsperado.ToString("C2"), 0); if (!counted.HasValue) return;
            // After closing, box returns to 0, so charges are refused until a new box is opened.
            await Send(new Request { Action = "close", Box = box, Amount = counted.Value }); box = 0; status.Text = "Corte guardado · Caja cerrada";
        }
        private async Task Poll()
        {
            // Polling is skipped while closing, while another poll is running, during a user
            // operation or without a session.
            if (closing || polling || busy || userId == 0) return;
            // closing is checked again after the await because the form may have started closing
            // meanwhile. A new revision reruns the search only if no user operation started during
            // the call.
            polling = true; try { var response = await Send(new Request { Action = "status" }); if (closing) return; box = response.Box?.Id ?? 0; status.Text = "Conectada al servidor · " + (box > 0 ? "Caja abierta" : "Caja cerrada") + (draft.Pending != null ? " · Cobro por recuperar" : ""); if (response.Revision != revision) { revision = response.Revision; if (!busy) await Search(); } }
            catch { if (!closing) status.Text = "Sin conexión o sesión vencida · Tu ticket sigue guardado · No vuelvas a cobrar si hay un cobro pendiente"; }
            finally { polling = false; }
        }
        private void Save() => LocalState.Save("ticket.json", draft);
        /// <summary>
        /// Shows a modal amount prompt with two decimals and returns null when cancelled. The value
        /// is limited to the range of the NumericUpDown, 0 to 99,999,999.
        /// </summary>
        private decimal? PromptAmount(string title, decimal value)
        {
            var form = new Form { Text = title, ClientSize = new Size(490, 140), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
            using (form) {
            var amount = new NumericUpDown { DecimalPlaces = 2, Maximum = 99999999, Value = value, Left = 25, Top = 25, Width = 430 }; var accept = new Button { Text = "Confirmar", DialogResult = DialogResult.OK, Left = 170, Top = 80, Width = 140 }; var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 320, Top = 80, Width = 140 }; form.Controls.AddRange(new Control[] { amount, accept, cancel }); form.AcceptButton = accept; form.CancelButton = cancel; return form.ShowDialog(this) == DialogResult.OK ? amount.Value : (decimal?)null;
            }
        }
    }
}
#pragma warning restore CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS8622
