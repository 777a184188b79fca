namespace CasualtiesTogetherUtils
{
    /// <summary>String helpers of the mod's text handling.</summary>
    public static class Util_StringExtensions
    {
        /// <summary>True when the text starts with the prefix; rest is the text after it (else null).</summary>
        public static bool TryTrimStart(this string text, string prefix, out string rest)
        {
            rest = null;
            if (text == null || prefix == null || !text.StartsWith(prefix, System.StringComparison.Ordinal)) return false;
            rest = text.Substring(prefix.Length);
            return true;
        }

        /// <summary>True when the text ends with the suffix; rest is the text before it (else null).</summary>
        public static bool TryTrimEnd(this string text, string suffix, out string rest, bool ignoreCase = false)
        {
            rest = null;
            if (text == null || suffix == null ||
                !text.EndsWith(suffix, ignoreCase ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal)) return false;
            rest = text.Substring(0, text.Length - suffix.Length);
            return true;
        }

        /// <summary>How many times the part occurs in the text, without overlaps ("aaa" holds "aa" once).</summary>
        public static int CountOccurences(this string text, string part)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(part)) return 0;
            int count = 0;
            for (int i = text.IndexOf(part, System.StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, System.StringComparison.Ordinal))
                count++;
            return count;
        }
    }
}
