/*
 * Runs a three-step first-run wizard. Step 0 collects the administrator's name, user and local
 * password, step 1 collects the business data, and step 2 embeds an AccountServicesForm for
 * optional services. The integer paso drives the flow: Continue and Back change it, then call
 * Mostrar to rebuild the page. The embedded form calls back into EnsureLocal, which saves the
 * local account once and signs that user in, and into FreshLocalPassword. Once the account exists,
 * going back is blocked and closing reports OK; before that, closing reports Cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models; using RenveRen.Services; using RenveRen.UI.Controls;

namespace RenveRen.UI.Forms
{
    public sealed class AsistenteInicialForm : Form
    {
        /// <summary>
        /// paso is the step index 0 to 2 and also indexes the title arrays in Mostrar. created is
        /// set once the local account is saved and is never reset, and createdUserId is the id that
        /// later logins must match. finishing tells GuardClosing that Finish has already chosen the
        /// DialogResult.
        /// </summary>
        private readonly AppServices _s; private readonly Func<IAccountServicesFlow> flowFactory; private AccountServicesForm account; private int paso; private int createdUserId; private bool created, finishing; private readonly bool addBranch;
        /// <summary>
        /// These boxes live as long as the form and are moved between pages, so their text survives
        /// going back and forth; each number is a MaxLength.
        /// </summary>
        private readonly TextBox nombre=Input(120),usuario=Input(80),clave=Input(128),confirmar=Input(128),negocio=Input(150),direccion=Input(250),telefono=Input(30);
        public bool ConfigurarServiciosAlEntrar { get { return false; } }
        public bool ConfigurarInformesAlEntrar { get { return false; } }
        public bool ConfigurarNubeAlEntrar { get { return false; } }
        /// <summary>
        /// True only when the account was created here and the active session belongs to that same
        /// user id.
        /// </summary>
        public bool AutenticadoEnEstaInstalacion { get { return created && createdUserId>0 && (_s.Session?.Autenticado??false) && _s.Session.UsuarioActual.Id==createdUserId; } }
        private readonly Panel body=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Color.White},footer=new Panel{Dock=DockStyle.Bottom,Height=72,BackColor=AccessStyle.Soft};
        private readonly Label step=new Label{Dock=DockStyle.Top,Height=25,ForeColor=AccessStyle.Accent,Font=AccessStyle.Font(10,FontStyle.Bold)},title=new Label{Dock=DockStyle.Top,Height=43,ForeColor=AccessStyle.Ink,Font=AccessStyle.Font(22,FontStyle.Bold)},error=new Label{Dock=DockStyle.Bottom,AutoSize=true,ForeColor=Color.FromArgb(170,34,34),Padding=new Padding(24,6,24,6)};
        private readonly Button next=AccessStyle.Action("Continuar"),back=AccessStyle.Action("Volver"),exit=AccessStyle.Action("Salir");
        private readonly LinkLabel backToBusiness = new LinkLabel { Name="VolverInicial", Text="Volver al negocio", AutoSize=true, Anchor=AnchorStyles.Top|AnchorStyles.Right };
        /// <summary>
        /// Without a flow factory, the shared account service is used. addBranch only changes the
        /// branch defaults given to the embedded form.
        /// </summary>
        public AsistenteInicialForm(AppServices services, Func<IAccountServicesFlow> flowFactory = null, bool addBranch = false) { this.addBranch = addBranch; _s = services ?? throw new ArgumentNullException(nameof(services)); this.flowFactory = flowFactory ?? (() => _s.CuentaCompartida); Text="RenveRen · Configuración inicial"; Name="AsistenteInicial"; Icon=UiTheme.AppIcon; Font=AccessStyle.Font(10); AutoScaleMode=AutoScaleMode.Dpi; ClientSize=new Size(850,650);MinimumSize=new Size(700,540);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;clave.UseSystemPasswordChar=confirmar.UseSystemPasswordChar=true;nombre.Name="NombreAdministradorInicial";usuario.Name="UsuarioAdministradorInicial";clave.Name="PasswordAdministradorInicial";confirmar.Name="ConfirmarPasswordAdministradorInicial";negocio.Name="NombreNegocioInicial";direccion.Name="DireccionNegocioInicial";telefono.Name="TelefonoNegocioInicial";
            var header=new Panel{Dock=DockStyle.Top,Height=100,Padding=new Padding(24,17,24,8),BackColor=AccessStyle.Soft};var logo=IntegratedLogo.Create(155, 58);logo.Dock=DockStyle.Right;var titles=new Panel{Dock=DockStyle.Fill};titles.Controls.Add(title);titles.Controls.Add(step);header.Controls.Add(titles);header.Controls.Add(logo);
            // The link stays 26 pixels from the header's right edge but never left of x = 24. It
            // calls the same Back as the footer button, so the same guards apply.
            header.Controls.Add(backToBusiness);backToBusiness.Location=new Point(Width-180,76);header.Resize+=delegate{backToBusiness.Location=new Point(Math.Max(24,header.Width-backToBusiness.Width-26),76);};backToBusiness.LinkClicked+=delegate{Back();};
            next.Name="ContinuarInicial";back.Name="VolverPasoInicial";exit.Name="SalirAsistenteInicial";
            next.Anchor=AnchorStyles.Top|AnchorStyles.Right;next.Width=200;back.Width=100;exit.Width=100;back.BackColor=exit.BackColor=Color.White;back.ForeColor=exit.ForeColor=AccessStyle.Ink;footer.Controls.Add(next);footer.Controls.Add(back);footer.Controls.Add(exit);
            footer.Resize+=delegate{next.Location=new Point(footer.Width-next.Width-24,13);back.Location=new Point(24,13);exit.Location=new Point(134,13);};
            next.Click+=delegate{Continue();};back.Click+=delegate{Back();};exit.Click+=delegate{Close();};
            // body is added first so that, under WinForms docking, it fills only the space the
            // error label, footer and header leave. The error label is visible only while it has
            // text, and its width cap follows the client width so long messages wrap.
            Controls.Add(body);Controls.Add(error);Controls.Add(footer);Controls.Add(header);FormClosing+=GuardClosing;error.Visible=false;error.TextChanged+=delegate{error.Visible=!string.IsNullOrEmpty(error.Text);};Resize+=delegate{error.MaximumSize=new Size(ClientSize.Width,0);};Mostrar();UiTheme.AjustarAlMonitor(this);
        }
        private void Mostrar()
        {
            // The shared text boxes and the embedded form are detached first, so the disposal loop
            // destroys only the throwaway page panels.
            error.Text = ""; foreach (var c in new Control[]{nombre,usuario,clave,confirmar,negocio,direccion,telefono}) c.Parent?.Controls.Remove(c); if (account!=null) body.Controls.Remove(account);
            while (body.Controls.Count>0) body.Controls[0].Dispose();
            // On step 2 the footer is hidden, so Back is reachable only through the header link,
            // which hides once the account exists. Enter and Escape map to Continuar and Salir
            // only on steps 0 and 1.
            step.Text=new[]{"1 de 3 · Administrador","2 de 3 · Negocio","3 de 3 · Servicios opcionales"}[paso]; title.Text=new[]{"Tu acceso a esta computadora","Los datos de tu negocio","Todo en una sola cuenta"}[paso];footer.Visible=paso<2;back.Visible=paso>0;backToBusiness.Visible=paso==2 && !created;AcceptButton=paso<2?next:null;CancelButton=paso<2?exit:null;
            // The embedded form is built once and reused on later visits to step 2. A new branch
            // gets an empty branch name and the new-branch purpose. While the form is busy the
            // back link is disabled, and the error text clears when it goes idle.
            if(paso==2){ if(account==null){account=new AccountServicesForm(_s,flowFactory,new AccountServicesDefaults{Branch=addBranch?"":"Principal",BranchPurpose=addBranch?"new-branch":null,NeedsLocalPassword=true,Summary="Elige los servicios que quieres activar. El respaldo local automático queda disponible aunque los omitas."},EnsureLocal,FreshLocalPassword);account.TopLevel=false;account.FormBorderStyle=FormBorderStyle.None;account.Dock=DockStyle.Fill;account.BusyChanged+=b=>{backToBusiness.Enabled=!b&&!created;if(!b)error.Text="";};account.Finished+=Finish;} body.Controls.Add(account);account.Show();return;}
            var page=AccessStyle.Stack();page.Padding=new Padding(30,24,30,12);body.Controls.Add(page);AccessStyle.Add(page,AccessStyle.Copy(paso==0?"Este usuario y contraseña permiten trabajar sin internet. Guarda tus datos para volver a entrar.":"Escríbelos una sola vez. Podrás modificarlos desde Ajustes.",10));
            if(paso==0){Pair(page,"Tu nombre",nombre,"Usuario para entrar",usuario);Pair(page,"Contraseña local",clave,"Confirmar contraseña local",confirmar);AccessStyle.Add(page,AccessStyle.Copy("Mínimo 8 caracteres. Elige una contraseña que puedas guardar de forma segura.",10));}
            else{Field(page,"Nombre del negocio",negocio);Field(page,"Dirección (opcional)",direccion);Field(page,"Teléfono (opcional)",telefono);AccessStyle.Add(page,AccessStyle.Copy("En el siguiente paso podrás elegir informes, recuperación de acceso y respaldo en la nube, o empezar con el respaldo local.",10));}
        }
        /// <summary>
        /// A failed validation leaves paso unchanged and skips Mostrar; the exception message
        /// appears in the error label.
        /// </summary>
        private void Continue(){try{if(paso==0){ValidateAdministrator();paso=1;}else{ValidateLocalData();paso=2;}Mostrar();}catch(Exception ex){error.Text=ex.Message;}}
        /// <summary>
        /// Going back is refused once the account is saved, while the embedded form is working, and
        /// on the first step.
        /// </summary>
        private void Back(){if(created||(account?.IsBusy??false)||paso==0)return;paso--;Mostrar();}
        /// <summary>
        /// Rules are checked in order, so only the first failure is reported: blank name or user,
        /// reserved user name, the AuthService password rule, then a confirmation mismatch.
        /// </summary>
        private void ValidateAdministrator(){if(string.IsNullOrWhiteSpace(nombre.Text)||string.IsNullOrWhiteSpace(usuario.Text))throw new ArgumentException("Completa tu nombre y usuario.");if(RenveRen.Licensing.PasswordRecoveryManager.EsNombreReservado(usuario.Text))throw new ArgumentException("Ese nombre de usuario está reservado por el sistema.");AuthService.ValidarPasswordNueva(clave.Text);if(clave.Text!=confirmar.Text)throw new ArgumentException("Las contraseñas no coinciden.");}
        /// <summary>
        /// The step 0 rules run again because those fields can be edited after going back.
        /// </summary>
        private void ValidateLocalData(){ValidateAdministrator();if(string.IsNullOrWhiteSpace(negocio.Text))throw new ArgumentException("Escribe el nombre del negocio.");}
        private string committedUser, committedPassword;
        /// <summary>
        /// Only the first call validates, writes the data through FirstRunService and keeps the
        /// trimmed user name and the password. Every call reloads config. If the created user is
        /// not already signed in, it logs in with the kept credentials and rejects an id that
        /// differs from the earlier one. It then starts the session with that user's permissions
        /// and open cash register and audits the login. Exceptions reach the caller.
        /// </summary>
        private void EnsureLocal(EmailServicesSetupDraft choices){if(!created){ValidateLocalData();new FirstRunService(_s.Factory).Completar(nombre.Text,usuario.Text,clave.Text,negocio.Text,direccion.Text,telefono.Text,choices);created=true;committedUser=usuario.Text.Trim();committedPassword=clave.Text;backToBusiness.Visible=false;} _s.Config.Recargar(); if(!AutenticadoEnEstaInstalacion){var user=_s.Auth.Login(committedUser,committedPassword);if(user==null||(createdUserId>0&&createdUserId!=user.Id))throw new InvalidOperationException("La cuenta local ya se guardó. Revisa tu acceso para continuar.");createdUserId=user.Id;_s.Session.Iniciar(user,_s.Auth.ObtenerPermisos(user.Id));_s.Session.CajaActual=_s.Caja.ObtenerAbiertaDeUsuario(user.Id);_s.Auditoria.Registrar(user.Id,"login",null,null,"Inició sesión tras configurar su cuenta local "+user.NombreUsuario);}}
        /// <summary>
        /// Hands out the kept password only while the created user is the signed-in user; otherwise
        /// it throws.
        /// </summary>
        private string FreshLocalPassword(){if(!AutenticadoEnEstaInstalacion||string.IsNullOrEmpty(committedPassword))throw new InvalidOperationException("Inicia sesión con el administrador recién creado para continuar.");return committedPassword;}
        /// <summary>
        /// Ignored while the embedded form is busy. Closing without saving before any account
        /// exists just closes and leaves GuardClosing to set Cancel. Otherwise finishing marks the
        /// result as chosen here.
        /// </summary>
        private void Finish(AccountServicesFinish result){if(account?.IsBusy??false)return;if(result==AccountServicesFinish.ClosedWithoutSaving&&!created){Close();return;}finishing=true;DialogResult=created?DialogResult.OK:DialogResult.Cancel;Close();}
        /// <summary>
        /// Blocks every close, including the window's close box, while the embedded form is busy.
        /// Otherwise the result mirrors created unless Finish already set it.
        /// </summary>
        private void GuardClosing(object sender,FormClosingEventArgs args){if(account?.IsBusy??false){args.Cancel=true;error.Text="Estamos terminando la operación. Espera unos segundos antes de cerrar.";return;}if(!finishing)DialogResult=created?DialogResult.OK:DialogResult.Cancel;}
        /// <summary>
        /// The embedded form is disposed explicitly because after going back it is no longer inside
        /// body.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { committedPassword=null; if(!clave.IsDisposed)clave.Text=""; if(!confirmar.IsDisposed)confirmar.Text=""; account?.Dispose();account=null; } base.Dispose(disposing); }
        /// <summary>
        /// Field uses each caption as the box's accessible name. Pair sets two fields side by side
        /// in 50 percent columns with a fixed 20-pixel gap.
        /// </summary>
        private static TextBox Input(int max){return new TextBox{MaxLength=max,Dock=DockStyle.Top,Font=AccessStyle.Font(12),Margin=new Padding(0,0,0,18)};} private static void Field(TableLayoutPanel page,string label,TextBox input){AccessStyle.Add(page,AccessStyle.Copy(label,10,true));input.AccessibleName=label;AccessStyle.Add(page,input);}private static void Pair(TableLayoutPanel page,string firstLabel,TextBox first,string secondLabel,TextBox second){var row=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=3,Margin=Padding.Empty};row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,20));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));var one=AccessStyle.Stack();one.Padding=Padding.Empty;var two=AccessStyle.Stack();two.Padding=Padding.Empty;Field(one,firstLabel,first);Field(two,secondLabel,second);row.Controls.Add(one,0,0);row.Controls.Add(two,2,0);AccessStyle.Add(page,row);}
    }
}
