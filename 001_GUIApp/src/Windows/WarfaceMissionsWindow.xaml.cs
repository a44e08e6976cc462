/*
 * Lets the user edit a list of missions, each with a name and a score/time pair for Easy, Normal
 * and Hard, stored as one JSON string on a settings values object. The constructor parses that
 * string into drafts and falls back to the built-in defaults. It then shows the drafts in a list
 * box whose items carry the draft in Tag. The text boxes always show the draft held in _current,
 * and every change of selection first writes the boxes back into the outgoing draft. Save
 * validates all drafts, writes a compact JSON array of "score - time" strings into the values and
 * closes with DialogResult true; Cancel leaves the values untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GUI_App;

public partial class WarfaceMissionsWindow : Window
{
    /// <summary>
    /// Receives the serialized list only when Save passes every check; Restore defaults and Delete
    /// change nothing here on their own.
    /// </summary>
    private readonly ServerSettingsFile.Values _values;
    /// <summary>
    /// Holds the same draft instances that the list box items carry in Tag, so add, delete and
    /// restore each update both collections together.
    /// </summary>
    private readonly List<MissionDraft> _missions;

    /// <summary>
    /// Score and Time stay separate while editing and are joined into one "score - time" string
    /// only when saving.
    /// </summary>
    private sealed class DifficultyDraft
    {
        public string Score = "";
        public string Time = "";
    }

    private sealed class MissionDraft
    {
        public string Name = "";
        public DifficultyDraft Easy = new DifficultyDraft();
        public DifficultyDraft Normal = new DifficultyDraft();
        public DifficultyDraft Hard = new DifficultyDraft();
    }

    public WarfaceMissionsWindow(string guildName, ServerSettingsFile.Values values)
    {
        InitializeComponent();
        _values = values;
        Title = "Warface crown missions - " + guildName;
        _missions = ParseStored(values.WarfaceMissions);

        foreach (MissionDraft mission in _missions)
        {
            MissionListBox.Items.Add(new ListBoxItem { Content = mission.Name, Tag = mission });
        }

        // Setting SelectedIndex raises SelectionChanged, which loads the first draft; with no
        // items the editor is cleared and disabled instead.
        if (MissionListBox.Items.Count > 0)
        {
            MissionListBox.SelectedIndex = 0;
        }
        else
        {
            LoadMission(null);
        }
    }

    /// <summary>
    /// Empty, unparseable or non-array input yields the defaults, but an array whose entries are
    /// all skipped yields an empty list, not the defaults. Non-object entries and entries with a
    /// blank name are dropped without notice.
    /// </summary>
    private static List<MissionDraft> ParseStored(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return DefaultDrafts();
        }

        JToken root;
        try
        {
            root = JToken.Parse(json);
        }
        catch (JsonException)
        {
            return DefaultDrafts();
        }

        if (root is not JArray array)
        {
            return DefaultDrafts();
        }

        List<MissionDraft> drafts = new List<MissionDraft>();
        foreach (JToken value in array)
        {
            if (value is not JObject mission)
            {
                continue;
            }

            string name = (mission.Value<string>("name") ?? "").Trim();
            if (name.Length == 0)
            {
                continue;
            }

            MissionDraft draft = new MissionDraft { Name = name };
            FillDifficulty(draft.Easy, mission.Value<string>("easy"));
            FillDifficulty(draft.Normal, mission.Value<string>("normal"));
            FillDifficulty(draft.Hard, mission.Value<string>("hard"));
            drafts.Add(draft);
        }

        return drafts;
    }

    private static List<MissionDraft> DefaultDrafts()
    {
        List<MissionDraft> drafts = new List<MissionDraft>();
        foreach (CrownMissionDefaults.Mission mission in CrownMissionDefaults.Missions)
        {
            MissionDraft draft = new MissionDraft { Name = mission.Name };
            FillDifficulty(draft.Easy, mission.Easy);
            FillDifficulty(draft.Normal, mission.Normal);
            FillDifficulty(draft.Hard, mission.Hard);
            drafts.Add(draft);
        }

        return drafts;
    }

    /// <summary>
    /// Splits at the first ordinal " - ", so "1200 - 15:30" gives Score "1200" and Time "15:30",
    /// and "1200" alone gives Score "1200" with Time left empty. Null or blank input leaves both
    /// fields as they were.
    /// </summary>
    private static void FillDifficulty(DifficultyDraft draft, string? value)
    {
        string text = (value ?? "").Trim();
        if (text.Length == 0)
        {
            return;
        }

        int split = text.IndexOf(" - ", StringComparison.Ordinal);
        if (split < 0)
        {
            draft.Score = text;
        }
        else
        {
            draft.Score = text.Substring(0, split).Trim();
            draft.Time = text.Substring(split + 3).Trim();
        }
    }

    /// <summary>
    /// The draft whose values the text boxes currently show, or null when nothing is selected;
    /// StoreMission writes the boxes into it.
    /// </summary>
    private MissionDraft? _current;

    private void MissionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Must run before _current is replaced, or edits typed into the outgoing mission would be
        // lost.
        StoreMission(_current);
        _current = (MissionListBox.SelectedItem as ListBoxItem)?.Tag as MissionDraft;
        LoadMission(_current);
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A null mission clears every box and disables them, so nothing can be typed while no draft
    /// exists to receive it.
    /// </summary>
    private void LoadMission(MissionDraft? mission)
    {
        NameTextBox.Text = mission?.Name ?? "";
        EasyScoreTextBox.Text = mission?.Easy.Score ?? "";
        EasyTimeTextBox.Text = mission?.Easy.Time ?? "";
        NormalScoreTextBox.Text = mission?.Normal.Score ?? "";
        NormalTimeTextBox.Text = mission?.Normal.Time ?? "";
        HardScoreTextBox.Text = mission?.Hard.Score ?? "";
        HardTimeTextBox.Text = mission?.Hard.Time ?? "";

        bool editing = mission != null;
        NameTextBox.IsEnabled = editing;
        EasyScoreTextBox.IsEnabled = editing;
        EasyTimeTextBox.IsEnabled = editing;
        NormalScoreTextBox.IsEnabled = editing;
        NormalTimeTextBox.IsEnabled = editing;
        HardScoreTextBox.IsEnabled = editing;
        HardTimeTextBox.IsEnabled = editing;
    }

    private void StoreMission(MissionDraft? mission)
    {
        if (mission == null)
        {
            return;
        }

        // Values are trimmed here, so the length checks in Save treat whitespace-only input as
        // empty.
        mission.Name = (NameTextBox.Text ?? "").Trim();
        mission.Easy.Score = (EasyScoreTextBox.Text ?? "").Trim();
        mission.Easy.Time = (EasyTimeTextBox.Text ?? "").Trim();
        mission.Normal.Score = (NormalScoreTextBox.Text ?? "").Trim();
        mission.Normal.Time = (NormalTimeTextBox.Text ?? "").Trim();
        mission.Hard.Score = (HardScoreTextBox.Text ?? "").Trim();
        mission.Hard.Time = (HardTimeTextBox.Text ?? "").Trim();
        // Keeps the list label in step with a renamed mission.
        RefreshListItem(mission);
    }

    /// <summary>
    /// Matches by reference rather than by name, because names can be empty or duplicated while
    /// editing; an empty name is shown as "(no name)".
    /// </summary>
    private void RefreshListItem(MissionDraft mission)
    {
        foreach (ListBoxItem item in MissionListBox.Items.OfType<ListBoxItem>())
        {
            if (ReferenceEquals(item.Tag, mission))
            {
                item.Content = mission.Name.Length == 0 ? "(no name)" : mission.Name;
                return;
            }
        }
    }

    private void AddMissionButton_Click(object sender, RoutedEventArgs e)
    {
        // Stores the open mission first; the selection change raised further down then finds the
        // new item and loads the blank draft.
        StoreMission(_current);

        MissionDraft mission = new MissionDraft { Name = UniqueName("New mission") };
        _missions.Add(mission);
        ListBoxItem item = new ListBoxItem { Content = mission.Name, Tag = mission };
        MissionListBox.Items.Add(item);
        MissionListBox.SelectedItem = item;
        MissionListBox.ScrollIntoView(item);
        // Focusing the name box with its text selected lets typing replace the generated name at
        // once.
        NameTextBox.Focus();
        NameTextBox.SelectAll();
    }

    private void DeleteMissionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
        {
            return;
        }

        MissionDraft mission = _current;
        string label = mission.Name.Length == 0 ? "(no name)" : mission.Name;
        MessageBoxResult answer = MessageBox.Show(
            this,
            "Delete the mission \"" + label + "\"?",
            "Warface crown missions",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // The index is read before removal. _current is cleared first so that the SelectionChanged
        // raised by RemoveAt does not write the editor text back into the deleted draft. For
        // example, deleting index 4 of 5 leaves 4 missions, and Min(4, 3) selects the new last
        // item.
        int index = MissionListBox.SelectedIndex;
        _current = null;
        MissionListBox.Items.RemoveAt(index);
        _missions.Remove(mission);

        if (_missions.Count > 0)
        {
            MissionListBox.SelectedIndex = Math.Min(index, _missions.Count - 1);
        }
        else
        {
            LoadMission(null);
        }

        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void RestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult answer = MessageBox.Show(
            this,
            "Replace the whole mission list with the shipped default missions?",
            "Warface crown missions",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // Cleared before Items.Clear for the same reason as in delete: the selection change must
        // not store the editor text into a draft that is being discarded.
        _current = null;
        MissionListBox.Items.Clear();
        _missions.Clear();
        foreach (MissionDraft draft in DefaultDrafts())
        {
            _missions.Add(draft);
            MissionListBox.Items.Add(new ListBoxItem { Content = draft.Name, Tag = draft });
        }

        if (MissionListBox.Items.Count > 0)
        {
            MissionListBox.SelectedIndex = 0;
        }
        else
        {
            LoadMission(null);
        }

        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Stores the open mission first, so edits still sitting in the text boxes are validated
        // and saved.
        StoreMission(_current);

        // Names are compared ignoring case, so "Alpha" and "alpha" count as duplicates. Missions
        // are checked in list order and the first failure stops the save, selecting that mission
        // so its fields are on screen.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (MissionDraft mission in _missions)
        {
            if (mission.Name.Length == 0)
            {
                SelectMission(mission);
                ShowError("Every mission needs a name.");
                return;
            }

            if (!names.Add(mission.Name))
            {
                SelectMission(mission);
                ShowError("There is more than one mission called \"" + mission.Name + "\".");
                return;
            }

            string? incomplete = FirstIncomplete(mission);
            if (incomplete != null)
            {
                SelectMission(mission);
                ShowError(mission.Name + ": fill in both score and time for " + incomplete + ", or leave both empty.");
                return;
            }

            if (!HasAnyValue(mission))
            {
                SelectMission(mission);
                ShowError(mission.Name + ": add a score and time for at least one difficulty.");
                return;
            }
        }

        // Reached only when every mission has passed all four checks.
        JArray array = new JArray();
        foreach (MissionDraft mission in _missions)
        {
            array.Add(new JObject
            {
                ["name"] = mission.Name,
                ["easy"] = Combine(mission.Easy),
                ["normal"] = Combine(mission.Normal),
                ["hard"] = Combine(mission.Hard)
            });
        }

        // Formatting.None writes the array as compact single-line JSON.
        _values.WarfaceMissions = array.ToString(Formatting.None);
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// An empty score gives "", which FillDifficulty reads back as an empty pair. Validation has
    /// already made sure that a non-empty score has a time, so {"1200", "15:30"} becomes "1200 -
    /// 15:30".
    /// </summary>
    private static string Combine(DifficultyDraft draft)
    {
        if (draft.Score.Length == 0)
        {
            return "";
        }

        return draft.Score + " - " + draft.Time;
    }

    /// <summary>
    /// Checks Easy, then Normal, then Hard, and returns the label of the first half-filled one for
    /// the error message.
    /// </summary>
    private static string? FirstIncomplete(MissionDraft mission)
    {
        if (IsHalfFilled(mission.Easy))
        {
            return "Easy";
        }

        if (IsHalfFilled(mission.Normal))
        {
            return "Normal";
        }

        return IsHalfFilled(mission.Hard) ? "Hard" : null;
    }

    /// <summary>
    /// True when exactly one of score and time is empty.
    /// </summary>
    private static bool IsHalfFilled(DifficultyDraft draft)
    {
        return (draft.Score.Length == 0) != (draft.Time.Length == 0);
    }

    /// <summary>
    /// Only scores are checked; since every difficulty has already passed IsHalfFilled, a non-empty
    /// score implies a non-empty time.
    /// </summary>
    private static bool HasAnyValue(MissionDraft mission)
    {
        return mission.Easy.Score.Length > 0
            || mission.Normal.Score.Length > 0
            || mission.Hard.Score.Length > 0;
    }

    /// <summary>
    /// Matches ignoring case, as the duplicate check in Save does. With "New mission" and "New
    /// mission 2" present, it tries 2, then 3, and returns "New mission 3".
    /// </summary>
    private string UniqueName(string baseName)
    {
        if (!_missions.Any(mission => string.Equals(mission.Name, baseName, StringComparison.OrdinalIgnoreCase)))
        {
            return baseName;
        }

        int number = 2;
        while (true)
        {
            string candidate = $"{baseName} {number}";
            if (!_missions.Any(mission => string.Equals(mission.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }

            number++;
        }
    }

    /// <summary>
    /// Changing the selection raises SelectionChanged, which hides ErrorText, so callers must call
    /// ShowError after this, not before.
    /// </summary>
    private void SelectMission(MissionDraft mission)
    {
        foreach (ListBoxItem item in MissionListBox.Items.OfType<ListBoxItem>())
        {
            if (ReferenceEquals(item.Tag, mission))
            {
                MissionListBox.SelectedItem = item;
                MissionListBox.ScrollIntoView(item);
                return;
            }
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
