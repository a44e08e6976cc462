/*
 * Holds one address-bar breadcrumb: the name shown, the full path it stands for, and whether it is
 * the last segment. None of these change after construction.
 */
using System.Windows;
using Text = System.Text;

namespace GUI_App.UI
{
    /// <summary>One breadcrumb segment displayed in the address bar.</summary>
    public sealed class BreadcrumbSegment
    {
        public BreadcrumbSegment(string name, string fullPath, bool isLast)
        {
            Name = name;
            FullPath = fullPath;
            IsLast = isLast;
        }

        public string Name { get; }
        public string FullPath { get; }
        public bool IsLast { get; }
    }
}
