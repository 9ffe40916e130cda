// The start: does for PokeTrainer what BepInEx and Risk of Rain 2 do for it, on the stand-ins of stubs/.
// A game folder of its own, the plugin created as the chainloader does it, the game's content loaded,
// character select, runs with the local player as the trainer, one player action a line from stdin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Console = System.Console;

static class Host
{
    /// <summary>
    /// Numbers typed on stdin are parsed with the invariant culture, so "0.5" means half a second
    /// whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Maps each screen text to the unscaled time it was last on screen; PrintScreen uses it to
    /// print repeated text only once.
    /// </summary>
    static readonly Dictionary<string, float> shown = new Dictionary<string, float>();
    /// <summary>
    /// Holds the root TextMeshes already printed, so each popup is printed once while it exists.
    /// </summary>
    static readonly HashSet<TextMesh> popups = new HashSet<TextMesh>();
    /// <summary>
    /// The survivor chosen once at startup; "start" begins every run with it.
    /// </summary>
    static SurvivorDef trainer;

    static int Main()
    {
        // BepInEx/plugins/PokeTrainer holds the mod and what ships beside it; BepInEx/config its settings.
        string root = Path.GetFullPath("game");
        // Must come before PluginPath and ConfigPath are read, and before any plugin is loaded,
        // because the plugin's ConfigFile is placed under ConfigPath.
        Paths.SetGameRoot(root);
        string pluginDir = Path.Combine(Paths.PluginPath, "PokeTrainer");
        Directory.CreateDirectory(pluginDir);
        Directory.CreateDirectory(Paths.ConfigPath);
        // Copies the mod and the assemblies that ship beside it from the host's own output folder,
        // overwriting earlier copies, so each launch uses the current build.
        foreach (string dll in new[] { "PokeTrainer.dll", "NAudio.Core.dll", "NAudio.WinMM.dll", "NVorbis.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(pluginDir, dll), true);
        // Garterio's Pokemon Trainer sits beside it; the chainloader loads it first, as PokeTrainer's soft dependency.
        string garterio = Path.Combine(Paths.PluginPath, "Garterio-PokemonTrainer", "PokemonTrainer.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(garterio));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "PokemonTrainer.dll"), garterio, true);

        GameFlow.Init();
        // The plugins this call returns are not kept; the call only has to register Garterio's
        // GUID before PokeTrainer's assembly is loaded.
        Chainloader.LoadFrom(garterio);
        // LoadFrom returns every plugin it loaded from that assembly, so the main plugin is picked
        // by its GUID.
        var plugin = Chainloader.LoadFrom(Path.Combine(pluginDir, "PokeTrainer.dll")).FirstOrDefault(p => p.Info.Metadata.GUID == "sollavik.poketrainer");
        // Null when LoadPlugin gave up (a missing hard dependency or an exception while adding the
        // component) or when no plugin had that GUID; the process then exits with 1.
        if (!plugin) { Console.WriteLine("PokeTrainer did not load."); return 1; }
        Frames.Step();
        // Bind saves the file in the ConfigFile shown here, so "(written)" means the plugin bound
        // at least one setting during loading.
        Console.WriteLine("Config: " + plugin.Config.ConfigFilePath + (File.Exists(plugin.Config.ConfigFilePath) ? " (written)" : " (missing)"));

        GameFlow.Boot();
        Frames.Run(0.5f);
        // Takes the first survivor whose body prefab name contains "Trainer" and otherwise the
        // first survivor of all; the null checks on trainer below cover an empty catalog.
        trainer = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.bodyPrefab && s.bodyPrefab.name.Contains("Trainer"))
            ?? SurvivorCatalog.allSurvivorDefs.FirstOrDefault();
        GameFlow.SelectSurvivor(trainer);
        Frames.Run(0.5f);
        Console.WriteLine("== Character select: " + Language.GetString(trainer ? trainer.displayNameToken : "?"));
        // Turns the body prefab into a body index to look up its skins; with no trainer the list
        // is empty.
        var skins = trainer ? SkinCatalog.GetBodySkinDefs(BodyCatalog.FindBodyIndex(trainer.bodyPrefab)) : new SkinDef[0];
        for (int i = 0; i < skins.Length; i++) Console.WriteLine("  skin " + i + ": " + (skins[i] ? Language.GetString(skins[i].nameToken) : "?"));
        PrintScreen(false);
        Run.onClientGameOverGlobal += (run, report) => Console.WriteLine("== Game over: " + (report.gameEnding ? report.gameEnding.cachedName : "?"));

        string line;
        // Reads commands until end of input, so a piped script ends the session when it runs out.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed, so scripts
            // can carry comments.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // The game-over report stays up until the player acts; then it is back to character select.
            if (Run.instance && Run.instance.isGameOverServer)
            {
                GameFlow.LeaveRun();
                Console.WriteLine("== Character select");
                Play(0.5f);
            }
            // The line is trimmed and non-empty, so a[0] always exists; missing later arguments
            // throw and are caught below.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Do returns false only for "quit".
                if (!Do(a)) break;
            }
            catch (Exception e) { Console.WriteLine("  " + e.Message); }
            // Errors collected by Frames during this command are printed after it and then
            // cleared.
            foreach (var e in Frames.Errors) Console.WriteLine("[Error] " + e);
            Frames.Errors.Clear();
        }
        return 0;
    }

    static bool Do(string[] a)
    {
        // Null in character select or while the player has no body; the commands that use it check
        // for that.
        CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        string cmd = a[0].ToLowerInvariant();
        // Outside a run only these commands are accepted; inside a run "skin" and "start" fail
        // their when guards and reach the "unknown command" branch.
        if (!Run.instance && !new[] { "quit", "help", "click", "screen", "wait", "skin", "start" }.Contains(cmd))
        {
            Console.WriteLine("  in character select: click X Y, screen, wait S, skin N, start");
            return true;
        }
        switch (cmd)
        {
            case "quit": return false;
            case "help":
                Console.WriteLine("  character select: click X Y, screen, wait S, skin N, start");
                Console.WriteLine("  run: press KEY | hold KEY | release KEY (ctrl+/alt+/shift+ allowed), move forward|back|left|right [s], look X Y Z,"
                    + " wait S, click X Y, scroll N, use [NAME], screen, near, stage, end win|lose");
                break;
            case "skin" when !Run.instance:
                // A negative or non-numeric index throws and is reported by the loop.
                GameFlow.skinIndex = uint.Parse(a[1], Inv);
                break;
            case "start" when !Run.instance:
                GameFlow.StartRun(trainer);
                Console.WriteLine("== Run started on " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Play(1f);
                break;
            case "press":
                // Every key in the chord goes down in the same frame and comes up one frame later,
                // then 0.1 s (6 frames) plays; "press ctrl+f11" holds LeftControl and F11
                // together.
                var keys = Keys(a[1]);
                foreach (var k in keys) Input.Hold(k);
                Step();
                foreach (var k in keys) Input.Release(k);
                Play(0.1f);
                break;
            // Held keys stay down across commands until a matching "release".
            case "hold": foreach (var k in Keys(a[1])) Input.Hold(k); Step(); break;
            case "release": foreach (var k in Keys(a[1])) Input.Release(k); Step(); break;
            case "move":
                // Any direction other than back, left or right, a typo included, moves forward.
                var key = a[1] switch { "back" => KeyCode.S, "left" => KeyCode.A, "right" => KeyCode.D, _ => KeyCode.W };
                Input.Hold(key);
                // With no duration given it walks for 1 s, which is 60 frames.
                Play(a.Length > 2 ? float.Parse(a[2], Inv) : 1f);
                Input.Release(key);
                Step();
                if (me) Console.WriteLine("  at " + me.footPosition);
                break;
            case "look":
                // Aims from the body's aim origin toward this world point, so the point is a
                // position and not a direction.
                var at = new Vector3(float.Parse(a[1], Inv), float.Parse(a[2], Inv), float.Parse(a[3], Inv));
                if (me) me.inputBank.aimDirection = (at - me.inputBank.aimOrigin).normalized;
                Step();
                break;
            case "wait": Play(float.Parse(a[1], Inv)); break;
            case "click":
                GUI.QueueClick(new Vector2(float.Parse(a[1], Inv), float.Parse(a[2], Inv)));
                Play(0.1f);
                break;
            case "scroll":
                Input.Scroll(float.Parse(a[1], Inv));
                Play(0.1f);
                break;
            case "use": Use(me, a.Length > 1 ? a[1] : null); break;
            case "screen": PrintScreen(false); break;
            case "near": Near(me); break;
            case "stage":
                GameFlow.NextStage();
                Play(1f);
                // Prints stageClearCount + 1 as the stage number, or 0 when no run is active.
                Console.WriteLine("  stage " + (Run.instance ? Run.instance.stageClearCount + 1 : 0) + ": "
                    + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                break;
            case "end":
                // Only the exact word "win" counts as a win; any other word ends the run as a
                // loss, and a missing word throws.
                GameFlow.EndRun(a[1] == "win");
                Play(0.5f);
                break;
            default: Console.WriteLine("  unknown command (help lists them)"); break;
        }
        return true;
    }

    // ctrl+F11 -> LeftControl, F11
    static List<KeyCode> Keys(string spec) => spec.Split('+').Select(k => k.ToLowerInvariant() switch
    {
        "ctrl" => KeyCode.LeftControl,
        "alt" => KeyCode.LeftAlt,
        "shift" => KeyCode.LeftShift,
        var d when d.Length == 1 && char.IsDigit(d[0]) => KeyCode.Alpha0 + (d[0] - '0'),
        _ => Enum.Parse<KeyCode>(k, true),
    }).ToList();

    /// <summary>
    /// Every live MonoBehaviour that implements IInteractable, found by a fresh scene search on
    /// each call.
    /// </summary>
    static IEnumerable<MonoBehaviour> Interactables() =>
        UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m is IInteractable);

    // Walk to the nearest interactable (whose name has NAME in it) and press the interact key.
    static void Use(CharacterBody me, string name)
    {
        if (!me) { Console.WriteLine("  no body"); return; }
        // A null name matches everything; otherwise the match is a case-insensitive substring of
        // the object name, and the nearest match is measured in 3D from the feet.
        var target = Interactables().Where(m => name == null || m.gameObject.name.Contains(name, StringComparison.OrdinalIgnoreCase)).OrderBy(m => Vector3.Distance(m.transform.position, me.footPosition)).FirstOrDefault();
        if (!target) { Console.WriteLine("  nothing to use"); return; }
        Console.WriteLine("  walking to " + target.gameObject.name);
        // Walks for at most 60 s of game frames (3600 steps) and stops early once the target is
        // gone or within 1.5 m horizontally.
        for (float t = 0; t < 60f && target && Flat(target.transform.position - me.footPosition).magnitude > 1.5f; t += 1f / 60f)
        {
            var d = Flat(target.transform.position - me.footPosition);
            // Keys follow the world x and z offset with a 0.3 m dead zone per axis; an offset of
            // (2, 0, -0.1) holds D and releases W, S and A.
            Set(KeyCode.W, d.z > 0.3f); Set(KeyCode.S, d.z < -0.3f); Set(KeyCode.D, d.x > 0.3f); Set(KeyCode.A, d.x < -0.3f);
            Step();
        }
        // All four keys are released and E is tapped for one frame even when the walk timed out
        // short of the target.
        foreach (var k in new[] { KeyCode.W, KeyCode.S, KeyCode.D, KeyCode.A }) Input.Release(k);
        Input.Hold(KeyCode.E);
        Step();
        Input.Release(KeyCode.E);
        Play(0.5f);
    }

    static void Set(KeyCode k, bool on) { if (on) Input.Hold(k); else Input.Release(k); }
    /// <summary>
    /// Dropping the height makes a target on a ledge count as reached by horizontal distance alone.
    /// </summary>
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

    static void Near(CharacterBody me)
    {
        // With no body, distances are measured from the world origin.
        Vector3 from = me ? me.footPosition : Vector3.zero;
        // The null-conditional reads leave team and health blank for bodies that lack those
        // components instead of throwing.
        foreach (var b in CharacterBody.readOnlyInstancesList.OrderBy(b => Vector3.Distance(b.footPosition, from)))
            Console.WriteLine($"  {Language.GetString(b.baseNameToken)} ({b.name}) {Vector3.Distance(b.footPosition, from):0.0} m"
                + $" team {b.teamComponent?.teamIndex} hp {b.healthComponent?.health:0}/{b.healthComponent?.fullHealth:0}");
        foreach (var m in Interactables().Concat(UnityEngine.Object.FindObjectsOfType<PokeTrainer.GrassPatch>())
            .Concat(UnityEngine.Object.FindObjectsOfType<VehicleSeat>()).OrderBy(m => Vector3.Distance(m.transform.position, from)))
            Console.WriteLine($"  [{m.gameObject.name}] {Vector3.Distance(m.transform.position, from):0.0} m");
    }

    // Frames played as the player sees them: new screen text and 3D text over bodies printed as it appears.
    static void Play(float seconds)
    {
        // Plays 60 frames per second, rounding up; the 1e-3 slack keeps 0.1 s at 6 frames even if
        // the float product comes out just above 6, and 0.5 s gives 30, while zero or negative
        // times play none.
        for (int i = (int)Math.Ceiling(seconds * 60f - 1e-3f); i > 0; i--) Step();
    }

    static void Step()
    {
        Frames.Step();
        PrintScreen(true);
        // Destroyed TextMeshes test as null in Unity and are dropped, so the set holds no dead
        // objects.
        popups.RemoveWhere(t => !t);
        foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMesh>())
            if (!t.transform.parent && popups.Add(t)) Console.WriteLine("[Popup] " + t.text);
    }

    // The text of what is on screen: all of it, or only what wasn't there in the last second (so blinking text prints once).
    static void PrintScreen(bool onlyNew)
    {
        // Blank texts are dropped and a text drawn several times in one frame is handled once.
        foreach (string t in GUI.LastFrame.Select(x => x.text).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct())
        {
            // A text seen on screen 10.0 s in and still drawn every frame keeps its stamp fresh
            // and prints once; if it vanishes and comes back 1.5 s later it prints again, with
            // newlines shown as " / ".
            if (!onlyNew || !shown.TryGetValue(t, out float at) || Time.unscaledTime - at > 1f) Console.WriteLine("[Screen] " + t.Replace("\n", " / "));
            shown[t] = Time.unscaledTime;
        }
    }
}
