/*
 * Loads one server's settings into per-command dictionaries and plain fields, lets the user move
 * between entries in three sidebar lists, and writes everything back to the settings values in
 * TrySave. Load fills the dictionaries and the sidebars. Each selection change first copies the
 * boxes of the entry on screen into those fields through StoreCurrentCommand, then pushes the new
 * entry's fields into the same controls through LoadCurrentCommand. Commands, word lists and
 * anti-spam all reuse the role, channel and radio controls, so the fields, not the controls, hold
 * each entry's state. The _loading flag mutes the change handlers while code, rather than the
 * user, sets controls, and TrySave validates in a fixed order and opens the screen of the first
 * bad value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace GUI_App;

/// <summary>
/// Edits who may use each bot command in the selected server and which of the server's
/// text channels they may run it from: one entry per command, each with its own allowed
/// roles, allowed members and allowed channels. Also switches the background events on or off.
/// </summary>
public partial class CommandPermissionsView : UserControl
{
    // Every screen in the sidebar is an entry of the current category.
    private const string WelcomeEntryName = "welcome";
    /// <summary>
    /// These names are also the Tag of their sidebar items. StoreCurrentCommand and
    /// LoadCurrentCommand compare _currentCommand against them to pick a screen, so they are tested
    /// before any catalog command name.
    /// </summary>
    private const string WordListsEntryName = "wordlists";
    private const string AntiSpamEntryName = "antispam";
    private const string LevelSystemEntryName = "levelsystem";
    private const string AccountActivationEntryName = "accountactivation";
    private const string WarfaceCommandName = "warface_crown";
    /// <summary>
    /// The defaults are text because the anti-spam fields hold raw box contents. ResetAntiSpam
    /// falls back to them when a stored value is blank.
    /// </summary>
    private const string DefaultAntiSpamMaxMessages = "5";
    private const string DefaultAntiSpamWindowSeconds = "5";
    private const string DefaultAntiSpamLinkThreshold = "2";
    private const string DefaultAntiSpamTimeoutMinutes = "2";
    private const string DefaultAntiSpamLinkTimeoutHours = "48";

    /// <summary>An event handled by the background service that is not attached to a command.</summary>
    private sealed class ToggleEvent
    {
        /// <summary>
        /// Name is the sidebar Tag and the key into _eventEnabled. Label is the sidebar text, and
        /// UpdateEventToggleLabel appends "  (off)" to it when the event is switched off.
        /// </summary>
        public string Name { get; init; } = "";
        public string Label { get; init; } = "";
        public string Intro { get; init; } = "";
        public string Description { get; init; } = "";
        /// <summary>
        /// Read and Write map the on/off switch to the stored setting. The defaults read as on and
        /// write nothing, so an entry without them still shows its switch but never persists it.
        /// </summary>
        public Func<ServerSettingsFile.Values, bool> Read { get; init; } = _ => true;
        public Action<ServerSettingsFile.Values, bool> Write { get; init; } = (_, _) => { };
    }

    // Background events that are not attached to a command. Each gets an on/off switch;
    // anti-spam also shows its own settings.
    private static readonly ToggleEvent[] ToggleEvents =
    {
        new()
        {
            // This Name equals AntiSpamEntryName, which the load and store code test to show and
            // keep the extra anti-spam settings. Read goes through IsOn, so any stored value other
            // than a parsable false counts as enabled.
            Name = AntiSpamEntryName,
            Label = "Anti-spam",
            Intro = "Deletes spam and times out the member who sent it. This runs on every message, before the other message commands.",
            Description = "Message flood: deletes the recent messages and times the member out. Link spam: several messages with a link get the longer timeout. Moderators, admins, the server owner and the roles / user IDs you pick are never affected.",
            Read = values => IsOn(values.AntiSpamEnabled),
            Write = (values, enabled) => values.AntiSpamEnabled = enabled ? "true" : "false",
        },
        new()
        {
            Name = LevelSystemEntryName,
            Label = "Gold & level system",
            Intro = "Gives members gold and XP for every message they send. Level-ups are announced in the channel with the member's avatar.",
            Description = "Only members with an activated account earn gold and XP. Boosters in the shop increase the gold and XP gained.",
            Read = values => IsOn(values.LevelSystemEnabled),
            Write = (values, enabled) => values.LevelSystemEnabled = enabled ? "true" : "false",
        },
        new()
        {
            Name = AccountActivationEntryName,
            Label = "Account activation",
            Intro = "Creates a player account the first time someone talks in the server.",
            Description = "New members start with 300 gold, level 1 and the starter XP values. Switch this off if the gold / level system is not used in this server.",
            Read = values => IsOn(values.AccountActivationEnabled),
            Write = (values, enabled) => values.AccountActivationEnabled = enabled ? "true" : "false",
        },
    };

    /// <summary>
    /// Null until Load succeeds, and while it is null, TrySave, the tab handler and both edit
    /// buttons return early. TrySave writes straight into this object.
    /// </summary>
    private ServerSettingsFile.Values? _values;
    /// <summary>
    /// Load replaces null lists with empty arrays, so the Count checks in the Build methods are
    /// enough.
    /// </summary>
    private IReadOnlyList<DiscordApi.RoleInfo> _roles = Array.Empty<DiscordApi.RoleInfo>();
    private IReadOnlyList<DiscordApi.ChannelInfo> _channels = Array.Empty<DiscordApi.ChannelInfo>();
    private string _guildName = "";
    /// <summary>
    /// The intro for ordinary commands. LoadCurrentCommand restores it after the welcome, word-list
    /// and event screens have replaced IntroText.
    /// </summary>
    private string _defaultIntro = "";
    /// <summary>
    /// True while code sets controls. The selection and checkbox handlers return early and
    /// StoreCurrentCommand skips storing, so changes made by code are not read back as user edits.
    /// </summary>
    private bool _loading;

    // What the boxes currently on screen hold for each command.
    private readonly Dictionary<string, string> _allowedRoles = new(StringComparer.Ordinal);
    /// <summary>
    /// _allowedUsers holds the user box text as typed. TrySave replaces each entry with a
    /// normalized comma list only after it validates.
    /// </summary>
    private readonly Dictionary<string, string> _allowedUsers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _allowedChannels = new(StringComparer.Ordinal);
    /// <summary>
    /// When nothing is stored, a command's public flag comes from the catalog's DefaultPublic (see
    /// Load).
    /// </summary>
    private readonly Dictionary<string, bool> _isPublic = new(StringComparer.Ordinal);
    /// <summary>
    /// Read by UpdateCommandLabel and TrySave, where a missing key reads as disabled.
    /// </summary>
    private readonly Dictionary<string, bool> _commandEnabled = new(StringComparer.Ordinal);
    // Unchecked (and empty) means everywhere; checked with no channel ticked means the command is nowhere.
    private readonly Dictionary<string, bool> _restrictChannels = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by ToggleEvent.Name, and a missing key reads as off.
    /// </summary>
    private readonly Dictionary<string, bool> _eventEnabled = new(StringComparer.Ordinal);

    /// <summary>
    /// _welcomeChannelId is empty when no channel is picked. TrySave refuses to save while welcome
    /// messages are on and this is empty.
    /// </summary>
    private bool _welcomeEnabled;
    private string _currentCommand = "";
    private string _welcomeChannelId = "";
    // Empty means the word lists react in every channel; otherwise only in these channel IDs.
    private bool _restrictChatChannels;
    private string _chatChannels = "";

    /// <summary>
    /// These fields mirror the anti-spam screen and stay text until TryValidateAntiSpam parses them
    /// on save. The channel rule matches the word lists: unrestricted stores an empty list, and
    /// restricted with nothing ticked fails TrySave.
    /// </summary>
    private bool _restrictAntiSpamChannels;
    private string _antiSpamChannels = "";
    private string _antiSpamExemptRoles = "";
    private string _antiSpamExemptUsers = "";
    /// <summary>
    /// Starts true, and ResetAntiSpam also treats a missing stored value as true.
    /// </summary>
    private bool _antiSpamExemptManageMessages = true;
    private string _antiSpamMaxMessages = DefaultAntiSpamMaxMessages;
    private string _antiSpamWindowSeconds = DefaultAntiSpamWindowSeconds;
    private string _antiSpamLinkThreshold = DefaultAntiSpamLinkThreshold;
    private string _antiSpamTimeoutMinutes = DefaultAntiSpamTimeoutMinutes;
    private string _antiSpamLinkTimeoutHours = DefaultAntiSpamLinkTimeoutHours;

    // Raised after the word lists or the missions were edited and confirmed, so the page can be saved.
    public event EventHandler<string>? EditFinished;

    public CommandPermissionsView()
    {
        // InitializeComponent must run first because Reset touches the named controls it creates.
        InitializeComponent();
        // Reset leaves _values null, so nothing can be saved until Load receives a server's
        // settings.
        Reset("Connect and select a server to change its command permissions.");
    }

    /// <summary>Clears the page and shows a message.</summary>
    public void Reset(string message)
    {
        // Set first so that clearing the lists and resetting the tab below neither store the old
        // entry nor load a screen.
        _loading = true;
        _values = null;
        _currentCommand = "";
        _guildName = "";
        _defaultIntro = message;
        _allowedRoles.Clear();
        _allowedUsers.Clear();
        _allowedChannels.Clear();
        _isPublic.Clear();
        _restrictChannels.Clear();
        _eventEnabled.Clear();
        // Passing null puts every anti-spam field back to its default text and clears the
        // anti-spam channels and exemptions.
        ResetAntiSpam(null);
        // With the sidebars empty, FindCommandItem and FindCommandList return null until Load adds
        // entries again, so the label updates and SelectCommand do nothing.
        ClearCommandLists();

        // Start on the Events screen, with every other screen hidden until a server is loaded.
        CategoryTabControl.SelectedIndex = 0;
        // Every section is collapsed because no entry is selected. LoadCurrentCommand makes the
        // right ones visible for each entry.
        WhoSection.Visibility = Visibility.Collapsed;
        CommandEnabledCheckBox.Visibility = Visibility.Collapsed;
        CommandChannelSection.Visibility = Visibility.Collapsed;
        WhereHeader.Visibility = Visibility.Collapsed;
        WelcomeSection.Visibility = Visibility.Collapsed;
        WelcomeChannelSection.Visibility = Visibility.Collapsed;
        WordListsSection.Visibility = Visibility.Collapsed;
        EventToggleSection.Visibility = Visibility.Collapsed;
        AntiSpamSection.Visibility = Visibility.Collapsed;
        WarfaceEditSection.Visibility = Visibility.Collapsed;
        IntroText.Text = message;
        ErrorText.Visibility = Visibility.Collapsed;
        _loading = false;
    }

    /// <summary>Shows the permissions of the selected server.</summary>
    public void Load(string guildName, IReadOnlyList<DiscordApi.ChannelInfo> channels,
        IReadOnlyList<DiscordApi.RoleInfo> roles, ServerSettingsFile.Values values)
    {
        // A null settings object is handled like no server being selected, so the page shows the
        // reset message.
        if (values == null)
        {
            Reset("Connect and select a server to change its command permissions.");
            return;
        }

        // Held until the lists and controls are filled, so adding items and building checkboxes
        // does not fire the screen-switching handlers.
        _loading = true;
        _values = values;
        _channels = channels ?? Array.Empty<DiscordApi.ChannelInfo>();
        _roles = roles ?? Array.Empty<DiscordApi.RoleInfo>();
        _guildName = guildName ?? "";
        _defaultIntro =
            $"Choose who may use each command in \"{_guildName}\" and where. The bot owner can always use every command.";
        _allowedRoles.Clear();
        _allowedUsers.Clear();
        _allowedChannels.Clear();
        _isPublic.Clear();
        _restrictChannels.Clear();
        _eventEnabled.Clear();
        ClearCommandLists();
        // Cleared before the lists are filled, so the first selection below has no previous screen
        // to store.
        _currentCommand = "";

        foreach (var command in CommandCatalog.All)
        {
            _allowedRoles[command.Name] = values.GetAccessRoles(command.Name);
            _allowedUsers[command.Name] = values.GetAccessUsers(command.Name);
            _allowedChannels[command.Name] = values.GetAccessChannels(command.Name);
            // The restriction is inferred from stored data: a non-blank channel list means "in the
            // channels below", and a blank list means everywhere.
            _restrictChannels[command.Name] = !string.IsNullOrWhiteSpace(_allowedChannels[command.Name]);
            var isPublic = values.GetAccessPublic(command.Name);
            // A blank stored value takes the catalog default. Otherwise only "true", in any case,
            // counts as public, so "yes" reads as not public.
            _isPublic[command.Name] = string.IsNullOrWhiteSpace(isPublic)
                ? command.DefaultPublic
                : IsTrue(isPublic);
            // IsTrue, unlike IsOn, reads anything but "true" as off, so a command with no stored
            // value shows as disabled.
            _commandEnabled[command.Name] = IsTrue(values.GetCommandEnabled(command.Name));

            // Specific commands go to the third tab's list and the rest to the second. Each item's
            // Tag is the command name, which is also the dictionary key.
            var listBox = command.Specific ? SpecificListBox : CommandsListBox;
            listBox.Items.Add(new ListBoxItem { Content = command.Label, Tag = command.Name });
        }

        // The two fixed entries are added before the toggle events, so Welcome is the first Events
        // entry and is what opens after loading.
        EventsListBox.Items.Add(new ListBoxItem { Content = "Welcome & bye messages", Tag = WelcomeEntryName });
        EventsListBox.Items.Add(new ListBoxItem { Content = "Word lists (greetings / bad words)", Tag = WordListsEntryName });
        foreach (var eventEntry in ToggleEvents)
        {
            _eventEnabled[eventEntry.Name] = eventEntry.Read(values);
            EventsListBox.Items.Add(new ListBoxItem { Content = eventEntry.Label, Tag = eventEntry.Name });
        }

        _welcomeEnabled = IsOn(values.WelcomeEnabled);
        _welcomeChannelId = values.WelcomeChannelId ?? "";
        _chatChannels = values.ChatChannels ?? "";
        _restrictChatChannels = !string.IsNullOrWhiteSpace(_chatChannels);
        // Anti-spam's channel restriction is inferred inside ResetAntiSpam the same way as for
        // commands and word lists.
        ResetAntiSpam(values);

        // The controls are built after the fields are set because BuildWelcomeChannelComboBox
        // reads _welcomeChannelId. The labels are updated after the sidebar items exist because
        // the update methods find items by tag.
        BuildRoleCheckBoxes();
        BuildAntiSpamRoleCheckBoxes();
        BuildChannelCheckBoxes();
        BuildWelcomeChannelComboBox();
        foreach (var command in CommandCatalog.All)
        {
            UpdateCommandLabel(command.Name);
        }
        UpdateWelcomeLabel();
        foreach (var eventEntry in ToggleEvents)
        {
            UpdateEventToggleLabel(eventEntry.Name);
        }

        IntroText.Text = _defaultIntro;
        ErrorText.Visibility = Visibility.Collapsed;
        // Cleared before selecting, so the selection below goes through the list's
        // SelectionChanged and opens the first entry's screen.
        _loading = false;

        // Open on the Events screen with its first entry.
        CategoryTabControl.SelectedIndex = 0;
        if (EventsListBox.Items.Count > 0)
        {
            EventsListBox.SelectedIndex = 0;
        }
    }

    /// <summary>Stores what is on screen; false means some input needs a correction.</summary>
    public bool TrySave()
    {
        // Without loaded settings there is nothing to write into, so the method reports an error
        // instead.
        if (_values == null)
        {
            ErrorText.Text = "Connect and select a server first.";
            ErrorText.Visibility = Visibility.Visible;
            return false;
        }

        // The screen on display is the one not yet stored.
        StoreCurrentCommand();

        // Checks run in a fixed order: welcome, word lists, anti-spam numbers, anti-spam channels,
        // anti-spam users, then each command in catalog order. The first failure opens that screen
        // through SelectCommand, shows its message and returns false.
        if (_welcomeEnabled && string.IsNullOrEmpty(_welcomeChannelId))
        {
            SelectCommand(WelcomeEntryName);
            ErrorText.Text = "Pick the channel where welcome and leave messages should be posted, or switch the messages off.";
            ErrorText.Visibility = Visibility.Visible;
            return false;
        }

        if (_restrictChatChannels && string.IsNullOrEmpty(_chatChannels))
        {
            SelectCommand(WordListsEntryName);
            ErrorText.Text = "Pick at least one channel for the word lists, or choose \"In all channels\".";
            ErrorText.Visibility = Visibility.Visible;
            return false;
        }

        // TryValidateAntiSpam reads the fields. StoreCurrentCommand has just refreshed them if the
        // anti-spam screen was on display.
        if (!TryValidateAntiSpam(out var invalidAntiSpam))
        {
            SelectCommand(AntiSpamEntryName);
            ErrorText.Text = invalidAntiSpam;
            ErrorText.Visibility = Visibility.Visible;
            return false;
        }

        if (_restrictAntiSpamChannels && string.IsNullOrEmpty(_antiSpamChannels))
        {
            SelectCommand(AntiSpamEntryName);
            ErrorText.Text = "Pick at least one channel for anti-spam, or choose \"In all channels\".";
            ErrorText.Visibility = Visibility.Visible;
            return false;
        }

        // Example: "<@!123456789012345678> 123456789012345678" normalizes to a single ID, while
        // "abc" fails and "abc" is shown in the message.
        if (!TryNormalizeIds(_antiSpamExemptUsers, out var exemptUsers, out var invalid))
        {
            SelectCommand(AntiSpamEntryName);
            ErrorText.Text = $"\"{invalid}\" is not a valid user ID for the anti-spam exemptions. " +
                             "Use the numeric Discord ID (15-25 digits).";
            ErrorText.Visibility = Visibility.Visible;
            return false;
        }

        // The normalized list replaces the typed text, so the anti-spam box shows the cleaned form
        // the next time its screen loads.
        _antiSpamExemptUsers = exemptUsers;

        foreach (var command in CommandCatalog.All)
        {
            // A command with no user entry is checked as an empty list, which always passes.
            if (!TryNormalizeIds(
                    _allowedUsers.TryGetValue(command.Name, out var users) ? users : "",
                    out var normalizedUsers, out var invalidUser))
            {
                SelectCommand(command.Name);
                ErrorText.Text = $"\"{invalidUser}\" is not a valid user ID for {command.Label}. " +
                                 "Use the numeric Discord ID (15-25 digits).";
                ErrorText.Visibility = Visibility.Visible;
                return false;
            }

            // Written back so that the user box shows the normalized list if this command's screen
            // is opened again.
            _allowedUsers[command.Name] = normalizedUsers;

            var channels = _allowedChannels.TryGetValue(command.Name, out var allowedChannels) ? allowedChannels : "";
            var restricted = _restrictChannels.TryGetValue(command.Name, out var limit) && limit;
            // Blank segments, as in ",,", do not count as a picked channel.
            var hasChannels = channels.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(id => !string.IsNullOrWhiteSpace(id));
            if (restricted && !hasChannels)
            {
                // "In the channels below" with nothing ticked would make the command unusable.
                SelectCommand(command.Name);
                ErrorText.Text = $"Pick at least one channel for {command.Label}, or choose \"In all channels\".";
                ErrorText.Visibility = Visibility.Visible;
                return false;
            }

            // An unrestricted command always stores an empty channel list, because empty means
            // everywhere.
            if (!restricted)
            {
                channels = "";
            }

            // SetAccess runs inside the loop, so commands before a failing one are already written
            // into _values when the method returns false. A missing public entry is written as
            // "false".
            _values.SetAccess(command.Name,
                _allowedRoles.TryGetValue(command.Name, out var roles) ? roles : "",
                normalizedUsers,
                channels,
                _isPublic.TryGetValue(command.Name, out var pub) && pub ? "true" : "false");
            _values.SetCommandEnabled(command.Name,
                _commandEnabled.TryGetValue(command.Name, out var enabled) && enabled ? "true" : "false");
        }

        // Every check has passed at this point, so the background settings below are written only
        // on success.
        ErrorText.Visibility = Visibility.Collapsed;

        // Background settings.
        _values.WelcomeChannelId = _welcomeChannelId;
        _values.WelcomeEnabled = _welcomeEnabled ? "true" : "false";
        // As with commands, a channel list is kept only when restricted; otherwise the empty value
        // means every channel.
        _values.ChatChannels = _restrictChatChannels ? _chatChannels : "";
        _values.AntiSpamChannels = _restrictAntiSpamChannels ? _antiSpamChannels : "";
        _values.AntiSpamMaxMessages = _antiSpamMaxMessages;
        _values.AntiSpamWindowSeconds = _antiSpamWindowSeconds;
        _values.AntiSpamLinkThreshold = _antiSpamLinkThreshold;
        _values.AntiSpamTimeoutMinutes = _antiSpamTimeoutMinutes;
        _values.AntiSpamLinkTimeoutHours = _antiSpamLinkTimeoutHours;
        _values.AntiSpamExemptRoles = _antiSpamExemptRoles;
        _values.AntiSpamExemptUsers = _antiSpamExemptUsers;
        _values.AntiSpamExemptManageMessages = _antiSpamExemptManageMessages ? "true" : "false";
        // Each toggle event writes its own setting through its Write delegate, and a missing key
        // writes off.
        foreach (var eventEntry in ToggleEvents)
        {
            eventEntry.Write(_values,
                _eventEnabled.TryGetValue(eventEntry.Name, out var enabled) && enabled);
        }
        return true;
    }

    /// <summary>Checkboxes for every role of the server.</summary>
    private void BuildRoleCheckBoxes()
    {
        FillRolePanel(RolePanel);
    }

    /// <summary>Checkboxes for every role of the server, used by the anti-spam exemptions.</summary>
    private void BuildAntiSpamRoleCheckBoxes()
    {
        FillRolePanel(AntiSpamRolePanel);
    }

    /// <summary>Fills a role panel with one checkbox per role of the server.</summary>
    private void FillRolePanel(StackPanel panel)
    {
        // Cleared first so that loading another server replaces the previous checkboxes. Each
        // checkbox's Tag is the role ID, which the store and load code compare with the ID lists.
        panel.Children.Clear();
        // With no roles a notice is shown instead. The OfType<CheckBox> loops then find no boxes,
        // so storing a screen yields an empty role list.
        if (_roles.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No roles found in this server.",
                FontSize = 12,
                Opacity = 0.75,
                Margin = new Thickness(2, 4, 2, 4),
            });
            return;
        }

        foreach (var role in _roles)
        {
            panel.Children.Add(new CheckBox { Content = role.Name, Tag = role.Id });
        }
    }

    /// <summary>Checkboxes for every text channel of the server.</summary>
    private void BuildChannelCheckBoxes()
    {
        // ChannelPanel is shared by commands, word lists and anti-spam. Each screen re-ticks the
        // boxes from its own field on load and reads them back on store.
        ChannelPanel.Children.Clear();
        if (_channels.Count == 0)
        {
            ChannelPanel.Children.Add(new TextBlock
            {
                Text = "No text channels found in this server.",
                FontSize = 12,
                Opacity = 0.75,
                Margin = new Thickness(2, 4, 2, 4),
            });
            return;
        }

        foreach (var channel in _channels)
        {
            ChannelPanel.Children.Add(new CheckBox
            {
                Content = "#" + channel.Name,
                Tag = channel.Id,
            });
        }
    }

    /// <summary>Lists the server's text channels in the welcome screen's dropdown.</summary>
    private void BuildWelcomeChannelComboBox()
    {
        // Rebuilt on each load. With no channels the dropdown stays empty and _welcomeChannelId
        // keeps the stored value.
        WelcomeChannelComboBox.Items.Clear();
        if (_channels.Count == 0)
        {
            return;
        }

        foreach (var channel in _channels)
        {
            WelcomeChannelComboBox.Items.Add(new ComboBoxItem
            {
                Content = "#" + channel.Name,
                Tag = channel.Id,
            });
        }

        // A stored ID that matches no channel falls back to the first channel, and the next line
        // writes that choice back. Example: a stored "" with channels #a and #b selects #a and
        // sets the ID to #a's.
        var selected = WelcomeChannelComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString() ?? "", _welcomeChannelId, StringComparison.Ordinal));
        WelcomeChannelComboBox.SelectedItem = selected ?? (WelcomeChannelComboBox.Items.Count > 0
            ? WelcomeChannelComboBox.Items[0]
            : null);
        _welcomeChannelId = (WelcomeChannelComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
    }

    /// <summary>Loads the stored anti-spam settings into the fields behind the anti-spam screen.</summary>
    private void ResetAntiSpam(ServerSettingsFile.Values? values)
    {
        // With null values every field takes its empty or default form. Only a non-blank channel
        // list turns the restriction on.
        _antiSpamChannels = values?.AntiSpamChannels ?? "";
        _restrictAntiSpamChannels = !string.IsNullOrWhiteSpace(_antiSpamChannels);
        _antiSpamExemptRoles = values?.AntiSpamExemptRoles ?? "";
        _antiSpamExemptUsers = values?.AntiSpamExemptUsers ?? "";
        // A missing value defaults to "true", and IsOn also reads any unparsable text as on.
        _antiSpamExemptManageMessages = IsOn(values?.AntiSpamExemptManageMessages ?? "true");
        _antiSpamMaxMessages = OrDefault(values?.AntiSpamMaxMessages, DefaultAntiSpamMaxMessages);
        _antiSpamWindowSeconds = OrDefault(values?.AntiSpamWindowSeconds, DefaultAntiSpamWindowSeconds);
        _antiSpamLinkThreshold = OrDefault(values?.AntiSpamLinkThreshold, DefaultAntiSpamLinkThreshold);
        _antiSpamTimeoutMinutes = OrDefault(values?.AntiSpamTimeoutMinutes, DefaultAntiSpamTimeoutMinutes);
        _antiSpamLinkTimeoutHours = OrDefault(values?.AntiSpamLinkTimeoutHours, DefaultAntiSpamLinkTimeoutHours);
    }

    /// <summary>
    /// Null or blank gives the fallback. Otherwise the value is trimmed but not checked, so "abc"
    /// passes here and is caught by TryValidateAntiSpam.
    /// </summary>
    private static string OrDefault(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>Stores what the anti-spam screen shows, so switching screens keeps the boxes.</summary>
    private void StoreAntiSpamSettings()
    {
        // Box text is stored trimmed and unparsed, and validation waits for TrySave, so a bad
        // value survives a switch between screens.
        _antiSpamMaxMessages = (AntiSpamMaxMessagesTextBox.Text ?? "").Trim();
        _antiSpamWindowSeconds = (AntiSpamWindowSecondsTextBox.Text ?? "").Trim();
        _antiSpamLinkThreshold = (AntiSpamLinkThresholdTextBox.Text ?? "").Trim();
        _antiSpamTimeoutMinutes = (AntiSpamTimeoutMinutesTextBox.Text ?? "").Trim();
        _antiSpamLinkTimeoutHours = (AntiSpamLinkTimeoutHoursTextBox.Text ?? "").Trim();
        _antiSpamExemptUsers = (AntiSpamUserIdsTextBox.Text ?? "").Trim();
        _antiSpamExemptManageMessages = AntiSpamExemptManageMessagesCheckBox.IsChecked == true;

        // Checkboxes with an empty Tag are skipped, so the joined list has no blank IDs.
        var roles = AntiSpamRolePanel.Children.OfType<CheckBox>()
            .Where(box => box.IsChecked == true)
            .Select(box => box.Tag?.ToString() ?? "")
            .Where(id => id.Length > 0);
        _antiSpamExemptRoles = string.Join(",", roles);

        // The channel radios and ChannelPanel are the controls the commands use too. They show
        // anti-spam's channels only while its screen is loaded.
        if (SelectedChannelsRadio.IsChecked == true)
        {
            var channels = ChannelPanel.Children.OfType<CheckBox>()
                .Where(box => box.IsChecked == true)
                .Select(box => box.Tag?.ToString() ?? "")
                .Where(id => id.Length > 0);
            _antiSpamChannels = string.Join(",", channels);
            _restrictAntiSpamChannels = true;
        }
        else
        {
            _antiSpamChannels = "";
            _restrictAntiSpamChannels = false;
        }
    }

    /// <summary>Shows the stored anti-spam settings in the fields and boxes behind the screen.</summary>
    private void LoadAntiSpamSettings()
    {
        // Pushes the fields back into the controls. The caller holds _loading, so the assignments
        // do not trigger stores.
        AntiSpamMaxMessagesTextBox.Text = _antiSpamMaxMessages;
        AntiSpamWindowSecondsTextBox.Text = _antiSpamWindowSeconds;
        AntiSpamLinkThresholdTextBox.Text = _antiSpamLinkThreshold;
        AntiSpamTimeoutMinutesTextBox.Text = _antiSpamTimeoutMinutes;
        AntiSpamLinkTimeoutHoursTextBox.Text = _antiSpamLinkTimeoutHours;
        AntiSpamUserIdsTextBox.Text = _antiSpamExemptUsers;
        AntiSpamExemptManageMessagesCheckBox.IsChecked = _antiSpamExemptManageMessages;

        // IDs are matched exactly against each checkbox Tag. An ID with no matching box is not
        // shown, and the next store drops it because only ticked boxes are joined.
        var exemptRoles = SplitIds(_antiSpamExemptRoles);
        foreach (var box in AntiSpamRolePanel.Children.OfType<CheckBox>())
        {
            box.IsChecked = exemptRoles.Contains(box.Tag?.ToString() ?? "");
        }

        var channels = SplitIds(_antiSpamChannels);
        SelectedChannelsRadio.IsChecked = _restrictAntiSpamChannels;
        AllChannelsRadio.IsChecked = !_restrictAntiSpamChannels;
        // ChannelBorder is enabled only when restricted, which matches what ChannelMode_Changed
        // does when the user flips the radios.
        ChannelBorder.IsEnabled = _restrictAntiSpamChannels;
        foreach (var box in ChannelPanel.Children.OfType<CheckBox>())
        {
            box.IsChecked = channels.Contains(box.Tag?.ToString() ?? "");
        }
    }

    /// <summary>Checks the anti-spam boxes and says which one is wrong, if any.</summary>
    private bool TryValidateAntiSpam(out string error)
    {
        // Fields are checked in screen order and only the first bad one is reported. Example: "0"
        // fails the 1 to 1000 range, and "5.5" fails parsing.
        if (!IsWholeNumberInRange(_antiSpamMaxMessages, 1, 1000))
        {
            error = "Anti-spam: \"Messages allowed inside the time window\" must be a whole number from 1 to 1000.";
            return false;
        }

        if (!IsWholeNumberInRange(_antiSpamWindowSeconds, 1, 3600))
        {
            error = "Anti-spam: \"Time window (seconds)\" must be a whole number from 1 to 3600.";
            return false;
        }

        if (!IsWholeNumberInRange(_antiSpamLinkThreshold, 1, 1000))
        {
            error = "Anti-spam: \"Messages with a link before the long timeout\" must be a whole number from 1 to 1000.";
            return false;
        }

        if (!IsWholeNumberInRange(_antiSpamTimeoutMinutes, 1, 40320))
        {
            error = "Anti-spam: \"Message spam timeout (minutes)\" must be a whole number from 1 to 40320 (28 days).";
            return false;
        }

        if (!IsWholeNumberInRange(_antiSpamLinkTimeoutHours, 1, 672))
        {
            error = "Anti-spam: \"Link spam timeout (hours)\" must be a whole number from 1 to 672 (28 days).";
            return false;
        }

        // On success error is empty rather than unset, so callers always get a string.
        error = "";
        return true;
    }

    private static bool IsWholeNumberInRange(string text, int minimum, int maximum)
    {
        // Spaces around the number are ignored and both bounds are inclusive. Example: " 3600 "
        // passes for 1 to 3600, while "3601", "-1" and "2.5" fail.
        return int.TryParse((text ?? "").Trim(), out var value) && value >= minimum && value <= maximum;
    }

    /// <summary>Every list of the permission pages: one per category.</summary>
    private IEnumerable<ListBox> CategoryLists
    {
        // The order matches the tab indices used in CategoryTabControl_SelectionChanged: Events 0,
        // Commands 1, Specific 2.
        get
        {
            yield return EventsListBox;
            yield return CommandsListBox;
            yield return SpecificListBox;
        }
    }

    private void ClearCommandLists()
    {
        foreach (var list in CategoryLists)
        {
            list.Items.Clear();
        }
    }

    /// <summary>Whether a sidebar entry carries the given tag.</summary>
    private static bool HasTag(ListBoxItem item, string tag) => string.Equals(item.Tag?.ToString(), tag, StringComparison.Ordinal);

    /// <summary>
    /// Lookups by tag take the first match across the lists in CategoryLists order, so a name
    /// present in two lists resolves to the earlier one.
    /// </summary>
    private IEnumerable<ListBoxItem> AllCommandItems()
        => CategoryLists.SelectMany(list => list.Items.OfType<ListBoxItem>());

    private ListBoxItem? FindCommandItem(string commandName)
        => AllCommandItems().FirstOrDefault(item => HasTag(item, commandName));

    /// <summary>The sidebar list a screen is in, or null when its entry is missing.</summary>
    private ListBox? FindCommandList(string commandName)
        => CategoryLists.FirstOrDefault(list => list.Items.OfType<ListBoxItem>().Any(item => HasTag(item, commandName)));

    /// <summary>The category a sidebar list belongs to.</summary>
    private TabItem TabForList(ListBox list)
        => ReferenceEquals(list, EventsListBox)
            ? EventsTab
            : ReferenceEquals(list, SpecificListBox)
                ? SpecificTab
                : CommandsTab;

    /// <summary>
    /// The three lists share one routine, and the list that raised the change is passed as the
    /// source.
    /// </summary>
    private void EventsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => CommandSelectionChanged(EventsListBox);

    private void CommandsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => CommandSelectionChanged(CommandsListBox);

    private void SpecificListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => CommandSelectionChanged(SpecificListBox);

    /// <summary>Stores the previous command and shows the one that was clicked.</summary>
    private void CommandSelectionChanged(ListBox source)
    {
        // Ignored while code changes selections, and when a list loses its selection, which
        // happens when the other lists are cleared below.
        if (_loading || source.SelectedItem == null)
        {
            return;
        }

        // Clearing the other lists keeps a single highlighted entry across all tabs. _loading
        // makes their SelectionChanged calls return early.
        _loading = true;
        foreach (var list in CategoryLists)
        {
            if (!ReferenceEquals(list, source))
            {
                list.SelectedItem = null;
            }
        }
        _loading = false;

        // The store must come before the new tag is assigned, because StoreCurrentCommand saves
        // the boxes under _currentCommand, which is still the old entry here.
        StoreCurrentCommand();
        _currentCommand = (source.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "";
        LoadCurrentCommand();
    }

    /// <summary>
    /// When the category tab changes, clears the selection of the other lists and opens
    /// the first entry of the new list if nothing in it is selected yet.
    /// </summary>
    private void CategoryTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the lists and dropdowns inside the tabs, so only a
        // change raised by the tab control itself is handled.
        if (_loading || e.OriginalSource is not TabControl)
        {
            return;
        }

        if (_values == null)
        {
            return;
        }

        // Indices follow the tab order; an index outside 0 to 2 gives no list, and nothing
        // happens.
        var list = CategoryTabControl.SelectedIndex switch
        {
            0 => EventsListBox,
            1 => CommandsListBox,
            2 => SpecificListBox,
            _ => null,
        };
        if (list == null || list.Items.Count == 0)
        {
            return;
        }

        _loading = true;
        foreach (var other in CategoryLists)
        {
            if (!ReferenceEquals(other, list))
            {
                other.SelectedItem = null;
            }
        }
        _loading = false;

        // Only one list keeps a selection, so a list that still has one already holds the entry on
        // screen. Otherwise selecting index 0 stores the old entry and opens the first one.
        if (list.SelectedItem == null)
        {
            // Selecting the first entry opens its screen through the list's SelectionChanged.
            list.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// This handler has no _loading check, so LoadCurrentCommand calls UpdateWhoPanelState itself
    /// after setting EveryoneCheckBox.
    /// </summary>
    private void WhoMode_Changed(object sender, RoutedEventArgs e)
    {
        UpdateWhoPanelState();
    }

    private void ChannelMode_Changed(object sender, RoutedEventArgs e)
    {
        // The null check lets the handler run before ChannelBorder exists, since radio events can
        // fire while the XAML is still being loaded.
        if (ChannelBorder == null)
        {
            return;
        }

        ChannelBorder.IsEnabled = SelectedChannelsRadio.IsChecked == true;
    }

    private void UpdateWhoPanelState()
    {
        if (WhoPanel == null)
        {
            return;
        }

        // Ticking Everyone greys out the role and user pickers, and StoreCurrentCommand then
        // clears those lists for the command.
        WhoPanel.IsEnabled = EveryoneCheckBox.IsChecked != true;
    }

    /// <summary>Reads the boxes into the command that was shown before.</summary>
    private void StoreCurrentCommand()
    {
        // Nothing is stored while _loading is set or before any entry has been opened, so the
        // first selection after Load does not overwrite fields with blank boxes.
        if (_loading || string.IsNullOrEmpty(_currentCommand))
        {
            return;
        }

        // Branches are tested in order: toggle events, welcome, word lists, then catalog commands.
        // An entry name matching an earlier branch is stored by that branch.
        var eventEntry = ToggleEvents.FirstOrDefault(candidate => candidate.Name == _currentCommand);
        if (eventEntry != null)
        {
            _eventEnabled[eventEntry.Name] = EventToggleCheckBox.IsChecked == true;
            UpdateEventToggleLabel(eventEntry.Name);

            // Anti-spam is the only toggle event with settings beyond the switch.
            if (eventEntry.Name == AntiSpamEntryName)
            {
                StoreAntiSpamSettings();
            }

            return;
        }

        if (_currentCommand == WelcomeEntryName)
        {
            _welcomeEnabled = WelcomeEnabledCheckBox.IsChecked == true;
            // With no selected item an empty ID is stored, which TrySave rejects while welcome
            // messages are on.
            _welcomeChannelId = (WelcomeChannelComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            UpdateWelcomeLabel();
            return;
        }

        if (_currentCommand == WordListsEntryName)
        {
            // Word lists keep only the channel choice. Ticked boxes are joined as comma IDs; for
            // example, boxes tagged 1 and 3 give "1,3".
            if (SelectedChannelsRadio.IsChecked == true)
            {
                var selectedChannels = ChannelPanel.Children.OfType<CheckBox>()
                    .Where(box => box.IsChecked == true)
                    .Select(box => box.Tag?.ToString() ?? "")
                    .Where(id => id.Length > 0);
                _chatChannels = string.Join(",", selectedChannels);
                _restrictChatChannels = true;
            }
            else
            {
                _chatChannels = "";
                _restrictChatChannels = false;
            }

            return;
        }

        // Reached only for catalog commands, since every other entry returned above.
        _isPublic[_currentCommand] = EveryoneCheckBox.IsChecked == true;
        if (EveryoneCheckBox.IsChecked == true)
        {
            // Everyone overrides whatever is ticked below.
            _allowedRoles[_currentCommand] = "";
            _allowedUsers[_currentCommand] = "";
        }
        else
        {
            var roles = RolePanel.Children.OfType<CheckBox>()
                .Where(box => box.IsChecked == true)
                .Select(box => box.Tag?.ToString() ?? "")
                .Where(id => id.Length > 0);
            _allowedRoles[_currentCommand] = string.Join(",", roles);
            // The user text is stored unvalidated. TrySave normalizes it or reports the first bad
            // ID.
            _allowedUsers[_currentCommand] = UserIdsTextBox.Text ?? "";
        }

        // Choosing all channels drops the ticked channels from the field, so switching back later
        // starts with none ticked.
        if (SelectedChannelsRadio.IsChecked == true)
        {
            var channels = ChannelPanel.Children.OfType<CheckBox>()
                .Where(box => box.IsChecked == true)
                .Select(box => box.Tag?.ToString() ?? "")
                .Where(id => id.Length > 0);
            _allowedChannels[_currentCommand] = string.Join(",", channels);
            _restrictChannels[_currentCommand] = true;
        }
        else
        {
            _allowedChannels[_currentCommand] = "";
            _restrictChannels[_currentCommand] = false;
        }

        if (CommandEnabledCheckBox != null)
        {
            _commandEnabled[_currentCommand] = CommandEnabledCheckBox.IsChecked == true;
        }

        // Refreshes the sidebar label so that a disabled, everyone or owner-only status shows at
        // once.
        UpdateCommandLabel(_currentCommand);
    }

    private void CommandEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || string.IsNullOrEmpty(_currentCommand))
        {
            return;
        }

        // Only catalog commands have an enabled flag. This check ignores the event when the entry
        // on screen is welcome, word lists or a toggle event.
        if (!CommandCatalog.All.Any(c => c.Name == _currentCommand))
        {
            return;
        }

        // Stored immediately, unlike the other boxes, so the sidebar label changes while the
        // screen is still open.
        _commandEnabled[_currentCommand] = CommandEnabledCheckBox.IsChecked == true;
        UpdateCommandLabel(_currentCommand);
    }

    private void EventToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || string.IsNullOrEmpty(_currentCommand))
        {
            return;
        }

        var eventEntry = ToggleEvents.FirstOrDefault(candidate => candidate.Name == _currentCommand);
        if (eventEntry == null)
        {
            return;
        }

        // Same immediate store as CommandEnabled_Changed, for the on/off switch of a toggle event.
        _eventEnabled[_currentCommand] = EventToggleCheckBox.IsChecked == true;
        UpdateEventToggleLabel(_currentCommand);
    }

    /// <summary>Marks a disabled command or one anyone may use on its sidebar label.</summary>
    private void UpdateCommandLabel(string commandName)
    {
        var command = CommandCatalog.All.FirstOrDefault(candidate => candidate.Name == commandName);
        var item = FindCommandItem(commandName);
        if (command == null || item == null)
        {
            return;
        }

        // The first matching case wins: disabled, then everyone, then no roles and no users.
        // Example: enabled, not public, with roles "" and users "" gives "(bot owner only)";
        // enabled with roles set gives no suffix. The dictionaries are indexed directly, so the
        // command must have been loaded by Load.
        var suffix = "";
        if (!_commandEnabled.TryGetValue(commandName, out var enabled) || !enabled)
        {
            suffix = "  (disabled)";
        }
        else if (_isPublic.TryGetValue(commandName, out var pub) && pub)
        {
            suffix = "  (everyone)";
        }
        else if (string.IsNullOrWhiteSpace(_allowedRoles[commandName]) &&
                 string.IsNullOrWhiteSpace(_allowedUsers[commandName]))
        {
            suffix = "  (bot owner only)";
        }

        item.Content = command.Label + suffix;
    }

    private void UpdateWelcomeLabel()
    {
        var item = FindCommandItem(WelcomeEntryName);
        if (item == null)
        {
            return;
        }

        // The welcome label shows "(off)" when welcome messages are switched off.
        item.Content = _welcomeEnabled ? "Welcome & bye messages" : "Welcome & bye messages  (off)";
    }

    private void UpdateEventToggleLabel(string name)
    {
        var eventEntry = ToggleEvents.FirstOrDefault(candidate => candidate.Name == name);
        var item = FindCommandItem(name);
        if (eventEntry == null || item == null)
        {
            return;
        }

        // A missing key reads as off, so the label gets "  (off)".
        var enabled = _eventEnabled.TryGetValue(name, out var isEnabled) && isEnabled;
        item.Content = enabled ? eventEntry.Label : eventEntry.Label + "  (off)";
    }

    /// <summary>Shows the settings of the highlighted command, entry or event.</summary>
    private void LoadCurrentCommand()
    {
        // _loading stays true for the whole method and is cleared on every return path, so the
        // handlers fired by the assignments below do nothing.
        _loading = true;

        var isWelcome = _currentCommand == WelcomeEntryName;
        var isWordLists = _currentCommand == WordListsEntryName;
        var eventEntry = ToggleEvents.FirstOrDefault(candidate => candidate.Name == _currentCommand);
        var isToggleEvent = eventEntry != null;
        var isAntiSpam = _currentCommand == AntiSpamEntryName;

        // Welcome messages and the other background events have no "who" and no command to switch off.
        var isBackgroundEntry = isWelcome || isWordLists || isToggleEvent;
        WhoSection.Visibility = isBackgroundEntry ? Visibility.Collapsed : Visibility.Visible;
        CommandEnabledCheckBox.Visibility = isBackgroundEntry ? Visibility.Collapsed : Visibility.Visible;
        // && binds tighter than ||, so this is true for catalog commands, word lists and
        // anti-spam, and false for welcome and the other toggle events. It decides whether the
        // shared channel section is shown.
        var isCommand = !isWelcome && !isToggleEvent || isAntiSpam;
        CommandChannelSection.Visibility = isCommand ? Visibility.Visible : Visibility.Collapsed;
        WelcomeSection.Visibility = isWelcome ? Visibility.Visible : Visibility.Collapsed;
        WelcomeChannelSection.Visibility = isWelcome ? Visibility.Visible : Visibility.Collapsed;
        WordListsSection.Visibility = isWordLists ? Visibility.Visible : Visibility.Collapsed;
        EventToggleSection.Visibility = isToggleEvent ? Visibility.Visible : Visibility.Collapsed;
        AntiSpamSection.Visibility = isAntiSpam ? Visibility.Visible : Visibility.Collapsed;
        // The header also appears for welcome, which picks its channel from its own dropdown
        // instead of the shared section.
        WhereHeader.Visibility = isCommand || isWelcome ? Visibility.Visible : Visibility.Collapsed;
        // The missions editor shows only for the command named in WarfaceCommandName.
        WarfaceEditSection.Visibility = _currentCommand == WarfaceCommandName ? Visibility.Visible : Visibility.Collapsed;

        if (isWelcome)
        {
            IntroText.Text = $"Welcome and leave messages for \"{_guildName}\". They fire when someone joins " +
                             "or leaves, so there is no \"who can use it\" rule - only the channel they are posted in.";
            WelcomeEnabledCheckBox.IsChecked = _welcomeEnabled;
            // Same fallback as BuildWelcomeChannelComboBox: an unknown ID selects the first
            // channel. _welcomeChannelId changes only when the screen is stored.
            var channel = WelcomeChannelComboBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag?.ToString() ?? "", _welcomeChannelId, StringComparison.Ordinal));
            WelcomeChannelComboBox.SelectedItem = channel ?? (WelcomeChannelComboBox.Items.Count > 0
                ? WelcomeChannelComboBox.Items[0]
                : null);
            ErrorText.Visibility = Visibility.Collapsed;
            _loading = false;
            return;
        }

        if (isWordLists)
        {
            IntroText.Text = $"Greeting replies and the bad-words filter for \"{_guildName}\". They react to " +
                             "messages when someone types, so there is no \"who can use it\" rule - only the channels they may react in.";
            // The word lists reuse the shared radios and ChannelPanel, ticked from _chatChannels.
            var chatChannels = SplitIds(_chatChannels);
            SelectedChannelsRadio.IsChecked = _restrictChatChannels;
            AllChannelsRadio.IsChecked = !_restrictChatChannels;
            ChannelBorder.IsEnabled = _restrictChatChannels;
            foreach (var box in ChannelPanel.Children.OfType<CheckBox>())
            {
                box.IsChecked = chatChannels.Contains(box.Tag?.ToString() ?? "");
            }
            ErrorText.Visibility = Visibility.Collapsed;
            _loading = false;
            return;
        }

        if (eventEntry != null)
        {
            IntroText.Text = eventEntry.Intro;
            EventToggleDescriptionText.Text = eventEntry.Description;
            // A missing key shows the switch unchecked.
            EventToggleCheckBox.IsChecked = _eventEnabled.TryGetValue(eventEntry.Name, out var eventOn) && eventOn;
            if (eventEntry.Name == AntiSpamEntryName)
            {
                // Anti-spam also pushes its numbers, exemptions and channel choice into the
                // controls.
                LoadAntiSpamSettings();
            }
            ErrorText.Visibility = Visibility.Collapsed;
            _loading = false;
            return;
        }

        // Reached only for catalog commands, because welcome, word lists and toggle events
        // returned above.
        IntroText.Text = _defaultIntro;
        if (_currentCommand == WarfaceCommandName)
        {
            IntroText.Text = $"/{WarfaceCommandName} runs Warface crown events in \"{_guildName}\". " +
                             "Choose who may use it and where, then edit the missions, scores and times below.";
        }

        EveryoneCheckBox.IsChecked = _isPublic.TryGetValue(_currentCommand, out var pub) && pub;
        UpdateWhoPanelState();

        UserIdsTextBox.Text = _allowedUsers.TryGetValue(_currentCommand, out var users) ? users : "";
        // Role boxes are ticked by exact ID match with the stored comma list.
        var allowedRoles = SplitIds(_allowedRoles.TryGetValue(_currentCommand, out var roles) ? roles : "");
        foreach (var box in RolePanel.Children.OfType<CheckBox>())
        {
            box.IsChecked = allowedRoles.Contains(box.Tag?.ToString() ?? "");
        }

        // An unrestricted command stores an empty channel list, so none of its boxes are ticked.
        var allowedChannels = SplitIds(_allowedChannels.TryGetValue(_currentCommand, out var channels) ? channels : "");
        var restricted = _restrictChannels.TryGetValue(_currentCommand, out var limit) && limit;
        SelectedChannelsRadio.IsChecked = restricted;
        AllChannelsRadio.IsChecked = !restricted;
        ChannelBorder.IsEnabled = restricted;
        foreach (var box in ChannelPanel.Children.OfType<CheckBox>())
        {
            box.IsChecked = allowedChannels.Contains(box.Tag?.ToString() ?? "");
        }

        // A missing key shows the command as disabled.
        CommandEnabledCheckBox.IsChecked = _commandEnabled.TryGetValue(_currentCommand, out var enabled) && enabled;

        ErrorText.Visibility = Visibility.Collapsed;
        _loading = false;
    }

    /// <summary>Selects a command's entry and opens its screen.</summary>
    private void SelectCommand(string commandName)
    {
        // Switching the tab first fires CategoryTabControl_SelectionChanged, which may select the
        // list's first entry. Setting the item afterwards then opens the target through the list's
        // SelectionChanged, which stores the previous screen.
        var item = FindCommandItem(commandName);
        var list = FindCommandList(commandName);
        if (item == null || list == null)
        {
            // An unknown name leaves the current screen as it is.
            return;
        }

        CategoryTabControl.SelectedItem = TabForList(list);
        list.SelectedItem = item;
    }

    private void EditWordListsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_values == null)
        {
            return;
        }

        // Stores the screen on display so its fields are current before the dialog opens. The
        // dialog itself is given _values, not these fields.
        StoreCurrentCommand();

        var window = new WordListsWindow(_guildName, _values) { Owner = Window.GetWindow(this) };
        // EditFinished is raised only when the dialog returns true, with a label naming what was
        // edited so the page can be saved.
        if (window.ShowDialog() == true)
        {
            EditFinished?.Invoke(this, "Word lists");
        }
    }

    private void EditWarfaceMissionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_values == null)
        {
            return;
        }

        StoreCurrentCommand();

        // Same flow as the word lists button: store the screen, edit _values in a modal dialog and
        // report only a confirmed edit.
        var window = new WarfaceMissionsWindow(_guildName, _values) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true)
        {
            EditFinished?.Invoke(this, "Warface missions");
        }
    }

    /// <summary>Only "true" (in any case, surrounding spaces ignored) counts as true.</summary>
    private static bool IsTrue(string value)
    {
        // Example: " TRUE " is true, while "yes", "1" and "" are false. Trim is called on the
        // value, so callers pass non-null text.
        return string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Everything except a value read as "false" counts as on.</summary>
    private static bool IsOn(string value)
    {
        // Only text that bool.TryParse reads as false gives false. Example: "False" is off, while
        // "yes", "" and null are on because they fail to parse.
        return !bool.TryParse(value, out var flag) || flag;
    }

    /// <summary>Comma, semicolon or space separated id list turned into a list.</summary>
    private static List<string> SplitIds(string value)
    {
        // Example: "1, 2;3\n4" gives 1, 2, 3, 4, and null gives an empty list. Order and
        // duplicates are kept.
        return (value ?? "")
            .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(id => id.Trim())
            .Where(id => id.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Checks a "1, 2, 3" id list, accepting <![CDATA[<@123>]]>-style mentions too.
    /// On failure, <paramref name="invalid"/> is the id that stopped it.
    /// </summary>
    internal static bool TryNormalizeIds(string text, out string normalized, out string invalid)
    {
        var ids = new List<string>();
        foreach (var id in SplitIds(text))
        {
            // Strips mention wrapping in this order, so "<@!123456789012345678>" becomes the bare
            // digits. Any other prefix remains and fails the pattern.
            var cleaned = id.TrimStart('<').TrimEnd('>').TrimStart('@').TrimStart('!');
            // Only a run of 15 to 25 digits passes, with nothing else around it.
            if (!Regex.IsMatch(cleaned, @"^\d{15,25}$"))
            {
                normalized = "";
                // invalid reports the token as typed, before stripping, so the message shows what
                // the user entered.
                invalid = id;
                return false;
            }

            // Duplicates after cleaning are dropped and first-seen order is kept. An empty input
            // gives an empty normalized string and success.
            if (!ids.Contains(cleaned))
            {
                ids.Add(cleaned);
            }
        }

        normalized = string.Join(",", ids);
        invalid = "";
        return true;
    }
}
