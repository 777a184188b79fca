/*
 * Resolves the mod's display strings by key from embedded JSON locale tables, the game's own
 * localization table and an English fallback, and turns marked or tagged network messages into
 * readable text. InternalLoadLocale fills dict and EN. InitializeLanguageConfig then binds the
 * language setting from whatever locales are loaded at that moment. SetSelectedLocale and
 * SaveSelectedLocale change and persist the choice that Get follows. Senders wrap text with
 * MarkMsgAsLocaleKey or FormatMsg, and receivers run MsgTryParse to translate those marks or
 * replace angle-bracket tags with item, body and player names.
 */
using BepInEx.Configuration;
using CasualtiesTogetherUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.VisualScripting;

namespace Together
{
    public static class Lang
    {


        /// <summary>
        /// One FormatMsg argument: IsMessage true means Text is itself a message to parse on
        /// receipt, false means it is inserted as is. The implicit conversion lets callers pass
        /// plain strings.
        /// </summary>
        public readonly struct MessageArgument
        {
            internal readonly string Text;
            internal readonly bool IsMessage;
            internal MessageArgument(string text, bool isMessage)
            {
                Text = text;
                IsMessage = isMessage;
            }
            public static implicit operator MessageArgument(string text)
            {
                return new MessageArgument(text, false);
            }
        }
        /// <summary>
        /// EN starts as the empty table that dict also holds under "EN"; InternalLoadLocale
        /// replaces both with the loaded English table.
        /// </summary>
        internal static Dictionary<string, string> EN = new();
        internal static Dictionary<string, Dictionary<string, string>> dict = new() { { "EN", EN } };
        /// <summary>
        /// Prefixed tags already reported as missing, so Get logs each one once until
        /// SetSelectedLocale clears the set.
        /// </summary>
        private static HashSet<string> failed = new();
        private static ConfigEntry<string>? languageConfig;
        /// <summary>
        /// Cached, sorted copy of dict's keys; InternalLoadLocale sets it back to null so it is
        /// rebuilt.
        /// </summary>
        private static string[]? availableLocales;
        private static string selectedLocale = "";

        /// <summary>
        /// The accepted values are read from AvailableLocales when the entry is bound, so only
        /// locales already in dict at that point can be chosen.
        /// </summary>
        internal static void InitializeLanguageConfig(ConfigFile config)
        {
            languageConfig = config.Bind(
                "Localization",
                "Language",
                "auto",
                new ConfigDescription(
                    "Multiplayer mod language. auto follows the game's language. The in-game selector only saves when you click Save or Reset to Defaults.",
                    new AcceptableValueList<string>(new string[] { "auto" }.Concat(AvailableLocales).ToArray())
                )
            );
            selectedLocale = languageConfig.Value == "auto" ? "" : languageConfig.Value;
        }
        internal static string SelectedLocale => selectedLocale;
        /// <summary>
        /// True when no entry is bound, since there is nothing to compare; otherwise compares the
        /// stored value with the selection, with the empty selection written as "auto".
        /// </summary>
        internal static bool IsSelectedLocaleSaved
        {
            get
            {
                if (languageConfig == null)
                    return true;
                string selectedConfigValue = string.IsNullOrEmpty(SelectedLocale) ? "auto" : SelectedLocale;
                return string.Equals(languageConfig.Value, selectedConfigValue, StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// The selected locale if any, else the game's current language name, else "EN".
        /// </summary>
        internal static string CurrentLocale
        {
            get
            {
                string wanted_locale = SelectedLocale;
                if (!string.IsNullOrEmpty(wanted_locale))
                    return wanted_locale;
                return Locale.currentLangName ?? "EN";
            }
        }
        /// <summary>
        /// EN first, then the rest in ordinal order: keys FR, DE, EN give EN, DE, FR.
        /// </summary>
        internal static string[] AvailableLocales => availableLocales ??= dict.Keys.OrderBy(locale => locale == "EN" ? 0 : 1).ThenBy(locale => locale, StringComparer.Ordinal).ToArray();
        /// <summary>
        /// Shows the table's language_name followed by the code in parentheses, or the bare code
        /// when the locale or that entry is missing.
        /// </summary>
        internal static string GetLocaleDisplayName(string locale)
        {
            if (dict.TryGetValue(locale, out Dictionary<string, string>? strings) &&
                strings.TryGetValue("language_name", out string? language_name) && !string.IsNullOrEmpty(language_name))
                return $"{language_name} ({locale})";
            return locale;
        }
        /// <summary>
        /// Null becomes the empty selection that follows the game; a code not in dict is ignored
        /// without error. Nothing is written to the config here.
        /// </summary>
        internal static void SetSelectedLocale(string locale)
        {
            locale ??= "";
            if (!string.IsNullOrEmpty(locale) && !dict.ContainsKey(locale))
                return;
            selectedLocale = locale;
            failed.Clear();
        }
        /// <summary>
        /// Re-checks the entry after writing, so the result says whether the stored value now
        /// matches the selection; false if the entry was never bound or the write threw.
        /// </summary>
        internal static bool SaveSelectedLocale()
        {
            if (languageConfig == null)
                return false;
            try
            {
                languageConfig.Value = string.IsNullOrEmpty(SelectedLocale) ? "auto" : SelectedLocale;
                languageConfig.ConfigFile.Save();
                return IsSelectedLocaleSaved;
            }
            catch (Exception e)
            {
                log.error("Lang.SaveSelectedLocale: " + e.ToString());
                return false;
            }
        }
        internal static string? GetEN(string key)
        {
            if (EN.TryGetValue(key, out string? value))
                return value;
            return null;
        }
        /// <summary>
        /// Inside the game-language branch the game's table wins, then the mod's table for
        /// CurrentLocale; outside it only the mod's table is tried. Both then fall back to EN.
        /// Empty strings count as missing at each step. When all fail the result is null if
        /// allow_null_result is set, otherwise a marker such as
        /// ERROR_NO_LOCALE_XX_casualtiestogether_key.
        /// </summary>
        public static string? Get(in string key, in bool allow_null_result = false)
        {
            string? result = null;
            string wanted_locale = CurrentLocale;
            if (dict.TryGetValue(wanted_locale, out var strings))
                if (strings.TryGetValue(key, out result) && string.IsNullOrEmpty(result))
                    result = null;

            // The game's table keeps the mod's strings with LocalPrefixTag in front, so lookups
            // there use the prefixed tag.
            string tag = LocalPrefixTag + key;
            if (string.IsNullOrEmpty(SelectedLocale) || wanted_locale == Locale.currentLangName)
                if (Locale.currentLang != null && Locale.currentLang.other != null)
                {
                    if (Locale.currentLang.other.TryGetValue(tag, out string game_result))
                    {
                        if (!string.IsNullOrEmpty(game_result))
                            return game_result;
                    }

                    if (result != null)
                        return result;

                    // Logged at most once per tag. With allow_null_result, a tag that also has no
                    // English text is not logged.
                    if (failed.Contains(tag) == false)
                    {
                        failed.Add(tag);
                        string? og = GetEN(key);
                        if (string.IsNullOrEmpty(og))
                        {
                            if (!allow_null_result)
                                log.error($"Lang: Failed to get {wanted_locale} translation for \"{tag}\"");
                        }
                        else
                        {
                            log.error($"Lang: Failed to get {wanted_locale} translation for \"{tag}\" -> OG: \"{og}\"");
                        }
                    }
                }

            if (result == null)
            {
                if (EN.TryGetValue(key, out result) && !string.IsNullOrEmpty(result))
                    return result;
                else if (!allow_null_result)
                    result = $"ERROR_NO_LOCALE_{wanted_locale}_{tag}";
            }
            return result;
        }
        public static bool TryGet(in string key, out string? text)
        {
            text = Get(in key, true);
            return text != null;
        }
        public static string GetNoError(in string key)
        {
            string? translated = Get(in key, true);
            return translated ?? key;
        }
        public static MessageArgument NestedMsg(string message) => new MessageArgument(message, true);
        /// <summary>
        /// Builds the formatted mark followed by a JSON array: the key first, then plain strings or
        /// {"message": ...} objects. For example FormatMsg("k", "a",
        /// NestedMsg(MarkMsgAsLocaleKey("n"))) gives the mark plus ["k","a",{"message":"T$\rn"}].
        /// </summary>
        public static string FormatMsg(string key, params MessageArgument[] arguments)
        {
            JArray messageArguments = new(key);
            foreach (MessageArgument argument in arguments)
                if (argument.IsMessage)
                    messageArguments.Add(new JObject() { { "message", argument.Text ?? "" } });
                else
                    messageArguments.Add(argument.Text ?? "");

            return FORMATTED_MSG_MARK + JsonConvert.SerializeObject(messageArguments);
        }
        /// <summary>
        /// Reverses FormatMsg on receipt and fills the key's translation with string.Format, so {0}
        /// takes the array's second element. Nested messages recurse with depth + 1, and depth 8
        /// throws, allowing eight levels. Nested text gets no angle-bracket tag replacement.
        /// Malformed arrays throw InvalidDataException, and string.Format throws if the template
        /// needs more arguments than sent; MsgTryParse catches both.
        /// </summary>
        private static string ParseFormattedMessage(string message, int depth = 0)
        {
            if (depth >= 8)
                throw new InvalidDataException("Localized message nesting is too deep.");
            if (message.StartsWith(TRANSLATION_KEY_MSG_MARK))
                return Get(message.Substring(TRANSLATION_KEY_MSG_MARK.Length), false);
            if (!message.StartsWith(FORMATTED_MSG_MARK))
                return message;

            JArray messageProperties = JArray.Parse(message.Substring(FORMATTED_MSG_MARK.Length));
            if (messageProperties.Count == 0 || messageProperties[0].Type != JTokenType.String || string.IsNullOrEmpty((string?)messageProperties[0]))
                throw new InvalidDataException("Localized message has no translation key.");

            object?[] arguments = new object?[messageProperties.Count - 1];
            for (int I = 1; I < messageProperties.Count; I++)
            {
                if (messageProperties[I].Type == JTokenType.String)
                {
                    arguments[I - 1] = (string?)messageProperties[I];
                    continue;
                }

                if (messageProperties[I] is JObject nestedMessage && nestedMessage.Count == 1 &&
                    nestedMessage["message"]?.Type == JTokenType.String)
                {
                    arguments[I - 1] = ParseFormattedMessage((string?)nestedMessage["message"] ?? "", depth + 1);
                    continue;
                }

                throw new InvalidDataException("Invalid localized message argument.");
            }
            return string.Format(Get((string?)messageProperties[0] ?? "", false), arguments);
        }
        /// <summary>
        /// Three fixed disconnect texts map to their translations; any other reason goes through
        /// mark and tag parsing.
        /// </summary>
        public static string? ParseDisconnectReason(string message)
        {
            switch (message)
            {
                case "Version mismatch.": return Get("deny_version_mismatch");
                case "Corrupt payload.": return Get("deny_corrupt_payload");
                case "Server error.": return Get("deny_server_broke");
                default: return ParseTaggedString(message);
            }
        }

        public static string MarkMsgAsLocaleKey(in string message) => TRANSLATION_KEY_MSG_MARK + message;

        /// <summary>
        /// Only key-marked text is translated; formatted messages and tags are left untouched.
        /// </summary>
        public static void MsgTryTranslateIfItsLocaleKey(ref string message)
        {
            // not a locale key
            if (message.StartsWith(TRANSLATION_KEY_MSG_MARK) == false)
                return;
            message = Get(message.Substring(TRANSLATION_KEY_MSG_MARK.Length), false);
        }


        public static string ParseTaggedString(string message)
        {
            MsgTryParse(ref message);
            return message;
        }
        /// <summary>
        /// fullTag is the text between '&lt;' and '&gt;'. key: becomes a translation or the bare
        /// key. The other prefixes take the numeric id after them and give a name, and bodyc: and
        /// plrc: wrap that name in a color tag. A recognized prefix returns true even if the lookup
        /// fails, leaving fullTag as the inner text without brackets. A non-numeric id makes
        /// ushort.Parse throw.
        /// </summary>
        private static bool TryParseIndividualTag(ref string fullTag)
        {
            if (fullTag.TryTrimStart("key:", out string? fullTagPostfix))
            {
                fullTag = Get(in fullTagPostfix, true) ?? fullTagPostfix;
                return true;
            }
            if (fullTag.TryTrimStart("item:", out fullTagPostfix))
            {
                if (!ItemSync.TryGetItem((knetid)ushort.Parse(fullTagPostfix), out var _, out Item it))
                    return true;

                fullTag = PlayerCamera.ItemHoverDescription(it).Item1;
                return true;
            }
            if (fullTag.TryTrimStart("itemfull:", out fullTagPostfix))
            {
                if (!ItemSync.TryGetItem((knetid)ushort.Parse(fullTagPostfix), out var _, out Item it))
                    return true;

                fullTag = it.fullName;
                return true;
            }
            if (fullTag.TryTrimStart("obj:", out fullTagPostfix))
            {
                if (!NetObjectRegistry.TryGetSyncInfo((knetid)ushort.Parse(fullTagPostfix), out var syncInfo))
                    return true;

                if (syncInfo.go == null)
                    fullTag = syncInfo.ToString();
                else if (syncInfo.IsBuilding())
                    fullTag = syncInfo.building.fullName;
                else if (syncInfo.IsItem())
                    fullTag = syncInfo.item.Stats.fullName;
                else fullTag = syncInfo.ToString();
                return true;
            }
            if (fullTag.TryTrimStart("body:", out fullTagPostfix))
            {
                if (!NetBody.TryGetNetBodyFromId((knetid)ushort.Parse(fullTagPostfix), out NetBody? body))
                    return true;

                fullTag = body.bodyName;
                return true;
            }
            if (fullTag.TryTrimStart("plr:", out fullTagPostfix))
            {
                if (!ScavPlayer.TryGetPlayerFromClientId((knetid)ushort.Parse(fullTagPostfix), out var player))
                    return true;

                fullTag = player.playerName;
                return true;
            }
            if (fullTag.TryTrimStart("bodyc:", out fullTagPostfix))
            {
                if (!NetBody.TryGetNetBodyFromId((knetid)ushort.Parse(fullTagPostfix), out var body))
                    return true;

                fullTag = $"<color=#{body.color.ToHexString()}>{body.bodyName}</color>";
                return true;
            }
            if (fullTag.TryTrimStart("plrc:", out fullTagPostfix))
            {
                if (!ScavPlayer.TryGetPlayerFromClientId((knetid)ushort.Parse(fullTagPostfix), out var player))
                    return true;

                fullTag = $"<color=#{player.playerColor.ToHexString()}>{player.playerName}</color>";
                return true;
            }

            return false;
        }
        /// <summary>
        /// Formatted and key-marked messages are handled whole and return early, skipping tag
        /// replacement and the color check; a formatting failure is logged and the message stays
        /// unchanged.
        /// </summary>
        public static void MsgTryParse(ref string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            if (message.StartsWith(FORMATTED_MSG_MARK))
            {
                try
                {
                    message = ParseFormattedMessage(message);
                }
                catch (Exception exception)
                {
                    log.error($"Lang Message Formatting: {exception.ToString()}");
                }
                return;
            }
            if (message.StartsWith(TRANSLATION_KEY_MSG_MARK))
            {
                message = Get(message.Substring(TRANSLATION_KEY_MSG_MARK.Length), false);
                return;
            }

            try
            {
                int lastIndex = -1;
                bool stop = false;
                for (int I = message.Length - 1; I >= 0; I--)
                {
                    char c = message[I];

                    if (stop) break;

                    if (lastIndex == -1)
                    {
                        if (c == '>')
                            lastIndex = I;
                    }
                    else if (c == '<')
                    {
                        string? resultTag = null;
                        try
                        {
                            resultTag = message.Substring(I + 1, lastIndex - I - 1);
                            // <parsebreak> is removed and ends the scan, so tags to its left stay
                            // literal: in "<plr:1> <parsebreak> <plr:2>" only plr:2 is resolved.
                            if (resultTag == "parsebreak")
                            {
                                resultTag = "";
                                stop = true;
                            }
                            else if (!TryParseIndividualTag(ref resultTag))
                                resultTag = "<" + resultTag + ">";

                            message = message.Substring(0, I) + resultTag + message.Substring(lastIndex + 1);
                        }
                        catch (Exception exception)
                        {
                            if (log.verbose)
                                log.error($"Lang Applying tag: {resultTag}\n{exception.ToString()}");
                        }

                        lastIndex = -1;
                    }
                }
            }
            catch (Exception exception)
            {
                log.error($"Lang Tag Parsing: {exception.ToString()}");
            }


            try
            {
                // check unclosed color tags
                int totalStartOpens = message.CountOccurences("<color=");
                int totalEndOpens = message.CountOccurences("</color>");
                if (totalStartOpens != totalEndOpens && totalStartOpens > totalEndOpens)
                {
                    int startIndex = message.LastIndexOf("<color=");
                    int endIndex = message.LastIndexOf("</color>");

                    if (startIndex > endIndex)
                    {
                        endIndex = message.IndexOf(">", startIndex) + 1;
                        message = message.Remove(startIndex, endIndex - startIndex);
                    }
                }
            }
            catch (Exception exception)
            {
                log.error($"Lang Color Tag Correction: {exception.ToString()}");
            }
        }

        private static bool LoadedLocale = false;
        /// <summary>
        /// Does nothing once a full pass has completed. Resources named with the assets prefix,
        /// "locale.", a code and ".json" are read in name order, so one ending "locale.EN.json"
        /// fills dict["EN"]. A resource that fails, including one whose keys collide after prefix
        /// stripping (ToDictionary throws on duplicates), is logged and skipped.
        /// </summary>
        internal static void InternalLoadLocale()
        {
            if (LoadedLocale)
                return;
            try
            {
                string pf = CoopModAssets.AssetsPrefix + "locale.";
                string s = ".json";
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string item in asm.GetManifestResourceNames().OrderBy(n => n).ToList())
                {
                    if (item.TryTrimStart(pf, out string? fileName) && fileName.TryTrimEnd(s, out string? key, true))
                    {
                        try
                        {
                            using var stream = asm.GetManifestResourceStream(item);
                            using var reader = new StreamReader(stream);
                            var loaded_dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd())
                                    .ToDictionary(a => a.Key.TrimStart(LocalPrefixTag), b => b.Value);
                            dict[key] = loaded_dict;

                            if (EN == null || EN.Count == 0)
                                if (key == "EN")
                                    EN = loaded_dict;
                        }
                        catch (System.Exception e)
                        {
                            log.error($"Failed to load embedded locale: {fileName} - {e.ToString()}");
                        }
                    }
                }
                // Drops the cached locale list so AvailableLocales includes the codes just loaded.
                availableLocales = null;
                LoadedLocale = true;
            }
            catch (Exception e)
            {
                log.error($"Lang.InternalLoadLocale: {e.ToString()}");
            }
        }

        internal const string LocalPrefixTag = "casualtiestogether_";
        /// <summary>
        /// A message is marked by one letter plus this separator at its start: T for a translation
        /// key, F for a formatted JSON message.
        /// </summary>
        public const string MSG_TYPE_DEF_SEPARATOR = "$\r";
        public const string TRANSLATION_KEY_MSG_MARK = "T" + MSG_TYPE_DEF_SEPARATOR;
        private const string FORMATTED_MSG_MARK = "F" + MSG_TYPE_DEF_SEPARATOR;
    }

}
