/*
 * Builds fixed-size dialogs as a single vertical column of controls. Start sets up the form and
 * returns a one-column table inside a scrolling panel, with title and help labels already added.
 * Each other helper appends one control as the next row through Add and returns it so the caller
 * can wire events. Start must run first because every helper needs its table.
 */
using System.Windows.Forms;
using System.Drawing;namespace RenveRen.UI.Forms;
static class AccessFormLayout {
 /// <summary>
 /// KeyPreview lets the form see Escape before the focused control does, so Escape closes the
 /// dialog from any field.
 /// </summary>
 public static TableLayoutPanel Start(Form form,string title,string help){form.Text=title+" · RenveRen";form.Icon=UiTheme.AppIcon;form.StartPosition=FormStartPosition.CenterParent;form.FormBorderStyle=FormBorderStyle.FixedDialog;form.MaximizeBox=false;form.MinimizeBox=false;form.ClientSize=new Size(520,620);form.BackColor=Color.White;form.Font=new Font("Segoe UI",10);form.AutoScaleMode=AutoScaleMode.Dpi;form.KeyPreview=true;form.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Escape){e.Handled=true;form.Close();}};
 // The table docks to the top and sizes itself, so it grows with each row; the outer panel's
 // AutoScroll adds a scrollbar once the rows outgrow the client area.
 var outer=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(30,24,30,24)};var p=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=Padding.Empty};p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));outer.Controls.Add(p);form.Controls.Add(outer);
 // A MaximumSize height of 0 leaves height unlimited, so help text wraps at 448 pixels instead of
 // widening the form.
 Add(p,new Label{Text=title,AutoSize=true,Font=new Font("Segoe UI",20,FontStyle.Bold),ForeColor=Color.FromArgb(25,74,42),Margin=new Padding(0,0,0,12)});Add(p,new Label{Text=help,AutoSize=true,MaximumSize=new Size(448,0),ForeColor=UiTheme.TextoSuave,Margin=new Padding(0,0,0,18)});return p;}
 /// <summary>
 /// RowCount++ places the control at the current count and then increments it, so calls fill rows
 /// 0, 1, 2 in order.
 /// </summary>
 public static void Add(TableLayoutPanel p,Control control){control.Anchor=AnchorStyles.Left|AnchorStyles.Right;p.Controls.Add(control,0,p.RowCount++);}
 public static TextBox Field(TableLayoutPanel p,string label,string name,bool secret=false){Add(p,new Label{Text=label,AutoSize=true,Margin=new Padding(0,7,0,5),ForeColor=UiTheme.Texto});var t=new TextBox{Name=name,AccessibleName=label,Font=new Font("Segoe UI",12),UseSystemPasswordChar=secret,Margin=new Padding(0,0,0,6),MaxLength=secret?256:254};Add(p,t);return t;}
 public static Button Button(TableLayoutPanel p,string text,string name){var b=new Button{Text=text,Name=name,AccessibleName=text,Height=42,Margin=new Padding(0,12,0,4)};UiTheme.EstiloBoton(b,Color.FromArgb(36,100,60));Add(p,b);return b;}
 public static Label Status(TableLayoutPanel p){var label=new Label{Name="EstadoRecuperacion",AutoSize=true,MaximumSize=new Size(448,0),ForeColor=UiTheme.TextoSuave,Margin=new Padding(0,12,0,6),AccessibleName="Estado de la recuperación"};Add(p,label);return label;}
 public static LinkLabel Link(TableLayoutPanel p,string text){var link=new LinkLabel{Text=text,AutoSize=true,LinkColor=Color.FromArgb(36,100,60),Margin=new Padding(0,12,0,5)};Add(p,link);return link;}
 /// <summary>
 /// A single checkbox unmasks or masks all given boxes together.
 /// </summary>
 public static void ShowPassword(TableLayoutPanel p,params TextBox[] boxes){var show=new CheckBox{Text="Mostrar contraseña",AutoSize=true,Margin=new Padding(0,8,0,0)};show.CheckedChanged+=(_,_)=>{foreach(var box in boxes)box.UseSystemPasswordChar=!show.Checked;};Add(p,show);}
}
