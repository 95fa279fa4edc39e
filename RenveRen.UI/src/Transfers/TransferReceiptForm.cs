/*
 * Lets the destination branch record which lines of an incoming transfer physically arrived today.
 * Each document line becomes a Line row whose local product must be picked explicitly and whose
 * quantity is set from the shared spinner. Both edits go through AssignProduct and AssignQuantity,
 * which rebuild the grid via Bind. ReceiveAsync checks permission, branch, business, product and
 * quantity again for every line with a positive quantity, asks for confirmation and sends only
 * those lines, so the rest stay pending. While it runs, the busy flag makes the closing handler
 * refuse to close the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;
using RenveRen.Core.Models;
namespace RenveRen.UI.Transfers;

public sealed class TransferReceiptForm:Form
{
/// <summary>
/// operationId is created once per form, so every ReceiveAsync attempt from this window, including
/// a retry after a failure, sends the same identifier.
/// </summary>
private readonly ITransferWorkspace workspace; private readonly TransferDocument document; private readonly Func<string,bool> confirm; private readonly string operationId;
private readonly List<Line> lines;private readonly DataGridView grid;private readonly NumericUpDown quantity;private readonly TextBox note;private readonly Label message;private bool busy;
public TransferReceiptForm(ITransferWorkspace workspace,TransferDocument document,Func<string,bool>? confirm=null){operationId=Guid.NewGuid().ToString("N");grid=TransferUi.Grid("LineasRecepcionTraspaso");quantity=new NumericUpDown{Name="CantidadRecibidaHoy",AccessibleName="Cantidad física recibida hoy",Minimum=0,Maximum=9999999,DecimalPlaces=3,Width=130};note=new TextBox{Name="NotaDiferenciasTraspaso",AccessibleName="Nota de diferencias físicas",MaxLength=1000,Multiline=true,Dock=DockStyle.Top,Height=48};message=TransferUi.Copy("",10,false);
// Without a confirm delegate, a dialog owned by this form asks the question; passing one lets
// callers answer without UI.
this.workspace=workspace;this.document=document;this.confirm=confirm??(x=>TransferUi.Confirm(this,x));TransferUi.Setup(this,"Confirmar recepción física",1150,740);Name="RecepcionFisicaTraspaso";
lines=document.Lines.Select(x=>new Line{Source=x,Suggestion=Suggestion(x)}).ToList();var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=7};for(var i=0;i<7;i++)layout.RowStyles.Add(new RowStyle(i==2?SizeType.Percent:SizeType.AutoSize,i==2?100F:0));Controls.Add(layout);
layout.Controls.Add(TransferUi.Copy(TransferUi.Folio(document.Id)+" · "+document.FromBranchName+" → "+document.ToBranchName,18,true),0,0);layout.Controls.Add(TransferUi.Copy("Confirma producto y cantidad de cada línea que llegó hoy. El resto seguirá pendiente. Los precios y costos de tu catálogo se conservan.",10,false),0,1);
foreach(var c in new[]{new[]{"Name","Producto enviado"},new[]{"Barcode","Código"},new[]{"Unit","Unidad"},new[]{"Sent","Enviado"},new[]{"Received","Recibido"},new[]{"Available","Disponible"},new[]{"Mapping","Producto local confirmado"},new[]{"Quantity","Recibir hoy"}})TransferUi.Column(grid,c[0],c[1],c[0]=="Name"||c[0]=="Mapping"?210:90);grid.SelectionChanged+=(_,__)=>SelectLine();layout.Controls.Add(grid,0,2);
var entry=TransferUi.Row();entry.Controls.Add(TransferUi.Action("Elegir producto local","AsignarProductoRecepcion",ChooseProduct,210));entry.Controls.Add(TransferUi.Copy("Recibido hoy",10,true));entry.Controls.Add(quantity);entry.Controls.Add(TransferUi.Action("Usar cantidad","AsignarCantidadRecepcion",()=>{var current=Current();if(current!=null)AssignQuantity(current.Source.LineNumber,quantity.Value);},155));layout.Controls.Add(entry,0,3);
var noteBox=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1};noteBox.Controls.Add(TransferUi.Copy("Diferencias o comentario (opcional)",10,true));noteBox.Controls.Add(note);layout.Controls.Add(noteBox,0,4);
var actions=TransferUi.Row();actions.Controls.Add(TransferUi.Action("Confirmar recepción","ConfirmarRecepcionTraspaso",()=>ReceiveAsync(),215));var close=TransferUi.Action("Cerrar sin recibir","CancelarRecepcionTraspaso",()=>Close(),180);actions.Controls.Add(close);CancelButton=close;layout.Controls.Add(actions,0,5);message.Name="ErrorRecepcionTraspaso";message.ForeColor=UiTheme.Peligro;layout.Controls.Add(message,0,6);FormClosing+=(_,e)=>{if(busy&&DialogResult!=DialogResult.OK){e.Cancel=true;message.Text="Espera a que termine de registrarse la recepción.";}};Bind();}

/// <summary>
/// Only a label is produced. A suggestion appears when exactly one active product has the identical
/// barcode and a matching unit; a blank barcode, or zero or several candidates, give the
/// unconfirmed text. Product stays null until the user picks one.
/// </summary>
private string Suggestion(TransferLine line)
{if(string.IsNullOrWhiteSpace(line.Barcode))return "Sin confirmar";var candidates=workspace.Products(line.Barcode).Where(x=>x.Activo&&x.CodigoBarras==line.Barcode&&TransferUi.SameUnit(x.Unidad,line.Unit)).ToList();return candidates.Count==1?"Sugerido: "+candidates[0].Nombre+" (confirma al elegir)":"Sin confirmar";}
private Line? Current()=>grid.CurrentRow?.DataBoundItem as Line;
/// <summary>
/// Prefills the spinner with the quantity already set, or with what is still available when none
/// is, capped at the spinner maximum; for example, Available 12.5 with Quantity 0 shows 12.5.
/// </summary>
private void SelectLine(){var current=Current();if(current!=null)quantity.Value=Math.Min(quantity.Maximum,current.Quantity>0?current.Quantity:current.Available);}
/// <summary>
/// The grid is rebound to a fresh copy of the list so it rereads changed values. The previously
/// current line is then found again by LineNumber, so the user stays on the line they edited.
/// </summary>
private void Bind(){var selected=Current()?.Source.LineNumber;grid.DataSource=null;grid.DataSource=lines.ToList();if(selected!=null)foreach(DataGridViewRow row in grid.Rows)if(((Line)row.DataBoundItem!).Source.LineNumber==selected){grid.CurrentCell=row.Cells[0];break;}}
/// <summary>
/// The picker receives the line's barcode and unit; its result is applied only when the dialog
/// returns OK.
/// </summary>
private void ChooseProduct(){var current=Current();if(current==null)return;using var picker=new TransferProductPicker(workspace,current.Source.Barcode,current.Source.Unit);if(picker.ShowDialog(this)==DialogResult.OK)AssignProduct(current.Source.LineNumber,picker.Selected!);}
public void AssignProduct(int lineNumber,Producto product)
{
 try{
  // Single throws when the number matches no line or several. Like the validation errors, that
  // message ends up in the label instead of propagating.
  var line=lines.Single(x=>x.Source.LineNumber==lineNumber);
  if(product==null||!product.Activo||!TransferUi.SameUnit(product.Unidad,line.Source.Unit))throw new ArgumentException("Selecciona un producto local activo con la misma unidad del producto enviado.");
  // Choosing a product sets no quantity; the line is sent only after AssignQuantity gives it a
  // positive amount.
  line.Product=product;Bind();message.Text="Producto local confirmado. Captura y aplica la cantidad recibida hoy.";
 }catch(Exception ex){message.Text=ex.Message;}
}
public void AssignQuantity(int lineNumber,decimal qty)
{
 try{
  var line=lines.Single(x=>x.Source.LineNumber==lineNumber);
  if(line.Product==null)throw new ArgumentException("Confirma primero qué producto local corresponde a esta línea.");
  // Zero skips validation and so clears the line, because ReceiveAsync sends only lines with a
  // quantity above zero.
  if(qty!=0)TransferUi.ValidateQuantity(qty,line.Source.Unit,line.Available);
  line.Quantity=qty;Bind();message.Text="";
 }catch(Exception ex){message.Text=ex.Message;}
}
public async Task ReceiveAsync()
{
 if(busy)return;
 try{
  if(!workspace.Can("traspasos.recibir"))throw new InvalidOperationException("Tu usuario no puede recibir traspasos.");
  // The document must be addressed to the branch and business of the current session; a missing
  // context also fails this check.
  var state=workspace.State();if(document.ToBranchId!=state.Context?.BranchId||document.BusinessId!=state.Context?.BusinessId)throw new InvalidOperationException("Este envío no pertenece a esta sucursal y negocio.");
  var selected=lines.Where(x=>x.Quantity>0).ToList();if(selected.Count==0)throw new ArgumentException("Confirma al menos un producto local y su cantidad física recibida hoy.");
  // A single line without a product or with an invalid quantity stops the whole receipt, and
  // nothing is sent.
  foreach(var line in selected){if(line.Product==null)throw new ArgumentException("Falta confirmar un producto local.");TransferUi.ValidateQuantity(line.Quantity,line.Source.Unit,line.Available);}
  // Declining returns without setting busy or sending anything.
  if(!confirm("Negocio: "+state.Context!.BusinessName+
     "\nOrigen: "+document.FromBranchName+
     "\nRecibes en: "+document.ToBranchName+
     "\n\nRegistrar lo que llegó físicamente en "+selected.Count+
     " líneas.\n\nEl resto permanecerá pendiente y los precios locales se conservarán. ¿Confirmar recepción?"))return;
  busy=true;Enabled=false;UseWaitCursor=true;
  await workspace.ReceiveAsync(document.Id,selected.Select(x=>new TransferReceiveSelection{LineNumber=x.Source.LineNumber,ProductId=x.Product!.Id,Quantity=x.Quantity}).ToList(),note.Text,operationId);
  // The finally block still runs after Close, so its control updates are guarded by IsDisposed.
  DialogResult=DialogResult.OK;Close();
 }catch(Exception ex){if(!IsDisposed){message.Text=ex.Message;message.ForeColor=UiTheme.Peligro;}}
 finally{busy=false;if(!IsDisposed){Enabled=true;UseWaitCursor=false;}}
}
/// <summary>
/// Grid row for one document line. Source is the shipped line, Product is the confirmed local
/// product and Quantity is what arrives today. Mapping shows the chosen product's name, or the
/// suggestion text until one is chosen.
/// </summary>
private sealed class Line
{
public TransferLine Source{get;set;}=null!;public Producto? Product{get;set;}public string Suggestion{get;set;}="";public decimal Quantity{get;set;}
public string Name=>Source.Name;public string Barcode=>Source.Barcode;public string Unit=>TransferUi.Unit(Source.Unit);public decimal Sent=>Source.Quantity;public decimal Received=>Source.ReceivedQuantity;public decimal Available=>TransferUi.Available(Source);public string Mapping=>Product?.Nombre??Suggestion;
}}
