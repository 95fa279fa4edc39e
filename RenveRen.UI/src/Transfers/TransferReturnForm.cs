/*
 * Lets the receiving branch send received goods back to the origin as a new return transfer. Rows
 * come from options.Returnable, keeping only entries with something left to return, and
 * AssignQuantity edits them in place while the grid is bound directly to the list. ReturnAsync
 * needs both return and send permissions and a reason. It also checks that the original transfer
 * was received by the current branch and business and is not itself a return. It then validates
 * quantities again, asks for confirmation and submits. busy blocks a second submission and closing
 * the form while the call runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;
namespace RenveRen.UI.Transfers;

public sealed class TransferReturnForm:Form
{
/// <summary>
/// operationId is fixed for the form's lifetime, so a retry after an error reuses it.
/// </summary>
private readonly ITransferReturnWorkspace workspace; private readonly TransferReply options; private readonly Func<string,bool> confirm; private readonly string operationId;
private readonly List<ReturnRow> lines;private readonly DataGridView grid;private readonly NumericUpDown quantity;private readonly TextBox reason;private readonly Label message;private bool busy;
public TransferReturnForm(ITransferReturnWorkspace workspace,TransferReply options,Func<string,bool>? confirm=null){
operationId=Guid.NewGuid().ToString("N");grid=TransferUi.Grid("LineasDevolucion");quantity=new NumericUpDown{Name="CantidadDevolver",Minimum=0,Maximum=1000000,DecimalPlaces=3,Width=130};reason=new TextBox{Name="MotivoDevolucion",AccessibleName="Motivo de la devolución",Multiline=true,Height=55,MaxLength=1000,Dock=DockStyle.Top};message=TransferUi.Copy("",10,false);
// This check runs before any layout is built, so a missing Transfer or Returnable list makes the
// constructor throw.
this.workspace=workspace;this.options=options;this.confirm=confirm??(x=>TransferUi.Confirm(this,x));if(options?.Transfer==null||options.Returnable==null)throw new ArgumentException("Falta consultar el envío original y las cantidades recibidas.");TransferUi.Setup(this,"Devolver mercancía recibida",1080,720);Name="DevolucionTraspaso";
lines=options.Returnable.Where(x=>x.Available>0).Select(x=>new ReturnRow{Source=x}).ToList();var layout=new TableLayoutPanel();layout.Dock=DockStyle.Fill;layout.Padding=new Padding(22);layout.ColumnCount=1;layout.RowCount=7;for(var i=0;i<7;i++)layout.RowStyles.Add(new RowStyle(i==2?SizeType.Percent:SizeType.AutoSize,i==2?100F:0));Controls.Add(layout);
TransferDocument transfer=options.Transfer;
// The header puts the receiving branch first because the goods travel back from it to the original
// sender.
layout.Controls.Add(TransferUi.Copy("Devolución de "+TransferUi.Folio(transfer.Id)+" · "+transfer.ToBranchName+" → "+transfer.FromBranchName,18,true),0,0);layout.Controls.Add(TransferUi.Copy("Elige sólo piezas recibidas que regresarán físicamente al origen. Se crea otro folio; el envío original y los precios de cada local se conservan.",10,false),0,1);
// Selecting a row switches the spinner to whole numbers for the unit "pieza" and to three decimals
// otherwise. It then shows the row's current quantity, capped at the maximum.
foreach(var c in new[]{new[]{"Product","Producto recibido en esta sucursal"},new[]{"Unit","Unidad"},new[]{"Available","Todavía puedes devolver"},new[]{"Quantity","Devolver ahora"}})TransferUi.Column(grid,c[0],c[1],c[0]=="Product"?380:175);grid.SelectionChanged+=(_,__)=>{var current=grid.CurrentRow?.DataBoundItem as ReturnRow;if(current!=null){quantity.DecimalPlaces=current.Source.Unit=="pieza"?0:3;quantity.Value=Math.Min(quantity.Maximum,current.Quantity);}};grid.DataSource=lines;layout.Controls.Add(grid,0,2);
var input=TransferUi.Row();input.Controls.Add(TransferUi.Copy("Cantidad",10,true));input.Controls.Add(quantity);input.Controls.Add(TransferUi.Action("Usar cantidad","UsarCantidadDevolucion",()=>{var current=grid.CurrentRow?.DataBoundItem as ReturnRow;if(current!=null)AssignQuantity(current.Source.OriginalLineNumber,current.Source.ProductId,quantity.Value);},170));layout.Controls.Add(input,0,3);
var reasonPanel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1};reasonPanel.Controls.Add(TransferUi.Copy("Motivo obligatorio",10,true));reasonPanel.Controls.Add(reason);layout.Controls.Add(reasonPanel,0,4);
var actions=TransferUi.Row();actions.Controls.Add(TransferUi.Action("Confirmar devolución","ConfirmarDevolucion",()=>ReturnAsync(),230));var close=TransferUi.Action("Cerrar","CerrarDevolucion",()=>Close(),110);actions.Controls.Add(close);CancelButton=close;
// The label's maximum width follows the layout width minus 48 but never drops below 300, so long
// errors wrap; a 500-wide layout gives 452, and a 320-wide one gives 300. Editing the reason
// clears only the missing-reason error.
layout.Controls.Add(actions,0,5);message.Name="ResultadoDevolucion";message.ForeColor=UiTheme.Peligro;layout.Controls.Add(message,0,6);layout.Resize+=(_,__)=>message.MaximumSize=new Size(Math.Max(300,layout.ClientSize.Width-48),0);reason.TextChanged+=(_,__)=>{if(!busy&&message.Text.StartsWith("Escribe el motivo",StringComparison.Ordinal))message.Text="";};FormClosing+=(_,e)=>{if(busy&&DialogResult!=DialogResult.OK)e.Cancel=true;};}
/// <summary>
/// A row is identified by its original line number together with the product id, and zero clears it
/// without validation. Because the grid is bound to the list itself, Refresh is enough to show the
/// new value.
/// </summary>
public void AssignQuantity(int originalLine,int product,decimal amount)
{try{var line=lines.Single(x=>x.Source.OriginalLineNumber==originalLine&&x.Source.ProductId==product);if(amount!=0)TransferUi.ValidateQuantity(amount,line.Source.Unit,line.Source.Available);line.Quantity=amount;grid.Refresh();message.Text="";}catch(Exception ex){message.Text=ex.Message;}}
public async Task ReturnAsync()
{if(busy)return;try{if(!workspace.Can("traspasos.devolver")||!workspace.Can("traspasos.enviar"))throw new InvalidOperationException("Tu usuario necesita permiso para enviar y devolver mercancía.");
// A transfer with ReturnOfTransferId set is already a return and is rejected. So is one whose
// destination is not the current branch and business.
var state=workspace.State();var transfer=options.Transfer;if(transfer.BusinessId!=state.Context?.BusinessId||transfer.ToBranchId!=state.Context?.BranchId||!string.IsNullOrEmpty(transfer.ReturnOfTransferId))throw new InvalidOperationException("Selecciona el envío original recibido en esta sucursal.");
if(string.IsNullOrWhiteSpace(reason.Text))throw new ArgumentException("Escribe el motivo de la devolución.");var selected=lines.Where(x=>x.Quantity>0).ToList();if(selected.Count==0)throw new ArgumentException("Indica al menos una cantidad física que devolverás.");foreach(var line in selected)TransferUi.ValidateQuantity(line.Quantity,line.Source.Unit,line.Source.Available);
if(!confirm("Negocio: "+state.Context!.BusinessName+"\nDevuelves desde: "+transfer.ToBranchName+"\nDestino: "+transfer.FromBranchName+"\nEnvío original: "+TransferUi.Folio(transfer.Id)+"\n\nSe autorizarán las cantidades y se descontarán de esta sucursal una sola vez. El destino las sumará al confirmar su recepción física. ¿Continuar?"))return;
// The reason is trimmed before sending. Each line carries its original line number, product, the
// stored unit from Source and the quantity.
busy=true;Enabled=false;UseWaitCursor=true;await workspace.ReturnAsync(transfer.Id,selected.Select(x=>new TransferReturnLine{OriginalLineNumber=x.Source.OriginalLineNumber,ProductId=x.Source.ProductId,Unit=x.Source.Unit,Quantity=x.Quantity}).ToList(),reason.Text.Trim(),operationId);DialogResult=DialogResult.OK;Close();}
catch(Exception ex){if(!IsDisposed)message.Text=ex.Message+" Si ya se creó el borrador, consérvalo en Salientes y continúa con el mismo folio; para modificarlo, cancélalo antes de crear otro.";}finally{busy=false;if(!IsDisposed){Enabled=true;UseWaitCursor=false;}}}
/// <summary>
/// Unit is only the display form; Source.Unit is what gets validated and sent.
/// </summary>
private sealed class ReturnRow {public TransferReturnLine Source{get;set;}=null!;public string Product=>Source.Name;public string Unit=>TransferUi.Unit(Source.Unit);public decimal Available=>Source.Available;public decimal Quantity{get;set;}}
}
