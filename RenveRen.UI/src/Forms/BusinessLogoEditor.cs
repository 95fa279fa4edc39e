/*
 * Lets the user load, clear and preview a receipt logo, kept as three base64 strings under fixed
 * setting keys. The constructor reads stored values through a lookup delegate. LoadFile checks an
 * image, scales it to two bounds with Fit and packs each copy into one-bit rows with Raster.
 * ShowLogo refreshes the preview and status after every change. Apply copies the strings out only
 * if something changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using RenveRen.App;
using RenveRen.Core.Models;
using RenveRen.Printing;
namespace RenveRen.UI.Forms {
/// <summary>Logo del negocio: PNG original, versiones rasterizadas compatibles con térmicas y pre-visualización en ticket.</summary>
public sealed class BusinessLogoEditor : UserControl {
 public const string PngKey="negocio.logo_png", Raster58Key="negocio.logo_raster58", Raster80Key="negocio.logo_raster80";
 /// <summary>
 /// _png, _r58 and _r80 hold base64 text, or empty strings after removal. _changed means they
 /// differ from what the constructor read, and it gates both Apply and the status message.
 /// </summary>
 string _png,_r58,_r80; bool _changed; PictureBox _preview; Label _status;
 public Action<string,string,string> PreviewRequested { get; set; }
 public BusinessLogoEditor(Func<string,string> get) {
  Size=new Size(510,215); Controls.Add(new Label{Text="Logo del negocio para el ticket",Left=0,Top=0,Width=500,Height=25,Font=new Font(Font,FontStyle.Bold)});
  _preview=new PictureBox{Left=0,Top=30,Width=180,Height=110,BackColor=Color.White,BorderStyle=BorderStyle.FixedSingle,SizeMode=PictureBoxSizeMode.Zoom,AccessibleName="Vista previa del logo"};
  Controls.Add(_preview);
  var choose=new Button{Text="Cargar logo...",Left=195,Top=30,Width=170,Height=36};choose.Click+=(s,e)=>Choose();Controls.Add(choose);
  var see=new Button{Text="Ver ticket",Left=375,Top=30,Width=130,Height=36};see.Click+=(s,e)=>PreviewRequested?.Invoke(_png,_r58,_r80);Controls.Add(see);
  // Removing sets all three strings to empty and marks a change, so Apply stores empties instead
  // of keeping the old logo.
  var rm=new Button{Text="Quitar logo",Left=195,Top=77,Width=170,Height=36};rm.Click+=(s,e)=>{_png=_r58=_r80="";_changed=true;ShowLogo();};Controls.Add(rm);
  _status=new Label{Left=0,Top=148,Width=500,Height=28};Controls.Add(_status);
  Controls.Add(new Label{Text="PNG, JPG o BMP; hasta 5 MB y 4096 × 4096 píxeles.\nLa impresora térmica imprime el logo en blanco y negro.",Left=0,Top=177,Width=500,Height=36});
  _png=get(PngKey);_r58=get(Raster58Key);_r80=get(Raster80Key);ShowLogo();
 }
 void Choose(){ using var d=new OpenFileDialog{ Title="Selecciona el logo de tu negocio", Filter="Imágenes PNG, JPG o BMP|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists=true}; if(d.ShowDialog(this)==DialogResult.OK) try{LoadFile(d.FileName);}catch(Exception ex){MessageBox.Show(this,"No se pudo cargar el logo. "+ex.Message,"Logo del negocio",MessageBoxButtons.OK,MessageBoxIcon.Warning);} }
 public void LoadFile(string path){
  // Size is checked from file metadata before reading and again on the bytes read; the second
  // check also rejects an empty file.
  var fi=new FileInfo(path); if(fi.Length>5*1024*1024) throw new ArgumentException("El archivo debe pesar como máximo 5 MB.");
  byte[] raw; raw=File.ReadAllBytes(path); if(raw.Length==0||raw.Length>5*1024*1024) throw new ArgumentException("El archivo debe pesar como máximo 5 MB.");
  using var ms=new MemoryStream(raw); using var original=Image.FromStream(ms,true,true);
  if(original.Width>4096||original.Height>4096) throw new ArgumentException("La imagen debe medir como máximo 4096 × 4096 píxeles.");
  if(original.RawFormat.Guid!=ImageFormat.Png.Guid&&original.RawFormat.Guid!=ImageFormat.Jpeg.Guid&&original.RawFormat.Guid!=ImageFormat.Bmp.Guid) throw new ArgumentException("Usa una imagen PNG, JPG o BMP.");
  using var l58=Fit(original,384,160); using var l80=Fit(original,576,240);
  using var outMs=new MemoryStream(); l80.Save(outMs,ImageFormat.Png);
  // The stored PNG is the 576×240-bounded copy re-encoded, not the uploaded file's bytes.
  _png=Convert.ToBase64String(outMs.ToArray()); _r58=Convert.ToBase64String(Raster(l58)); _r80=Convert.ToBase64String(Raster(l80)); _changed=true; ShowLogo();
 }
 /// <summary>
 /// The scale is the smaller ratio capped at 1, so the image is never enlarged, and each side is
 /// truncated to at least 1 pixel. A 1000×500 image bounded by 384×160 gets min(0.384, 0.32) =
 /// 0.32, giving 320×160.
 /// </summary>
 static Bitmap Fit(Image src,int maxW,int maxH){ double scale=Math.Min(1.0,Math.Min(maxW/(double)src.Width,maxH/(double)src.Height)); var bmp=new Bitmap(Math.Max(1,(int)(src.Width*scale)),Math.Max(1,(int)(src.Height*scale))); using var g=Graphics.FromImage(bmp); g.Clear(Color.White); g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.DrawImage(src,0,0,bmp.Width,bmp.Height); return bmp; }
 /// <summary>
 /// The output is an 8-byte header followed by packed rows. Bytes 4–5 hold bytes per row and bytes
 /// 6–7 hold height, each low byte first. Each row uses one bit per pixel, with the leftmost pixel
 /// in the high bit. A bit is set when 299R+587G+114B &lt; 160000; the weights total 1000, so this
 /// means gray below 160. A 320×160 image gives 40 bytes per row and 6408 bytes in all.
 /// </summary>
 static byte[] Raster(Bitmap b){ int row=(b.Width+7)/8; var data=new byte[8+row*b.Height]; data[0]=29;data[1]=(byte)'v';data[2]=(byte)'0';data[4]=(byte)row;data[5]=(byte)(row>>8);data[6]=(byte)b.Height;data[7]=(byte)(b.Height>>8); for(int y=0;y<b.Height;y++) for(int x=0;x<b.Width;x++){var p=b.GetPixel(x,y); if(p.R*299+p.G*587+p.B*114<160000)data[8+y*row+x/8]|=(byte)(128>>(x%8));} return data; }
 /// <summary>
 /// The decoded image is copied into a new Bitmap so its stream can close. A decode failure leaves
 /// the preview empty and shows only the unreadable message. Otherwise, an unsaved change takes
 /// priority over the saved and no-logo messages.
 /// </summary>
 void ShowLogo(){ _preview.Image?.Dispose(); _preview.Image=null; try{ if(!string.IsNullOrEmpty(_png)) using(var ms=new MemoryStream(Convert.FromBase64String(_png))) using(var img=Image.FromStream(ms)) _preview.Image=new Bitmap(img); }catch{_status.Text="Logo no legible. Puedes cargarlo de nuevo.";return;} _status.Text=_changed?"Pulsa Guardar para aplicar el cambio.":_preview.Image==null?"Sin logo: el ticket conserva el nombre del negocio.":"Logo guardado. Puedes cambiarlo o quitarlo."; }
 /// <summary>
 /// Without changes, nothing is written to the dictionary.
 /// </summary>
 public void Apply(System.Collections.Generic.IDictionary<string,string> values){ if(_changed){values[PngKey]=_png;values[Raster58Key]=_r58;values[Raster80Key]=_r80;} }
 protected override void Dispose(bool disposing){ if(disposing)_preview.Image?.Dispose(); base.Dispose(disposing); }
}
}
