/*
 * Holds the shared look of the Windows Forms UI: static colors and fonts, a theme switch that
 * rewrites some color fields, and helpers that style buttons, grids and forms and format money.
 * The color fields are plain mutable statics read when a helper runs, so Aplicar must run before
 * controls are styled; Program calls it once after services start. Controls styled earlier keep
 * the old colors. The file also declares TicketEnVenta, a small holder for a ticket in progress.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenveRen.UI
{
    /// <summary>
    /// PendienteId is nullable, and Lineas starts empty and has no setter, so callers add to the
    /// same list rather than replacing it.
    /// </summary>
    public class TicketEnVenta
    {
        public int Numero { get; set; }
        public int? PendienteId { get; set; }
        public decimal DescuentoGeneral { get; set; }
        public System.Collections.Generic.List<RenveRen.Core.Dtos.VentaLinea> Lineas { get; }
            = new System.Collections.Generic.List<RenveRen.Core.Dtos.VentaLinea>();
    }

    /// <summary>Paleta y estilo base tipo POS (fondo claro, botones grandes para el cajero).</summary>
    public static class UiTheme
    {
        /// <summary>
        /// Aplicar rewrites only Primario, Acento, PrimarioOscuro, Header, Sidebar and
        /// SidebarHover; every other color here, such as Fondo, Exito or SidebarTexto, keeps its
        /// value under every theme, including the dark one.
        /// </summary>
        public static Color Fondo = Color.FromArgb(236, 239, 243);
        public static Color Panel = Color.White;
        /// <summary>
        /// These starting values equal Aplicar's default branch, as do PrimarioOscuro, Header,
        /// Sidebar and SidebarHover, so the UI looks the same before Aplicar runs as after
        /// Aplicar("azul").
        /// </summary>
        public static Color Primario = Color.FromArgb(45, 125, 210);
        public static Color Acento = Color.FromArgb(59, 139, 217);
        public static Color Exito = Color.FromArgb(39, 174, 96);
        public static Color ExitoOscuro = Color.FromArgb(30, 142, 80);
        public static Color Peligro = Color.FromArgb(231, 76, 60);
        public static Color Advertencia = Color.FromArgb(243, 156, 18);
        public static Color Texto = Color.FromArgb(33, 37, 41);
        public static Color TextoSuave = Color.FromArgb(108, 117, 125);

        /// <summary>
        /// These fonts are created once and shared, while the style helpers below create a new Font
        /// on each call.
        /// </summary>
        public static readonly Font FuenteBase = new Font("Segoe UI", 10f);
        public static readonly Font FuenteTitulo = new Font("Segoe UI", 16f, FontStyle.Bold);
        public static readonly Font FuenteGrande = new Font("Segoe UI", 13f, FontStyle.Bold);
        public static readonly Font FuenteTotal = new Font("Segoe UI", 30f, FontStyle.Bold);

        /// <summary>
        /// Holds the normalized key last given to Aplicar, even one that matches no entry in Temas,
        /// in which case the blue palette is what is actually applied.
        /// </summary>
        public static string TemaActual { get; private set; } = "azul";
        /// <summary>
        /// The keys match Aplicar's case labels, except 'azul', which is served by the default
        /// branch.
        /// </summary>
        public static readonly (string Clave, string Nombre)[] Temas = new[]
        {
            ("azul", "Azul (claro)"), ("oscuro", "Azul noche (oscuro)"),
            ("verde", "Verde"), ("gris", "Gris")
        };

        /// <summary>
        /// _appIconCargado marks that extraction was attempted, so a failed extraction is not
        /// retried and AppIcon keeps returning null.
        /// </summary>
        private static Icon _appIcon;
        private static bool _appIconCargado;

        /// <summary>Icono del ejecutable, cargado una sola vez.</summary>
        public static Icon AppIcon
        {
            get
            {
                if (!_appIconCargado)
                {
                    _appIconCargado = true;
                    // Any exception leaves the icon null, so callers must accept a null icon.
                    try { _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch { _appIcon = null; }
                }
                return _appIcon;
            }
        }

        /// <summary>Aplica una de las paletas de color disponibles.</summary>
        public static void Aplicar(string tema)
        {
            // Null or empty selects 'azul'; other input is lower-cased with the invariant culture,
            // so 'Verde' selects the green case and an unknown key like 'rojo' falls to default.
            TemaActual = string.IsNullOrEmpty(tema) ? "azul" : tema.ToLowerInvariant();
            switch (TemaActual)
            {
                case "oscuro":
                    Primario = Color.FromArgb(23, 55, 94);
                    PrimarioOscuro = Color.FromArgb(13, 32, 56);
                    Acento = Color.FromArgb(33, 80, 130);
                    Header = Color.FromArgb(17, 34, 58);
                    Sidebar = Color.FromArgb(9, 14, 22);
                    SidebarHover = Color.FromArgb(23, 55, 94);
                    break;
                case "verde":
                    Primario = Color.FromArgb(33, 140, 90);
                    PrimarioOscuro = Color.FromArgb(25, 110, 70);
                    Acento = Color.FromArgb(46, 160, 100);
                    Header = Color.FromArgb(33, 140, 90);
                    Sidebar = Color.FromArgb(24, 34, 29);
                    SidebarHover = Color.FromArgb(33, 140, 90);
                    break;
                case "gris":
                    Primario = Color.FromArgb(84, 92, 104);
                    PrimarioOscuro = Color.FromArgb(64, 71, 82);
                    Acento = Color.FromArgb(110, 118, 130);
                    Header = Color.FromArgb(74, 82, 94);
                    Sidebar = Color.FromArgb(40, 43, 48);
                    SidebarHover = Color.FromArgb(90, 98, 110);
                    break;
                default:
                    Primario = Color.FromArgb(45, 125, 210);
                    PrimarioOscuro = Color.FromArgb(31, 92, 158);
                    Acento = Color.FromArgb(59, 139, 217);
                    Header = Color.FromArgb(45, 125, 210);
                    Sidebar = Color.FromArgb(27, 31, 36);
                    SidebarHover = Color.FromArgb(45, 125, 210);
                    break;
            }
        }

        /// <summary>
        /// Although declared after Aplicar, it is initialized with the other static fields before
        /// any member is used, so Aplicar can overwrite it.
        /// </summary>
        public static Color PrimarioOscuro = Color.FromArgb(31, 92, 158);

        // ===== Estilo escritorio (sidebar + contenido) =====
        public static Color Header = Color.FromArgb(45, 125, 210);      // barra superior
        public static Color Sidebar = Color.FromArgb(27, 31, 36);        // barra lateral
        public static Color SidebarHover = Color.FromArgb(45, 125, 210);
        public static Color SidebarActivo = Color.FromArgb(39, 174, 96);
        public static Color SidebarTexto = Color.FromArgb(228, 231, 235);

        /// <summary>
        /// The fill is the given color or, when none is given, Primario as it stands at call time;
        /// the hover and pressed colors derive from that fill through ControlPaint.Light and Dark,
        /// so they follow whichever fill was chosen.
        /// </summary>
        public static void EstiloBoton(Button b, Color? color = null)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = color ?? Primario;
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.Height = 44;
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(b.BackColor, .15f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(b.BackColor, .1f);
        }

        /// <summary>
        /// EstiloBoton runs first, and then only height, alignment and font are overridden, so the
        /// fill and hover colors stay as EstiloBoton set them.
        /// </summary>
        public static void EstiloBotonMenu(Button b)
        {
            EstiloBoton(b);
            b.Height = 90;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        }

        /// <summary>Botón de la barra lateral estilo escritorio (texto a la izquierda).</summary>
        public static void EstiloBotonSidebar(Button b)
        {
            // Sidebar, SidebarTexto, SidebarHover and PrimarioOscuro are read at call time. A
            // left-only padding of 16 sets text and image off the edge, and zero margin lets
            // buttons stack flush.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Sidebar;
            b.ForeColor = SidebarTexto;
            b.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.Padding = new Padding(16, 0, 0, 0);
            b.Height = 46;
            b.Margin = new Padding(0);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.MouseOverBackColor = SidebarHover;
            b.FlatAppearance.MouseDownBackColor = PrimarioOscuro;
        }

        /// <summary>
        /// Makes the grid read-only with single full-row selection, no new-row line and no row
        /// headers; header colors come from the current Primario, and Fill stretches columns to the
        /// grid width.
        /// </summary>
        public static void EstiloGrid(DataGridView g)
        {
            g.BackgroundColor = Panel;
            g.BorderStyle = BorderStyle.None;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Primario;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Primario;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 38;
            g.RowTemplate.Height = 34;
            g.DefaultCellStyle.Font = FuenteBase;
            // The selection, alternate-row and grid-line colors are fixed and do not follow the
            // theme.
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(208, 228, 248);
            g.DefaultCellStyle.SelectionForeColor = Texto;
            g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 247, 250);
            g.RowHeadersVisible = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToResizeRows = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.ReadOnly = true;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.GridColor = Color.FromArgb(224, 228, 232);
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        }

        /// <summary>
        /// Prefixes '$' to N2 formatting in the current culture, es-MX after Program.Run, so
        /// 1234.5m becomes '$1,234.50'.
        /// </summary>
        public static string Money(decimal valor)
        {
            return "$" + valor.ToString("N2");
        }

        /// <summary>Evita que formas de altura fija se salgan de pantallas pequeñas o a 125% de Windows.
        /// Si caben, quedan centradas; si no, aparece desplazamiento sin perder los botones.</summary>
        public static void AjustarAlMonitor(Form f)
        {
            // AutoScroll lets a shrunk form scroll to the controls that no longer fit.
            f.AutoScroll = true;
            f.Shown += (s, e) =>
            {
                try
                {
                    var area = Screen.FromControl(f).WorkingArea;
                    // Each side is capped at the working area minus 12 pixels. For example, a
                    // 1024×800 form on a 1366×728 area keeps its width of 1024 and becomes 716
                    // tall. It is then placed at offsets (1366-1024)/2 = 171 and (728-716)/2 = 6.
                    int w = Math.Min(f.Width, area.Width - 12), h = Math.Min(f.Height, area.Height - 12);
                    if (w != f.Width || h != f.Height) f.Size = new Size(w, h);
                    // Max(0, …) keeps the top-left corner inside the working area when the form is
                    // still larger than the area after resizing.
                    f.Location = new Point(area.X + Math.Max(0, (area.Width - f.Width) / 2),
                                           area.Y + Math.Max(0, (area.Height - f.Height) / 2));
                }
                catch { /* práctica de escritorio: no detener la ventana por un ajuste visual */ }
            };
        }
    }
}
