using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
	/// <summary>
	/// Your personal collection - survives runs AND quit/reload (plain text in BepInEx/config).
	/// BACK UP: copy BepInEx/config/PokeTrainer.pc.txt (a .bak of the last good write is kept beside it).
	/// </summary>
	public static class Journey
	{
	public const int BoxSize = 30;
	public static int Chosen = -1;
	public static readonly List<Saved> Pc = new List<Saved>();

	// Saved-PC rows added or picked this run, so Remove/Evolve only ever change those rows.
	private static readonly List<int> touchedThisRun = new List<int>();

	private static string FilePath => Path.Combine(Paths.ConfigPath, "PokeTrainer.pc.txt");
	private static string TempPath => FilePath + ".tmp";     // writes go here, then replace FilePath
	private static string BackupPath => FilePath + ".bak";   // last good copy, used if FilePath is missing

	public struct Saved { public string dex; public bool shiny; }

	// Lines in the file for species this build's Pokedex doesn't know (mod removed / pool shrank).
	// Kept verbatim and written back on save, so a temporary pool change never deletes a Pokemon.
	private static readonly List<string> unknownLines = new List<string>();
	private static bool loadedOk = true;  // false if the file existed but couldn't be read => don't write it back

	public static void Load()
	{
		Pc.Clear();
		unknownLines.Clear();
		// Set false before reading, so any exception below leaves saving off and the file on disk
		// untouched.
		loadedOk = false;
		try
		{
			string path = File.Exists(FilePath) ? FilePath : (File.Exists(BackupPath) ? BackupPath : null);
			// With no file and no backup the PC is empty, and saving may create the file.
			if (path == null) { loadedOk = true; return; }  // no file yet = genuinely empty, safe to create one
			if (path == BackupPath) Plugin.Log.LogWarning($"Saved PC file missing; loading the backup {BackupPath}");
			foreach (string line in File.ReadAllLines(path))
			{
				string[] p = line.Split('|');
				// Blank lines and lines starting with # are skipped. Rows are species|shiny, and
				// shiny holds only when the second field is exactly 1.
				if (p.Length < 1 || string.IsNullOrWhiteSpace(p[0]) || p[0].StartsWith("#")) continue;
				// Unknown species are stored as trimmed lines. Save writes them after the known
				// rows, so their place in the file moves.
				if (Pokedex.Get(p[0].Trim()) == null) { unknownLines.Add(line.Trim()); continue; }
				Pc.Add(new Saved { dex = p[0].Trim(), shiny = p.Length > 1 && p[1].Trim() == "1" });
			}
			if (unknownLines.Count > 0)
				Plugin.Log.LogWarning($"Saved PC: {unknownLines.Count} Pokemon aren't in the current Pokedex ({string.Join(", ", unknownLines.Take(5))}{(unknownLines.Count > 5 ? ", ..." : "")}). They're kept in the file but can't be used until the Pokedex has them again.");
			loadedOk = true;
		}
		catch (Exception e) { Plugin.Log.LogWarning($"Saved PC load failed (saving is off until it loads, so the file isn't overwritten): {e.Message}"); }
	}

	public static void Save()
	{
		if (!loadedOk)
		{
			Plugin.Log.LogWarning("Saved PC not written: it didn't load properly this session.");
			return;
		}
		try
		{
			List<string> lines = new List<string> { "# PokeTrainer saved PC: one Pokemon per line (species|shiny). Boxes hold 30 each." };
			lines.AddRange(Pc.Select(s => s.dex + "|" + (s.shiny ? 1 : 0)));
			lines.AddRange(unknownLines);
			// Write to a temp file first, and keep the previous good file as a .bak, so a crash or full disk
			// mid-write can't leave you with no PC at all.
			File.WriteAllLines(TempPath, lines);
			// The previous file becomes the backup first. File.Move won't overwrite an existing
			// file, hence the delete; if the process stops between delete and move, Load falls
			// back to the .bak.
			if (File.Exists(FilePath)) File.Copy(FilePath, BackupPath, true);
			File.Delete(FilePath);
			File.Move(TempPath, FilePath);
		}
		catch (Exception e) { Plugin.Log.LogWarning($"Saved PC save failed: {e.Message}"); }
	}

	public static void Init()
	{
		Load();
		// Each run reloads from disk and forgets this run's touched rows. A Chosen past the end of
		// the reloaded PC resets to none.
		Run.onRunStartGlobal += _ => { Load(); touchedThisRun.Clear(); pickSent = false; PickerOpen = false; if (Chosen >= Pc.Count) Chosen = -1; };
		Plugin.Instance.gameObject.AddComponent<JourneyPicker>();
		Plugin.Instance.gameObject.AddComponent<PcUi>();
		PcUi.Init();
		Plugin.Instance.gameObject.AddComponent<LobbyPc>();
	}

	/// <summary>Server: applies a PC change (store/toss/evolve) locally and mirrors it to all clients.</summary>
	public static void Record(CharacterMaster trainer, PcSaveMsg.Op op, string dex, bool shiny, string oldDex = "")
	{
		// Server only; a null trainer or an empty species is ignored.
		if (!NetworkServer.active || !trainer || string.IsNullOrEmpty(dex)) return;  // guard bad input
		PcSaveMsg m = new PcSaveMsg { trainer = trainer.netId, op = op, dex = dex, shiny = shiny, oldDex = oldDex ?? "" };
		m.Apply();
		// Applied here once for the host's own PC, then sent to clients, which apply it only if
		// the trainer is theirs.
		if (!RoR2Application.isInSinglePlayer) m.Send(NetworkDestination.Clients);
	}

	public static void ApplyLocal(PcSaveMsg.Op op, string dex, bool shiny, string oldDex)
	{
		// New rows go on the end, so Pc.Count - 1 is their index.
		if (op == PcSaveMsg.Op.Add) { Pc.Add(new Saved { dex = dex, shiny = shiny }); touchedThisRun.Add(Pc.Count - 1); }
		else if (op == PcSaveMsg.Op.Remove)
		{
			// remove an entry touched this run (the last match)
			for (int i = touchedThisRun.Count - 1; i >= 0; i--)
			{
				int t = touchedThisRun[i];
				// Removing index t shifts every later Pc row down by one, so stored indices above
				// t are decremented to keep pointing at the same rows.
				if (t < Pc.Count && Pc[t].dex == dex && Pc[t].shiny == shiny) { Pc.RemoveAt(t); touchedThisRun.RemoveAt(i); for (int k = 0; k < touchedThisRun.Count; k++) if (touchedThisRun[k] > t) touchedThisRun[k]--; break; }
			}
		}
		else
		{
			for (int i = touchedThisRun.Count - 1; i >= 0; i--)
			{
				int t = touchedThisRun[i];
				// Rewrites the newest touched row holding oldDex with the same shininess;
				// untouched rows never change. If nothing matches, nothing changes, but the file
				// is still saved.
				if (t < Pc.Count && Pc[t].dex == oldDex && Pc[t].shiny == shiny) { Pc[t] = new Saved { dex = dex, shiny = shiny }; break; }
			}
		}
		Save();
	}

		// ---------------- client: send the picked starter (the server never sees the picker UI) ----------------

		private static bool pickSent;
		/// <summary>True while the starter picker is open.</summary>
		public static bool PickerOpen;
		public static bool PickSent => pickSent;

		public static void SendPick(CharacterBody body, int index)
		{
			if (pickSent || !body) return;
			string dex; bool shiny;
			// With an empty PC the index picks a starter, clamped into range. Otherwise it picks a
			// PC row, clamped (index 7 with 3 rows gives row 2), and that row is marked as
			// touched.
			if (Pc.Count == 0) { dex = Pokedex.Starters[Mathf.Clamp(index, 0, Pokedex.Starters.Length - 1)]; shiny = false; }
			else { Saved s = Pc[Mathf.Clamp(index, 0, Pc.Count - 1)]; dex = s.dex; shiny = s.shiny; touchedThisRun.Add(Mathf.Clamp(index, 0, Pc.Count - 1)); }
			// One-shot per run; the run-start handler in Init clears pickSent.
			pickSent = true; PickerOpen = false;
			Net.SendToServer(new StarterPickMsg { trainer = body.netId, dex = dex, shiny = shiny, fromPc = Pc.Count > 0 });
		}
	}

	/// <summary>Client -> server: the trainer's chosen starter from their Journey picker.</summary>
	public class StarterPickMsg : INetMessage
	{
		public NetworkInstanceId trainer;
		public string dex;
		public bool shiny, fromPc;

		/// <summary>
		/// Field order must match Deserialize exactly, and a null dex goes out as an empty string.
		/// </summary>
		public void Serialize(NetworkWriter w) { w.Write(trainer); w.Write(dex ?? ""); w.Write(shiny); w.Write(fromPc); }
		public void Deserialize(NetworkReader r) { trainer = r.ReadNetworkId(); dex = r.ReadString(); shiny = r.ReadBoolean(); fromPc = r.ReadBoolean(); }
		public void OnReceived()
		{
			if (!NetworkServer.active) return;
			CharacterBody body = Net.Find<CharacterBody>(trainer);
			// Acts only for a trainer body with a master and a species the Pokedex knows.
			if (!body || !body.master || !TrainerSurvivor.IsTrainer(body.master) || Pokedex.Get(dex) == null) return;
			OakDelivery.PickFromPc(body, dex, shiny, fromPc);
		}
	}

	/// <summary>Server -> clients: a saved-PC change for one trainer; only that trainer's own game applies it
	/// to its saved PC.</summary>
	public class PcSaveMsg : INetMessage
	{
		public enum Op : byte { Add, Evolve, Remove }
		public NetworkInstanceId trainer;
		public Op op;
		public string dex, oldDex;
		public bool shiny;

		public void Serialize(NetworkWriter w) { w.Write(trainer); w.Write((byte)op); w.Write(dex ?? ""); w.Write(oldDex ?? ""); w.Write(shiny); }
		public void Deserialize(NetworkReader r) { trainer = r.ReadNetworkId(); op = (Op)r.ReadByte(); dex = r.ReadString(); oldDex = r.ReadString(); shiny = r.ReadBoolean(); }
		/// <summary>
		/// The server already applied it in Record, so it skips it here.
		/// </summary>
		public void OnReceived() { if (!NetworkServer.active) Apply(); }
		public void Apply()
		{
			CharacterMaster me = LocalUserManager.GetFirstLocalUser()?.cachedMaster;
			// Only the first local user's master is compared, so only the targeted player's PC
			// changes.
			if (me && me.netId == trainer) Journey.ApplyLocal(op, dex, shiny, oldDex);
		}
	}

	/// <summary>On the first stage, sends the saved-PC Pokemon chosen beforehand as the trainer's starter
	/// once the trainer's body exists, unless a starter is already in the party.</summary>
	public class JourneyPicker : MonoBehaviour
	{
		private void Update()
		{
			// Only on the first stage, with a PC row chosen and no pick sent yet.
			if (Journey.Chosen < 0 || Journey.PickSent || !Run.instance || Run.instance.stageClearCount != 0) return;
			CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
			if (!me || !TrainerSurvivor.IsTrainerBody(me) || HasStarter(me)) return;
			// Chosen can run past the end of the PC, and then nothing is sent.
			if (Journey.Chosen < Journey.Pc.Count) Journey.SendPick(me, Journey.Chosen);
		}

		// a starter is already known: in the client's party view, or in the server's party
		private static bool HasStarter(CharacterBody me)
		{
			// The client's party view shows the party; the host can also check the server-side
			// party directly.
			return (PartyView.ByTrainer.TryGetValue(me.netId, out PartyView v) && v != null && v.members.Count > 0)
				|| (NetworkServer.active && me.master && TrainerParty.Get(me.master).hasStarter);
		}
	}
}
