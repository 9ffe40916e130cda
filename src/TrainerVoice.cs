/*
 * Chooses a voice pack for the trainer's equipped skin and posts chat lines for that pack, with
 * helpers that rename and log the trainer's skins. KeyFor asks TrainerLooks for the skin's voice
 * and caches the answer by skin index. SayText looks up "pack.clip" in TextLines, which holds
 * lines only for the giovanni pack. RenameSkins and LogSkins share the logged flag, so once
 * RenameSkins has completed, LogSkins does nothing.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace PokeTrainer;

public static class TrainerVoice
{
    static readonly string[] Known = { "ash", "red", "misty", "brock", "may", "dawn", "serena", "lillie", "gloria", "leaf", "lyra", "hilda", "rosa", "giovanni", "lance", "cynthia", "steven", "n" };
    /// <summary>
    /// Keyed by skin index alone, so the first answer for an index is kept for the rest of the
    /// process.
    /// </summary>
    static readonly Dictionary<int, string> cache = new();

    /// <summary>Voice pack for the trainer's equipped skin, cached per skin index.</summary>
    public static string KeyFor(CharacterBody b)
    {
        var idx = (int)b.skinIndex;
        if (cache.TryGetValue(idx, out var got))
        {
            return got;
        }

        // The skin name is used only in the log line below.
        var name = SkinName(b.bodyIndex, idx).ToLowerInvariant();
        // An empty string means the skin has no voice pack and is logged as "(none)".
        got = TrainerLooks.For(idx).voice;
        cache[idx] = got;
        Plugin.Log.LogInfo("Trainer skin " + idx + " '" + name + "' uses voice pack: " + (got == "" ? "(none)" : got));
        return got;
    }

    public static string SkinName(BodyIndex body, int idx)
    {
        try
        {
            var defs = SkinCatalog.GetBodySkinDefs(body);
            // An out-of-range index, a missing def or any exception gives an empty string.
            if (defs != null && idx >= 0 && idx < defs.Length && defs[idx])
            {
                // Produces the localized name followed by the asset name in parentheses.
                return Language.GetString(defs[idx].nameToken) + " (" + defs[idx].name + ")";
            }
        }
        catch
        {
        }

        return "";
    }

    static bool logged;

    /// <summary>Renames any trainer skin called Veteran to Giovanni and logs each skin.</summary>
    public static void RenameSkins()
    {
        try
        {
            if (!TrainerSurvivor.BodyPrefab) { return; }
            var bodyIdx = BodyCatalog.FindBodyIndex(TrainerSurvivor.BodyPrefab);
            // When the body is not in the catalog, defs is null and the loop is skipped, but
            // logged is still set.
            var defs = bodyIdx == BodyIndex.None ? null : SkinCatalog.GetBodySkinDefs(bodyIdx);
            for (var i = 0; defs != null && i < defs.Length; i++)
            {
                var d = defs[i];
                if (!d) { continue; }
                // Only skins called Veteran are renamed.
                if ((Language.GetString(d.nameToken) + " " + d.name).ToLowerInvariant().Contains("veteran"))
                {
                    // The overlay changes the shown name for that token; the match checks both the
                    // localized name and the asset name, lowercased.
                    LanguageAPI.AddOverlay(d.nameToken, "Giovanni");
                }

                Plugin.Log.LogInfo("Trainer skin " + i + ": " + SkinName(bodyIdx, i));
            }

            // Setting this makes later LogSkins calls return at once.
            logged = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Skin rename: " + e.Message);
        }
    }

    /// <summary>Lines said in chat, keyed by voice pack and clip.</summary>
    static readonly Dictionary<string, string[]> TextLines = new()
    {
        { "giovanni.runstart", new[] { "Team Rocket is open for business.", "Let's see what this planet is worth." } },
        { "giovanni.runstart_pikachu", new[] { "Team Rocket is open for business." } },
        { "giovanni.sendout", new[] { "Go. Don't disappoint me.", "Show them real power.", "Out. Earn your keep." } },
        { "giovanni.recall", new[] { "Return. That's enough.", "Back. I'll deal with you later." } },
        { "giovanni.command", new[] { "Crush them.", "No mercy.", "Finish this." } },
        { "giovanni.throw", new[] { "That one belongs to Team Rocket now.", "You're coming with me." } },
        { "giovanni.catch", new[] { "Another asset for Team Rocket.", "Mine. As it should be." } },
        { "giovanni.breakfree", new[] { "Insolent creature.", "You only delay the inevitable." } },
        { "giovanni.faint", new[] { "Useless.", "Weak. Next." } },
        { "giovanni.evolve", new[] { "Yes... grow stronger." } },
        { "giovanni.levelup", new[] { "Acceptable progress.", "Good. Stronger still." } },
        { "giovanni.wild", new[] { "A fine specimen. Take it." } },
        { "giovanni.legendary", new[] { "A legendary Pokémon... it will be mine." } },
        { "giovanni.stagestart", new[] { "Spread out. Leave nothing behind.", "This territory is ours now." } },
        { "giovanni.teleporter", new[] { "Now we'll see what you're worth.", "Hmph. As expected." } },
        { "giovanni.cheer", new[] { "Ha. Excellent." } },
    };

    /// <summary>Posts a random line for the clip in chat; false when there is none.</summary>
    public static bool SayText(string key, string clip)
    {
        // For example, key "giovanni" and clip "sendout" look up "giovanni.sendout"; any other
        // pack finds nothing and returns false.
        if (!TextLines.TryGetValue(key + "." + clip, out var lines) || lines.Length == 0) { return false; }
        // The integer form of Random.Range excludes its upper bound, so any index from 0 to Length
        // − 1 can be chosen.
        var line = lines[UnityEngine.Random.Range(0, lines.Length)];
        // The speaker label is always Giovanni, whatever key was passed.
        Chat.AddMessage("<color=#c08040><b>Giovanni:</b></color> " + line);

        return true;
    }

    /// <summary>Log the trainer's own skins.</summary>
    public static void LogSkins()
    {
        if (logged || !TrainerSurvivor.BodyPrefab) { return; }
        var bodyIdx = BodyCatalog.FindBodyIndex(TrainerSurvivor.BodyPrefab);
        // Returns before setting logged, so a later call tries again once the body is in the
        // catalog.
        if (bodyIdx == BodyIndex.None) { return; }
        logged = true;
        var defs = SkinCatalog.GetBodySkinDefs(bodyIdx);
        for (var i = 0; defs != null && i < defs.Length; i++)
        {
            Plugin.Log.LogInfo("Trainer skin " + i + ": " + SkinName(bodyIdx, i));
        }
    }
}
