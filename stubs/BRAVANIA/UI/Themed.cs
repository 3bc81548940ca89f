// Stand-in for the platform SDK's themed WPF bases (BRAVANIA.UI.Foundation).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BRAVANIA.UI.Foundation;

public class ThemedUserControl : UserControl
{
    /// <summary>The nearest visual ancestor of type <typeparamref name="T"/>, starting at <paramref name="start"/>.</summary>
    protected static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        for (var current = start; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match) return match;
        }
        return null;
    }
}

public class ThemedWindow : Window
{
}
