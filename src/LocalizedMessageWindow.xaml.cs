/*
 * Shows a message dialog with a localized title, message and a row of buttons chosen by a
 * MessageBoxButton kind, and reports the choice through Result. The constructor sets the font from
 * the normalized language, fills in the text, builds the buttons, and moves keyboard focus to the
 * first button once the window has loaded. Each button and its Alt+letter key binding set Result
 * and then close the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MDEditor;

public partial class LocalizedMessageWindow : Window
{
    public LocalizedMessageWindow(Window? owner, string language, string title, string message, MessageBoxButton buttons, MessageBoxImage image = MessageBoxImage.None)
    {
        InitializeComponent();
        // Only "zh-CN" gets Microsoft YaHei alone; every other language uses Segoe UI with
        // Microsoft YaHei as the fallback.
        FontFamily = new FontFamily(LocalizationManager.Normalize(language) == "zh-CN" ? "Microsoft YaHei" : "Segoe UI, Microsoft YaHei");
        Owner = owner;
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        AddButtons(buttons, language);
        Loaded += (_, _) =>
        {
            if (ActionPanel.Children.OfType<Button>().FirstOrDefault() is Button first) Keyboard.Focus(first);
        };
    }

    /// <summary>
    /// Starts as Cancel, so closing through the title-bar close button or any path other than a
    /// button reads as Cancel, even for an OK-only dialog.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    private void AddButtons(MessageBoxButton kind, string language)
    {
        (string text, MessageBoxResult result)[] definitions = kind switch
        {
            MessageBoxButton.YesNo => [("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No)],
            MessageBoxButton.YesNoCancel => [("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No), ("Cancel", MessageBoxResult.Cancel)],
            _ => [("OK", MessageBoxResult.OK)]
        };
        foreach ((string text, MessageBoxResult result) in definitions)
        {
            // The access letter comes from the English key before localization, so every language
            // gets the same shortcut letters.
            char access = text switch { "Yes" => 'Y', "No" => 'N', "Cancel" => 'C', _ => 'O' };
            string localized = LocalizationManager.Text(text, language);
            int accessIndex = localized.IndexOf(access.ToString(), StringComparison.OrdinalIgnoreCase);
            // An underscore marks the access key: "Yes" has 'Y' at index 0 and becomes "_Yes",
            // while a translation without the letter becomes, for example, "text (_Y)".
            string label = accessIndex < 0 ? $"{localized} (_{access})" : localized.Insert(accessIndex, "_");
            Button button = new()
            {
                Content = new AccessText { Text = label },
                MinWidth = 78, Height = 32,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = System.Windows.Media.Brushes.Black,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(165, 165, 165)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                IsDefault = result is MessageBoxResult.Yes or MessageBoxResult.OK,
                IsCancel = result == MessageBoxResult.Cancel,
                TabIndex = Array.FindIndex(definitions, item => item.text == text)
            };
            button.Click += (_, _) => { Result = result; Close(); };
            // Parses the letter into a Key ('Y' to Key.Y), so Alt+letter chooses this result
            // anywhere in the window.
            InputBindings.Add(new KeyBinding(new RelayCommand(_ => { Result = result; Close(); }), (Key)Enum.Parse(typeof(Key), access.ToString()), ModifierKeys.Alt));
            ActionPanel.Children.Add(button);
        }
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, and limiting it to single clicks keeps double
        // clicks from starting a drag.
        if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 1) DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
