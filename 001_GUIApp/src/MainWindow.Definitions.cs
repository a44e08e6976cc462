/*
 * Holds static data for the window: labels for the pin and unpin commands, a record describing
 * where a Quick access pin is dropped, and the typeface used to measure breadcrumb text.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace GUI_App;

/// <summary>
/// Explorer-style interaction and chrome logic for the custom-chrome shell.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string[] WindowsPinLabels =
    [
        "Pin to Quick access",
        "Unpin from Quick access",
        "Pin to Home",
        "Unpin from Home",
        "Pin to Start",
        "Unpin from Start"
    ];

    private readonly partial record struct QuickAccessPinDrop(
        TreeViewItem SectionRow,
        TreeViewItem LineRow,
        bool InsertAfter,
        int InsertIndex);
    /// <summary>
    /// MeasureBreadcrumb measures crumb widths with this typeface. If the crumbs render in another
    /// font, TrimBreadcrumbsToWidth works out the fit from the wrong widths.
    /// </summary>
    private static readonly Typeface BreadcrumbTypeface =
        new(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Normal,
            FontStretches.Normal);
}
