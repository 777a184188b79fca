/*
 * Fills a sprite lookup with extra keys for two species, each new key pointing at the Sprite
 * already stored under an experiment key, so lookups by species-specific names find the experiment
 * art. WithAliases leaves the caller's dictionary untouched by copying it before adding, while Add
 * writes into whatever dictionary it is given. Alias never overwrites a key that already exists
 * and never adds a key whose source is missing or null, so sprites already supplied under a
 * species name win over the aliased experiment sprite.
 */
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Adds species-specific sprite names that point at the matching experiment sprites.
/// Returns the source dictionary when the species has no aliases.
/// </summary>
internal static class SpeciesAliases
{
    /// <summary>
    /// Returns a copy of the shared dictionary with the species aliases added.
    /// </summary>
    internal static IReadOnlyDictionary<string, Sprite> WithAliases(IReadOnlyDictionary<string, Sprite> sprites, int species)
    {
        // Only species 1 and 2 have aliases; for any other value, or a null input, the same
        // instance comes back and no copy is made.
        if (sprites == null || species < 1 || species > 2)
        {
            return sprites;
        }

        // The extra 32 slots are only a starting capacity; species 1 can add up to 35 keys and
        // species 2 up to 30, and the dictionary grows as needed.
        Dictionary<string, Sprite> copy = new Dictionary<string, Sprite>(sprites.Count + 32);
        foreach (KeyValuePair<string, Sprite> pair in sprites)
        {
            copy[pair.Key] = pair.Value;
        }

        // Aliases go into the copy only, so the shared dictionary passed in never gains species
        // keys.
        Add(copy, species);
        return copy;
    }

    /// <summary>
    /// Mutates the given dictionary in place; species values other than 1 and 2 add nothing.
    /// Calling it twice adds nothing new, because Alias skips keys already present.
    /// </summary>
    internal static void Add(IDictionary<string, Sprite> sprites, int species)
    {
        if (sprites == null)
        {
            return;
        }

        if (species == 1)
        {
            Alias(sprites, "milkycrus", "experimentCrus");
            Alias(sprites, "mildownarm", "experimentDownArm");
            Alias(sprites, "milkydowntorso", "experimentDownTorso");
            Alias(sprites, "milkyfoot", "experimentFoot");
            Alias(sprites, "milkyhandb", "experimentHandB");
            Alias(sprites, "milkyhandf", "experimentHandF");
            Alias(sprites, "milkytail", "experimentTail");
            Alias(sprites, "milkythigh", "experimentThigh");
            Alias(sprites, "milkyuparm", "experimentUpArm");
            Alias(sprites, "milkytorso", "experimentUpTorso");

            Alias(sprites, "milkyeyeclosed", "experimentEyeClosed");
            Alias(sprites, "milkyeyegone", "experimentEyeGone");
            Alias(sprites, "milkyeyegonehealed", "experimentEyeGoneHealed");
            Alias(sprites, "milkyeyehalfclosed", "experimentEyeHalfClosed");
            Alias(sprites, "milkyeyehalfclosedback", "experimentEyeHalfClosedBack");
            Alias(sprites, "milkyeyehappy", "experimentEyeHappy");
            // milkyeyehappyback and milkyeyeopenback both resolve to experimentEyeLookBack, so the
            // two keys share one Sprite object.
            Alias(sprites, "milkyeyehappyback", "experimentEyeLookBack");
            Alias(sprites, "milkyeyelockedin", "experimentEyeLockedIn");
            Alias(sprites, "milkyeyelockedinback", "experimentEyeLockedInBack");
            Alias(sprites, "milkyeyeopen", "experimentEyeOpen");
            Alias(sprites, "milkyeyeopenback", "experimentEyeLookBack");
            Alias(sprites, "milkyeyepanic", "experimentEyePanic");
            Alias(sprites, "milkyeyesad", "experimentEyeSad");
            Alias(sprites, "milkyeyesadback", "experimentEyeSadBack");
            Alias(sprites, "milkyeyescared", "experimentEyeScared");
            Alias(sprites, "milkyeyescaredback", "experimentEyeScaredBack");

            Alias(sprites, "milkyheadback", "experimentHeadBack");
            Alias(sprites, "milkyheadbackmouthopen", "experimentHeadBackMouth");
            Alias(sprites, "milkyheadbackmouthhalfopen", "experimentHeadBackMouthMini");
            Alias(sprites, "milkydisfigure1", "experimentHeadDisfigured1");
            Alias(sprites, "milkydisfigure1healed", "experimentHeadDisfigured1Healed");
            Alias(sprites, "milkydisfigure2", "experimentHeadDisfigured2");
            Alias(sprites, "milkydisfigure2healed", "experimentHeadDisfigured2Healed");
            // The last two aliases point at head sprites whose keys have no experiment prefix.
            Alias(sprites, "milkheadmiddle", "headMiddle");
            Alias(sprites, "milkheadouter", "headoutline");
        }
        else if (species == 2)
        {
            Alias(sprites, "duneCrus", "experimentCrus");
            Alias(sprites, "duneDownArm", "experimentDownArm");
            // Several Alt names reuse the source of their base name; for example duneDownArm and
            // duneDownArmAlt both map to experimentDownArm.
            Alias(sprites, "duneDownArmAlt", "experimentDownArm");
            Alias(sprites, "duneDownTorso", "experimentDownTorso");
            Alias(sprites, "duneFoot", "experimentFoot");
            Alias(sprites, "duneHand", "experimentHandF");
            Alias(sprites, "duneHandAlt", "experimentHandB");
            Alias(sprites, "duneTail", "experimentTail");
            Alias(sprites, "duneThigh", "experimentThigh");
            Alias(sprites, "duneThighAlt", "experimentThigh");
            Alias(sprites, "duneUpArm", "experimentUpArm");
            Alias(sprites, "duneUpArmAlt", "experimentUpArm");
            Alias(sprites, "duneUpTorso", "experimentUpTorso");

            Alias(sprites, "duneEyesClosed", "experimentEyeClosed");
            Alias(sprites, "duneEyeGone", "experimentEyeGone");
            Alias(sprites, "duneEyeGoneHealed", "experimentEyeGoneHealed");
            Alias(sprites, "duneEyesHalfClosed", "experimentEyeHalfClosed");
            Alias(sprites, "duneEyeHappy", "experimentEyeHappy");
            Alias(sprites, "duneeyelockedin", "experimentEyeLockedIn");
            Alias(sprites, "duneEyes", "experimentEyeOpen");
            Alias(sprites, "duneEyePanic", "experimentEyePanic");
            Alias(sprites, "duneEyeSad", "experimentEyeSad");
            Alias(sprites, "duneEyeScared", "experimentEyeScared");

            Alias(sprites, "duneHeadBack", "experimentHeadBack");
            Alias(sprites, "duneHeadMouth", "experimentHeadBackMouth");
            Alias(sprites, "duneHeadMouthHalf", "experimentHeadBackMouthMini");
            Alias(sprites, "duneDisfigured", "experimentHeadDisfigured1");
            Alias(sprites, "duneDisfiguredHealed", "experimentHeadDisfigured1Healed");
            Alias(sprites, "headMiddleDune", "headMiddle");
            Alias(sprites, "headOuterDune", "headoutline");
        }
    }

    /// <summary>
    /// Example: with experimentCrus present and duneCrus absent, species 2 adds duneCrus pointing
    /// at the same Sprite; if duneCrus was already loaded, it is left as it is.
    /// </summary>
    private static void Alias(IDictionary<string, Sprite> sprites, string liveName, string sourceName)
    {
        if (sprites == null || string.IsNullOrEmpty(liveName) || string.IsNullOrEmpty(sourceName))
        {
            return;
        }

        // An existing live key, such as a custom sprite loaded under that name, is kept.
        if (sprites.ContainsKey(liveName))
        {
            return;
        }

        // A null stored sprite counts as missing, so no null alias is created.
        if (!sprites.TryGetValue(sourceName, out Sprite sprite) || sprite == null)
        {
            return;
        }

        sprites[liveName] = sprite;
    }
}
