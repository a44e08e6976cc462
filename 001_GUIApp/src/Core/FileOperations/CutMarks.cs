using System;
using System.Collections.Generic;
using System.Windows;

namespace GUI_App.Core.FileOperations;

/// <summary>
/// The paths that are cut. An element whose attached <c>Path</c> is bound to an item's path gets
/// <c>IsCut</c> true while that item is cut, for a style trigger to dim it.
/// </summary>
public static class CutMarks
{
    private static readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<WeakReference<DependencyObject>> _elements = new();

    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached(
            "Path", typeof(string), typeof(CutMarks), new PropertyMetadata(null, OnPathChanged));

    public static readonly DependencyProperty IsCutProperty =
        DependencyProperty.RegisterAttached(
            "IsCut", typeof(bool), typeof(CutMarks), new PropertyMetadata(false));

    public static string? GetPath(DependencyObject element)
        => (string?)element.GetValue(PathProperty);

    public static void SetPath(DependencyObject element, string? value)
        => element.SetValue(PathProperty, value);

    public static bool GetIsCut(DependencyObject element)
        => (bool)element.GetValue(IsCutProperty);

    /// <summary>Marks these paths as cut, in place of any earlier marks.</summary>
    public static void Set(IEnumerable<string> paths)
    {
        _paths.Clear();
        _paths.UnionWith(paths);
        Refresh();
    }

    public static void Clear()
    {
        _paths.Clear();
        Refresh();
    }

    private static void OnPathChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is null)
            _elements.Add(new WeakReference<DependencyObject>(element));
        Update(element);
    }

    private static void Refresh()
    {
        _elements.RemoveAll(reference => !reference.TryGetTarget(out _));
        foreach (var reference in _elements)
        {
            if (reference.TryGetTarget(out var element))
                Update(element);
        }
    }

    private static void Update(DependencyObject element)
    {
        var path = GetPath(element);
        element.SetValue(IsCutProperty, path is not null && _paths.Contains(path));
    }
}
