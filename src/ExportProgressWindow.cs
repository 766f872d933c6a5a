/*
 * A small borderless, fixed-size window centered on its owner that shows a stage text above an
 * indeterminate progress bar while an export runs. Callers change the text with SetStage and end
 * with Complete, and both do nothing once the window has closed, however it was closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MDEditor;

internal sealed class ExportProgressWindow : Window
{
    private readonly TextBlock _stage;
    /// <summary>
    /// Set by the Closed handler, so it guards both public methods against a window that is already
    /// closed.
    /// </summary>
    private bool _closed;

    public ExportProgressWindow(Window owner, string title)
    {
        Owner = owner;
        Title = title;
        Width = 370;
        Height = 118;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(80, 80, 80));
        Closed += (_, _) => _closed = true;
        _stage = new TextBlock { Text = title, FontSize = 14, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 14) };
        var border = new Border { BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Background = Brushes.White, Padding = new Thickness(20, 16, 20, 14) };
        var stack = new StackPanel();
        stack.Children.Add(_stage);
        // In indeterminate mode the bar ignores Minimum and Maximum and shows motion only, not a
        // percentage.
        stack.Children.Add(new ProgressBar { Height = 16, IsIndeterminate = true, Minimum = 0, Maximum = 100 });
        border.Child = stack;
        Content = border;
    }

    public void SetStage(string text)
    {
        if (!_closed)
        {
            _stage.Text = text;
        }
    }

    public void Complete()
    {
        if (!_closed)
        {
            // The guard keeps Close from being called a second time on a window that has already
            // closed.
            Close();
        }
    }
}
