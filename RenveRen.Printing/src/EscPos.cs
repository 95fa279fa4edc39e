namespace RenveRen.Printing
{
    /// <summary>
    /// Comandos ESC/POS usados por los tickets, el corte de caja y la impresión de prueba.
    /// </summary>
    public static class EscPos
    {
        public static byte[] Init() => new byte[] { 0x1B, 0x40 };
        public static byte[] FontA() => new byte[] { 0x1B, 0x4D, 0x00 };
        /// <summary>ESC t 19: tabla de caracteres PC858.</summary>
        public static byte[] CodePage858() => new byte[] { 0x1B, 0x74, 0x13 };
        /// <summary>0 izquierda, 1 centro, 2 derecha.</summary>
        public static byte[] Align(int n) => new byte[] { 0x1B, 0x61, (byte)n };
        public static byte[] Bold(bool on) => new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) };
        /// <summary>GS ! n: 0 normal, 17 doble ancho y doble alto.</summary>
        public static byte[] Size(int n) => new byte[] { 0x1D, 0x21, (byte)n };
        public static byte[] Feed(int n) => new byte[] { 0x1B, 0x64, (byte)n };
        public static byte[] Cut() => new byte[] { 0x1D, 0x56, 0x42, 0x00 };
        /// <summary>ESC p 0: pulso al cajón conectado a la impresora.</summary>
        public static byte[] AbrirCajon() => new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    }
}
