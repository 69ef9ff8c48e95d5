/*
 * Shared fixed color palette, read as static fields by the rest of the interface.
 */
using System.Drawing;

namespace QualeTor
{
    static class Theme
    {
        /// <summary>
        /// readonly rather than const because Color is a struct and cannot be a compile-time
        /// constant; each value is created once, when Theme is first used.
        /// </summary>
        public static readonly Color Bg     = Color.FromArgb(21, 23, 28);
        public static readonly Color Card   = Color.FromArgb(31, 34, 42);
        public static readonly Color Border = Color.FromArgb(58, 63, 76);
        public static readonly Color Grid   = Color.FromArgb(44, 48, 58);
        public static readonly Color Text   = Color.FromArgb(232, 234, 237);
        public static readonly Color Muted  = Color.FromArgb(150, 156, 166);
        public static readonly Color Accent = Color.FromArgb(61, 139, 253);
        public static readonly Color Good   = Color.FromArgb(61, 220, 151);
        public static readonly Color Warn   = Color.FromArgb(245, 184, 65);
        public static readonly Color Bad    = Color.FromArgb(255, 99, 99);
        public static readonly Color Donate = Color.FromArgb(226, 72, 108);
    }

}
