/*
 * Keeps static message lists, popups and shared HUD state that other code fills through static
 * calls, and draws them for the first local user. Each Update expires banners, toasts, the swap
 * prompt and a dead mark, and moves popups. Then, only if the local body is a trainer, it clamps
 * the party selection and reads the controls and PC keys, unless the game is paused or a text
 * field has focus. OnGUI lays everything out in 1080-high units scaled to the screen. It draws the
 * trainer panels only while no PC, Dex or picker screen is open, and always draws banners and
 * toasts. Party data comes from PartyView.ByTrainer, keyed by the body's netId.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    // The trainer's on-screen HUD, drawn for this player only: banners, corner notes, the party
    // panel (read from the local trainer's PartyView), the controls panel, the ball choice, the
    // catch-swap prompt, the Safari clock and the hit popups over bodies.
    public class Hud : MonoBehaviour
    {
        // ─── State the rest of the mod reads and sets ─────────────────────────

        public static bool PcOpen;                 // the PC storage screen is up (PcUi sets it)
        /// <summary>
        /// Update clamps this to the party size whenever the party is non-empty, and a run start
        /// resets it to 0.
        /// </summary>
        public static int Selected;                // party slot picked with 1-6 / the d-pad
        /// <summary>
        /// Update clears this once the body has no health component or is dead; the party panel
        /// shows it in preference to the synced mark.
        /// </summary>
        public static CharacterBody LocalMark;     // what the Target skill marked, before the server echoes it
        /// <summary>
        /// CycleBall keeps this within -1..3, which is the range BallNames, BallShort and
        /// TrainerItems.BallDef are indexed with.
        /// </summary>
        public static int BallPick = -1;           // ball Throw Ball uses: -1 = Auto, 0 Poke, 1 Great, 2 Ultra, 3 Master

        /// <summary>
        /// Both a name and an unexpired deadline are needed; it runs on unscaled time, so the wait
        /// does not stretch when the time scale changes.
        /// </summary>
        public static bool SwapAskActive => swapName != null && Time.unscaledTime < swapUntil;
        /// <summary>
        /// Runs on scaled Time.time, the same clock SetSafari uses; a deadline of 0 reads as
        /// inactive.
        /// </summary>
        public static bool SafariActive => Time.time < safariUntil;

        /// <summary>
        /// Index i here, in BallShort, in TrainerItems.BallDef(i) and in Assets.BallColor(i) all
        /// mean the same ball.
        /// </summary>
        static readonly string[] BallNames = { "POKé BALL", "GREAT BALL", "ULTRA BALL", "MASTER BALL" };
        static readonly string[] BallShort = { "Poke", "Great", "Ultra", "Master" };
        const float SwapSeconds = 30f;             // how long the catch-swap prompt waits for an answer
        /// <summary>
        /// Popup lifetime in scaled seconds; MovePops fades popups out over the last 0.35 s of it.
        /// </summary>
        const float PopSeconds = 1.1f;

        /// <summary>
        /// Lookups ignore case, so "fire" and "Fire" match; ColorOf supplies grey for anything
        /// missing.
        /// </summary>
        static readonly Dictionary<string, Color> TypeColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "Normal", MoveFx.C("#a8a878") }, { "Fire", MoveFx.C("#f08030") }, { "Water", MoveFx.C("#6890f0") },
            { "Electric", MoveFx.C("#f8d030") }, { "Grass", MoveFx.C("#78c850") }, { "Ice", MoveFx.C("#98d8d8") },
            { "Fighting", MoveFx.C("#c03028") }, { "Poison", MoveFx.C("#a040a0") }, { "Ground", MoveFx.C("#e0c068") },
            { "Flying", MoveFx.C("#a890f0") }, { "Psychic", MoveFx.C("#f85888") }, { "Bug", MoveFx.C("#a8b820") },
            { "Rock", MoveFx.C("#b8a038") }, { "Ghost", MoveFx.C("#705898") }, { "Dragon", MoveFx.C("#7038f8") },
            { "Dark", MoveFx.C("#705848") }, { "Steel", MoveFx.C("#b8b8d0") }, { "Fairy", MoveFx.C("#ee99ac") },
        };

        /// <summary>
        /// Used for both banners and toasts; start and until are unscaled times that drive the fade
        /// in and fade out.
        /// </summary>
        class Note
        {
            public string text;
            public Color color;
            public float start, until;
        }

        /// <summary>
        /// One floating text over a body. at holds the last position above the body, so the text
        /// keeps rising from there if the body goes away.
        /// </summary>
        class Pop
        {
            public GameObject go;
            public TextMesh tm;
            public CharacterBody body;
            public Vector3 at;
            public Color color;
            public float start;
        }

        static readonly List<Note> banners = new List<Note>();
        static readonly List<Note> toasts = new List<Note>();
        static readonly List<Pop> pops = new List<Pop>();
        /// <summary>
        /// null means no catch-swap prompt is showing.
        /// </summary>
        static string swapName;
        static float swapUntil;
        /// <summary>
        /// Deadline in Time.time; 0 turns the Safari clock off.
        /// </summary>
        static float safariUntil;
        /// <summary>
        /// Until this unscaled time the ball row is drawn highlighted after a cycle.
        /// </summary>
        static float ballFlashUntil;

        /// <summary>
        /// Created on the first OnGUI call, because it copies GUI.skin.label; Text changes its
        /// size, alignment and colour on every call.
        /// </summary>
        GUIStyle st;

        /// <summary>
        /// These statics outlive a run, so each run start clears the Safari deadline, the swap
        /// prompt, the mark and the selection.
        /// </summary>
        void Awake()
        {
            Run.onRunStartGlobal += _ =>
            {
                safariUntil = 0f;
                swapName = null;
                LocalMark = null;
                Selected = 0;
            };
        }

        // ─── Messages ─────────────────────────────────────────────────────────

        public static void Banner(string text, Color color, float seconds)
        {
            if (string.IsNullOrEmpty(text)) return;
            float now = Time.unscaledTime;
            // Repeating a banner that is already shown only refreshes its colour and end time and
            // keeps its start, so the fade-in does not replay.
            Note same = banners.Find(b => b.text == text);
            if (same != null) { same.color = color; same.until = now + seconds; return; }
            banners.Add(new Note { text = text, color = color, start = now, until = now + seconds });
            // At most 3 banners are kept; the oldest is dropped first.
            if (banners.Count > 3) banners.RemoveAt(0);
        }

        public static void Toast(string richText, float seconds)
        {
            if (string.IsNullOrEmpty(richText)) return;
            float now = Time.unscaledTime;
            // Toasts are not merged, and at most 4 are kept, oldest dropped first.
            toasts.Add(new Note { text = richText, color = Color.white, start = now, until = now + seconds });
            if (toasts.Count > 4) toasts.RemoveAt(0);
        }

        // "super", "weak", "crit", "immune" (and the moves' own words) float up over the body that was hit.
        public static void Popup(CharacterBody body, string kind)
        {
            // The emptiness check also protects kind[0] in the default case.
            if (!body || string.IsNullOrEmpty(kind)) return;
            string text;
            Color col;
            switch (kind)
            {
                case "super": text = "Super effective!"; col = new Color(1f, 0.55f, 0.2f); break;
                case "weak": text = "Not very effective..."; col = new Color(0.65f, 0.72f, 0.85f); break;
                case "crit": text = "Critical hit!"; col = new Color(1f, 0.9f, 0.3f); break;
                case "immune": text = "No effect"; col = new Color(0.7f, 0.7f, 0.7f); break;
                case "miss": text = "Missed!"; col = new Color(0.8f, 0.8f, 0.8f); break;
                case "ohko": text = "One-hit KO!"; col = new Color(1f, 0.3f, 0.25f); break;
                case "sleep": text = "Zzz..."; col = new Color(0.7f, 0.75f, 1f); break;
                case "seeded": text = "Seeded!"; col = ColorOf("Grass"); break;
                case "recharge": text = "Must recharge!"; col = new Color(0.85f, 0.85f, 0.85f); break;
                case "metronome": text = "Metronome!"; col = new Color(1f, 0.75f, 0.9f); break;
                // Unknown kinds are capitalised and get a bang, e.g. "burn" becomes "Burn!" in
                // white.
                default: text = char.ToUpperInvariant(kind[0]) + kind.Substring(1) + "!"; col = Color.white; break;
            }
            Vector3 at = Above(body);
            GameObject g = Interactables.Text3D(null, text, at, false, 0.06f, col);
            // The body is stored so that MovePops can keep the text over it as it moves.
            pops.Add(new Pop { go = g, tm = g.GetComponent<TextMesh>(), body = body, at = at, color = col, start = Time.time });
            // Popups are capped at 24; the oldest object is destroyed before its entry is removed.
            if (pops.Count > 24) { Destroy(pops[0].go); pops.RemoveAt(0); }
        }

        static Vector3 Above(CharacterBody b) => b.corePosition + Vector3.up * (b.radius + 0.8f);

        // ─── Ball choice ──────────────────────────────────────────────────────

        public static void CycleBall(CharacterBody body)
        {
            // Cycles -1 (Auto) → 0 → 1 → 2 → 3 → -1.
            BallPick = BallPick >= 3 ? -1 : BallPick + 1;
            ballFlashUntil = Time.unscaledTime + 1.2f;
            PcUi.PlaySfx("pc_bag_cursor", 0.4f);
            // Only an explicit pick with zero permanent items warns; Auto never does.
            if (BallPick >= 0 && body && body.inventory && body.inventory.GetItemCountPermanent(TrainerItems.BallDef(BallPick)) == 0)
                Toast("<color=#ffb36b>No " + BallNames[BallPick] + " left!</color>  Throw Ball won't throw until you pick another.", 2.5f);
        }

        // ─── Catch swap prompt ────────────────────────────────────────────────

        public static void SwapAsk(CharacterBody body, string pokemonName)
        {
            // Prompts meant for any body other than the first local user's are ignored.
            if (!body || body != LocalUserManager.GetFirstLocalUser()?.cachedBody) return;
            swapName = pokemonName;
            swapUntil = Time.unscaledTime + SwapSeconds;
            PcUi.PlaySfx("pc_select", 0.5f);
        }

        // slot 0-5 sends the new catch into that slot, -1 keeps the team as it is.
        public static void AnswerSwap(CharacterBody body, int slot)
        {
            // Does nothing unless a prompt is showing.
            if (!body || swapName == null) return;
            if (slot >= 0)
            {
                PartyView pv = View(body);
                // A slot past the end of the party only plays the failure sound and leaves the
                // prompt open.
                if (pv == null || slot >= pv.members.Count) { PcUi.PlaySfx("pc_failure", 0.4f); return; }
            }
            // "Keep my team" (-1) travels as byte 255; slots 0-5 travel as themselves.
            Net.SendToServer(new PcMsg { trainer = body.netId, act = PcMsg.Act.CatchSwap, party = slot < 0 ? (byte)255 : (byte)slot });
            // The prompt closes locally right away, without waiting for any server reply.
            swapName = null;
            PcUi.PlaySfx(slot < 0 ? "pc_select" : "pc_ball", 0.5f);
        }

        // ─── Safari ───────────────────────────────────────────────────────────

        public static void SetSafari(float secondsLeft)
        {
            // Turns the seconds left into a deadline, e.g. 90 s at Time.time 100 gives 190; zero
            // or negative switches the clock off.
            safariUntil = secondsLeft > 0f ? Time.time + secondsLeft : 0f;
        }

        // ─── Colours ──────────────────────────────────────────────────────────

        public static Color ColorOf(string type)
        {
            return type != null && TypeColors.TryGetValue(type, out Color c) ? c : new Color(0.75f, 0.75f, 0.7f);
        }

        // ─── Per frame ────────────────────────────────────────────────────────

        static CharacterBody Me()
        {
            // null unless the first local user's body is a trainer body.
            CharacterBody b = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            return b && TrainerSurvivor.IsTrainerBody(b) ? b : null;
        }

        static PartyView View(CharacterBody b)
        {
            return b && PartyView.ByTrainer.TryGetValue(b.netId, out PartyView v) ? v : null;
        }

        static string Name(string dex)
        {
            Pokedex.Entry e = Pokedex.Get(dex);
            // An unknown dex shows its raw text in upper case, and a null dex shows "?".
            return ((e == null) ? (dex ?? "?") : e.name).ToUpperInvariant();
        }

        void Update()
        {
            float now = Time.unscaledTime;
            // Expiry and popup movement run before the trainer check, so messages still time out
            // without a trainer body.
            banners.RemoveAll(b => now > b.until);
            toasts.RemoveAll(t => now > t.until);
            if (swapName != null && now > swapUntil) swapName = null;
            if (LocalMark && (!LocalMark.healthComponent || !LocalMark.healthComponent.alive)) LocalMark = null;
            MovePops();

            CharacterBody me = Me();
            if (!me) return;
            MenuShield.Tick(me);

            PartyView pv = View(me);
            // An empty party leaves Selected unchanged.
            if (pv != null && pv.members.Count > 0) Selected = Mathf.Clamp(Selected, 0, pv.members.Count - 1);

            // While paused, or while a TMP_InputField (found by type name) has focus, the HUD keys
            // are ignored.
            if (PauseManager.isPaused) return;
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es && es.currentSelectedGameObject && es.currentSelectedGameObject.GetComponent("TMP_InputField")) return;

            if (Input.GetKeyDown(Plugin.ControlsKey.Value))
                Plugin.ShowControls.Value = !Plugin.ShowControls.Value;

            // The frame a PC screen closed and the frame after it also count as open, so a key
            // press in that window does not reopen it.
            bool screenUp = PcOpen || PcUi.IsOpen || DexUi.Open || Journey.PickerOpen || Time.frameCount <= PcUi.ClosedFrame + 1;
            if (!screenUp && Input.GetKeyDown(Plugin.PcKey.Value))
            {
                // With PcAnywhere on, storage opens at the trainer's position; otherwise the
                // player only gets a failure sound and a hint.
                if (Plugin.PcAnywhere.Value) PcUi.OpenStorage(me.corePosition);
                else
                {
                    PcUi.PlaySfx("pc_failure", 0.4f);
                    Toast("<color=#ff9ec7>No PC here.</color>  Use Bill's PC next to the Pokemon Center to open your boxes.", 3f);
                }
            }
        }

        // Popups rise over the body they belong to, turn to the camera and fade.
        static void MovePops()
        {
            // With no main camera, popups still rise and fade but are not turned to face it or
            // scaled.
            Transform cam = Camera.main ? Camera.main.transform : null;
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = pops.Count - 1; i >= 0; i--)
            {
                Pop p = pops[i];
                float age = Time.time - p.start;
                // The entry is dropped if its object was destroyed elsewhere or it has outlived
                // PopSeconds.
                if (!p.go || age > PopSeconds)
                {
                    if (p.go) Destroy(p.go);
                    pops.RemoveAt(i);
                    continue;
                }
                if (p.body) p.at = Above(p.body);
                // Rises 1.2 units per second from the point above the body.
                p.go.transform.position = p.at + Vector3.up * (age * 1.2f);
                if (cam)
                {
                    p.go.transform.rotation = cam.rotation;
                    float dist = (p.go.transform.position - cam.position).magnitude;
                    // Scales with camera distance so the text reads alike near and far, e.g. 30
                    // units gives 2, clamped to 0.6..3.
                    p.go.transform.localScale = Vector3.one * Mathf.Clamp(dist / 15f, 0.6f, 3f);
                }
                // Alpha is (1.1 − age)/0.35 clamped to 0..1, so it stays opaque until about 0.75 s
                // and reaches 0 at 1.1 s.
                if (p.tm) p.tm.color = new Color(p.color.r, p.color.g, p.color.b, Mathf.Clamp01((PopSeconds - age) / 0.35f));
            }
        }

        // ─── Drawing ──────────────────────────────────────────────────────────

        float a;

        /// <summary>
        /// Converts 1080-high layout units to pixels, e.g. at 1440 high a is 1.333 and 20 becomes
        /// about 26.7 px.
        /// </summary>
        Rect R(float x, float y, float w, float h) => new Rect(x * a, y * a, w * a, h * a);

        static void Fill(Rect r, Color c)
        {
            // GUI.color is global, so it is restored after the tint.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        void Text(string s, Rect r, int size, Color c, TextAnchor al = TextAnchor.MiddleLeft, bool shadow = false)
        {
            st.fontSize = Mathf.RoundToInt(size * a);
            st.alignment = al;
            // The shadow is drawn first, 2 units down and right at 80% of the text alpha, so the
            // text lands on top of it.
            if (shadow)
            {
                st.normal.textColor = new Color(0f, 0f, 0f, c.a * 0.8f);
                GUI.Label(new Rect(r.x + 2f * a, r.y + 2f * a, r.width, r.height), s, st);
            }
            st.normal.textColor = c;
            GUI.Label(r, s, st);
        }

        // Bar of a 0..1 fraction.
        void Bar(Rect r, float f, Color c)
        {
            Fill(r, new Color(0f, 0f, 0f, 0.6f));
            // The fill fraction is clamped, so values outside 0..1 never overflow or reverse the
            // bar.
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(f), r.height), c);
        }

        /// <summary>
        /// Only RGB is written; alpha is dropped from rich-text colours.
        /// </summary>
        static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

        void OnGUI()
        {
            GUI.depth = 10;
            st ??= new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, wordWrap = true, clipping = TextClipping.Overflow };
            // Everything is scaled by height, so the layout width follows the aspect ratio, e.g.
            // 2560×1440 gives sw 1920.
            a = Screen.height / 1080f;
            float sw = Screen.width / a;   // screen width in 1080p units

            CharacterBody me = Me();
            // Only these three screens hide the trainer panels; banners and toasts are drawn
            // regardless.
            bool screenUp = PcUi.IsOpen || DexUi.Open || Journey.PickerOpen;
            if (me && !screenUp)
            {
                PartyView pv = View(me);
                PartyPanel(me, pv);
                ControlsPanel(sw);
                if (SafariActive) SafariClock(sw);
                if (SwapAskActive) SwapPrompt(sw, pv);
            }
            Banners(sw);
            Toasts(sw);
        }

        void PartyPanel(CharacterBody me, PartyView pv)
        {
            float x = 20f, y = 250f, w = 340f;
            Fill(R(x, y, w, 32f), new Color(0.78f, 0.12f, 0.14f, 0.9f));
            Text("PARTY", R(x + 10f, y, 200f, 32f), 18, Color.white);
            y += 36f;
            // An empty or unsynced party shows a placeholder row instead of slots and skips the
            // moves and target sections.
            if (pv == null || pv.members.Count == 0)
            {
                Fill(R(x, y, w, 40f), new Color(0f, 0f, 0f, 0.45f));
                Text("No POKéMON yet.", R(x + 10f, y, w - 20f, 40f), 15, new Color(1f, 1f, 1f, 0.6f));
                y += 44f;
            }
            else
            {
                for (int i = 0; i < pv.members.Count; i++)
                {
                    PartyView.Slot s = pv.members[i];
                    bool sel = i == Selected, outNow = i == pv.active;
                    Fill(R(x, y, w, 50f), sel ? new Color(1f, 0.82f, 0.3f, 0.55f) : new Color(0f, 0f, 0f, 0.45f));
                    if (outNow) Fill(R(x, y, 5f, 50f), new Color(0.4f, 0.9f, 0.4f));
                    int id = Species.Dex(s.dex);
                    // Icons are named by three-digit dex number, e.g. 25 → "pcicon_025"; a
                    // non-positive id draws no icon.
                    Texture2D icon = id > 0 ? PcUi.T("pcicon_" + id.ToString("000")) : null;
                    if (icon)
                    {
                        Color o = GUI.color;
                        GUI.color = new Color(1f, 1f, 1f, s.fainted ? 0.45f : 1f);
                        // For the active slot this alternates 0/1, each lasting 1/6 s.
                        int bob = outNow && Mathf.Repeat(Time.unscaledTime * 3f, 1f) > 0.5f ? 1 : 0;
                        // Picks a 32-px frame from the top of the sheet; texcoords start at the
                        // bottom, hence 1 − …. For a 64-px-tall sheet, bob 0 reads y 0.5 (top
                        // frame) and bob 1 reads y 0 (the frame below).
                        GUI.DrawTextureWithTexCoords(R(x + 8f, y + 3f, 44f, 44f), icon,
                            new Rect(0f, 1f - (bob * 32f + 32f) / icon.height, 32f / icon.width, 32f / icon.height));
                        GUI.color = o;
                    }
                    string name = (i + 1) + "  " + Name(s.dex) + (s.shiny ? " <color=#ffe066>★</color>" : "")
                        + (outNow ? "  <color=#8fe88f>OUT</color>" : "");
                    Text(name, R(x + 58f, y + 2f, w - 130f, 26f), 16, sel ? new Color(0.15f, 0.12f, 0.1f) : Color.white);
                    Text("Lv " + s.level, R(x + w - 80f, y + 2f, 70f, 26f), 15, sel ? new Color(0.15f, 0.12f, 0.1f) : new Color(0.8f, 0.85f, 0.95f), TextAnchor.MiddleRight);
                    if (s.fainted)
                        Text("FAINTED", R(x + 58f, y + 26f, 200f, 22f), 14, new Color(1f, 0.45f, 0.4f));
                    else
                    {
                        // Above 50% is green, above 20% is yellow, otherwise red.
                        Color hc = s.hp > 0.5f ? new Color(0.35f, 0.85f, 0.4f) : s.hp > 0.2f ? new Color(0.95f, 0.8f, 0.25f) : new Color(0.95f, 0.3f, 0.25f);
                        Bar(R(x + 58f, y + 32f, 200f, 10f), s.hp, hc);
                        Text(Mathf.RoundToInt(Mathf.Clamp01(s.hp) * 100f) + "%", R(x + 264f, y + 26f, 66f, 22f), 13, new Color(0.8f, 0.85f, 0.95f), TextAnchor.MiddleRight);
                    }
                    y += 54f;
                }

                // The one that's out: its moves and how ready each is, the star move marked.
                if (pv.active >= 0 && pv.active < pv.members.Count)
                {
                    PartyView.Slot act = pv.members[pv.active];
                    Moves.Moveset set = Moves.SetFor(act.dex);
                    if (set != null && set.moves != null)
                    {
                        // The background height matches the rows drawn below: 4 plus 24 per move,
                        // at most 4 moves.
                        Fill(R(x, y, w, 4f + 24f * Mathf.Min(4, set.moves.Length)), new Color(0f, 0f, 0f, 0.45f));
                        for (int m = 0; m < 4 && m < set.moves.Length; m++)
                        {
                            Moves.MoveDef md = set.moves[m];
                            // moveReady has four entries, which the m < 4 bound keeps within
                            // range.
                            float ready = pv.moveReady[m];
                            Rect row = R(x + 8f, y + 2f + m * 24f, 200f, 24f);
                            Fill(R(x + 8f, y + 8f + m * 24f, 10f, 10f), ColorOf(md.type));
                            Text((m == act.priority ? "<color=#ffd24d>★</color> " : "") + md.name, new Rect(row.x + 16f * a, row.y, row.width, row.height), 14, Color.white);
                            if (ready >= 1f) Text("READY", R(x + 228f, y + 2f + m * 24f, 102f, 24f), 13, new Color(0.55f, 0.95f, 0.55f), TextAnchor.MiddleRight);
                            else Bar(R(x + 228f, y + 10f + m * 24f, 102f, 8f), ready, ColorOf(md.type));
                        }
                        y += 8f + 24f * Mathf.Min(4, set.moves.Length);
                    }
                }

                // Marked target and the finisher gauge.
                CharacterBody marked = LocalMark ? LocalMark : Net.Find<CharacterBody>(pv.mark);
                Fill(R(x, y, w, 58f), new Color(0f, 0f, 0f, 0.45f));
                Text("TARGET  " + (marked ? "<color=#ff8a7a>" + marked.GetDisplayName() + "</color>" : "<color=#9fb4d8>none - stays by you</color>"),
                    R(x + 8f, y + 2f, w - 16f, 24f), 14, Color.white);
                bool full = pv.combo >= 1f;
                Text("FINISHER <color=#9fb4d8>[" + Pad.P(Plugin.FinisherKey.Value.ToString(), "B") + "]</color>", R(x + 8f, y + 28f, 150f, 26f), 14, Color.white);
                // A full gauge blinks READY!, visible for 70% of each half-second cycle; below
                // full it shows as a bar.
                if (full && Mathf.Repeat(Time.unscaledTime * 2f, 1f) < 0.7f)
                    Text("READY!", R(x + 160f, y + 28f, w - 168f, 26f), 15, new Color(1f, 0.85f, 0.3f), TextAnchor.MiddleRight);
                else if (!full) Bar(R(x + 160f, y + 37f, w - 168f, 9f), pv.combo, new Color(1f, 0.75f, 0.25f));
                y += 62f;
            }

            // Which ball Throw Ball uses, with what's in the bag.
            bool flash = Time.unscaledTime < ballFlashUntil;
            Fill(R(x, y, w, 52f), flash ? new Color(1f, 1f, 1f, 0.25f) : new Color(0f, 0f, 0f, 0.45f));
            // During Safari the label always reads Safari Ball, using ball colour index 4,
            // whatever BallPick holds.
            string pick = SafariActive ? "<color=" + Hex(Assets.BallColor(4)) + ">SAFARI BALL</color>"
                : BallPick < 0 ? "AUTO" : "<color=" + Hex(Assets.BallColor(BallPick)) + ">" + BallNames[BallPick] + "</color>";
            Text("BALL <color=#9fb4d8>[" + Plugin.BallKey.Value + "]</color>  " + pick, R(x + 8f, y + 2f, w - 16f, 24f), 15, Color.white);
            string bag = "";
            Inventory inv = me.inventory;
            for (int t = 0; t < 4; t++)
            {
                int n = inv ? inv.GetItemCountPermanent(TrainerItems.BallDef(t)) : 0;
                // The picked ball is white, owned ones grey-blue and empty ones dim.
                string c = t == BallPick ? "#ffffff" : n > 0 ? "#b8c4d8" : "#6a7080";
                bag += "<color=" + c + ">" + BallShort[t] + " " + n + "</color>   ";
            }
            Text(bag, R(x + 8f, y + 26f, w - 16f, 24f), 13, Color.white);
        }

        void ControlsPanel(float sw)
        {
            // Anchored to the right edge through sw, so it follows the screen width.
            float w = 360f, x = sw - w - 20f, y = 440f;
            string toggle = Plugin.ControlsKey.Value.ToString();
            if (!Plugin.ShowControls.Value)
            {
                Text("<color=#9fb4d8>[" + toggle + "] controls</color>", R(x, y, w, 24f), 14, Color.white, TextAnchor.MiddleRight);
                return;
            }
            var lines = new List<(string, string)>
            {
                ("Primary", "Target: mark an enemy"),
                ("Secondary", "Throw Ball (hold to aim)"),
                ("Utility", "Dash"),
                ("Special", "Go! send out / call back"),
            };
            // The number-key rows depend on QuickSwapKeys, matching whichever binding set is
            // active.
            if (Plugin.QuickSwapKeys.Value)
            {
                lines.Add((Pad.P("1-6", "D-pad ◀ ▶"), "Switch to that POKéMON"));
                lines.Add((Pad.P("Alt+1-4 / T", "D-pad ▲"), "Star move"));
            }
            else
            {
                lines.Add((Pad.P("1-4 / T", "D-pad ▲"), "Star move"));
                lines.Add((Pad.P("-", "D-pad ◀ ▶"), "Pick a party slot"));
            }
            lines.Add((Plugin.BallKey.Value + " / wheel", "Ball: Auto, Poke, Great, Ultra, Master"));
            lines.Add((Pad.P(Plugin.FinisherKey.Value.ToString(), "B"), "Finisher when the gauge is full"));
            lines.Add((Pad.P(Plugin.FlyKey.Value.ToString(), "D-pad ▼"), "Fly"));
            lines.Add((Plugin.PcKey.Value.ToString(), Plugin.PcAnywhere.Value ? "PC Box" : "PC Box (at Bill's PC)"));
            lines.Add((Pad.P(Plugin.DexKey.Value.ToString(), "Pause + X"), "POKéDEX"));
            lines.Add((Pad.P("Backspace", "B"), "Stop an evolution"));
            lines.Add((toggle, "Hide this panel"));

            Fill(R(x, y, w, 32f), new Color(0.78f, 0.12f, 0.14f, 0.9f));
            Text("CONTROLS", R(x + 10f, y, 200f, 32f), 18, Color.white);
            y += 36f;
            // The background grows 24 units per line, plus 8 of padding.
            Fill(R(x, y, w, 8f + lines.Count * 24f), new Color(0f, 0f, 0f, 0.45f));
            for (int i = 0; i < lines.Count; i++)
            {
                Text(lines[i].Item1, R(x + 10f, y + 4f + i * 24f, 120f, 24f), 13, new Color(1f, 0.85f, 0.4f));
                Text(lines[i].Item2, R(x + 130f, y + 4f + i * 24f, w - 140f, 24f), 13, Color.white);
            }
        }

        void SafariClock(float sw)
        {
            // Rounded up, so 0.2 s left still shows 0:01, and a 75 reads as 1:15; at 10 s or less
            // the clock blinks red.
            int left = Mathf.CeilToInt(safariUntil - Time.time);
            float w = 420f, x = (sw - w) * 0.5f, y = 110f;
            Fill(R(x, y, w, 78f), new Color(0.1f, 0.22f, 0.1f, 0.85f));
            Fill(R(x, y, w, 4f), MoveFx.C("#9be37a"));
            Color clock = left <= 10 && Mathf.Repeat(Time.unscaledTime * 2f, 1f) < 0.5f ? new Color(1f, 0.5f, 0.4f) : Color.white;
            Text("SAFARI ZONE  " + (left / 60) + ":" + (left % 60).ToString("00"), R(x, y + 4f, w, 40f), 28, clock, TextAnchor.MiddleCenter);
            Text("<color=#ffd88a>" + Pad.P("[1]", "◀") + " Bait</color> calms it     <color=#c8b49a>" + Pad.P("[2]", "▶") + " Rock</color> riles it up",
                R(x, y + 44f, w, 30f), 15, new Color(0.85f, 0.95f, 0.85f), TextAnchor.MiddleCenter);
        }

        void SwapPrompt(float sw, PartyView pv)
        {
            int n = pv != null ? pv.members.Count : 0;
            // The box grows 30 units per party member beneath a 104-unit frame.
            float w = 560f, h = 104f + n * 30f, x = (sw - w) * 0.5f, y = 300f;
            Fill(R(x, y, w, h), new Color(0.78f, 0.12f, 0.14f, 0.95f));
            Fill(R(x + 6f, y + 6f, w - 12f, h - 12f), new Color(0.12f, 0.13f, 0.17f, 1f));
            Text("Your party is full! Swap in <color=#ffd24d>" + (swapName ?? "").ToUpperInvariant() + "</color>?",
                R(x + 16f, y + 10f, w - 32f, 34f), 20, Color.white, TextAnchor.MiddleCenter);
            for (int i = 0; i < n; i++)
            {
                PartyView.Slot s = pv.members[i];
                // The row highlight only appears when Pad.Using is true, since keyboard players
                // answer by number.
                bool sel = Pad.Using && i == Selected;
                Rect row = R(x + 20f, y + 50f + i * 30f, w - 40f, 28f);
                if (sel) Fill(row, new Color(1f, 0.82f, 0.3f, 0.35f));
                Text("<color=#ffd24d>" + Pad.P("[" + (i + 1) + "]", "") + "</color> swap out " + Name(s.dex) + " (Lv " + s.level + ")",
                    new Rect(row.x + 8f * a, row.y, row.width, row.height), 15, Color.white);
            }
            // Seconds left on the prompt, rounded up from the unscaled deadline.
            int secs = Mathf.CeilToInt(swapUntil - Time.unscaledTime);
            Text(Pad.P("[0] keep my team", "▲ swap with the picked one   ▼ keep my team") + "   <color=#9fb4d8>(" + secs + "s)</color>",
                R(x + 16f, y + h - 46f, w - 32f, 32f), 15, new Color(0.8f, 0.85f, 0.95f), TextAnchor.MiddleCenter);
        }

        void Banners(float sw)
        {
            float now = Time.unscaledTime;
            float y = 200f;
            // The newest banner is drawn first, at the top, larger (38 vs 28) and with a taller
            // step (64 vs 48).
            for (int i = banners.Count - 1; i >= 0; i--)
            {
                Note b = banners[i];
                // Fades in over 0.15 s and out over the last 0.4 s, e.g. 0.2 s before expiry alpha
                // is 0.5.
                float alpha = Mathf.Clamp01((now - b.start) / 0.15f) * Mathf.Clamp01((b.until - now) / 0.4f);
                Color c = new Color(b.color.r, b.color.g, b.color.b, alpha);
                Text(b.text, R(sw * 0.1f, y, sw * 0.8f, 60f), i == banners.Count - 1 ? 38 : 28, c, TextAnchor.MiddleCenter, true);
                y += i == banners.Count - 1 ? 64f : 48f;
            }
        }

        void Toasts(float sw)
        {
            float now = Time.unscaledTime;
            float w = 420f, x = sw - w - 20f, y = 120f;
            // The newest toast sits at the top; each one fades in over 0.2 s and out over the last
            // 0.5 s.
            for (int i = toasts.Count - 1; i >= 0; i--)
            {
                Note t = toasts[i];
                float alpha = Mathf.Clamp01((now - t.start) / 0.2f) * Mathf.Clamp01((t.until - now) / 0.5f);
                Fill(R(x, y, w, 40f), new Color(0.07f, 0.09f, 0.14f, 0.85f * alpha));
                Fill(R(x, y, 4f, 40f), new Color(0.85f, 0.2f, 0.2f, alpha));
                Text(t.text, R(x + 12f, y, w - 20f, 40f), 15, new Color(1f, 1f, 1f, alpha));
                y += 46f;
            }
        }
    }
}
