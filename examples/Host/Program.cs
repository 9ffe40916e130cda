// The start: does for PokeTrainer what BepInEx and Risk of Rain 2 do for it, on the stand-ins of stubs/.
// A game folder of its own, the plugin created as the chainloader does it, the game's content loaded,
// character select, a run with the local player as the trainer, then one player action a line from stdin.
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
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static HashSet<string> shown = new HashSet<string>();

    static int Main()
    {
        // BepInEx/plugins/PokeTrainer holds the mod and what ships beside it; BepInEx/config its settings.
        string root = Path.GetFullPath("game");
        Paths.SetGameRoot(root);
        string pluginDir = Path.Combine(Paths.PluginPath, "PokeTrainer");
        Directory.CreateDirectory(pluginDir);
        Directory.CreateDirectory(Paths.ConfigPath);
        foreach (string dll in new[] { "PokeTrainer.dll", "NAudio.Core.dll", "NAudio.WinMM.dll", "NVorbis.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(pluginDir, dll), true);

        GameFlow.Init();
        var plugin = Chainloader.LoadFrom(Path.Combine(pluginDir, "PokeTrainer.dll")).FirstOrDefault(p => p.Info.Metadata.GUID == "sollavik.poketrainer");
        if (!plugin) { Console.WriteLine("PokeTrainer did not load."); return 1; }
        Frames.Step();
        Console.WriteLine("Config: " + plugin.Config.ConfigFilePath + (File.Exists(plugin.Config.ConfigFilePath) ? " (written)" : " (missing)"));

        GameFlow.Boot();
        Frames.Run(0.5f);
        var trainer = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.bodyPrefab && s.bodyPrefab.name.Contains("Trainer"))
            ?? SurvivorCatalog.allSurvivorDefs.FirstOrDefault();
        GameFlow.SelectSurvivor(trainer);
        Frames.Run(0.5f);
        Console.WriteLine("== Character select: " + Language.GetString(trainer ? trainer.displayNameToken : "?"));
        PrintScreen(false);

        GameFlow.StartRun(trainer);
        Frames.Run(1f);
        Console.WriteLine("== Run started on " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        PrintScreen(true);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (!Do(a)) break;
            }
            catch (Exception e) { Console.WriteLine("  " + e.Message); }
            foreach (var e in Frames.Errors) Console.WriteLine("[Error] " + e);
            Frames.Errors.Clear();
            PrintScreen(true);
        }
        return 0;
    }

    static bool Do(string[] a)
    {
        CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        switch (a[0].ToLowerInvariant())
        {
            case "quit": return false;
            case "help":
                Console.WriteLine("  press KEY | hold KEY | release KEY (ctrl+/alt+/shift+ allowed), move forward|back|left|right [s], look X Y Z,"
                    + " wait S, click X Y, use, screen, near, stage");
                break;
            case "press":
                var keys = Keys(a[1]);
                foreach (var k in keys) Input.Hold(k);
                Frames.Step();
                foreach (var k in keys) Input.Release(k);
                Frames.Run(0.1f);
                break;
            case "hold": foreach (var k in Keys(a[1])) Input.Hold(k); Frames.Step(); break;
            case "release": foreach (var k in Keys(a[1])) Input.Release(k); Frames.Step(); break;
            case "move":
                var key = a[1] switch { "back" => KeyCode.S, "left" => KeyCode.A, "right" => KeyCode.D, _ => KeyCode.W };
                Input.Hold(key);
                Frames.Run(a.Length > 2 ? float.Parse(a[2], Inv) : 1f);
                Input.Release(key);
                Frames.Step();
                if (me) Console.WriteLine("  at " + me.footPosition);
                break;
            case "look":
                var at = new Vector3(float.Parse(a[1], Inv), float.Parse(a[2], Inv), float.Parse(a[3], Inv));
                if (me) me.inputBank.aimDirection = (at - me.inputBank.aimOrigin).normalized;
                Frames.Step();
                break;
            case "wait": Frames.Run(float.Parse(a[1], Inv)); break;
            case "click":
                GUI.QueueClick(new Vector2(float.Parse(a[1], Inv), float.Parse(a[2], Inv)));
                Frames.Run(0.1f);
                break;
            case "use": Use(me); break;
            case "screen": PrintScreen(false); break;
            case "near": Near(me); break;
            case "stage":
                GameFlow.NextStage();
                Frames.Run(1f);
                Console.WriteLine("  stage " + (Run.instance ? Run.instance.stageClearCount + 1 : 0) + ": "
                    + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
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

    static IEnumerable<MonoBehaviour> Interactables() =>
        UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m is IInteractable);

    // Walk to the nearest interactable and press the interact key.
    static void Use(CharacterBody me)
    {
        if (!me) { Console.WriteLine("  no body"); return; }
        var target = Interactables().OrderBy(m => Vector3.Distance(m.transform.position, me.footPosition)).FirstOrDefault();
        if (!target) { Console.WriteLine("  nothing to use"); return; }
        Console.WriteLine("  walking to " + target.gameObject.name);
        for (float t = 0; t < 20f && target && Flat(target.transform.position - me.footPosition).magnitude > 1.5f; t += 1f / 60f)
        {
            var d = Flat(target.transform.position - me.footPosition);
            Set(KeyCode.W, d.z > 0.3f); Set(KeyCode.S, d.z < -0.3f); Set(KeyCode.D, d.x > 0.3f); Set(KeyCode.A, d.x < -0.3f);
            Frames.Step();
        }
        foreach (var k in new[] { KeyCode.W, KeyCode.S, KeyCode.D, KeyCode.A }) Input.Release(k);
        Input.Hold(KeyCode.E);
        Frames.Step();
        Input.Release(KeyCode.E);
        Frames.Run(0.5f);
    }

    static void Set(KeyCode k, bool on) { if (on) Input.Hold(k); else Input.Release(k); }
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

    static void Near(CharacterBody me)
    {
        Vector3 from = me ? me.footPosition : Vector3.zero;
        foreach (var b in CharacterBody.readOnlyInstancesList.OrderBy(b => Vector3.Distance(b.footPosition, from)))
            Console.WriteLine($"  {Language.GetString(b.baseNameToken)} ({b.name}) {Vector3.Distance(b.footPosition, from):0.0} m"
                + $" team {b.teamComponent?.teamIndex} hp {b.healthComponent?.health:0}/{b.healthComponent?.fullHealth:0}");
        foreach (var m in Interactables().OrderBy(m => Vector3.Distance(m.transform.position, from)))
            Console.WriteLine($"  [{m.gameObject.name}] {Vector3.Distance(m.transform.position, from):0.0} m");
        foreach (var pod in UnityEngine.Object.FindObjectsOfType<VehicleSeat>())
            Console.WriteLine($"  [{pod.gameObject.name}] {Vector3.Distance(pod.transform.position, from):0.0} m");
    }

    // The text of what is on screen: all of it, or only what is new since the last print.
    static void PrintScreen(bool onlyNew)
    {
        var now = new HashSet<string>(GUI.LastFrame.Select(x => x.text).Where(t => !string.IsNullOrWhiteSpace(t)));
        foreach (string t in now)
            if (!onlyNew || !shown.Contains(t)) Console.WriteLine("[Screen] " + t.Replace("\n", " / "));
        shown = now;
    }
}
