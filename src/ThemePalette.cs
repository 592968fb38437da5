/*
 * Holds two fixed colour sets and the one currently in force. Controls read ThemePalettes.Current
 * when they paint or are built, so switching it affects new controls and the next repaint of
 * existing ones.
 */
using System.Drawing;

namespace KnxScanner
{
    /// <summary>
    /// The colours the main window and the owner-painted controls read.
    /// </summary>
    internal sealed class ThemePalette
    {
        public bool IsDark { get; set; }
        public Color Accent { get; set; }
        public Color AccentDarker { get; set; }
        public Color AccentDeep { get; set; }
        public Color AccentPressed { get; set; }
        public Color Background { get; set; }
        public Color Border { get; set; }
        public Color Danger { get; set; }
        public Color Info { get; set; }
        public Color Link { get; set; }
        public Color SelectedSurface { get; set; }
        public Color Subtle { get; set; }
        public Color Success { get; set; }
        public Color Surface { get; set; }
        public Color SurfaceHover { get; set; }
        public Color Text { get; set; }
        public Color TextMuted { get; set; }
        public Color Warning { get; set; }
        public Color WarningSurface { get; set; }
        public Color WarningText { get; set; }
    }

    /// <summary>
    /// Both palettes are built once during type initialisation; Current points at one of them or at
    /// any other palette assigned to it.
    /// </summary>
    internal static class ThemePalettes
    {
        /// <summary>
        /// Light set; Link and Success share one colour, as they do in the dark set.
        /// </summary>
        public static readonly ThemePalette LightPalette = new ThemePalette
        {
            IsDark = false,
            Accent = Color.FromArgb(0, 120, 212), AccentDarker = Color.FromArgb(0, 99, 177),
            AccentDeep = Color.FromArgb(0, 84, 153), AccentPressed = Color.FromArgb(0, 69, 126),
            Background = Color.FromArgb(243, 243, 243), Border = Color.FromArgb(218, 218, 218),
            Danger = Color.FromArgb(196, 43, 28), Info = Color.FromArgb(0, 120, 150),
            Link = Color.FromArgb(16, 124, 16), SelectedSurface = Color.FromArgb(204, 228, 247),
            Subtle = Color.FromArgb(110, 110, 110), Success = Color.FromArgb(16, 124, 16),
            Surface = Color.White, SurfaceHover = Color.FromArgb(234, 234, 234),
            Text = Color.FromArgb(26, 26, 26), TextMuted = Color.FromArgb(96, 96, 96),
            Warning = Color.FromArgb(157, 93, 0), WarningSurface = Color.FromArgb(255, 244, 206),
            WarningText = Color.FromArgb(99, 60, 0)
        };

        /// <summary>
        /// Dark set. Accent, Danger, Info and Success are lighter than in the light set.
        /// AccentPressed is lighter than Accent here but darker in the light set.
        /// </summary>
        public static readonly ThemePalette DarkPalette = new ThemePalette
        {
            IsDark = true,
            Accent = Color.FromArgb(76, 194, 255), AccentDarker = Color.FromArgb(56, 160, 220),
            AccentDeep = Color.FromArgb(0, 103, 170), AccentPressed = Color.FromArgb(153, 235, 255),
            Background = Color.FromArgb(32, 32, 32), Border = Color.FromArgb(61, 61, 61),
            Danger = Color.FromArgb(255, 153, 164), Info = Color.FromArgb(96, 205, 255),
            Link = Color.FromArgb(108, 203, 95), SelectedSurface = Color.FromArgb(45, 68, 92),
            Subtle = Color.FromArgb(160, 160, 160), Success = Color.FromArgb(108, 203, 95),
            Surface = Color.FromArgb(43, 43, 43), SurfaceHover = Color.FromArgb(55, 55, 55),
            Text = Color.FromArgb(240, 240, 240), TextMuted = Color.FromArgb(170, 170, 170),
            Warning = Color.FromArgb(252, 225, 0), WarningSurface = Color.FromArgb(67, 53, 25),
            WarningText = Color.FromArgb(255, 220, 150)
        };

        /// <summary>
        /// Starts as the light set. Current refers to one of the shared instances, not a copy, so
        /// setting a colour through it changes that palette for every reader.
        /// </summary>
        public static ThemePalette Current { get; set; } = LightPalette;
    }
}
