using Newtonsoft.Json.Linq;

/// <summary>
/// The skin format version a skin.json or a shared skin declares in "skinProtocol". Version 1 holds right-facing
/// views only; version 2 adds the "left" section of left-facing views. A file without the field is version 1.
/// </summary>
internal static class MpSkinProtocol
{
    internal const string Current = "2";

    /// <summary>
    /// False for a version this build cannot read. leftPresent is true when the file carries the "left" section
    /// that its version allows.
    /// </summary>
    internal static bool TryReadVersion(JObject root, out string version, out bool leftPresent)
    {
        version = "1";
        leftPresent = false;
        if (root == null) return false;
        JToken declared = root["skinProtocol"];
        if (declared != null && declared.Type != JTokenType.Null)
        {
            version = declared.ToString().Trim();
        }
        if (version != "1" && version != "2") return false;
        leftPresent = version == "2" && root["left"] is JObject;
        return true;
    }
}
