using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RenveRen.Printing
{
    /// <summary>
    /// Envía bytes sin procesar (ESC/POS) a una impresora de Windows por medio del spooler.
    /// </summary>
    public static class RawPrinterHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// One RAW job with a single page. Any spooler failure throws Win32Exception naming the
        /// printer; other platforms throw before any native call.
        /// </summary>
        public static void EnviarBytes(string impresora, byte[] datos)
        {
            if (string.IsNullOrWhiteSpace(impresora)) throw new ArgumentException("No se indicó la impresora.");
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                throw new InvalidOperationException("La impresión directa de tickets requiere Windows.");
            if (!OpenPrinter(impresora, out IntPtr h, IntPtr.Zero)) throw Error("abrir", impresora);
            try
            {
                if (StartDocPrinter(h, 1, new DOC_INFO_1 { pDocName = "Ticket RenveRen", pDatatype = "RAW" }) == 0) throw Error("iniciar el documento", impresora);
                try
                {
                    if (!StartPagePrinter(h)) throw Error("iniciar la página", impresora);
                    try
                    {
                        if (!WritePrinter(h, datos, datos.Length, out int escritos)) throw Error("enviar los datos", impresora);
                        if (escritos != datos.Length) throw new Win32Exception(0, $"La impresora «{impresora}» recibió {escritos} de {datos.Length} bytes.");
                    }
                    finally { EndPagePrinter(h); }
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        private static Win32Exception Error(string paso, string impresora)
        {
            int codigo = Marshal.GetLastWin32Error();
            return new Win32Exception(codigo, $"No se pudo {paso} en la impresora «{impresora}»: {new Win32Exception(codigo).Message}");
        }
    }
}
