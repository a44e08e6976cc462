/*
 * Shows a themed message dialog whose body is built line by line from a single string. The
 * constructor first copies a fixed set of brush keys from the caller's resources into the window,
 * then splits the message. Bulleted "Label: http(s) URL" lines become clickable links that open in
 * the default browser, other lines become wrapped text, and blank lines become small spacers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace GUI_App
{
    /// <summary>
    /// Interaction logic for MessageDialogWindow.xaml.
    /// A modern, themed message dialog matching the license/terms popups,
    /// supporting hyperlinks and multi-line content.
    /// </summary>
    public partial class MessageDialogWindow : Window
    {
        public MessageDialogWindow(ResourceDictionary resources, string title, string message)
        {
            InitializeComponent();

            // The theme has to be applied before BuildContent, because BuildContent reads
            // ForegroundBrush and AccentBrush once through TryFindResource and keeps those values.
            ApplyTheme(resources);

            Title = title;
            TitleTextBlock.Text = title;

            // A null message becomes one empty line, which renders as a single spacer.
            BuildContent(message ?? string.Empty);
        }

        /// <summary>
        /// Build the message area.
        /// Lines that start with "•" or "-" and contain "Label: url" become a hyperlink row.
        /// Everything else is plain text.
        /// </summary>
        private void BuildContent(string message)
        {
            MessagePanel.Children.Clear();

            Brush textBrush = TryFindBrush("ForegroundBrush", Brushes.Black);
            Brush linkBrush = TryFindBrush("AccentBrush", Brushes.DodgerBlue);

            // Normalizing CRLF first keeps a trailing '\r' out of every line, where it would show
            // in the text and spoil the URL check.
            var lines = message.Replace("\r\n", "\n").Split('\n');

            foreach (var raw in lines)
            {
                // Lines holding only whitespace count as blank too, and each one adds an empty
                // 8-unit-high TextBlock.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    // Spacer line
                    MessagePanel.Children.Add(new TextBlock { Height = 8 });
                    continue;
                }

                // Leading indentation is dropped so an indented bullet still matches; trailing
                // spaces are kept.
                var trimmed = raw.TrimStart();

                if (TryParseLinkLine(trimmed, out string label, out Uri uri))
                {
                    var row = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 2, 0, 2)
                    };

                    // Whether the source used "-" or "•", the row always shows the same "• "
                    // marker.
                    row.Children.Add(new TextBlock
                    {
                        Text = "• ",
                        FontSize = 13,
                        Foreground = textBrush,
                        VerticalAlignment = VerticalAlignment.Center
                    });

                    var hyperlink = new Hyperlink(new Run(label))
                    {
                        NavigateUri = uri,
                        Foreground = linkBrush,
                        Cursor = Cursors.Hand
                    };
                    // A Hyperlink inside a plain window has no navigation host to follow
                    // NavigateUri, so the handler must open the URL itself.
                    hyperlink.RequestNavigate += Link_RequestNavigate;

                    var linkBlock = new TextBlock { FontSize = 13, Foreground = linkBrush };
                    linkBlock.Inlines.Add(hyperlink);
                    row.Children.Add(linkBlock);

                    MessagePanel.Children.Add(row);
                }
                else
                {
                    MessagePanel.Children.Add(new TextBlock
                    {
                        Text = trimmed,
                        FontSize = 13,
                        Foreground = textBrush,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                }
            }
        }

        /// <summary>
        /// Only the first colon splits the line, which is why the colon inside "https:" stays in
        /// the URL. For example, "• Help: " followed by an https address gives content whose colon
        /// is at index 4, so the label is "Help" and the rest becomes the Uri. A line like "- Note:
        /// see below" fails the absolute-URI check and stays plain text.
        /// </summary>
        private static bool TryParseLinkLine(string line, out string label, out Uri uri)
        {
            label = string.Empty;
            // The null-forgiving value only silences the nullable warning, so callers must read
            // uri only after a true result.
            uri = null!;

            if (!line.StartsWith("• ", StringComparison.Ordinal) &&
                !line.StartsWith("- ", StringComparison.Ordinal))
                return false;

            var content = line.Substring(2);
            int colon = content.IndexOf(':');
            if (colon < 0)
                return false;

            var left = content.Substring(0, colon).Trim();
            var right = content.Substring(colon + 1).Trim();

            if (left.Length == 0 || !Uri.TryCreate(right, UriKind.Absolute, out var candidate))
                return false;

            // Absolute URIs with other schemes, such as file or mailto, are rejected and shown as
            // plain text.
            if (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps)
                return false;

            label = left;
            uri = candidate;
            return true;
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // On .NET Core, UseShellExecute must be true for a URL to open in the default
                // browser instead of being treated as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore navigation failures
            }

            // The event is marked handled even when the launch failed, so it does not route
            // further.
            e.Handled = true;
        }

        private Brush TryFindBrush(string key, Brush fallback)
        {
            // The lookup searches this window's resources, then ancestors and the application. A
            // missing key or a non-Brush value gives the fallback.
            return TryFindResource(key) as Brush ?? fallback;
        }

        private void ApplyTheme(ResourceDictionary resources)
        {
            try
            {
                var brushKeys = new[]
                {
                    "WindowBackgroundBrush",
                    "ForegroundBrush",
                    "SubtleForegroundBrush",
                    "TextBoxBackgroundBrush",
                    "TextBoxBorderBrush",
                    "AccentBrush",
                    "MenuBackgroundBrush",
                    "MenuBorderBrush"
                };

                foreach (var key in brushKeys)
                {
                    if (resources.Contains(key))
                    {
                        // Copied values override the same keys in this window's XAML resources,
                        // and keys absent from the source keep their defaults. A null dictionary
                        // throws here and is swallowed by the catch.
                        Resources[key] = resources[key];
                    }
                }
            }
            catch
            {
                // Fallback to default theme if resources fail to load
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
