/*
 * Defines a fixed, ordered table of commands, each pairing an identifier with a display label and
 * two flags. No code here reads the table or changes it after it is built.
 */
namespace GUI_App;

static class CommandCatalog
{
    /// <summary>
    /// Anyone enumerating All sees the entries in this order. The first twelve leave DefaultPublic
    /// false and the last eleven set it to true. warface_crown is the only entry with Specific set.
    /// The field is readonly, so the array reference is fixed, but code in this assembly could
    /// still replace its elements.
    /// </summary>
    internal static readonly Entry[] All =
    [
        new() { Name = "calculator",                Label = "Calculator" },
        new() { Name = "check_users_avatar",        Label = "Check users avatar" },
        new() { Name = "check_users_info",          Label = "Check users info" },
        new() { Name = "role",                      Label = "Give role (/role)" },
        new() { Name = "set_slow_mode",             Label = "Set channel slow mode" },
        new() { Name = "set_user_timeout",          Label = "Set user timeout" },
        new() { Name = "warface_crown",             Label = "Warface crown (/warface_crown)", Specific = true },
        new() { Name = "delete_below_level_data",   Label = "Delete member data below level" },
        new() { Name = "delete_member_data",        Label = "Delete member data" },
        new() { Name = "heaven_shop",               Label = "Shop (/heaven_shop)" },
        new() { Name = "transfer_data",             Label = "Transfer data between users" },
        new() { Name = "delete_messages",           Label = "Delete messages (/delete_messages)" },

        new() { Name = "help",                      Label = "Help (text command !!help)", DefaultPublic = true },
        new() { Name = "buy_items",                 Label = "Buy items (/buy_items)", DefaultPublic = true },
        new() { Name = "check_my_gold",             Label = "Check my gold (text command)", DefaultPublic = true },
        new() { Name = "check_my_items",            Label = "Check my items (text command)", DefaultPublic = true },
        new() { Name = "check_my_level",            Label = "Check my level (text command)", DefaultPublic = true },
        new() { Name = "check_users_gold",          Label = "Check users gold (/check_users_gold)", DefaultPublic = true },
        new() { Name = "check_users_items",         Label = "Check users items (/check_users_items)", DefaultPublic = true },
        new() { Name = "check_users_level",         Label = "Check users level (/check_users_level)", DefaultPublic = true },
        new() { Name = "gamble",                    Label = "Gamble (/gamble)", DefaultPublic = true },
        new() { Name = "give_my_gold",              Label = "Give gold to a user (/give_my_gold)", DefaultPublic = true },
        new() { Name = "sell_my_items",             Label = "Sell my items (/sell_my_items)", DefaultPublic = true },
    ];

    /// <summary>
    /// Init-only properties mean an entry can't change once the array initializer has set it.
    /// Strings left unset default to empty and flags left unset default to false.
    /// </summary>
    internal sealed class Entry
    {
        /// <summary>
        /// Snake_case identifier. Label holds the readable text, sometimes followed by the slash or
        /// text-command form in parentheses.
        /// </summary>
        public string Name { get; init; } = "";
        public string Label { get; init; } = "";
        public bool DefaultPublic { get; init; }
        public bool Specific { get; init; }
    }
}
