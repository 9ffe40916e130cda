/*
 * Keeps a per-profile record of which species have been seen and caught, and draws a full-screen
 * POKéDEX browser over the game. Seen and caught names live in two static sets. They are read from
 * a pipe-separated text file at Init, and written back by a throttled save in Update. Update also
 * marks everything in the local trainer's party, box and PC as caught, handles the open and close
 * toggle, and moves the cursor. OnGUI draws a corner button while paused, then the scrolling list
 * and the detail panel for the cursor entry, from the list that Show builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PokeTrainer
{
    // POKéDEX. Every species seen or caught on this profile, stored in the config folder.
    public class DexUi : MonoBehaviour
    {
        /// <summary>
        /// Set by Init; Show does nothing until this component exists.
        /// </summary>
        public static DexUi Instance;
        /// <summary>
        /// Shared open flag that Update, OnGUI, Show and Close all check, so only one dex view is
        /// open at a time.
        /// </summary>
        public static bool Open;
        static readonly Dictionary<string, (string, string)> Kind = new Dictionary<string, (string, string)>();
        /// <summary>
        /// Species names, matched against Pokedex entry names; caught species are always added here
        /// as well.
        /// </summary>
        static readonly HashSet<string> seen = new HashSet<string>();
        static readonly HashSet<string> caught = new HashSet<string>();

        /// <summary>
        /// Index into order of the highlighted entry. It and top are kept when the view closes, so
        /// reopening returns to the same place.
        /// </summary>
        int cursor;
        /// <summary>
        /// First order index shown in the 16-row list window.
        /// </summary>
        int top;
        float openedAt;
        /// <summary>
        /// Built by Show each time the view opens; OnGUI draws nothing while it is null.
        /// </summary>
        List<Pokedex.Entry> order;
        GUIStyle st;

        // Flushed from Update a few seconds after any change.
        static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "PokeTrainer.pokedex.txt");

        /// <summary>
        /// Must run after Plugin.Instance exists, because the component is attached to the plugin's
        /// game object.
        /// </summary>
        public static void Init()
        {
            Load();
            Instance = Plugin.Instance.gameObject.AddComponent<DexUi>();
        }

        /// <summary>
        /// Each data line is name|seen|caught. A caught flag of 1 also marks the species as seen,
        /// so a line like "x|0|1" still counts as seen. Lines with fewer than three fields and
        /// comment lines are skipped. Any read error is logged and leaves whatever was loaded so
        /// far.
        /// </summary>
        static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) { return; }

                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var f = line.Split('|');

                    if (f.Length < 3 || line.StartsWith("#")) { continue; }

                    if (f[1].Trim() == "1") { seen.Add(f[0].Trim()); }
                    if (f[2].Trim() == "1") { caught.Add(f[0].Trim()); seen.Add(f[0].Trim()); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pokedex load: " + e.Message); }
        }

        /// <summary>
        /// Set by MarkSeen and MarkCaught and cleared by Update when it saves.
        /// </summary>
        static bool dirty;
        /// <summary>
        /// Earliest unscaled time at which the next save may run.
        /// </summary>
        static float saveAt;

        /// <summary>
        /// Rewrites the whole file from the seen set, in dex-number order. Because every caught
        /// species is also seen, each one appears exactly once, with seen always 1 and caught as 1
        /// or 0.
        /// </summary>
        static void Save()
        {
            try
            {
                var lines = new List<string> { "# PokeTrainer Pokedex: species|seen|caught" };
                lines.AddRange(seen.OrderBy(Species.Dex)
                    .Select(s => s + "|1|" + (caught.Contains(s) ? 1 : 0)));
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pokedex save: " + e.Message); }
        }

        /// <summary>
        /// Ignores names that Pokedex.Get cannot find, so unknown species never enter the file.
        /// </summary>
        public static void MarkSeen(string dex)
        {
            if (string.IsNullOrEmpty(dex) || Pokedex.Get(dex) == null || seen.Contains(dex)) { return; }

            seen.Add(dex);
            dirty = true;
        }

        /// <summary>
        /// Adds to both sets and, during a run, shows a banner naming the species in capitals.
        /// Repeat calls for an already caught species return early, so the banner appears only the
        /// first time.
        /// </summary>
        public static void MarkCaught(string dex)
        {
            if (string.IsNullOrEmpty(dex) || Pokedex.Get(dex) == null || caught.Contains(dex)) { return; }

            bool fresh = !caught.Contains(dex);
            seen.Add(dex);
            caught.Add(dex);
            dirty = true;

            if (fresh && Run.instance)
            {
                Hud.Banner(dex.ToUpperInvariant() + "'s data was added to the POKéDEX!",
                    new Color(1f, 0.4f, 0.35f), 2.5f);
            }
        }

        /// <summary>
        /// Runs every frame, even when the view is closed, so ownership tracking and saving
        /// continue in the background.
        /// </summary>
        void Update()
        {
            // Track ownership from the local trainer's party and box
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;

            // Only a trainer body with a party view, keyed by its network id, contributes party
            // and box members.
            if (body && TrainerSurvivor.IsTrainerBody(body)
                && PartyView.ByTrainer.TryGetValue(body.netId, out var pv) && pv != null)
            {
                foreach (var m in pv.members) { MarkCaught(m.dex); }
                foreach (var b in pv.box) { MarkCaught(b.dex); }
            }

            // Pokémon stored in the PC count as caught too
            foreach (var m in Journey.Pc) { if (!caught.Contains(m.dex)) { MarkCaught(m.dex); } }

            // Throttles writes to the file. For example, with saveAt at 0, a change at time 10
            // saves at once and sets saveAt to 13. A second change at 11 stays pending until the
            // first frame after 13.
            if (dirty && Time.unscaledTime > saveAt)
            {
                dirty = false;
                saveAt = Time.unscaledTime + 3f;
                Save();
            }

            bool typing = false;
            var es = EventSystem.current;

            // The component is looked up by type name, so a focused text input field blocks the
            // toggle key while the player is typing.
            if (es && es.currentSelectedGameObject && es.currentSelectedGameObject.GetComponent("TMP_InputField")) { typing = true; }

            // Not while the PC is open
            if (!typing && (Input.GetKeyDown(Plugin.DexKey.Value)
                    || (Open && Pad.Down(Pad.B.Bk)) || (PauseManager.isPaused && Pad.Down(Pad.B.X))) && !PcUi.IsOpen)
            {
                // The dex key toggles the view. Pad back only closes it, pad X only opens it while
                // paused, and neither works while the PC screen is open.
                if (Open) { Close(); }
                else { Show(); }
            }

            if (!Open) { return; }
            // Ignore navigation for a moment right after opening
            if (Time.unscaledTime < openedAt + 0.2f) { return; }

            // Later checks overwrite d, so when several inputs arrive in the same frame, a jump of
            // 10 beats a single step and the mouse wheel beats both.
            int n = order.Count;
            int d = 0;

            if (Input.GetKeyDown(KeyCode.DownArrow) || Pad.Nav(Pad.B.Down)) { d = 1; }
            if (Input.GetKeyDown(KeyCode.UpArrow) || Pad.Nav(Pad.B.Up)) { d = -1; }
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.RightBracket) || Pad.Nav(Pad.B.Right) || Pad.Down(Pad.B.RB)) { d = 10; }
            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.LeftBracket) || Pad.Nav(Pad.B.Left) || Pad.Down(Pad.B.LB)) { d = -10; }

            float wheel = Input.mouseScrollDelta.y;
            if (wheel < 0f) { d = 1; }
            else if (wheel > 0f) { d = -1; }

            if (d != 0)
            {
                // Stops at either end instead of wrapping; for example, with 151 entries and the
                // cursor at 145, a jump of +10 lands on 150.
                cursor = Mathf.Clamp(cursor + d, 0, n - 1);
                PcUi.PlaySfx("pc_bag_cursor", 0.3f);
            }

            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); }
        }

        // Lists every species with a dex number, one entry per species.
        public static void Show()
        {
            // Entries without a positive dex number are dropped. Sorting comes before grouping, so
            // the first entry of each name is kept and the list stays in dex order.
            if (!Instance) { return; }

            Instance.order = Pokedex.All.Where(e => Species.Dex(e.name) > 0)
                .OrderBy(e => Species.Dex(e.name)).GroupBy(e => e.name).Select(g => g.First()).ToList();
            Open = true;
            Instance.openedAt = Time.unscaledTime;
            PcUi.PlaySfx("pc_pc_on", 0.5f);
        }

        /// <summary>
        /// Records the closing frame in PcUi.ClosedFrame before the close sound plays.
        /// </summary>
        public static void Close()
        {
            if (!Open) { return; }

            Open = false;
            PcUi.ClosedFrame = Time.frameCount;
            PcUi.PlaySfx("pc_pc_off", 0.5f);
        }

        /// <summary>
        /// Tints the plain white texture to paint a solid rectangle, then restores the previous GUI
        /// color so later drawing is not tinted.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        void OnGUI()
        {
            // While paused in a run, a corner button opens the POKéDEX
            if (!Open && PauseManager.isPaused && Run.instance)
            {
                GUI.depth = -60;
                // Layout is authored for a 1080-pixel-high screen and scaled by height. At 2160
                // pixels the factor is 2, so the button is 400 by 104 pixels and sits 60 pixels
                // from the right edge.
                float uiA = Screen.height / 1080f;
                var br = new Rect(Screen.width - 230f * uiA, 24f * uiA, 200f * uiA, 52f * uiA);
                Fill(br, new Color(0.78f, 0.12f, 0.14f, 0.95f));
                Fill(new Rect(br.x + 4f * uiA, br.y + 4f * uiA, br.width - 8f * uiA, br.height - 8f * uiA),
                    new Color(0.12f, 0.13f, 0.17f, 1f));
                var bs = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(20f * uiA) };
                GUI.Label(br, "POKéDEX  <color=#9fb4d8><size=" + Mathf.RoundToInt(13f * uiA) + ">[" + Plugin.DexKey.Value + " / pad X]</size></color>", bs);

                // Consuming the mouse-down stops the click from also reaching the pause menu
                // underneath.
                if (Event.current.type == EventType.MouseDown && br.Contains(Event.current.mousePosition))
                {
                    Event.current.Use();
                    Show();
                }
            }

            if (!Open || order == null) { return; }
            GUI.depth = -60;

            // The style is created once and then restyled for each label, so every label sets its
            // own size, alignment and color before drawing.
            st ??= new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, wordWrap = true };

            float a = Screen.height / 1080f;

            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.6f));

            var win = new Rect(Screen.width * 0.5f - 560f * a, Screen.height * 0.5f - 380f * a, 1120f * a, 760f * a);
            Fill(win, new Color(0.78f, 0.12f, 0.14f, 0.98f));
            Fill(new Rect(win.x + 14f * a, win.y + 70f * a, win.width - 28f * a, win.height - 84f * a),
                new Color(0.12f, 0.13f, 0.17f, 1f));

            Fill(new Rect(win.x + 24f * a, win.y + 18f * a, 38f * a, 38f * a), new Color(0.55f, 0.85f, 1f));
            Fill(new Rect(win.x + 74f * a, win.y + 22f * a, 12f * a, 12f * a), new Color(1f, 0.35f, 0.3f));
            Fill(new Rect(win.x + 92f * a, win.y + 22f * a, 12f * a, 12f * a), new Color(1f, 0.9f, 0.3f));
            Fill(new Rect(win.x + 110f * a, win.y + 22f * a, 12f * a, 12f * a), new Color(0.4f, 0.9f, 0.4f));

            st.fontSize = Mathf.RoundToInt(34f * a);
            st.alignment = TextAnchor.MiddleLeft;
            st.normal.textColor = Color.white;
            GUI.Label(new Rect(win.x + 140f * a, win.y + 12f * a, 400f * a, 50f * a), "POKéDEX", st);

            // Both totals count only species in the current list, so an unknown name read from the
            // file does not inflate them.
            int owned = order.Count(e => caught.Contains(e.name));
            int seenCount = order.Count(e => seen.Contains(e.name));
            st.fontSize = Mathf.RoundToInt(22f * a);
            st.alignment = TextAnchor.MiddleRight;
            GUI.Label(new Rect(win.xMax - 520f * a, win.y + 12f * a, 500f * a, 50f * a),
                "SEEN <color=#ffe27a>" + seenCount + "</color>   OWN <color=#ffe27a>" + owned + "</color>  / " + order.Count, st);

            const int rows = 16;

            // Scrolls just enough to keep the cursor visible. For example, with top at 0 and the
            // cursor moved to 20, top becomes 5, and rows 5 to 20 are shown.
            if (cursor < top) { top = cursor; }
            if (cursor >= top + rows) { top = cursor - rows + 1; }

            // The list fills the right 45 percent of the window, and the detail panel uses the
            // left 55 percent.
            float lx = win.x + win.width * 0.55f;
            float ly = win.y + 86f * a;
            float lw = win.width * 0.45f - 26f * a;
            float lh = 40f * a;

            for (int i = 0; i < rows && top + i < order.Count; i++)
            {
                var entry = order[top + i];
                var r = new Rect(lx, ly + i * lh, lw, lh - 4f * a);

                bool selected = top + i == cursor;
                bool know = seen.Contains(entry.name);
                Fill(r, selected ? new Color(1f, 0.85f, 0.3f, 0.9f) : new Color(1f, 1f, 1f, 0.06f));

                bool isOwned = caught.Contains(entry.name);
                int dex = Species.Dex(entry.name);

                // Poké Ball on the left edge marks caught species
                if (isOwned)
                {
                    var cap = PcUi.T("item_pokeball");

                    if (cap)
                    {
                        GUI.DrawTexture(new Rect(r.x + 6f * a, r.y + 4f * a, 28f * a, 28f * a), cap);
                    }
                }

                // Species icon, lower half of the texture
                var icon = know ? PcUi.T("pcicon_" + dex.ToString("000")) : null;

                if (icon)
                {
                    GUI.DrawTextureWithTexCoords(new Rect(r.x + 38f * a, r.y - 4f * a, 40f * a, 40f * a), icon,
                        new Rect(0f, 0.5f, 1f, 0.5f));
                }

                st.fontSize = Mathf.RoundToInt(22f * a);
                st.alignment = TextAnchor.MiddleLeft;
                st.normal.textColor = selected ? new Color(0.15f, 0.12f, 0.1f) : Color.white;
                GUI.Label(new Rect(r.x + 84f * a, r.y, r.width, r.height),
                    "No. " + dex.ToString("000") + "   " + (know ? entry.name.ToUpperInvariant() : "----------"), st);
            }

            // The clamp keeps the index inside the list if the cursor is past the end of a list
            // that has become shorter.
            var cur = order[Mathf.Clamp(cursor, 0, order.Count - 1)];
            int curDex = Species.Dex(cur.name);
            bool curSeen = seen.Contains(cur.name);
            bool curOwned = caught.Contains(cur.name);

            var left = new Rect(win.x + 30f * a, win.y + 86f * a, win.width * 0.55f - 50f * a, win.height - 120f * a);
            Fill(new Rect(left.x, left.y, left.width, 420f * a), new Color(0.85f, 0.9f, 0.85f, 1f));

            // Front sprite, silhouette until seen
            var front = PcUi.T("pcfront_" + curDex.ToString("000"));

            if (front)
            {
                var prev = GUI.color;
                // An unseen species is still drawn, but tinted near-black, so only its outline
                // shows.
                GUI.color = curSeen ? Color.white : new Color(0f, 0f, 0f, 0.85f);
                GUI.DrawTexture(new Rect(left.center.x - 192f * a, left.y + 18f * a, 384f * a, 384f * a), front);
                GUI.color = prev;
            }

            st.fontSize = Mathf.RoundToInt(30f * a);
            st.alignment = TextAnchor.UpperLeft;
            st.normal.textColor = Color.white;
            GUI.Label(new Rect(left.x, left.y + 432f * a, left.width, 40f * a),
                "No. " + curDex.ToString("000") + "  " + (curSeen ? cur.name.ToUpperInvariant() : "?????"), st);

            st.fontSize = Mathf.RoundToInt(22f * a);
            st.normal.textColor = new Color(0.8f, 0.85f, 0.95f);

            string desc;

            if (!curSeen)
            {
                desc = "Not seen yet. Look for it in the tall grass.";
            }
            else
            {
                var set = Moves.SetFor(cur.name);
                string types = set != null && set.types != null
                    ? string.Join(" / ", set.types.Select(t => "<color=#" + ColorUtility.ToHtmlStringRGB(Hud.ColorOf(t)) + ">" + t.ToUpperInvariant() + "</color>"))
                    : "";
                // Alternative targets are separated by a slash, so "A/B" reads "Evolves into A or
                // B". The line is left empty when there is no target or no level.
                string evo = cur.evolvesInto != null && cur.evolveLevel > 0
                    ? "Evolves into " + cur.evolvesInto.Replace("/", " or ") + " at Lv. " + cur.evolveLevel + "." : "";
                string dmoves = set != null && set.moves != null
                    ? "Moves: " + string.Join(", ", set.moves.Select(m => m.name)) : "";

                desc = types + (cur.legendary ? "   <color=#c9a6ff>LEGENDARY</color>" : "") + "\n"
                    + dmoves + "\n" + evo + "\n"
                    + (curOwned ? "<color=#9be59b>Caught</color>" : "<color=#ffb36b>Seen, not caught</color>");
            }

            GUI.Label(new Rect(left.x, left.y + 476f * a, left.width, 200f * a), desc, st);

            st.fontSize = Mathf.RoundToInt(18f * a);
            st.alignment = TextAnchor.MiddleCenter;
            st.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
            // The hint text follows the active input device, and the keyboard version shows the
            // configured dex key.
            GUI.Label(new Rect(win.x, win.yMax - 30f * a, win.width, 26f * a),
                Pad.Using ? "D-pad / stick scroll   LB RB jump 10   B close"
                    : "Arrows or mouse wheel scroll   ◀ ▶ jump 10   " + Plugin.DexKey.Value + " or Esc close", st);
        }
    }
}
