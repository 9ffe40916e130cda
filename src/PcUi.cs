/*
 * Runs the in-game PC screen in two modes. In storage mode, at a terminal, the local trainer moves
 * Pokemon between party and boxes and can release or trade them. In journey mode, a picker chooses
 * one partner. Open sets the shared static Mode and resets all cursor state; each frame, Update
 * reads keyboard and gamepad input and OnGUI draws the matching layout, both rebuilding the party
 * and box lists from the trainer's PartyView on every call. Storage changes are sent to the server
 * as PcMsg requests rather than applied here, destructive actions need a second press through
 * Confirm, and a hook blanks the player's own input while the PC or dex is up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using RoR2;
using RoR2.UI;

namespace PokeTrainer
{
    /// <summary>
    /// The PC: storage at a terminal (party and boxes - swap, release, trade) and the partner
    /// picker for a journey. It reads the local trainer's PartyView and sends changes to the server.
    /// </summary>
    public class PcUi : MonoBehaviour
    {
        /// <summary>
        /// Closed means nothing is read or drawn; Storage is the terminal screen, driven by
        /// LiteUpdate and drawn by LiteGUI; Journey is the partner picker on the 240x160 grid.
        /// </summary>
        public enum Mode { Closed, Storage, Journey }
        static readonly string[] BoxNames = { };
        /// <summary>
        /// Exposed through IsOpen; within this class only Open and Close change it.
        /// </summary>
        public static Mode Current = Mode.Closed;
        /// <summary>
        /// Close writes Time.frameCount here, so a reader can tell whether the PC shut on the
        /// current frame.
        /// </summary>
        public static int ClosedFrame = -10;   // the frame the PC last closed - used to debounce its own key

        public static bool IsOpen { get { return Current != Mode.Closed; } }

        /// <summary>
        /// The hook runs the blanking after orig, so it overwrites whatever input the controller
        /// just wrote for this frame.
        /// </summary>
        public static void Init()
        {
            // Nothing plays while the PC or the dex is up.
            On.RoR2.PlayerCharacterMasterController.Update += (orig, self) =>
            {
                orig(self);
                // Acts only while this PC or the dex screen is up.
                if (!IsOpen && !DexUi.Open) return;
                if (!self || !self.master) return;
                CharacterBody b = self.master.GetBody();
                CharacterBody mine = LocalUserManager.GetFirstLocalUser()?.cachedBody;
                // Limited to the first local user's own body, so other masters and remote bodies
                // keep their input.
                if (!b || b != mine || !b.inputBank) return;
                InputBankTest ib = b.inputBank;
                // Movement is zeroed and each button gets a released state pushed, so keys used to
                // navigate the menu do not also walk, jump, fire skills, use equipment or
                // interact.
                ib.moveVector = Vector3.zero;
                ib.jump.PushState(false);
                ib.sprint.PushState(false);
                ib.interact.PushState(false);
                ib.skill1.PushState(false);
                ib.skill2.PushState(false);
                ib.skill3.PushState(false);
                ib.skill4.PushState(false);
                ib.activateEquipment.PushState(false);
            };
        }

        /// <summary>
        /// Set in Awake; the static OpenStorage, OpenJourney and Close act through it and do
        /// nothing while it is unset.
        /// </summary>
        public static PcUi Instance;
        /// <summary>
        /// Where the Journey grid cursor sits: the box grid, the box-name header above it, the
        /// Party/Close buttons below it, or the slid-in party panel.
        /// </summary>
        enum Area { Box, Header, Buttons, Party }

        void Awake()
        {
            Instance = this;
        }

        // PC sounds ship as embedded 16-bit wavs.
        static readonly Dictionary<string, Texture2D> tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Caches decoded clips by name; a sound that failed to load is stored as null, so it is
        /// not read again.
        /// </summary>
        static readonly Dictionary<string, Snd.Clip> sfx = new Dictionary<string, Snd.Clip>();
        /// <summary>
        /// Loads a texture once through TrainerSurvivor.LoadTex with a .png suffix and caches the
        /// result, null included, so a missing image is looked up only the first time. Point
        /// filtering and clamped wrap keep pixel-art edges sharp when sub-rectangles of sprite
        /// sheets are drawn.
        /// </summary>
        public static Texture2D T(string name)
        {
            Texture2D t;
            if (tex.TryGetValue(name, out t)) return t;
            t = TrainerSurvivor.LoadTex(name + ".png");
            if (t)
            {
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
            }
            tex[name] = t;
            return t;
        }
        static Snd.Clip Sfx(string name)
        {
            Snd.Clip c;
            if (sfx.TryGetValue(name, out c)) return c;
            c = null;
            try
            {
                // Looks the resource up as PokeTrainer.<name>.wav in this assembly; when it is
                // missing, the clip stays null.
                using (Stream s = typeof(PcUi).Assembly.GetManifestResourceStream("PokeTrainer." + name + ".wav"))
                {
                    if (s != null)
                    {
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        byte[] wav = ms.ToArray();
                        // Reads the channel count and sample rate from their fixed offsets in the
                        // standard WAV fmt header.
                        int ch = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24);
                        // Walks RIFF chunks from offset 12, past the RIFF id, size and WAVE tag.
                        // Each chunk is a 4-byte id plus a 4-byte length, so it skips 8 plus that
                        // length until it reaches the data chunk.
                        int p = 12;
                        while (p < wav.Length - 8 && System.Text.Encoding.ASCII.GetString(wav, p, 4) != "data")
                            p += 8 + BitConverter.ToInt32(wav, p + 4);
                        // The data length is in bytes and each sample is 16-bit, so halving it
                        // gives the sample count; p then moves to the first sample.
                        int n = BitConverter.ToInt32(wav, p + 4) / 2; p += 8;
                        float[] f = new float[n];
                        // Scales signed 16-bit samples into about -1 to 1, with -32768 mapping to
                        // exactly -1.
                        for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(wav, p + i * 2) / 32768f;
                        // Interleaved multichannel audio is cut to its first channel: with 2
                        // channels and n = 1000, m holds 500 values taken from f[0], f[2], f[4]
                        // and so on.
                        if (ch > 1)
                        {
                            float[] m = new float[n / ch];
                            for (int i = 0; i < m.Length; i++) m[i] = f[i * ch];
                            f = m;
                        }
                        c = Snd.FromPcm(f, rate);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("PC sound " + name + ": " + e.Message); }
            sfx[name] = c;
            return c;
        }
        /// <summary>
        /// Static entry point for other code; it scales only by the game's SFX volume, while the
        /// instance Play below also applies the cry volume setting.
        /// </summary>
        public static void PlaySfx(string name, float vol = 0.6f)
        {
            Snd.Clip c = Sfx(name);
            if (c != null) Snd.Play(c, vol * Snd.GameVolume("volume_sfx"));   // HUD feedback - SFX slider
        }

        void Play(string name, float vol = 0.6f)
        {
            Snd.Clip c = Sfx(name);
            // Adds 0.2 to the cry volume and clamps to 0..1, so with CryVolume at 0.5 a 0.6 sound
            // plays at 0.6 × 0.7 = 0.42 before the SFX slider.
            if (c != null) Snd.Play(c, vol * Mathf.Clamp01(Plugin.CryVolume.Value + 0.2f) * Snd.GameVolume("volume_sfx"));   // HUD feedback - SFX slider
        }

        // ─── Open / close ─────────────────────────────────────────────────────

        public static void OpenStorage(Vector3 at)
        {
            // Open runs first because it resets state. The terminal position is set afterwards,
            // and Update uses it to close the screen once the trainer walks away.
            if (!Instance) return;
            Instance.Open(Mode.Storage);
            Instance.terminalPos = at;
            Instance.atTerminal = true;
        }

        public static void OpenJourney()
        {
            // Re-opening while the picker is already up is skipped, so the cursor and prompt are
            // not reset mid-choice.
            if (Instance && Current != Mode.Journey) Instance.Open(Mode.Journey);
        }

        /// <summary>
        /// Resets every cursor, held item, confirmation and prompt so each opening starts clean,
        /// and mirrors the mode into Hud.PcOpen and Journey.PickerOpen.
        /// </summary>
        void Open(Mode m)
        {
            Current = m;
            Hud.PcOpen = m == Mode.Storage;
            Journey.PickerOpen = m == Mode.Journey;
            area = Area.Box;
            box = 0;
            slot = 0;
            partySlot = 0;
            button = 0;
            heldArea = -1;
            partyOpen = false;
            partySlide = 0;
            // Update and LiteUpdate ignore input for a short time after this moment.
            openedAt = Time.unscaledTime;
            prompt = null;
            confirmKey = null;
            Play("pc_pc_on", 0.6f);
            StartCoroutine(LoginSound());
            liteSel = -1;
            liteSelParty = false;
            liteFocusParty = false;
            liteCursor = 0;
            if (m == Mode.Storage) SetCursor(true);   // the event system grew a cursor when the PC appeared
            Say(m == Mode.Journey ? "Choose your partner for this journey!" : "Accessed BILL's PC." + "\n" + "POKEMON Storage System opened.", 3f);
        }

        // The PC powers up, then logs you in a moment later - two different sounds.
        System.Collections.IEnumerator LoginSound()
        {
            yield return new WaitForSecondsRealtime(0.55f);
            // Checks IsOpen again because the PC may have closed during the delay.
            if (IsOpen) Play("pc_pc_login", 0.6f);
        }

        public static void Close()
        {
            // The guard stops a second Close from replaying the power-off sound or lowering the
            // cursor count again.
            if (!IsOpen || !Instance) return;
            Instance.Play("pc_pc_off", 0.6f);
            Current = Mode.Closed;
            Hud.PcOpen = false;
            Journey.PickerOpen = false;
            Instance.atTerminal = false;
            // Lowers the cursor count raised when storage opened; SetCursor ignores this when the
            // cursor was never raised, as after a Journey session.
            Instance.SetCursor(false);
            ClosedFrame = Time.frameCount;
        }

        // ─── State ────────────────────────────────────────────────────────────

        Area area;
        /// <summary>
        /// box is the shown box page. slot is a cell in it from 0 to 29 (row × 6 + column).
        /// partySlot is 0 for the lead, 1 to 5 for the rest, and 6 for the panel's back button.
        /// </summary>
        int box, slot, partySlot;
        int button;          // 0 = Party, 1 = Close
        /// <summary>
        /// partyOpen says whether the party panel takes input; partySlide animates it from 0
        /// (hidden) to 1 (shown).
        /// </summary>
        bool partyOpen;
        float partySlide;
        /// <summary>
        /// heldArea is -1 when nothing is held, 0 for a party member and 1 for a box Pokemon;
        /// heldIndex is its index in that list.
        /// </summary>
        int heldArea = -1, heldIndex;
        /// <summary>
        /// prompt shows until promptUntil; confirmKey and confirmUntil hold a pending two-press
        /// confirmation.
        /// </summary>
        string prompt;
        float promptUntil;
        string confirmKey;
        float confirmUntil;
        Vector3 terminalPos;
        bool atTerminal;
        float openedAt;
        /// <summary>
        /// Set each frame in Update from the release and trade keys, then read again in PartyInput.
        /// </summary>
        bool release, trade;
        /// <summary>
        /// Returns the first local user's body only when it is a trainer body, otherwise null;
        /// Update closes the PC when this is null.
        /// </summary>
        CharacterBody Me()
        {
            CharacterBody b = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            return b && TrainerSurvivor.IsTrainerBody(b) ? b : null;
        }

        /// <summary>
        /// A flat copy of just the fields the screen shows, built from either journey data or the
        /// party view.
        /// </summary>
        struct Entry
        {
            public string dex;
            public int level;
            public bool shiny, fainted;
        }

        /// <summary>
        /// In Journey mode the box holds the journey's Pokemon, or the starter list when there are
        /// none, all shown at level 5. In Storage mode it comes from the trainer's PartyView box,
        /// and is empty when there is no view.
        /// </summary>
        List<Entry> BoxList()
        {
            if (Current == Mode.Journey)
            {
                if (Journey.Pc.Count == 0)
                    return Pokedex.Starters.Select(s => new Entry { dex = s, level = 5 }).ToList();
                return Journey.Pc.Select(s => new Entry { dex = s.dex, shiny = s.shiny, level = 5 }).ToList();
            }
            PartyView v = View();
            return v == null ? new List<Entry>() : v.box.Select(s => new Entry { dex = s.dex, level = s.level, shiny = s.shiny }).ToList();
        }

        List<Entry> PartyList()
        {
            PartyView v = View();
            return v == null ? new List<Entry>() : v.members
                .Select(s => new Entry { dex = s.dex, level = s.level, shiny = s.shiny, fainted = s.fainted }).ToList();
        }

        /// <summary>
        /// Looks the PartyView up by the trainer body's netId; returns null when there is no
        /// trainer body or no view yet.
        /// </summary>
        PartyView View()
        {
            CharacterBody b = Me();
            return b && PartyView.ByTrainer.TryGetValue(b.netId, out PartyView v) ? v : null;
        }

        /// <summary>Enough boxes for what's stored, plus an empty one to put things in.</summary>
        int Boxes(int count)
        {
            // With 30 per box: Storage with 31 stored gives (31 + 29) / 30 = 2 pages plus 1 spare
            // = 3, and with 0 stored gives max(2, 1) = 2. Journey adds no spare, so five starters
            // give max(1, 1) = 1.
            return Mathf.Max(Current == Mode.Journey ? 1 : 2, (count + Journey.BoxSize - 1) / Journey.BoxSize + (Current == Mode.Storage ? 1 : 0));
        }

        // ─── Input ────────────────────────────────────────────────────────────

        void Update()
        {
            if (!IsOpen) return;
            CharacterBody body = Me();
            if (!body) { Close(); return; }
            // 144 is 12 squared, so the storage screen closes once the trainer's core is more than
            // 12 units from the terminal.
            if (Current == Mode.Storage && atTerminal && (body.corePosition - terminalPos).sqrMagnitude > 144f)
            {
                Close();
                return;
            }
            // Storage input is handled by LiteUpdate; the code below drives the Journey grid.
            if (Current == Mode.Storage) { LiteUpdate(); return; }
            if (Time.unscaledTime < openedAt + 0.35f) return;   // don't let the key that opened it close it

            // Moves at 5 per second, so the party panel takes 0.2 seconds to slide fully in or
            // out.
            partySlide = Mathf.MoveTowards(partySlide, partyOpen ? 1f : 0f, Time.unscaledDeltaTime * 5f);
            List<Entry> boxList = BoxList();
            int boxes = Boxes(boxList.Count);
            // Clamped every frame because the box count can shrink when the list changes.
            box = Mathf.Clamp(box, 0, boxes - 1);

            // Arrow keys and the pad's navigation input merge into one edge flag per direction, so
            // each press moves the cursor one step.
            bool U = Input.GetKeyDown(KeyCode.UpArrow) || Pad.Nav(Pad.B.Up), D = Input.GetKeyDown(KeyCode.DownArrow) || Pad.Nav(Pad.B.Down), L = Input.GetKeyDown(KeyCode.LeftArrow) || Pad.Nav(Pad.B.Left), R = Input.GetKeyDown(KeyCode.RightArrow) || Pad.Nav(Pad.B.Right);
            bool A = Input.GetKeyDown(KeyCode.Alpha1) || Pad.Down(Pad.B.A), B = Input.GetKeyDown(KeyCode.Alpha2) || Pad.Down(Pad.B.Bk);
            bool boxL = Input.GetKeyDown(KeyCode.LeftBracket) || Input.GetKeyDown(KeyCode.PageUp) || Pad.Down(Pad.B.LB);
            bool boxR = Input.GetKeyDown(KeyCode.RightBracket) || Input.GetKeyDown(KeyCode.PageDown) || Pad.Down(Pad.B.RB);
            release = Input.GetKeyDown(KeyCode.Alpha3) || Pad.Down(Pad.B.X);
            trade = Input.GetKeyDown(KeyCode.Alpha4) || Pad.Down(Pad.B.Y);

            if (Input.GetKeyDown(Plugin.PcKey.Value) && Current == Mode.Storage) { Close(); return; }

            if (boxL || boxR)
            {
                // Adding boxes - 1 steps back without going negative: with 3 boxes, box 0 goes to
                // 2, and stepping forward from box 2 gives 0.
                box = (box + (boxR ? 1 : boxes - 1)) % boxes;
                Play("pc_bag_pocket");
            }

            if (partyOpen && Current == Mode.Storage) { PartyInput(U, D, L, R, A, B); return; }
            if (B && Current == Mode.Storage && (area == Area.Header || area == Area.Buttons)) { Close(); return; }

            switch (area)
            {
                case Area.Header:
                    if (L || R) { box = (box + (R ? 1 : boxes - 1)) % boxes; Play("pc_bag_pocket"); }
                    // Entering the grid from the header lands in the top row at the same column,
                    // since slot % 6 keeps the column.
                    if (D) { area = Area.Box; slot = Mathf.Clamp(slot % 6, 0, 5); Play("pc_bag_cursor", 0.4f); }
                    if (U && Current == Mode.Storage) { area = Area.Buttons; Play("pc_bag_cursor", 0.4f); }
                    break;

                case Area.Buttons:
                    if (L || R) { button = 1 - button; Play("pc_bag_cursor", 0.4f); }
                    if (D) { area = Area.Header; Play("pc_bag_cursor", 0.4f); }
                    // Going up from the buttons enters the bottom row: slot 24 under Party, slot
                    // 29 under Close.
                    if (U) { area = Area.Box; slot = 24 + (button == 0 ? 0 : 5); Play("pc_bag_cursor", 0.4f); }
                    if (A)
                    {
                        Play("pc_select");
                        if (button == 0) { partyOpen = true; partySlot = 0; }
                        else Close();
                    }
                    break;

                default: // Box grid
                    // Left and right wrap within the row: from slot 6, left goes to 11, and from
                    // 11, right goes to 6.
                    if (L) { slot = (slot % 6 == 0) ? slot + 5 : slot - 1; Play("pc_bag_cursor", 0.4f); }
                    if (R) { slot = (slot % 6 == 5) ? slot - 5 : slot + 1; Play("pc_bag_cursor", 0.4f); }
                    // Up from the top row reaches the header; otherwise it moves one row (6 slots)
                    // up.
                    if (U) { if (slot < 6) area = Area.Header; else slot -= 6; Play("pc_bag_cursor", 0.4f); }
                    if (D)
                    {
                        if (slot >= 24)
                        {
                            // From the bottom row, Storage drops to the buttons, choosing Close
                            // for columns 3 to 5; Journey wraps to the top row, so slot 27 becomes
                            // 3.
                            if (Current == Mode.Storage) { area = Area.Buttons; button = (slot % 6) >= 3 ? 1 : 0; }
                            else slot -= 24;
                        }
                        else slot += 6;
                        Play("pc_bag_cursor", 0.4f);
                    }
                    // Absolute index into the box list: box 1, slot 4 is 34 with 30 per box.
                    int idx = box * Journey.BoxSize + slot;
                    if (A) BoxPress(idx, boxList);
                    if (B)
                    {
                        if (heldArea >= 0) { heldArea = -1; Play("pc_select"); }
                        else if (Current == Mode.Storage) { Close(); return; }
                    }
                    if (Current == Mode.Storage && release && idx < boxList.Count && heldArea < 0)
                    {
                        // The key includes the index, so pressing on a different slot restarts the
                        // confirmation.
                        if (Confirm("rb" + idx))
                        {
                            Send(PcMsg.Act.ReleaseBox, 0, idx);
                            Play("pc_ball");
                            Say("Bye-bye, " + Name(boxList[idx].dex) + "!");
                        }
                        else Say("Release " + Name(boxList[idx].dex) + "?\nPress " + Pad.P("3", "X") + " again.");
                    }
                    if (Current == Mode.Storage && trade && idx < boxList.Count && heldArea < 0)
                    {
                        if (Confirm("tb" + idx))
                        {
                            Send(PcMsg.Act.TradeBox, 0, idx);
                            Play("pc_ball");
                            Say(Name(boxList[idx].dex) + " was sent to your friend!");
                        }
                        else Say("Trade " + Name(boxList[idx].dex) + "?\nPress " + Pad.P("4", "Y") + " again.");
                    }
                    break;
            }
        }

        /// <summary>
        /// In Journey mode, a press on an empty cell fails, and two presses on the same occupied
        /// cell within the confirm window send the pick and close the picker. Otherwise it picks up
        /// a box Pokemon, drops it back, or puts a held party member into the box.
        /// </summary>
        void BoxPress(int idx, List<Entry> list)
        {
            if (Current == Mode.Journey)
            {
                if (idx >= list.Count) { Play("pc_failure", 0.6f); return; }
                if (Confirm("pick" + idx))
                {
                    Play("pc_select");
                    Journey.SendPick(Me(), idx);
                    Close();
                }
                else
                {
                    Play("pc_select");
                    Say("Take " + Name(list[idx].dex) + " on your journey?\nPress " + Pad.P("1", "A") + " again.");
                }
                return;
            }
            if (heldArea < 0)
            {
                if (idx >= list.Count) { Play("pc_failure", 0.4f); return; }
                heldArea = 1; heldIndex = idx;
                Play("pc_select");
                return;
            }
            // Pressing any box cell while a box Pokemon is held just drops it; nothing is sent for
            // box-to-box moves.
            if (heldArea == 1) { heldArea = -1; Play("pc_select"); return; }

            // Party member held - deposit it, or swap with this box slot.
            if (PartyList().Count <= 1) { Play("pc_failure"); Say("That's your last POKEMON!"); heldArea = -1; return; }
            // A held party member swaps with an occupied cell or is deposited into an empty one;
            // the check above keeps at least one Pokemon in the party.
            if (idx < list.Count) Send(PcMsg.Act.Swap, heldIndex, idx);
            else Send(PcMsg.Act.Deposit, heldIndex, 0);
            heldArea = -1;
            Play("pc_select");
        }

        /// <summary>
        /// Slots: 0 is the lead, 1 to 5 the column, 6 the back button. Up from 0 or 1 reaches 6,
        /// and from 3 goes to 2. Down from 6 reaches 1, from 0 reaches 6, and from 5 reaches 6.
        /// </summary>
        void PartyInput(bool U, bool D, bool L, bool R, bool A, bool B)
        {
            List<Entry> party = PartyList();
            if (U) { partySlot = partySlot == 0 ? 0 : (partySlot == 1 ? 6 : partySlot - 1); if (partySlot == 0) partySlot = 6; Play("pc_bag_cursor", 0.4f); }
            if (D) { partySlot = partySlot == 6 ? 1 : (partySlot == 0 ? 6 : partySlot + 1); Play("pc_bag_cursor", 0.4f); }
            // Left always jumps to the lead; right only leaves the lead, going to slot 1.
            if (L) { partySlot = 0; Play("pc_bag_cursor", 0.4f); }
            if (R && partySlot == 0) { partySlot = 1; Play("pc_bag_cursor", 0.4f); }
            if (B)
            {
                // Back first drops a held Pokemon; only with nothing held does it close the panel.
                if (heldArea >= 0) heldArea = -1;
                else partyOpen = false;
                Play("pc_select");
                return;
            }
            if (A)
            {
                if (partySlot == 6) { partyOpen = false; Play("pc_select"); return; }
                List<Entry> list = BoxList();
                if (heldArea < 0)
                {
                    if (partySlot < party.Count) { heldArea = 0; heldIndex = partySlot; Play("pc_select"); }
                    else Play("pc_failure", 0.4f);
                    return;
                }
                // Pressing a party slot while a party member is held just drops it; nothing is
                // sent for reordering.
                if (heldArea == 0) { heldArea = -1; Play("pc_select"); return; }
                // Box Pokemon held - put it here, swapping out whoever's here.
                if (partySlot < party.Count) Send(PcMsg.Act.Swap, partySlot, heldIndex);
                else if (party.Count < TrainerParty.MaxSize) Send(PcMsg.Act.Withdraw, 0, heldIndex);
                // The hold clears even when the party is full and the slot empty, and in that case
                // nothing is sent.
                heldArea = -1;
                Play("pc_select");
            }
            // partySlot < 6 keeps the back button out, and only an occupied slot with nothing held
            // can be released or traded; both refuse to take the last party member.
            if (partySlot < 6 && partySlot < party.Count && heldArea < 0)
            {
                if (release)
                {
                    if (party.Count <= 1) { Play("pc_failure"); Say("That's your last POKEMON!"); }
                    else if (Confirm("rp" + partySlot)) { Send(PcMsg.Act.ReleaseParty, partySlot, 0); Play("pc_ball"); Say("Bye-bye, " + Name(party[partySlot].dex) + "!"); }
                    else Say("Release " + Name(party[partySlot].dex) + "?\nPress " + Pad.P("3", "X") + " again.");
                }
                if (trade)
                {
                    if (party.Count <= 1) { Play("pc_failure"); Say("That's your last POKEMON!"); }
                    else if (Confirm("tp" + partySlot)) { Send(PcMsg.Act.TradeParty, partySlot, 0); Play("pc_ball"); Say(Name(party[partySlot].dex) + " was sent to your friend!"); }
                    else Say("Trade " + Name(party[partySlot].dex) + "?\nPress " + Pad.P("4", "Y") + " again.");
                }
            }
        }

        /// <summary>
        /// Indices are clamped into 0 to 255 to fit the message's byte fields, so 300 would be sent
        /// as 255. Nothing is sent without a local trainer body.
        /// </summary>
        void Send(PcMsg.Act act, int p, int b)
        {
            CharacterBody self = Me();
            if (self) Net.SendToServer(new PcMsg { trainer = self.netId, act = act, party = (byte)Mathf.Clamp(p, 0, 255), box = (byte)Mathf.Clamp(b, 0, 255) });
        }

        static string Name(string dex)
        {
            Pokedex.Entry e = Pokedex.Get(dex);
            // Falls back to the raw key, or ? when it is null, then upper-cases the result, so an
            // unknown key x shows as X.
            return ((e == null) ? (dex ?? "?") : e.name).ToUpperInvariant();
        }

        // While the PC is up, MPEventSystem's cursorOpenerCount is raised so the mouse cursor shows;
        // it's lowered again on close.
        bool cursorOn;
        /// <summary>
        /// Reads and writes MPEventSystem's cursorOpenerCount through reflection on every event
        /// system instance, never taking it below 0. The cursorOn flag means one open adds exactly
        /// one and the matching close removes it, however often either is called. Errors are
        /// logged.
        /// </summary>
        void SetCursor(bool on)
        {
            if (on == cursorOn) return;
            cursorOn = on;
            try
            {
                PropertyInfo p = typeof(MPEventSystem).GetProperty("cursorOpenerCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (MPEventSystem es in MPEventSystem.readOnlyInstancesList)
                {
                    if (!es || p == null) continue;
                    int cur = (int)p.GetValue(es);
                    p.SetValue(es, Mathf.Max(0, cur + (on ? 1 : -1)));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("PC cursor: " + e.Message); }
        }

        int liteSel = -1;                    // held Pokemon awaiting swap target (-1 none)
        /// <summary>
        /// True when liteSel indexes the party; false when it is an absolute box index.
        /// </summary>
        bool liteSelParty;

        // Lite: one window, click to swap, scaled to the screen.
        const float LW = 760f, LH = 430f;
        /// <summary>
        /// Which list the keyboard and gamepad cursor is in; clicks also move it to the clicked
        /// cell.
        /// </summary>
        bool liteFocusParty;
        int liteCursor;                      // keyboard / gamepad cell: 0-5 = party, 0-29 = box
        /// <summary>
        /// liteK is the screen scale and liteO the top-left of the 760x430 panel; both are
        /// recomputed in each LiteGUI pass.
        /// </summary>
        float liteK;
        Vector2 liteO;
        GUIStyle liteTxt;
        /// <summary>
        /// Pitch of one box cell before scaling; the Journey backdrop also uses it as its scroll
        /// period.
        /// </summary>
        const float Cell = 64f;

        /// <summary>
        /// Keyboard and gamepad input for the storage window. It shares liteSel and liteCursor with
        /// LiteGUI's mouse handling, and both route selections through LiteClick.
        /// </summary>
        void LiteUpdate()
        {
            if (Time.unscaledTime < openedAt + 0.25f) return;   // don't let the key that opened it close it
            List<Entry> party = PartyList();
            List<Entry> list = BoxList();
            int boxes = Boxes(list.Count);
            box = Mathf.Clamp(box, 0, boxes - 1);

            bool U = Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W) || Pad.Nav(Pad.B.Up);
            bool D = Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S) || Pad.Nav(Pad.B.Down);
            bool L = Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A) || Pad.Nav(Pad.B.Left);
            bool R = Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D) || Pad.Nav(Pad.B.Right);
            bool A = Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space) || Pad.Down(Pad.B.A);
            bool B = Input.GetKeyDown(KeyCode.Alpha2) || Pad.Down(Pad.B.Bk);
            bool toBox = Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Q) || Pad.Down(Pad.B.Y);
            bool releaseKey = Input.GetKeyDown(KeyCode.R) || Input.GetKeyDown(KeyCode.Alpha3) || Pad.Down(Pad.B.X);
            // Box paging wraps both ways: with 2 boxes, stepping back from box 0 gives box 1.
            if (Input.GetKeyDown(KeyCode.LeftBracket) || Pad.Down(Pad.B.LB)) { box = (box + boxes - 1) % boxes; Play("pc_bag_pocket"); }
            if (Input.GetKeyDown(KeyCode.RightBracket) || Pad.Down(Pad.B.RB)) { box = (box + 1) % boxes; Play("pc_bag_pocket"); }
            // The PC key closes the window here; the delay above stops the press that opened it
            // from doing so.
            if (Input.GetKeyDown(Plugin.PcKey.Value)) { Close(); return; }
            // Back first drops a held Pokemon and closes only when nothing is held.
            if (B)
            {
                if (liteSel >= 0) { liteSel = -1; Play("pc_select"); }
                else { Close(); return; }
            }
            if (toBox) { liteFocusParty = !liteFocusParty; liteCursor = 0; Play("pc_bag_cursor", 0.4f); }
            // Arrows follow the grid: the party is one column of 6, the box 6 columns by 5 rows.
            if (liteFocusParty)
            {
                // The party cursor wraps: +5 mod 6 is one step up, so 0 goes to 5.
                if (U) liteCursor = (liteCursor + 5) % 6;
                if (D) liteCursor = (liteCursor + 1) % 6;
                if (R) { liteFocusParty = false; liteCursor = 0; }
            }
            else
            {
                // +24 mod 30 moves one row up with wrap, so cell 2 goes to 26; +6 mod 30 moves
                // down, so 26 goes back to 2.
                if (U) liteCursor = (liteCursor + 24) % 30;
                if (D) liteCursor = (liteCursor + 6) % 30;
                if (L)
                {
                    // Leaving the box's left column enters the party at the matching row, capped
                    // at 5: cell 18 (row 3) lands on party slot 3.
                    if (liteCursor % 6 == 0) { liteFocusParty = true; liteCursor = Mathf.Min(5, liteCursor / 6); }
                    else liteCursor -= 1;
                }
                if (R)
                {
                    // Past the right column it flips to the next box, same row, left column: cell
                    // 11 becomes 6 on the next page.
                    if (liteCursor % 6 == 5) { box = (box + 1) % boxes; liteCursor -= 5; Play("pc_bag_pocket"); }
                    else liteCursor += 1;
                }
            }
            if (U || D || L || R) Play("pc_bag_cursor", 0.3f);
            // Box choices are passed as absolute indices (box × box size + cell); party choices
            // are passed as the slot itself.
            if (A) LiteClick(liteFocusParty, liteFocusParty ? liteCursor : box * Journey.BoxSize + liteCursor, party, list);
            if (releaseKey) LiteRelease(party, list);
        }

        /// <summary>
        /// Two-click move. A first click on an occupied cell picks it up. A second click on the
        /// same side re-picks another occupied cell, or drops the hold on the held cell or an empty
        /// one. A click on the other side swaps with an occupied cell, or deposits or withdraws
        /// into an empty one.
        /// </summary>
        void LiteClick(bool isParty, int idx, List<Entry> party, List<Entry> list)
        {
            bool occupied = isParty ? idx < party.Count : idx < list.Count;
            if (liteSel < 0)
            {
                if (!occupied) { Play("pc_failure", 0.4f); return; }
                liteSel = idx; liteSelParty = isParty;
                Play("pc_select");
                Say(Name(isParty ? party[idx].dex : list[idx].dex) + " picked up. " + "Choose where it goes.", 4f);
                return;
            }
            if (liteSelParty == isParty)
            {
                if (idx == liteSel || !occupied) { liteSel = -1; Play("pc_select"); return; }
                liteSel = idx;                       // re-pick within the same side
                Play("pc_select");
                return;
            }
            if (liteSelParty)
            {
                if (occupied) Send(PcMsg.Act.Swap, liteSel, idx);
                else
                {
                    // Depositing would empty the party, so it is refused and the hold dropped.
                    if (party.Count <= 1) { Play("pc_failure"); Say("That's your last POKEMON!"); liteSel = -1; return; }
                    Send(PcMsg.Act.Deposit, liteSel, 0);
                }
            }
            else
            {
                // Swap always takes the party index first and the box index second, whichever side
                // was held.
                if (occupied) Send(PcMsg.Act.Swap, idx, liteSel);
                else if (party.Count < TrainerParty.MaxSize) Send(PcMsg.Act.Withdraw, 0, liteSel);
                else { Play("pc_failure"); Say("Your party is full - pick a party POKEMON to swap with."); return; }
            }
            // Reached only after a request was sent; the selection clears without waiting for the
            // server's reply.
            Play("pc_ball");
            liteSel = -1;
        }

        /// <summary>
        /// Acts on the held selection, not the cursor. A party release is refused if it would empty
        /// the party, and a box selection past the list's end does nothing. The lr prefix keeps
        /// these confirm keys apart from the grid picker's.
        /// </summary>
        void LiteRelease(List<Entry> party, List<Entry> list)
        {
            if (liteSel < 0) { Say("Pick a POKEMON first, then release it."); return; }
            if (liteSelParty)
            {
                if (party.Count <= 1) { Play("pc_failure"); Say("That's your last POKEMON!"); return; }
                if (Confirm("lrp" + liteSel)) { Send(PcMsg.Act.ReleaseParty, liteSel, 0); Play("pc_ball"); Say("Bye-bye, " + Name(party[liteSel].dex) + "!"); liteSel = -1; }
                else Say("Release " + Name(party[liteSel].dex) + "? Press release again.");
            }
            else
            {
                if (liteSel < list.Count)
                {
                    if (Confirm("lrb" + liteSel)) { Send(PcMsg.Act.ReleaseBox, 0, liteSel); Play("pc_ball"); Say("Bye-bye, " + Name(list[liteSel].dex) + "!"); liteSel = -1; }
                    else Say("Release " + Name(list[liteSel].dex) + "? Press release again.");
                }
            }
        }

        /// <summary>
        /// Maps panel coordinates to screen pixels: with liteK 2 and liteO (40, 20), the rectangle
        /// (10, 5, 30, 30) becomes (60, 30, 60, 60).
        /// </summary>
        Rect LR(float x, float y, float w, float h) => new Rect(liteO.x + x * liteK, liteO.y + y * liteK, w * liteK, h * liteK);
        void LBox(Rect r, Color c)
        {
            Color o = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = o;
        }
        void LText(string s, Rect r, int size, Color c, TextAnchor al = TextAnchor.MiddleLeft)
        {
            // Font size follows the scale, so size 13 at liteK 2 draws at 26.
            liteTxt.fontSize = Mathf.RoundToInt(size * liteK);
            liteTxt.alignment = al;
            liteTxt.normal.textColor = c;
            GUI.Label(r, s, liteTxt);
        }
        // A party/box icon, two frames like every other idle pose.
        void LIcon(string dex, Rect r, float alpha = 1f)
        {
            Texture2D tex = Icon(dex);
            if (!tex) return;
            Color o = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            // The phase repeats every third of a second, showing frame 1 for its second half, so
            // the icon cycles three times a second.
            int bob = Mathf.Repeat(Time.unscaledTime * 3f, 1f) > 0.5f ? 1 : 0;
            // UV y runs from the texture's bottom, so frame 0 is the top 32 pixels (v from 1 -
            // 32/height) and frame 1 the 32 below.
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(0, 1 - (bob * 32 + 32f) / tex.height, 32f / tex.width, 32f / tex.height));
            GUI.color = o;
        }

        void LiteGUI()
        {
            if (liteTxt == null) liteTxt = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, wordWrap = false };
            // Fits an 800x470 area, slightly larger than the 760x430 panel, so a margin remains:
            // 1920x1080 gives min(2.4, 2.298) ≈ 2.298.
            liteK = Mathf.Min(Screen.width / 800f, Screen.height / 470f);
            liteO = new Vector2((Screen.width - LW * liteK) * 0.5f, (Screen.height - LH * liteK) * 0.5f);
            List<Entry> party = PartyList(), list = BoxList();
            int boxes = Boxes(list.Count);
            box = Mathf.Clamp(box, 0, boxes - 1);
            Event ev = Event.current;
            Vector2 mouse = ev.mousePosition;
            // Presses are read from the current IMGUI event; handled clicks call ev.Use so later
            // controls in the same pass ignore them.
            bool click = ev.type == EventType.MouseDown && ev.button == 0, rclick = ev.type == EventType.MouseDown && ev.button == 1;
            LBox(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.35f));
            LBox(LR(0, 0, LW, LH), new Color(0.07f, 0.09f, 0.14f, 0.95f));
            LBox(LR(0, 0, LW, 40), new Color(0.85f, 0.2f, 0.2f, 1f));
            LText("BILL'S PC", LR(14, 0, 300, 40), 20, Color.white, TextAnchor.MiddleLeft);
            Rect x = LR(718, 4, 34, 32);
            bool xh = x.Contains(mouse);
            LBox(x, xh ? new Color(1, 1, 1, 0.35f) : new Color(0, 0, 0, 0.25f));
            LText("X", x, 18, Color.white, TextAnchor.MiddleCenter);
            if (click && xh) { Close(); ev.Use(); return; }

            // ── Party column ──
            LText("PARTY", LR(16, 48, 200, 24), 14, new Color(1, 0.85f, 0.4f));
            // Draws every one of the MaxSize rows, empty ones with a placeholder, so the column
            // keeps its shape.
            for (int i = 0; i < TrainerParty.MaxSize; i++)
            {
                Rect row = LR(16, 76 + i * 52, 220, 46);
                bool has = i < party.Count;
                bool hover = row.Contains(mouse);
                bool kbSel = liteFocusParty && liteCursor == i;
                bool sel = liteSel == i && liteSelParty;
                // The held Pokemon's row is gold; hovered or keyboard-selected rows are brighter.
                LBox(row, sel ? new Color(1, 0.82f, 0.3f, 0.55f) : (hover || kbSel ? new Color(1, 1, 1, 0.18f) : new Color(1, 1, 1, 0.07f)));
                if (has)
                {
                    LIcon(party[i].dex, LR(18, 76 + i * 52 + 1, 44, 44), party[i].fainted ? 0.45f : 1f);
                    LText(Name(party[i].dex) + (party[i].shiny ? " <color=#ffe066>★</color>" : ""), LR(66, 76 + i * 52, 165, 26), 13, Color.white);
                    LText("Lv " + party[i].level + (party[i].fainted ? "  <color=#ff7a6b>fainted</color>" : ""), LR(66, 76 + i * 52 + 20, 165, 24), 11, new Color(0.75f, 0.8f, 0.9f));
                }
                else LText("— empty —", LR(66, 76 + i * 52, 165, 46), 11, new Color(1, 1, 1, 0.3f));
                // A click moves the keyboard cursor to the clicked row before acting, so mouse and
                // keys stay in step.
                if (hover && click) { liteFocusParty = true; liteCursor = i; LiteClick(true, i, party, list); ev.Use(); }
            }

            // ── Box column ──
            float gx = 256, gy = 76;
            // Prev and next arrows sit at each end of the header, which is six cells wide.
            Rect prev = LR(gx, 44, 34, 28), next = LR(gx + 6 * Cell - 34, 44, 34, 28);
            LBox(prev, prev.Contains(mouse) ? new Color(1, 1, 1, 0.3f) : new Color(1, 1, 1, 0.1f));
            LText("<", prev, 16, Color.white, TextAnchor.MiddleCenter);
            LBox(next, next.Contains(mouse) ? new Color(1, 1, 1, 0.3f) : new Color(1, 1, 1, 0.1f));
            LText(">", next, 16, Color.white, TextAnchor.MiddleCenter);
            LText("BOX " + (box + 1) + " / " + boxes, LR(gx, 44, 6 * Cell, 28), 15, new Color(1, 0.85f, 0.4f), TextAnchor.MiddleCenter);
            if (click && prev.Contains(mouse)) { box = (box + boxes - 1) % boxes; Play("pc_bag_pocket"); ev.Use(); }
            if (click && next.Contains(mouse)) { box = (box + 1) % boxes; Play("pc_bag_pocket"); ev.Use(); }
            for (int i = 0; i < Journey.BoxSize; i++)
            {
                int idx = box * Journey.BoxSize + i;
                // Cell i sits at column i % 6 and row i / 6, inset 2 pixels within a 64-pixel
                // pitch; cell 8 is column 2, row 1.
                Rect cell = LR(gx + (i % 6) * Cell + 2, gy + (i / 6) * Cell + 2, 60, 60);
                bool has = idx < list.Count;
                bool hover = cell.Contains(mouse);
                bool kbSel = !liteFocusParty && liteCursor == i;
                bool sel = liteSel == idx && !liteSelParty;
                LBox(cell, sel ? new Color(1, 0.82f, 0.3f, 0.55f) : (hover || kbSel ? new Color(1, 1, 1, 0.2f) : new Color(1, 1, 1, 0.06f)));
                if (has)
                {
                    LIcon(list[idx].dex, cell);
                    if (list[idx].shiny) LText("★", LR(gx + (i % 6) * Cell + 4, gy + (i / 6) * Cell + 2, 20, 18), 11, new Color(1, 0.88f, 0.4f), TextAnchor.MiddleLeft);
                }
                if (hover && click) { liteFocusParty = false; liteCursor = i; LiteClick(false, idx, party, list); ev.Use(); }
            }
            // A right click anywhere drops the held Pokemon and is always consumed.
            if (rclick) { if (liteSel >= 0) { liteSel = -1; Play("pc_select"); } ev.Use(); }

            // ── Footer ──
            string info = null;
            if (liteSel >= 0)
            {
                // Resolves the held entry while its index is still in range; otherwise default
                // leaves dex null and no holding text is shown.
                Entry sel = (liteSelParty ? (liteSel < party.Count ? (Entry?)party[liteSel] : null) : (liteSel < list.Count ? (Entry?)list[liteSel] : null)) ?? default;
                if (sel.dex != null) info = "Holding <color=#ffd24d>" + Name(sel.dex) + "</color> (Lv " + sel.level + ") - click a spot: " + "a POKEMON there swaps, an empty spot takes it.";
            }
            // An active prompt overrides the holding text, flattened to one line.
            if (prompt != null && Time.unscaledTime < promptUntil) info = prompt.Replace("\n", " ");
            LText(info ?? "Click a POKEMON to pick it up.", LR(16, 368, 728, 24), 13, Color.white);
            LText("<color=#9fb4d8>" + Pad.P("Click / 1", "A") + ": select   " + Pad.P("Right-click / 2", "B") + ": put back / close   " + Pad.P("Tab", "Y") + ": party / box   " + Pad.P("[ ]", "LB RB") + ": boxes   " + Pad.P("R", "X") + ": release</color>",
                LR(16, 396, 728, 24), 11, Color.white);
        }

        // ─── Drawing ──────────────────────────────────────────────────────────

        GUIStyle txt, txtShadow;
        /// <summary>
        /// k and origin describe the Journey layout; OnGUI sets them at the start of each pass,
        /// before R, Img and Text use them.
        /// </summary>
        float k;
        Vector2 origin;

        /// <summary>
        /// Maps 240x160 layout units to screen pixels: with k 6 and origin (240, 60), the point
        /// (10, 10) lands at (300, 120).
        /// </summary>
        Rect R(float x, float y, float w, float h)
        {
            return new Rect(origin.x + x * k, origin.y + y * k, w * k, h * k);
        }

        void Img(Texture2D t, float x, float y)
        {
            if (t) GUI.DrawTexture(R(x, y, t.width, t.height), t);
        }

        void ImgPart(Texture2D t, float x, float y, float sx, float sy, float sw, float sh)
        {
            if (!t) return;
            // Converts a top-left pixel rectangle on the sheet into bottom-left UVs: on a
            // 64-pixel-tall sheet, sy 32 with height 32 gives v = 1 - 64/64 = 0.
            GUI.DrawTextureWithTexCoords(R(x, y, sw, sh), t, new Rect(sx / t.width, 1 - (sy + sh) / t.height, sw / t.width, sh / t.height));
        }

        void Text(string s, float x, float y, float w, Color c, TextAnchor al = TextAnchor.UpperLeft, int size = 10)
        {
            txt.fontSize = txtShadow.fontSize = Mathf.RoundToInt(size * k);
            txt.alignment = txtShadow.alignment = al;
            txtShadow.normal.textColor = new Color(0.25f, 0.25f, 0.3f, 0.9f);
            // Draws a shadow copy offset 0.8 scaled units down and right, then the text over it;
            // labels are a fixed 40 units tall.
            GUI.Label(new Rect(origin.x + x * k + k * 0.8f, origin.y + y * k + k * 0.8f, w * k, 40f * k), s, txtShadow);
            txt.normal.textColor = c;
            GUI.Label(new Rect(origin.x + x * k, origin.y + y * k, w * k, 40f * k), s, txt);
        }

        /// <summary>A Pokemon's two-frame storage icon.</summary>
        Texture2D Icon(string dex)
        {
            // Species.Dex turns the key into a number; zero or below gives no icon, and 7 loads
            // pcicon_007.
            int id = Species.Dex(dex);
            if (id <= 0) return null;
            return T("pcicon_" + id.ToString("000"));
        }

        void DrawIcon(string dex, float cx, float cy, bool bob, float alpha = 1f)
        {
            Texture2D tex = Icon(dex);
            if (!tex) return;
            // Only an icon asked to bob animates; the others stay on frame 0.
            int frame = bob && Mathf.Repeat(Time.unscaledTime * 3f, 1f) > 0.5f ? 1 : 0;
            Color o = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            // cx, cy is the icon's anchor: the 32x32 frame is drawn 16 left of it and 20 above it.
            ImgPart(tex, cx - 16, cy - 20, 0, frame * 32, 32, 32);
            GUI.color = o;
        }

        void OnGUI()
        {
            if (!IsOpen) return;
            // A low depth draws this above other IMGUI layers.
            GUI.depth = -50;
            if (Current == Mode.Storage) { LiteGUI(); return; }
            if (txt == null)
            {
                txt = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow };
                txtShadow = new GUIStyle(txt);
            }
            // A 240x160 area scaled by a whole number - everything is hand-placed on it, and
            // fractional scaling gave fractional pixels.
            k = Mathf.Floor(Mathf.Min(Screen.width / 240f, Screen.height / 160f) * 0.92f);
            // Small screens still get scale 1. For 1920x1080: floor(min(8, 6.75) × 0.92) =
            // floor(6.21) = 6, which gives origin (240, 60).
            if (k < 1) k = 1;
            origin = new Vector2((Screen.width - 240f * k) * 0.5f, (Screen.height - 160f * k) * 0.5f);
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Scrolling tiled backdrop behind the whole terminal.
            Texture2D tile = T("pcbg");
            if (tile)
            {
                // The offset repeats every Cell (64) units at 12 per second; a 320-unit draw
                // shifted by up to 64 still covers the 240x160 group.
                float o = Mathf.Repeat(Time.unscaledTime * 12f, Cell);
                // The group clips to the frame and starts its coordinates at its corner, so origin
                // is zeroed while drawing inside it and then restored.
                GUI.BeginGroup(R(0, 0, 240, 160));
                Vector2 oldO = origin;
                origin = Vector2.zero;
                GUI.DrawTextureWithTexCoords(R(-o, -o, 320, 320), tile, new Rect(0, 0, 320f / tile.width, 320f / tile.height));
                origin = oldO;
                GUI.EndGroup();
            }

            List<Entry> boxList = BoxList();
            int boxes = Boxes(boxList.Count);
            int idx = box * Journey.BoxSize + slot;
            // The Journey picker shows no party.
            List<Entry> party = Current == Mode.Storage ? PartyList() : new List<Entry>();

            // The menu frame.
            Img(T("pcmenu"), 0, 0);
            // The Pokemon to show in the info panel: the held one, else the one under the cursor.
            Entry? focus = null;
            // Priority: a held party member, a held box Pokemon, the party panel cursor, then the
            // box cell under the cursor.
            if (heldArea == 0 && heldIndex < party.Count) focus = party[heldIndex];
            else if (heldArea == 1 && heldIndex < boxList.Count) focus = boxList[heldIndex];
            else if (partyOpen && partySlot < party.Count && Current == Mode.Storage) focus = party[partySlot];
            else if (area == Area.Box && idx < boxList.Count) focus = boxList[idx];
            // The info panel, 72 wide on the left.
            if (focus.HasValue)
            {
                Entry en = focus.Value;
                int id = Species.Dex(en.dex);
                // Shiny Pokemon use the pcshiny_ portrait, others pcfront_, each followed by the
                // three-digit number.
                Texture2D pic = id > 0 ? T((en.shiny ? "pcshiny_" : "pcfront_") + id.ToString("000")) : null;
                Img(pic, 8, 16);
                Text((en.shiny ? "<color=#ffd84a>★</color>" : "") + Name(en.dex), 6, 90, 72, Color.white, TextAnchor.UpperLeft, 9);
                Text("Lv" + en.level, 6, 104, 72, Color.white, TextAnchor.UpperLeft, 9);
                Pokedex.Entry de = Pokedex.Get(en.dex);
                if (de != null && de.legendary) Text("<color=#e2c6ff>LEGENDARY</color>", 6, 118, 72, Color.white, TextAnchor.UpperLeft, 8);
            }

            // The current box: its wallpaper and its name.
            Texture2D wall = T("pcwall_" + (box % 16).ToString("00")) ?? T("pcwall_00");   // 16 of the wallpapers, cycled
            Img(wall, 80, 0);
            Text("BOX " + (box + 1), 80, 5, 160, new Color(0.2f, 0.2f, 0.25f), TextAnchor.UpperCenter, 10);
            // Arrows are drawn only when there is more than one box to page through.
            if (boxes > 1)
            {
                // Box-change arrows, bobbing sideways.
                float w = Mathf.Sin(Time.unscaledTime * 6f) * 1.5f;
                Text("◀", 84 - w, 5, 12, Color.white, TextAnchor.UpperLeft, 10);
                Text("▶", 226 + w, 5, 12, Color.white, TextAnchor.UpperLeft, 10);
            }
            // Boxes of 30 - six columns, five rows.
            for (int i = 0; i < Journey.BoxSize; i++)
            {
                int n = box * Journey.BoxSize + i;
                // Indices only grow, so once one passes the list's end the rest of the page is
                // empty.
                if (n >= boxList.Count) break;
                // The held Pokemon is drawn under the hand instead.
                if (heldArea == 1 && heldIndex == n) continue;
                // Cells are 24 units apart, and the icon anchor sits 12 across and 14 down inside
                // each.
                float x = 88 + (i % 6) * 24 + 12, y = 24 + (i / 6) * 24 + 14;
                DrawIcon(boxList[n].dex, x, y, area == Area.Box && i == slot && !partyOpen);
            }

            if (Current == Mode.Storage)
            {
                // The Party button.
                Texture2D pt = T("pcparty");
                if (pt) ImgPart(pt, 82, 145, 0, 160, 72, 16);
                // The Close button, highlighted while selected.
                Texture2D cl = T("pcclose");
                if (cl) ImgPart(cl, 164, 145, 0, button == 1 && area == Area.Buttons ? 0 : 16, 72, 16);
                // An arrow beside the Party button while it's selected.
                if (area == Area.Buttons && button == 0) Text("<color=#ffffff>▶</color>", 74, 146, 10, Color.white, TextAnchor.UpperLeft, 10);
            }
            if (Current == Mode.Storage && partySlide > 0.01f)
            {
                // At full slide the panel's top sits at 160 - 156 = 4; half-way it is at 82.
                float top = 160f - partySlide * 156f;
                Img(T("pcparty"), 0, top);
                for (int i = 0; i < TrainerParty.MaxSize; i++)
                {
                    if (i >= party.Count) continue;
                    if (heldArea == 0 && heldIndex == i) continue;
                    // The lead sits alone at x 25; slots 1 to 5 stack at x 72, 24 units apart.
                    float x = i == 0 ? 25 : 72, y = i == 0 ? top + 68 : top + 19 + (i - 1) * 24;
                    DrawIcon(party[i].dex, x, y, partyOpen && partySlot == i, party[i].fainted ? 0.45f : 1f);
                }
            }

            // The hand: beside the party cell, the header, a button, or the box cell.
            Vector2 h;
            // In the panel the hand follows its slide through the same 160 - partySlide × 156 top.
            if (partyOpen && Current == Mode.Storage) h = partySlot == 6 ? new Vector2(70, 142) : (partySlot == 0 ? new Vector2(20, 160 - partySlide * 156f + 40) : new Vector2(66, 160 - partySlide * 156f + (partySlot - 1) * 24 - 6));
            else if (area == Area.Header) h = new Vector2(152, -8);
            else if (area == Area.Buttons) h = new Vector2(button == 0 ? 110 : 192, 126);
            else h = new Vector2(88 + (slot % 6) * 24 + 6, 24 + (slot / 6) * 24 - 14);
            h.y += Mathf.Sin(Time.unscaledTime * 5f) * 1.5f;   // it bobs beside what it points at
            if (heldArea >= 0)
            {
                List<Entry> src = heldArea == 0 ? party : boxList;
                // The held icon is drawn just below and right of the hand, always bobbing.
                if (heldIndex < src.Count) DrawIcon(src[heldIndex].dex, h.x + 10, h.y + 26, true, 1f);
            }
            Texture2D hand = T("pchand");
            // On the hand sheet, the open frame is at y 0 and the grabbing frame at y 64.
            if (hand) ImgPart(hand, h.x, h.y, 0, heldArea >= 0 ? 64 : 0, 32, 32);

            // A prompt shows only until promptUntil; an expired one is ignored rather than
            // cleared.
            string p = prompt != null && Time.unscaledTime < promptUntil ? prompt : null;
            if (p != null)
            {
                // Message window near the bottom.
                GUI.color = new Color(1, 1, 1, 0.96f);
                GUI.DrawTexture(R(82, 112, 156, 30), Texture2D.whiteTexture);
                GUI.color = new Color(0.35f, 0.55f, 0.85f);
                GUI.DrawTexture(R(82, 112, 156, 1), Texture2D.whiteTexture);
                GUI.DrawTexture(R(82, 141, 156, 1), Texture2D.whiteTexture);
                GUI.color = Color.white;
                Text(p, 86, 114, 150, new Color(0.25f, 0.25f, 0.3f), TextAnchor.UpperLeft, 8);
            }

            // Pad.Using picks gamepad wording; the keyboard hint for Storage names the configured
            // PC key.
            string hint = Current == Mode.Journey ? (Pad.Using ? "Stick / D-pad move   LB RB box   A choose  —  it joins at Lv. 5" : "Arrows move   [ ] box   1 choose  —  it joins at Lv. 5")
                : (Pad.Using ? "Stick / D-pad move   LB RB box   A pick up / place   B back / close   X release   Y trade"
                : "Arrows move   [ ] box   1 pick up / place   2 back   3 release   4 trade   " + Plugin.PcKey.Value + " close");
            // Drawn at y 162, just below the 160-unit area.
            Text(hint, 0, 162, 240, Color.white, TextAnchor.UpperCenter, 7);
        }

        /// <summary>
        /// True only when the same key was seen within the last three seconds, and it then clears,
        /// so a third press starts over. A different key replaces the pending one: rb3 followed by
        /// rb4 needs one more press on 4.
        /// </summary>
        bool Confirm(string key)
        {
            if (confirmKey == key && Time.unscaledTime < confirmUntil) { confirmKey = null; return true; }
            confirmKey = key;
            confirmUntil = Time.unscaledTime + 3f;
            return false;
        }

        /// <summary>
        /// Replaces any current prompt and restarts its timer at secs from now.
        /// </summary>
        void Say(string s, float secs = 3f) { prompt = s; promptUntil = Time.unscaledTime + secs; }
    }
}
