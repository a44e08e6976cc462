/*
 * Lets a user edit one guild's greeting triggers and replies, its bad-words lists and the two
 * on/off switches, and writes them into the given ServerSettingsFile.Values when Save passes its
 * check. Greeting edits are kept in drafts, one per greeting. The two greeting text boxes show the
 * selected draft. Selection changes, restores and saves first copy the boxes back into the current
 * draft. Lists are kept one entry per line, and SplitLines cleans them before they are stored.
 * Save closes with DialogResult true and Cancel with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GUI_App
{
    // Editor for the greeting triggers, what the bot answers with, and the bad-words lists.
    // Each greeting keeps its own words and reply, switching the list on the left swaps the panel
    // on the right, and Restore in either editor sets the built-in text back in the box
    // without saving, like every other field in this window.
    public partial class WordListsWindow : Window
    {
        private readonly ServerSettingsFile.Values _values;

        /// <summary>
        /// Working copy of each greeting's words and reply, keyed by greeting id with exact-case
        /// matching. Greeting edits reach _values only in Save.
        /// </summary>
        private readonly Dictionary<string, GreetingDraft> _drafts =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Empty means no greeting is shown, and StoreCurrentGreeting then does nothing.
        /// </summary>
        private string _currentGreetingId = "";

        public WordListsWindow(string guildName, ServerSettingsFile.Values values)
        {
            InitializeComponent();
            _values = values;
            Title = "Word lists - " + guildName;

            foreach (var greeting in WordDefaults.Greetings)
            {
                _drafts[greeting.Id] = new GreetingDraft
                {
                    Words = values.GetGreetingWords(greeting.Id),
                    Reply = values.GetGreetingReply(greeting.Id)
                };
                GreetingListBox.Items.Add(new ListBoxItem
                {
                    Content = greeting.Label,
                    Tag = greeting.Id
                });
            }

            BadWordsContainsTextBox.Text = values.BadWordsContains;
            BadWordsExactTextBox.Text = values.BadWordsExact;
            GreetingEnabledCheckBox.IsChecked = IsOn(values.GreetingEnabled);
            BadWordsEnabledCheckBox.IsChecked = IsOn(values.BadWordsEnabled);

            // Selecting the first entry lets the selection handler load its draft into the two
            // boxes.
            if (GreetingListBox.Items.Count > 0) GreetingListBox.SelectedIndex = 0;
        }

        /// <summary>
        /// A missing or unreadable setting counts as on. Only text that parses as false, such as
        /// "False", clears the box.
        /// </summary>
        private static bool IsOn(string value) => !bool.TryParse(value, out bool on) || on;

        private WordDefaults.Greeting CurrentGreeting =>
            WordDefaults.Greetings.FirstOrDefault(greeting => greeting.Id == _currentGreetingId);

        // Stash the greeting being left, then show the one chosen.
        private void GreetingListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This must run before the id changes. Otherwise the old greeting's typed text would
            // be lost when the boxes are reloaded.
            StoreCurrentGreeting();
            _currentGreetingId = (GreetingListBox.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "";
            LoadCurrentGreeting();
        }

        private void StoreCurrentGreeting()
        {
            if (string.IsNullOrEmpty(_currentGreetingId)) return;
            if (!_drafts.TryGetValue(_currentGreetingId, out var draft)) return;
            draft.Words = WordsTextBox.Text ?? "";
            draft.Reply = ReplyTextBox.Text ?? "";
        }

        private void LoadCurrentGreeting()
        {
            if (_drafts.TryGetValue(_currentGreetingId, out var draft))
            {
                WordsTextBox.Text = draft.Words;
                ReplyTextBox.Text = draft.Reply;
            }
            else
            {
                WordsTextBox.Text = "";
                ReplyTextBox.Text = "";
            }

            ErrorText.Visibility = Visibility.Collapsed;
        }

        private void RestoreGreetingButton_Click(object sender, RoutedEventArgs e)
        {
            var greeting = CurrentGreeting;
            if (greeting == null) return;
            StoreCurrentGreeting();
            // Defaults are joined one per line, the same form the box holds and SplitLines reads.
            _drafts[greeting.Id].Words = string.Join("\n", greeting.Words);
            _drafts[greeting.Id].Reply = greeting.Reply;
            LoadCurrentGreeting();
        }

        private void RestoreAllButton_Click(object sender, RoutedEventArgs e)
        {
            StoreCurrentGreeting();
            foreach (var greeting in WordDefaults.Greetings)
            {
                // Every built-in greeting got a draft in the constructor, so this lookup finds
                // one.
                _drafts[greeting.Id].Words = string.Join("\n", greeting.Words);
                _drafts[greeting.Id].Reply = greeting.Reply;
            }
            LoadCurrentGreeting();
        }

        private void RestoreBadWordsButton_Click(object sender, RoutedEventArgs e)
        {
            BadWordsContainsTextBox.Text = string.Join("\n", WordDefaults.BadWordsContains);
            BadWordsExactTextBox.Text = string.Join("\n", WordDefaults.BadWordsExact);
            // Hides any earlier save error, as loading a greeting does.
            ErrorText.Visibility = Visibility.Collapsed;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            StoreCurrentGreeting();

            foreach (var greeting in WordDefaults.Greetings)
            {
                var draft = _drafts[greeting.Id];
                var words = SplitLines(draft.Words);
                var reply = (draft.Reply ?? "").Trim();
                // A greeting with trigger words but a blank reply stops the save. For example,
                // words "hi" with reply "  " trims to an empty reply and fails. With no words, an
                // empty reply is saved as is, which the error text calls switched off.
                if (words.Count > 0 && reply.Length == 0)
                {
                    // Selecting the greeting reloads its panel, and that collapses ErrorText. So
                    // ShowError has to come after it.
                    SelectGreeting(greeting.Id);
                    ShowError("Give \"" + greeting.Label + "\" a reply, " +
                              "or remove all its trigger words to switch it off.");
                    return;
                }

                _values.SetGreetingWords(greeting.Id, string.Join("\n", words));
                _values.SetGreetingReply(greeting.Id, reply);
            }

            _values.BadWordsContains = string.Join("\n", SplitLines(BadWordsContainsTextBox.Text));
            _values.BadWordsExact = string.Join("\n", SplitLines(BadWordsExactTextBox.Text));

            // IsChecked is nullable. Only true is stored as "true", so an indeterminate box saves
            // as "false".
            _values.GreetingEnabled = GreetingEnabledCheckBox.IsChecked == true ? "true" : "false";
            _values.BadWordsEnabled = BadWordsEnabledCheckBox.IsChecked == true ? "true" : "false";

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SelectGreeting(string greetingId)
        {
            MainTabControl.SelectedIndex = 0;
            foreach (var item in GreetingListBox.Items.OfType<ListBoxItem>())
            {
                // Item tags hold the greeting ids set in the constructor, compared with exact
                // case.
                if (string.Equals(item.Tag?.ToString(), greetingId, StringComparison.Ordinal))
                {
                    GreetingListBox.SelectedItem = item;
                    return;
                }
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF, then trims each line and drops blank lines. Later lines
        /// equal to an earlier one, ignoring case, are also dropped, so the first spelling stays.
        /// Example: "Hi\r\n hi \r\rHello" becomes "Hi\n hi \n\nHello", splits into "Hi", " hi ", ""
        /// and "Hello", and gives ["Hi", "Hello"].
        /// </summary>
        private static List<string> SplitLines(string text)
        {
            var lines = new List<string>();
            foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                if (lines.Any(existing => string.Equals(existing, line, StringComparison.OrdinalIgnoreCase)))
                    continue;
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// A class rather than a struct, so the draft that StoreCurrentGreeting gets from
        /// TryGetValue is the stored object. Setting its fields therefore updates the dictionary.
        /// </summary>
        private sealed class GreetingDraft
        {
            public string Words = "";
            public string Reply = "";
        }
    }
}
