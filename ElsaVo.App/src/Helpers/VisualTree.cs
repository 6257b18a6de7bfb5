using System.Windows;
using System.Windows.Media;

namespace ElsaVo.App.Helpers;

/// <summary>Visual tree lookups shared by the pages (imported with a static using in the project file).</summary>
public static class VisualTree
{
    /// <summary>The nearest ancestor of type T up the visual tree, or null.</summary>
    public static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        var current = element is null ? null : VisualTreeHelper.GetParent(element);
        while (current is not null and not T)
            current = VisualTreeHelper.GetParent(current);
        return current as T;
    }
}
