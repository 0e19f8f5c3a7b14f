/*
 * The dark theme every page draws with: background, sidebar and card colours, text and accent
 * colours, and four fonts. The fonts use Microsoft YaHei UI where it is installed and otherwise the
 * first CJK-capable family found, falling back to the system's default family.
 */
using System.Drawing;
using System.Drawing.Text;

namespace SwiftTune
{
    static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(20, 23, 28);
        public static readonly Color Side = Color.FromArgb(15, 17, 21);
        public static readonly Color Card = Color.FromArgb(27, 31, 38);
        public static readonly Color CardHi = Color.FromArgb(37, 42, 52);
        public static readonly Color Line = Color.FromArgb(48, 54, 66);
        public static readonly Color Text = Color.FromArgb(230, 233, 239);
        public static readonly Color Muted = Color.FromArgb(140, 148, 162);
        public static readonly Color Accent = Color.FromArgb(64, 140, 255);
        public static readonly Color Green = Color.FromArgb(46, 186, 120);
        public static readonly Color Orange = Color.FromArgb(240, 160, 60);
        public static readonly Color Red = Color.FromArgb(232, 80, 80);

        static readonly string Family = PickFamily();
        public static readonly Font Body = new Font(Family, 9.5f);
        public static readonly Font H1 = new Font(Family, 16f, FontStyle.Bold);
        public static readonly Font H2 = new Font(Family, 11f, FontStyle.Bold);
        public static readonly Font Small = new Font(Family, 8.5f);

        // 雅黑优先；Mono 下退到已安装的中文字体
        static string PickFamily()
        {
            string[] want = { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "WenQuanYi Micro Hei", "WenQuanYi Zen Hei" };
            using (var fonts = new InstalledFontCollection())
                foreach (string w in want)
                    foreach (FontFamily f in fonts.Families)
                        if (f.Name == w) return w;
            return SystemFonts.DefaultFont.FontFamily.Name;
        }
    }
}
