/*
 * Sends a prepared byte buffer to a named printer as one raw job. On Windows it opens the printer,
 * starts a RAW document and a page, writes the bytes, then closes page, document and printer in
 * reverse order. On other platforms the bytes are piped into the lp command. Spooler failures
 * become Win32Exception and lp failures become InvalidOperationException, with both messages
 * naming the printer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RenveRen.Printing
{
    /// <summary>
    /// Envía bytes sin procesar (ESC/POS) a una impresora de Windows por medio del spooler.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Sequential layout with Unicode strings matches what StartDocPrinterW expects.
        /// pOutputFile is left null, so the job goes to the printer's port and not to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        /// <summary>
        /// SetLastError = true on these imports is what lets Error read the failing call's code
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        /// <summary>
        /// Returns the spooler job id, or 0 when the document could not be started.
        /// </summary>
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
        /// printer; other platforms hand the bytes to the CUPS queue of that name (lp -o raw).
        /// </summary>
        public static void EnviarBytes(string impresora, byte[] datos)
        {
            if (string.IsNullOrWhiteSpace(impresora)) throw new ArgumentException("No se indicó la impresora.");
            // Any platform other than Win32NT skips the spooler entirely and hands the bytes to
            // CUPS.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { EnviarCups(impresora, datos); return; }
            // Each throw calls Error before the enclosing finally blocks run, so the last-error
            // code is read before ClosePrinter or EndDocPrinter can overwrite it.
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
                        // A short write is reported with error code 0, for example "received 120
                        // of 200 bytes".
                        if (escritos != datos.Length) throw new Win32Exception(0, $"La impresora «{impresora}» recibió {escritos} de {datos.Length} bytes.");
                    }
                    finally { EndPagePrinter(h); }
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        private static void EnviarCups(string impresora, byte[] datos)
        {
            // -s keeps lp from printing the job id, -d selects the queue, and -o raw passes the
            // bytes through without filtering.
            var info = new ProcessStartInfo("lp", "-s -d \"" + impresora + "\" -o raw")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            // Process.Start throws Win32Exception when lp cannot be started; the catch below
            // converts it into InvalidOperationException.
            try
            {
                using (var lp = Process.Start(info))
                {
                    // Standard error is drained in the background before writing, so lp cannot
                    // stall on a full error pipe while the write is in progress.
                    var error = lp.StandardError.ReadToEndAsync();
                    lp.StandardInput.BaseStream.Write(datos, 0, datos.Length);
                    // Closing standard input signals the end of data; without it lp would keep
                    // waiting and WaitForExit would not return.
                    lp.StandardInput.Close();
                    lp.WaitForExit();
                    if (lp.ExitCode != 0) throw new InvalidOperationException($"No se pudo enviar los datos en la impresora «{impresora}»: {error.Result.Trim()}");
                }
            }
            catch (Win32Exception ex) { throw new InvalidOperationException($"No se pudo abrir en la impresora «{impresora}»: {ex.Message}", ex); }
        }

        private static Win32Exception Error(string paso, string impresora)
        {
            int codigo = Marshal.GetLastWin32Error();
            // The inner Win32Exception is used only to obtain the system text for the code.
            return new Win32Exception(codigo, $"No se pudo {paso} en la impresora «{impresora}»: {new Win32Exception(codigo).Message}");
        }
    }
}
