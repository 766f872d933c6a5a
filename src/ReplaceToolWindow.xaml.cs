/*
 * A find-and-replace tool window that does no searching itself. It raises events for its owner
 * when the find text changes and when find next, replace or replace all is requested by button or
 * Enter. Escape in either box closes the window.
 */
using System.Windows;
using System.Windows.Input;

namespace MDEditor;

public partial class ReplaceToolWindow : Window
{
    public event Action<string>? FindChanged;
    public event Action? FindNextRequested;
    public event Action? ReplaceRequested;
    public event Action? ReplaceAllRequested;

    public string FindText
    {
        get => FindBox.Text;
        set => FindBox.Text = value;
    }

    public string ReplacementText => WithBox.Text;

    public ReplaceToolWindow(Window owner, string language)
    {
        InitializeComponent();
        Owner = owner;
        LocalizationManager.Apply(this, language);
        // The window is centred over the owner but kept at least 20 pixels right of its left edge.
        // For example, a 1000-wide window over an 800-wide owner gives Max(20, -100) = 20.
        Left = owner.Left + Math.Max(20, (owner.ActualWidth - Width) / 2);
        Top = owner.Top + 62;
        Loaded += (_, _) => FocusFind();
    }

    public void FocusFind()
    {
        Activate();
        Keyboard.Focus(FindBox);
        // Selecting everything lets new typing replace the previous search at once.
        FindBox.SelectAll();
    }

    private void OnFindChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        FindChanged?.Invoke(FindText);
    }

    private void OnFindKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            FindNextRequested?.Invoke();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void OnWithKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter here replaces, whereas Enter in the find box moves to the next match.
            ReplaceRequested?.Invoke();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void OnFindNextClick(object sender, RoutedEventArgs e) => FindNextRequested?.Invoke();
    private void OnReplaceClick(object sender, RoutedEventArgs e) => ReplaceRequested?.Invoke();
    private void OnReplaceAllClick(object sender, RoutedEventArgs e) => ReplaceAllRequested?.Invoke();

    private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
