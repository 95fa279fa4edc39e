using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

namespace RenveRen.UI.Controls
{
    /// <summary>Logotipo de RenveRen para las cabeceras.</summary>
    public class IntegratedLogo : PictureBox
    {
        private static Image shared;

        public static IntegratedLogo Create(int width, int height)
        {
            return new IntegratedLogo { Size = new Size(width, height), SizeMode = PictureBoxSizeMode.Zoom, Image = Logo(width, height), BackColor = Color.Transparent, AccessibleName = "RenveRen", TabStop = false, Margin = new Padding(0, 0, 0, 8) };
        }

        /// <summary>
        /// The embedded image is copied once into a bitmap so its stream can be closed; when it
        /// cannot be read, the name is drawn as text at the requested size instead.
        /// </summary>
        private static Image Logo(int width, int height)
        {
            if (shared != null) return shared;
            try
            {
                using (Stream stream = typeof(IntegratedLogo).Assembly.GetManifestResourceStream("RenveRen.Logo.png"))
                    if (stream != null) using (Image image = Image.FromStream(stream)) return shared = new Bitmap(image);
            }
            catch (System.Exception) { }
            var fallback = new Bitmap(System.Math.Max(width, 1), System.Math.Max(height, 1));
            using (Graphics g = Graphics.FromImage(fallback))
            using (Font font = AccessStyle.Font(System.Math.Max(height / 3f, 6f), FontStyle.Bold))
            using (Brush brush = new SolidBrush(AccessStyle.Accent))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.DrawString("RenveRen", font, brush, new RectangleF(0, 0, fallback.Width, fallback.Height), format);
            }
            return fallback;
        }
    }
}
