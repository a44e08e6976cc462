/*
 * Shows a modal, themed message dialog that takes the same button, image and result types as the
 * standard WPF MessageBox. Show builds a ThemedMessageBoxWindow, which sets the title, text and
 * icon and then creates one button per choice. Clicking a button stores its result in Answer and
 * closes the window, and Show returns Answer once ShowDialog returns. The default button gets
 * focus after the content renders. Left and Right cycle focus through the buttons with wraparound,
 * and the focused button is drawn with the accent brush.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GUI_App;

/// <summary>
/// A themed replacement for WPF's MessageBox or WinForms MessageBox.
/// </summary>
public static class ThemedMessageBox
{
    /// <summary>
    /// Overload without an owner; the other overload picks one.
    /// </summary>
    public static MessageBoxResult Show(
        string text,
        string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, text, caption, buttons, icon, defaultResult);

    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var window = new ThemedMessageBoxWindow(text, caption, buttons, icon, defaultResult);
        // Falls back to the application's main window, but only a visible window becomes the
        // owner; otherwise the dialog opens unowned.
        var resolvedOwner = owner ?? Application.Current?.MainWindow;
        if (resolvedOwner != null && resolvedOwner.IsVisible)
            window.Owner = resolvedOwner;

        window.ShowDialog();
        return window.Answer;
    }
}

public partial class ThemedMessageBoxWindow : Window
{
    private const string WarningColor = "#FFE0B84A";
    private const string ErrorColor = "#FFE5484D";

    private Button? _defaultButton;

    public ThemedMessageBoxWindow(
        string text,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        MessageBoxResult defaultResult)
    {
        InitializeComponent();
        // A blank caption shows "Message".
        TitleText.Text = string.IsNullOrWhiteSpace(caption) ? "Message" : caption;
        MessageText.Text = text;
        ApplyIcon(icon);
        AddButtons(buttons, defaultResult);
    }

    /// <summary>
    /// Stays None if the window closes without a button click.
    /// </summary>
    public MessageBoxResult Answer { get; private set; }

    /// <summary>
    /// Warning and Error use fixed colors, while Question and Information use the accent brush. Any
    /// other value, including None, collapses the icon. Aliases that share these enum values, such
    /// as Exclamation, map the same way.
    /// </summary>
    private void ApplyIcon(MessageBoxImage icon)
    {
        string glyph;
        string? color = null;
        switch (icon)
        {
            case MessageBoxImage.Warning:
                glyph = "\uE7BA";
                color = WarningColor;
                break;
            case MessageBoxImage.Error:
                glyph = "\uEA39";
                color = ErrorColor;
                break;
            case MessageBoxImage.Question:
                glyph = "\uE9CE";
                break;
            case MessageBoxImage.Information:
                glyph = "\uE946";
                break;
            default:
                IconText.Visibility = Visibility.Collapsed;
                return;
        }

        IconText.Text = glyph;
        IconText.Foreground = color == null
            ? AccentBrush()
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// OK and any unlisted value produce a single OK button.
    /// </summary>
    private void AddButtons(MessageBoxButton buttons, MessageBoxResult defaultResult)
    {
        (string Label, MessageBoxResult Value)[] definitions = buttons switch
        {
            MessageBoxButton.YesNo => new[] { ("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No) },
            MessageBoxButton.YesNoCancel => new[] { ("Yes", MessageBoxResult.Yes), ("No", MessageBoxResult.No), ("Cancel", MessageBoxResult.Cancel) },
            MessageBoxButton.OKCancel => new[] { ("OK", MessageBoxResult.OK), ("Cancel", MessageBoxResult.Cancel) },
            _ => new[] { ("OK", MessageBoxResult.OK) }
        };

        // None picks the first button. A default that matches none of the buttons, such as Cancel
        // with YesNo, marks no button default and leaves _defaultButton null.
        var effectiveDefault = defaultResult == MessageBoxResult.None ? definitions[0].Value : defaultResult;
        foreach (var (label, value) in definitions)
        {
            // Chooses the button that Escape clicks: Cancel, or No in a Yes/No box, or OK in an
            // OK-only box. Every layout therefore has one, so Escape also sets Answer.
            bool isCancel = value == MessageBoxResult.Cancel ||
                (buttons == MessageBoxButton.YesNo && value == MessageBoxResult.No) ||
                buttons == MessageBoxButton.OK;
            var button = CreateButton(label, value, value == effectiveDefault, isCancel);
            ButtonPanel.Children.Add(button);
            if (value == effectiveDefault)
                _defaultButton = button;
        }
    }

    private Button CreateButton(string label, MessageBoxResult result, bool isDefault, bool isCancel)
    {
        var button = new Button
        {
            Content = label,
            MinWidth = 96,
            Height = 32,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(14, 0, 14, 0),
            IsDefault = isDefault,
            IsCancel = isCancel
        };

        // The accent follows keyboard focus rather than the default flag.
        button.GotKeyboardFocus += (_, _) => SetAccent(button, true);
        button.LostKeyboardFocus += (_, _) => SetAccent(button, false);

        button.Click += (_, _) =>
        {
            // Answer is set before Close so Show can read it after ShowDialog returns.
            Answer = result;
            Close();
        };
        return button;
    }

    private void SetAccent(Button button, bool accent)
    {
        if (accent)
        {
            button.Background = AccentBrush();
            button.Foreground = Brushes.White;
            button.BorderThickness = new Thickness(0);
        }
        else
        {
            // ClearValue restores the style or template values rather than fixed ones.
            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
            button.ClearValue(Control.BorderThicknessProperty);
        }
    }

    /// <summary>
    /// Looked up on each call; falls back to a fixed blue brush when no AccentBrush resource is
    /// found.
    /// </summary>
    private Brush AccentBrush()
        => TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Deferred until after rendering so focus lands on a button that is already in the visual
        // tree.
        _defaultButton?.Focus();
    }

    /// <summary>
    /// Steps from the button holding focus, or from the default button (or index 0) if none does.
    /// Adding count - 1 modulo count moves left with wrap; with three buttons and focus on 0, Left
    /// gives (0 + 2) % 3 = 2.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Left || e.Key == Key.Right)
        {
            if (ButtonPanel.Children.Count > 1)
            {
                int count = ButtonPanel.Children.Count;
                int currentIndex = _defaultButton != null ? ButtonPanel.Children.IndexOf(_defaultButton) : 0;
                for (int i = 0; i < count; i++)
                {
                    if (ButtonPanel.Children[i].IsKeyboardFocusWithin)
                    {
                        currentIndex = i;
                        break;
                    }
                }

                int delta = e.Key == Key.Right ? 1 : count - 1;
                int next = (currentIndex + delta) % count;
                if (ButtonPanel.Children[next] is Button child)
                {
                    child.Focus();
                    e.Handled = true;
                }
            }
        }

        // Called for every key, so other keys and unhandled arrows keep their normal processing.
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Lets the header move the window; DragMove runs only while the left button is pressed.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
