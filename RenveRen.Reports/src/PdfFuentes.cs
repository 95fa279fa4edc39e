using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;

namespace RenveRen.Reports
{
    /// <summary>
    /// PDFsharp 6 needs a font resolver before the first XFont; the failsafe one works without
    /// system fonts. It is set only once, and never over a resolver set elsewhere.
    /// </summary>
    internal static class PdfFuentes
    {
        static readonly object Bloqueo = new object();

        internal static void Asegurar()
        {
            lock (Bloqueo)
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new FailsafeFontResolver();
        }
    }
}
