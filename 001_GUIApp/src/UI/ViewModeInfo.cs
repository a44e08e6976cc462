/*
 * Maps each ViewMode to a display name, an icon size and a cell size, and reports which modes lay
 * items out as tiles or show icon labels; unmatched values fall back to the results for Details.
 */
using System;

namespace GUI_App.UI;

public static class ViewModeInfo
{
    /// <summary>
    /// Names are matched case-insensitively; an unparsable string, or a number outside the defined
    /// values such as "99", gives Details.
    /// </summary>
    public static ViewMode Parse(string value) =>
        Enum.TryParse(value, ignoreCase: true, out ViewMode mode) && Enum.IsDefined(mode) ? mode : ViewMode.Details;

    public static string DisplayName(ViewMode mode) => mode switch
    {
        ViewMode.ExtraLargeIcons => "Extra large icons",
        ViewMode.LargeIcons => "Large icons",
        ViewMode.MediumIcons => "Medium icons",
        ViewMode.SmallIcons => "Small icons",
        ViewMode.List => "List",
        ViewMode.Details => "Details",
        ViewMode.Tiles => "Tiles",
        ViewMode.Content => "Content",
        _ => "Details"
    };

    public static int IconSize(ViewMode mode) => mode switch
    {
        ViewMode.ExtraLargeIcons => 256,
        ViewMode.LargeIcons => 96,
        ViewMode.MediumIcons => 48,
        ViewMode.SmallIcons => 16,
        ViewMode.List => 16,
        ViewMode.Details => 16,
        ViewMode.Tiles => 48,
        ViewMode.Content => 32,
        _ => 16
    };

    /// <summary>
    /// Details and Content share the default cell of 120 by 92, while List uses a wide, short row
    /// of 260 by 22.
    /// </summary>
    public static (double Width, double Height) CellSize(ViewMode mode) => mode switch
    {
        ViewMode.ExtraLargeIcons => (272, 304),
        ViewMode.LargeIcons => (122, 144),
        ViewMode.MediumIcons => (102, 96),
        ViewMode.SmallIcons => (88, 64),
        ViewMode.Tiles => (240, 68),
        ViewMode.List => (260, 22),
        _ => (120, 92)
    };

    public static bool UsesTiles(ViewMode mode) =>
        mode is ViewMode.ExtraLargeIcons or ViewMode.LargeIcons or ViewMode.MediumIcons or ViewMode.SmallIcons or ViewMode.Tiles;

    /// <summary>
    /// This is UsesTiles without Tiles, whose items do not use icon labels.
    /// </summary>
    public static bool UsesIconLabels(ViewMode mode) =>
        mode is ViewMode.ExtraLargeIcons or ViewMode.LargeIcons or ViewMode.MediumIcons or ViewMode.SmallIcons;
}
