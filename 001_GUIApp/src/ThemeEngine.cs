/*
 * Swaps the app-wide theme by mapping brush resource keys to palette color names and writing a new
 * frozen SolidColorBrush for each into Application.Resources. Apply picks one of three static
 * palettes and walks _resourceKeyMap to resolve each key's color. CurrentThemeName records the
 * last requested theme. CopyDialogBrushes hands a fixed subset of those brushes from one resource
 * dictionary to another. Because Apply replaces entries rather than changing brushes in place, a
 * dictionary filled by CopyDialogBrushes keeps the colors from the moment of copying.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace GUI_App
{
    // Loads the active theme palette into the app's DynamicResource color brushes.
    // Replaces the WindowBackground / MenuBackground / etc. brushes in
    // Application.Resources so every control bound to those keys updates instantly,
    // without recreating windows or losing any content. Never touches the stock
    // SystemControl* keys, so the Windows theme option still works underneath.
    internal static class ThemeEngine
    {
        // Available palettes.
        public enum Theme
        {
            /// <summary>
            /// Dark is also the fallback: the switch in Apply sends any value that is neither Grey
            /// nor Light to the dark palette.
            /// </summary>
            Dark,
            Grey,
            Light,
        }

        /// <summary>
        /// Apply sets this before checking for an Application, so the name changes even when no
        /// resources are updated. For example, Apply(Theme.Grey) leaves "Grey" here.
        /// </summary>
        public static string CurrentThemeName { get; private set; } = "Dark";


        /// <summary>
        /// Every call rebuilds all mapped brushes, even if the same theme is already active.
        /// </summary>
        public static void Apply(Theme theme)
        {
            CurrentThemeName = theme.ToString();

            // Application.Current is null when no WPF application is running. In that case only
            // the name above is updated.
            System.Windows.ResourceDictionary? res = WpfApp.Current?.Resources;
            if (res == null) return;

            // Selects one of the shared static dictionaries by reference. Apply only reads it, so
            // the palettes stay unchanged across calls.
            Dictionary<string, WpfColor> palette = theme switch
            {
                Theme.Grey => _greyColors,
                Theme.Light => _lightColors,
                _ => _darkColors,
            };

            // Rebadge each brush resource with its palette color.
            foreach (KeyValuePair<string, string> kv in _resourceKeyMap)
            {
                // The key is the resource name that XAML looks up, and the value is the palette
                // entry it takes its color from. For example, "AccentBrush" reads "Accent", which
                // is 0x1E90FF in Dark and 0x0078D7 in Light.
                string resourceKey = kv.Key;
                string colorName = kv.Value;

                // All map names currently exist in all three palettes. A name added to the map but
                // not to a palette is skipped, and its old brush stays in the resources.
                if (!palette.TryGetValue(colorName, out WpfColor color)) continue;

                // A new brush with no bindings or animations can be frozen, which makes it
                // immutable and usable from any thread. Elements using DynamicResource pick up the
                // replaced entry, while StaticResource lookups keep the brush they already
                // resolved.
                var brush = new WpfSolidColorBrush(color);
                if (brush.CanFreeze) brush.Freeze();

                // Replace the whole brush instead of mutating the frozen one from XAML.
                res[resourceKey] = brush;
            }
        }



        // The brushes a dialog takes from the resources its caller hands it.
        private static readonly string[] _dialogBrushKeys =
        {
            "WindowBackgroundBrush", "ForegroundBrush", "SubtleForegroundBrush",
            "TextBoxBackgroundBrush", "TextBoxBorderBrush",
            "AccentBrush", "MenuBackgroundBrush", "MenuBorderBrush"
        };

        /// <summary>
        /// Copies brush references, not new brushes. A key missing from the source is skipped and
        /// leaves the target's value alone, while a key present in both is overwritten. Call it
        /// after Apply so the dialog receives the current theme's brushes. A later Apply will not
        /// reach the copies.
        /// </summary>
        public static void CopyDialogBrushes(System.Windows.ResourceDictionary from, System.Windows.ResourceDictionary to)
        {
            // Only these eight keys are copied. Any other themed brush a dialog uses must come
            // from elsewhere.
            foreach (string key in _dialogBrushKeys)
            {
                if (from.Contains(key))
                    to[key] = from[key];
            }
        }

        // ---- Dark theme (matches the current app theme) ----
        private static readonly Dictionary<string, WpfColor> _darkColors = new()
        {
            ["WindowBackground"] = WpfColor.FromRgb(0x2B, 0x2B, 0x2B),
            ["MenuBackground"] = WpfColor.FromRgb(0x3A, 0x3A, 0x3A),
            ["MenuForeground"] = WpfColors.White,
            ["MenuBorder"] = WpfColor.FromRgb(0x55, 0x55, 0x55),
            ["MenuPopup"] = WpfColor.FromRgb(0x2E, 0x2E, 0x2E),
            ["MenuHover"] = WpfColor.FromRgb(0x4A, 0x4A, 0x4A),   // top-level menu hover
            ["IconHover"] = WpfColor.FromRgb(0x66, 0x66, 0x66),   // buttons, links, tab arrows
            ["MenuOpen"] = WpfColor.FromRgb(0x2B, 0x2B, 0x2B),
            ["Foreground"] = WpfColors.White,
            ["SubtleForeground"] = WpfColor.FromRgb(0xCC, 0xCC, 0xCC),
            ["TextBoxBackground"] = WpfColor.FromRgb(0x3C, 0x3C, 0x3C),
            ["TextBoxBorder"] = WpfColor.FromRgb(0x60, 0x60, 0x60),
            ["ComboBoxBackground"] = WpfColor.FromRgb(0x3C, 0x3C, 0x3C),
            ["GroupBoxBorder"] = WpfColor.FromRgb(0x70, 0x70, 0x70),
            ["Separator"] = WpfColor.FromRgb(0x55, 0x55, 0x55),
            ["Accent"] = WpfColor.FromRgb(0x1E, 0x90, 0xFF),
            ["HotkeyActive"] = WpfColor.FromRgb(0x4A, 0x4A, 0x4A),   // hotkey active = MenuHover
            ["Selection"] = WpfColor.FromRgb(0x5E, 0x5E, 0x5E),
        };

        // ---- Grey theme (everything lifted exactly ONE step from Dark) ----
        private static readonly Dictionary<string, WpfColor> _greyColors = new()
        {
            ["WindowBackground"] = WpfColor.FromRgb(0x50, 0x50, 0x50),
            ["MenuBackground"] = WpfColor.FromRgb(0x60, 0x60, 0x60),
            ["MenuForeground"] = WpfColors.White,
            ["MenuBorder"] = WpfColor.FromRgb(0x80, 0x80, 0x80),
            ["MenuPopup"] = WpfColor.FromRgb(0x58, 0x58, 0x58),
            ["MenuHover"] = WpfColor.FromRgb(0x73, 0x73, 0x73),   // top-level menu hover
            ["IconHover"] = WpfColor.FromRgb(0x8F, 0x8F, 0x8F),   // buttons, links, tab arrows
            ["MenuOpen"] = WpfColor.FromRgb(0x4A, 0x4A, 0x4A),
            ["Foreground"] = WpfColors.White,
            ["SubtleForeground"] = WpfColor.FromRgb(0xDD, 0xDD, 0xDD),
            ["TextBoxBackground"] = WpfColor.FromRgb(0x68, 0x68, 0x68),
            ["TextBoxBorder"] = WpfColor.FromRgb(0x88, 0x88, 0x88),
            ["ComboBoxBackground"] = WpfColor.FromRgb(0x68, 0x68, 0x68),
            ["GroupBoxBorder"] = WpfColor.FromRgb(0x90, 0x90, 0x90),
            ["Separator"] = WpfColor.FromRgb(0x80, 0x80, 0x80),
            ["Accent"] = WpfColor.FromRgb(0x1E, 0x90, 0xFF),
            ["HotkeyActive"] = WpfColor.FromRgb(0x70, 0x70, 0x70),
            ["Selection"] = WpfColor.FromRgb(0x85, 0x85, 0x85),
        };

        // ---- Light theme (inverted single-step; control backgrounds pure white) ----
        private static readonly Dictionary<string, WpfColor> _lightColors = new()
        {
            ["WindowBackground"] = WpfColor.FromRgb(0xF0, 0xF0, 0xF0),
            ["MenuBackground"] = WpfColor.FromRgb(0xE8, 0xE8, 0xE8),
            ["MenuForeground"] = WpfColor.FromRgb(0x1A, 0x1A, 0x1A),
            ["MenuBorder"] = WpfColor.FromRgb(0xBB, 0xBB, 0xBB),
            ["MenuPopup"] = WpfColor.FromRgb(0xF4, 0xF4, 0xF4),
            ["MenuHover"] = WpfColor.FromRgb(0xE0, 0xE0, 0xE0),   // top-level menu hover
            ["IconHover"] = WpfColor.FromRgb(0xC4, 0xC4, 0xC4),   // buttons, links, tab arrows
            ["MenuOpen"] = WpfColor.FromRgb(0xC8, 0xC8, 0xC8),
            ["Foreground"] = WpfColor.FromRgb(0x1A, 0x1A, 0x1A),
            ["SubtleForeground"] = WpfColor.FromRgb(0x33, 0x33, 0x33),
            ["TextBoxBackground"] = WpfColors.White,
            ["TextBoxBorder"] = WpfColor.FromRgb(0xAA, 0xAA, 0xAA),
            ["ComboBoxBackground"] = WpfColors.White,
            ["GroupBoxBorder"] = WpfColor.FromRgb(0xAA, 0xAA, 0xAA),
            ["Separator"] = WpfColor.FromRgb(0xCC, 0xCC, 0xCC),
            ["Accent"] = WpfColor.FromRgb(0x00, 0x78, 0xD7),
            ["HotkeyActive"] = WpfColor.FromRgb(0xDC, 0xDC, 0xFF),
            ["Selection"] = WpfColor.FromRgb(0xC8, 0xC8, 0xC8),
        };



        /// <summary>
        /// Apply themes only the brush keys listed here, so a new DynamicResource brush must be
        /// added both to this map and to all three palettes. Each key is its color name plus
        /// "Brush".
        /// </summary>
        private static readonly Dictionary<string, string> _resourceKeyMap = new()
        {
            ["WindowBackgroundBrush"] = "WindowBackground",
            ["MenuBackgroundBrush"] = "MenuBackground",
            ["MenuForegroundBrush"] = "MenuForeground",
            ["MenuBorderBrush"] = "MenuBorder",
            ["MenuPopupBrush"] = "MenuPopup",
            ["MenuHoverBrush"] = "MenuHover",
            ["IconHoverBrush"] = "IconHover",
            ["MenuOpenBrush"] = "MenuOpen",
            ["ForegroundBrush"] = "Foreground",
            ["SubtleForegroundBrush"] = "SubtleForeground",
            ["TextBoxBackgroundBrush"] = "TextBoxBackground",
            ["TextBoxBorderBrush"] = "TextBoxBorder",
            ["ComboBoxBackgroundBrush"] = "ComboBoxBackground",
            ["GroupBoxBorderBrush"] = "GroupBoxBorder",
            ["SeparatorBrush"] = "Separator",
            ["AccentBrush"] = "Accent",
            ["HotkeyActiveBrush"] = "HotkeyActive",
            ["SelectionBrush"] = "Selection",
        };
    }
}
