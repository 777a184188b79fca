/*
 * Checks server listing text against an embedded JSON list of blocked terms, loaded once on first
 * use. Terms and text go through the same Normalize step, so a term matches as a substring of the
 * squeezed, leet-mapped text. RejectCreateIfBlocked reads the current server info; when either
 * field matches, it resets the listing and rules, shows an alert and records the rejection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Together;

/// <summary>Blocks profane server names/descriptions; resets to Expedition Redacted.</summary>
public static class NsfwContentFilter
{
   public const string DefaultSafeServerName = "Expedition Redacted";

   private const string ResourceSuffix = "nsfw-server-filter.json";

   private static string[] _terms;
   private static bool _loaded;

   public static bool LastCreateWasRejected { get; private set; }

   private static void EnsureLoaded()
   {
      if (_loaded) return;
      // Marked loaded before the attempt, so a failed load is not retried and leaves an empty
      // list, which lets all text through.
      _loaded = true;
      try
      {
         LoadFromEmbedded();
      }
      catch (Exception e)
      {
         Plugin.log?.LogError("NsfwContentFilter load failed: " + e);
         _terms = Array.Empty<string>();
      }
   }

   private static void LoadFromEmbedded()
   {
      var asm = typeof(NsfwContentFilter).Assembly;
      string resourceName = null;
      foreach (var n in asm.GetManifestResourceNames())
      {
         // The first resource whose name ends in the suffix is used, compared case-insensitively,
         // so any namespace prefix on the manifest name is accepted.
         if (n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase))
         {
            resourceName = n;
            break;
         }
      }

      if (resourceName == null)
      {
         Plugin.log?.LogError("NsfwContentFilter: embedded " + ResourceSuffix + " not found");
         _terms = Array.Empty<string>();
         return;
      }

      using var stream = asm.GetManifestResourceStream(resourceName);
      if (stream == null)
      {
         _terms = Array.Empty<string>();
         return;
      }

      using var reader = new StreamReader(stream, Encoding.UTF8);
      var root = JObject.Parse(reader.ReadToEnd());
      // An ordinal set of normalized terms, so entries that normalize to the same string are kept
      // once.
      var set = new HashSet<string>(StringComparer.Ordinal);

      void AddRaw(string raw)
      {
         if (string.IsNullOrWhiteSpace(raw)) return;
         var n = Normalize(raw);
         if (n.Length > 0) set.Add(n);
      }

      // Single words and phrases land in the same set. Spaces in a phrase are stripped, so "red
      // fox" is searched as "redfox" and also matches "red-fox".
      if (root["blocked"] is JArray singles)
         foreach (var t in singles)
            AddRaw(t?.ToString());

      if (root["blocked_phrases"] is JArray phrases)
         foreach (var t in phrases)
            AddRaw(t?.ToString());

      _terms = new string[set.Count];
      set.CopyTo(_terms);
      // Longest terms come first. Any match ends the search, so the order changes only which term
      // is found, not the result.
      Array.Sort(_terms, (a, b) => b.Length.CompareTo(a.Length));

      Plugin.log?.LogInfo($"NsfwContentFilter loaded {_terms.Length} terms from {resourceName}");
   }

   /// <summary>True if the server name or description contains a blocked term (leetspeak-normalized).</summary>
   public static bool ContainsBlocked(string text)
   {
      EnsureLoaded();
      if (_terms == null || _terms.Length == 0) return false;
      if (string.IsNullOrEmpty(text)) return false;

      var hay = Normalize(text);
      if (hay.Length == 0) return false;

      for (int i = 0; i < _terms.Length; i++)
      {
         var term = _terms[i];
         if (term.Length == 0) continue;
         if (hay.IndexOf(term, StringComparison.Ordinal) >= 0)
            return true;
      }
      return false;
   }

   /// <summary>Checks both listing fields (e.g. UI values or SDR package strings).</summary>
   public static bool IsListingBlocked(string name, string description)
   {
      return ContainsBlocked(name) || ContainsBlocked(description);
   }

   /// <summary>
   /// Resets the listing to safe defaults if it is blocked; false if nothing was reset.
   /// </summary>
   public static bool RejectCreateIfBlocked()
   {
      // Cleared on every call, so the flag describes only the latest check.
      LastCreateWasRejected = false;

      var info = Net.MyServerInfo;
      if (info == null) return false;

      bool bad = IsListingBlocked(info.name, info.description);
      if (!bad) return false;

      ResetToSafeDefaults();
      ShowBlockedAlert();
      LastCreateWasRejected = true;
      return true;
   }

   public static void ResetToSafeDefaults()
   {
      // The whole rules object is replaced, not just the name, and the description is emptied.
      Multiplayer.rules = new MultiplayerGameRules();
      Multiplayer.SetServerName(DefaultSafeServerName);
      Multiplayer.SetServerDescription("");

      // Failures writing the saved lobby name are swallowed so they do not reach the caller.
      try
      {
         PlayerPrefs.SetString("LanrorexMultiplayer_LastMyLobbyName", DefaultSafeServerName);
         PlayerPrefs.Save();
      }
      catch { }
   }

   public static void ShowBlockedAlert()
   {
      string msg = Lang.Get("nsfw_filter_blocked_alert");
      Multiplayer.DoMultiplayerStatusMessageLog(msg);

      // Each UI step is guarded on its own, so a failing camera alert does not stop the prompt;
      // prompt failures are logged as warnings.
      try
      {
         if (PlayerCamera.main != null)
            PlayerCamera.main.DoAlert(msg);
      }
      catch { }

      try
      {
         if (UIChoicePrompt.instance != null)
         {
            // A 14-second prompt whose single OK choice has an empty action.
            var prompt = new UIChoicePrompt.Prompt
            {
               name = Lang.Get("nsfw_filter_blocked_title"),
               text = msg,
               timeout = 14f,
               defaultcanignore = true,
               pos = new Vector2(0.5f, 0.55f),
               size = new Vector2(0.55f, 0.22f),
               choices = new[]
               {
                  new UIChoicePrompt.Prompt.PromptChoice
                  {
                     text = Lang.Get("ok"),
                     action = () => { }
                  }
               }
            };
            UIChoicePrompt.ShowPrompt(prompt);
         }
      }
      catch (Exception e)
      {
         Plugin.log?.LogWarning("NsfwContentFilter prompt: " + e.Message);
      }
   }

   /// <summary>
   /// Example: "H3ll0 W0rld!" is lowercased, 3→e, 0→o and !→i are mapped, and the space is dropped,
   /// giving "helloworldi". Digits without a mapping, such as 2, stay digits.
   /// </summary>
   internal static string Normalize(string input)
   {
      if (string.IsNullOrEmpty(input)) return "";

      var sb = new StringBuilder(input.Length);
      foreach (char raw in input)
      {
         // Mapping runs after lowercasing and before the letter-or-digit test, so symbols like @
         // and $ survive as letters while other punctuation is dropped.
         char c = MapLeet(char.ToLowerInvariant(raw));
         if (char.IsLetterOrDigit(c))
            sb.Append(c);
      }
      return sb.ToString();
   }

   private static char MapLeet(char c)
   {
      switch (c)
      {
         case '0': return 'o';
         case '1': return 'i';
         case '!': return 'i';
         case '|': return 'i';
         case '3': return 'e';
         case '4': return 'a';
         case '@': return 'a';
         case '5': return 's';
         case '$': return 's';
         case '7': return 't';
         case '+': return 't';
         default: return c;
      }
   }
}
