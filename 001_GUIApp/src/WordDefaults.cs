/*
 * Holds built-in word data with no logic of its own. It defines a set of greeting entries, each
 * with an id, a display label, trigger phrases and a reply text. It also defines two phrase lists,
 * one named for contains matching and one for exact matching. All three are static readonly arrays
 * built once when the class is first used.
 */
using System;

namespace GUI_App;

internal static class WordDefaults
{
    /// <summary>
    /// Properties are init-only, so entries can be set only in an object initializer. Each property
    /// defaults to an empty string or an empty array, so an entry that leaves one out never holds
    /// null.
    /// </summary>
    internal sealed class Greeting
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public string[] Words { get; init; } = Array.Empty<string>();
        public string Reply { get; init; } = "";
    }

    /// <summary>
    /// Holds twelve entries whose Id values are all distinct. The same phrase can still appear in
    /// more than one entry, as "bye" does in the "night" and "bye" entries. Phrases are stored with
    /// mixed casing and in several scripts exactly as written.
    /// </summary>
    internal static readonly Greeting[] Greetings = new[]
    {
        new Greeting
        {
            Id = "night",
            Label = "Good night / see you (English)",
            Words = new[] { "good night friends", "gn friends", "gn guys", "Good night everyone", "gn", "Good night guys", "gn @everyone", "gn all", "good night all", "gn tt tomorrow Mars", "Cya", "cye", "see you later", "see u later", "good night", "goodnight", "gute nacht", "gutenacht", "buenas noches", "buenasnoches", "bonne nuit", "bonnenuit", "bye", "goodbye", "good bye", "باي" },
            Reply = "𝙎𝙚𝙚 𝙮𝙤𝙪 ❤\uFE0F"
        },
        new Greeting
        {
            Id = "morning",
            Label = "Good morning (English)",
            Words = new[] { "good morning", "Morning guys", "Morning friends", "good morning everyone", "gm everyone", "Gm all", "good morning all", "guten morgen @everyone", "gutenmorgen @everyone", "bonjour @everyone", "morning @everyone", "gm @everyone", "G M", "goodmorning", "gm", "guten morgen", "gutenmorgen" },
            Reply = "𝙂𝙤𝙤𝙙 𝙈𝙤𝙧𝙣𝙞𝙣𝙜☕\uFE0F"
        },
        new Greeting
        {
            Id = "hello",
            Label = "Hello / hi",
            Words = new[] { "hello", "yo", "hi bot", "hallo bot", "bnj bot", "holla bot", "Hello bot", "bnj", "slt", "مرحبا", "أهلا وسهلا", "اهلا وسهلا", "اهلا و سهلا", "مرحبا بكم", "wassup", "whatsup", "what'sup", "whats up", "what's up", "oh hello", "Oh hey !", "Oh hey", "hi all", "hello all", "hallo alle", "hey all", "hey", "heey", "heyy", "hi", "hii", "hallo", "hola", "holla", "bonjour", "هاي", "Hallo zusammen", "hallo allerseits", "hallo an all", "hi everyone", "hey everyone", "hello everyone" },
            Reply = "𝙃𝙚𝙮 {user}"
        },
        new Greeting
        {
            Id = "salam",
            Label = "Salam (Arabic greeting)",
            Words = new[] { "سلام عليكم", "السلام عليكم", "السلام", "سلام", "salam", "slm", "salam alikom", "salamalikom", "salamalykom", "salam alykom", "salami aleikudulum" },
            Reply = "𝙋𝙚𝙖𝙘𝙚 𝙗𝙚 𝙪𝙥𝙤𝙣 𝙮𝙤𝙪 😇"
        },
        new Greeting
        {
            Id = "evening",
            Label = "Good evening / afternoon",
            Words = new[] { "good evening", "good afternoon", "GoodAfternoon", "good evning", "guten tag", "goodevening", "gutentag", "buena noches", "buenanoches" },
            Reply = "𝙂𝙤𝙤𝙙 𝙀𝙫𝙚𝙣𝙞𝙣𝙜 🌸"
        },
        new Greeting
        {
            Id = "morning_arabic",
            Label = "Good morning (Arabic)",
            Words = new[] { "صباح النور", "صباح الخير", "صباح الفل" },
            Reply = "☕\uFE0F صباح النور"
        },
        new Greeting
        {
            Id = "good_night_arabic",
            Label = "Good night (Arabic)",
            Words = new[] { "على خير", "تصبح على خير", "تصبحو بخير", "تصبحو على خير", "احلام سعيدة", "أحلام سعيدة", "تصبحون على خير", "ليلة سعيدة" },
            Reply = "❤\uFE0F تصبح على خير"
        },
        new Greeting
        {
            Id = "evening_arabic",
            Label = "Good evening (Arabic)",
            Words = new[] { "مساء الخير", "مساء النور", "مساء الفل" },
            Reply = "🌸 مساء الخير"
        },
        new Greeting
        {
            Id = "how_are_you",
            Label = "How are you? (Arabic)",
            Words = new[] { "كيف الحال؟", "كيف الحال", "شو أخبارك", "شو أخبارك؟", "شو اخبارك؟", "شو اخبارك", "ما اخبارك", "ما أخبارك", "ما اخبارك؟", "ما أخبارك؟" },
            Reply = "😊"
        },
        new Greeting
        {
            Id = "eid",
            Label = "Eid",
            Words = new[] { "عيد مبارك", "عيد سعيد", "عيدك مبارك تقبل لله منا ومنكم", "عيدك مبارك", "عيد مبروك", "Eid mubarak", "eid mabrok", "eid mabrouk", "eid mobarak", "eid moubarak", "eid mobarek", "eid moubarek", "eid muobarak", "happy eid", "happy eid for Muslims", "happy eid for all Muslims" },
            Reply = "```𝙀𝙞𝙙 𝙈𝙪𝙗𝙖𝙧𝙖𝙠 🎁💝😍```"
        },
        new Greeting
        {
            Id = "bye",
            Label = "Bye",
            Words = new[] { "مع السلامة", "bye", "bye @everyone", "see u", "see you", "see ya", "see yea" },
            Reply = "𝘽𝙮𝙚 ❤\uFE0F"
        },
        new Greeting
        {
            Id = "back",
            Label = "I'm back / thanks",
            Words = new[] { "back", "thank you", "im back", "am back", "a'm back", "i'm back", "iam back", "i'am", "thank u", "thanks", "thank you!", "thank u!", "thanks!", "ty", "ty!", "danke", "danke!" },
            Reply = "```🌷🌷```"
        }
    };

    /// <summary>
    /// Entries mix casing, such as "Douchebag" next to lower-case entries. They include multi-word
    /// phrases and spelling variants, which are listed as separate strings.
    /// </summary>
    internal static readonly string[] BadWordsContains = new[]
    {
        "bastard", "cock", "pussy", "dick", "whore", "cunt", "fagg0t", "shut the fuck up", "dumbass",
        "cocksucker", "faggot", "motherfucker", "asshole", "Douchebag", "Douchbag", "Douche bag", "Douch bag",
        "fk u", "fock you", "fcking noob", "fking noob", "fuking noob", "fucking noob", "stupid bot",
        "idiot bot", "fuck you bot", "fck you bot", "fuck you", "fk you"
    };

    /// <summary>
    /// A separate list from BadWordsContains; it holds single words and short phrases, some of
    /// which also appear inside longer entries of the contains list, such as "fucking" and "fucking
    /// noob".
    /// </summary>
    internal static readonly string[] BadWordsExact = new[]
    {
        "you damn noob", "u damn noob", "shithead", "idiot", "retar1d", "retard", "loser", "fcking", "fking",
        "fucking", "kurwa", "fuck off", "fuck this", "blind noob", "fuck", "bitch", "fck", "u noob", "u n00b",
        "noob bot", "you nob", "u nub", "you shit", "you schit"
    };
}
