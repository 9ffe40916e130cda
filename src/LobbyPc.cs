/*
 * Draws a lobby-only IMGUI window during character select whenever the local player's preferred
 * survivor is the trainer survivor, letting them choose Fresh Start (Journey.Chosen = -1) or one
 * entry of Journey.Pc as Journey.Chosen. Update decides each frame whether the window shows,
 * scanning the scene at most every 0.2 seconds, and handles RT/LT cycling; OnGUI only draws while
 * that flag is set. OnGUI first recomputes the scale k and the origin that R, Img, Part, Text and
 * DrawCursor all read, then lays everything out in a 168-pixel-wide virtual window. The page
 * index, hover and lastHover persist across calls, so the page survives redraws and the cursor
 * sound plays only when the hovered cell changes.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    // Your starter at the Professor Oak table: having a Pokemon in a PC box unlocks "Continue Journey", which brings that Pokemon along as your
    // starting partner instead of one of the three table starters.
    public class LobbyPc : MonoBehaviour
    {
        /// <summary>
        /// Index of the PC page being drawn; OnGUI clamps it to the current page count, and cycling
        /// moves it to the chosen slot's page.
        /// </summary>
        private int box;
        private static Texture2D arrow;
        /// <summary>
        /// Screen pixels per window pixel, recomputed at the start of each OnGUI before any helper
        /// uses it.
        /// </summary>
        private float k;
        private Vector2 origin;
        private GUIStyle txt;
        private GUIStyle txtShadow;
        /// <summary>
        /// Recomputed every Update and read by OnGUI; inSelect and loadoutOpen keep the last scan's
        /// result, so they can lag by up to 0.2 seconds.
        /// </summary>
        private bool show;
        private bool inSelect;
        private bool loadoutOpen;
        private float nextScan;

        private void Update()
        {
            // Cleared first so every early return below leaves the window hidden.
            show = false;
            if (Run.instance) return;                                 // lobby only
            TrainerVoice.LogSkins();
            var local = NetworkUser.readOnlyLocalPlayersList.Count > 0 ? NetworkUser.readOnlyLocalPlayersList[0] : null;
            var preferred = local ? local.GetSurvivorPreference() : null;
            if (!preferred || preferred != TrainerSurvivor.Survivor) return;   // classic survivors keep the stock UI
            if (Time.unscaledTime > nextScan)                        // throttled scene scan
            {
                nextScan = Time.unscaledTime + 0.2f;
                inSelect = FindObjectOfType<RoR2.UI.CharacterSelectController>() != null;
                loadoutOpen = FindObjectsOfType<RoR2.UI.LoadoutPanelController>().Any(p => p && p.isActiveAndEnabled &&
                    p.gameObject.activeInHierarchy && Visible(p.transform));  // loadout editor up: window hides
            }
            if (!inSelect || loadoutOpen) return;                    // outside character select or under the loadout editor the window hides
            show = true;
            if (Journey.Chosen >= Journey.Pc.Count) Journey.Chosen = -1;         // signed out / store changed: snap back to Fresh Start
            if (Journey.Pc.Count > 0 && (Pad.Down(Pad.B.RT) || Pad.Down(Pad.B.LT)))     // RT / LT cycles Fresh Start and every box slot
            {
                int slots = Journey.Pc.Count + 1;
                // Adding slots - 1 instead of subtracting 1 keeps the left side of % non-negative.
                // With 3 stored, slots = 4: from -1, RT gives (0+1)%4-1 = 0 and LT gives (0+3)%4-1
                // = 2; from 2, RT gives 4%4-1 = -1 (Fresh Start). RT wins if both are pressed.
                Journey.Chosen = (Journey.Chosen + 1 + (Pad.Down(Pad.B.RT) ? 1 : slots - 1)) % slots - 1;
                // Jumps the page to the chosen slot so the selection is visible when the box
                // opens.
                if (Journey.Chosen >= 0) box = Journey.Chosen / Journey.BoxSize;
                PcUi.PlaySfx(Journey.Chosen >= 0 ? "pc_select" : "pc_ball", 0.6f);
            }
        }

        // keyboard/pad cursor as an upright arrow with a dark outline, drawn on top of the GUI
        private void DrawCursor(Vector2 m)
        {
            // A gamepad user gets no mouse arrow.
            if (Pad.Using) return;
            var bounds = new Rect(origin.x, origin.y, 168f * k, 240f * k);
            if (!bounds.Contains(m)) return;
            // Built once on first use and cached in a static, so every instance shares one
            // texture.
            if (!arrow) arrow = MakeArrow();
            float sz = Mathf.Max(20f, 11f * k);
            var keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.8f);                 // translucent so the sprite underneath stays readable
            // Shifted by one pixel so the arrow tip sits on the mouse point; the 1.5 ratio matches
            // the 16x24 texture.
            GUI.DrawTexture(new Rect(m.x - 1f, m.y - 1f, sz, sz * 1.5f), arrow);
            GUI.color = keep;
        }

        // pointer arrow: off-white fill with a dark outline, from a 16x24 top-left-anchored polygon
        private static Texture2D MakeArrow()
        {
            // Polygon corners in texture pixels, x to the right and y downward.
            var pts = new[] { new Vector2(0, 0), new Vector2(0, 19), new Vector2(5, 14.5f), new Vector2(8.5f, 22),
                new Vector2(11.5f, 20.5f), new Vector2(8, 13.5f), new Vector2(14, 13.5f) };
            bool Inside(float x, float y)                            // even-odd ray cast, y grows downward
            {
                bool inside = false;
                // An edge toggles the state when it straddles y and crosses the ray to the right
                // of x; the straddle test guarantees the two y values differ, so the division
                // never divides by zero.
                for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                    if ((pts[i].y > y) != pts[j].y > y && x < (pts[j].x - pts[i].x) * (y - pts[i].y) / (pts[j].y - pts[i].y) + pts[i].x)
                        inside = !inside;
                return inside;
            }
            var a = new Texture2D(16, 24, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 16; x++)
                {
                    bool fill = Inside(x + 0.5f, y + 0.5f);
                    // An outside pixel with an inside neighbour centre (left, right, up or down)
                    // becomes the one-pixel dark outline.
                    bool rim = !fill && (Inside(x - 0.5f, y + 0.5f) || Inside(x + 1.5f, y + 0.5f) || Inside(x + 0.5f, y - 0.5f) || Inside(x + 0.5f, y + 1.5f));
                    // Texture2D rows start at the bottom, so row y of the top-down polygon is
                    // written to row 23 - y.
                    a.SetPixel(x, 23 - y, fill ? new Color(0.95f, 0.95f, 0.98f, 1f) : rim ? new Color(0.1f, 0.1f, 0.12f, 0.9f) : Color.clear);
                }
            // Uploads the SetPixel changes; without it the texture would not show them.
            a.Apply();
            return a;
        }

        // the transform and its parents are shown (catches a panel that is open but faded to nothing)
        private static bool Visible(Transform t)
        {
            while (t)
            {
                var cg = t.GetComponent<CanvasGroup>();
                // An ancestor with alpha below 0.05 counts as hidden, since CanvasGroup alpha
                // applies to everything beneath it.
                if (cg && cg.alpha < 0.05f) return false;
                t = t.parent;
            }
            return true;
        }

        // window coordinates (top-left origin) to screen points
        private Rect R(float x, float y, float w, float h) => new Rect(origin.x + x * k, origin.y + y * k, w * k, h * k);
        /// <summary>
        /// A negative width or height means the texture's own size.
        /// </summary>
        private void Img(Texture2D t, float x, float y, float w = -1f, float h = -1f)
        {
            if (t) GUI.DrawTexture(R(x, y, w < 0 ? t.width : w, h < 0 ? t.height : h), t);
        }
        private void Part(Texture2D t, float x, float y, float sx, float sy, float sw, float sh, float dw, float dh)
        {
            // Texture coordinates start at the bottom, so a top-down source row sy maps to 1 - (sy
            // + sh) / height; for a 32x64 sheet, sy = 32 and sh = 32 gives v = 0, the lower frame.
            if (t) GUI.DrawTextureWithTexCoords(R(x, y, dw, dh), t, new Rect(sx / t.width, 1f - (sy + sh) / t.height, sw / t.width, sh / t.height));
        }
        private void Text(string s, float x, float y, float w, Color c, int size, TextAnchor al = TextAnchor.UpperLeft)
        {
            // Both styles share size and alignment; the shadow is drawn first, 0.7 window pixels
            // down-right, so the coloured text lands on top.
            txt.fontSize = txtShadow.fontSize = Mathf.RoundToInt(size * k);
            txt.alignment = txtShadow.alignment = al;
            txtShadow.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            txt.normal.textColor = c;
            GUI.Label(new Rect(origin.x + x * k + k * 0.7f, origin.y + y * k + k * 0.7f, w * k, 30f * k), s, txtShadow);
            GUI.Label(new Rect(origin.x + x * k, origin.y + y * k, w * k, 30f * k), s, txt);
        }
        private static void Fill(Rect r, Color c)
        {
            var keep = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = keep;
        }

        private void OnGUI()
        {
            if (!show) return;                                       // outside character select / under the loadout editor
            // Styles are built lazily here because GUI.skin is only usable inside OnGUI.
            if (txt == null) { txt = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, wordWrap = true, clipping = TextClipping.Overflow }; txtShadow = new GUIStyle(txt); }
            float height = Journey.Chosen >= 0 ? 222f : 70f;         // journey window height in window pixels
            // The window fits within 25% of screen width and 80% of its height; at 1920x1080 with
            // height 222, k = min(480/168, 864/222) ≈ 2.86.
            k = Mathf.Min(Screen.width * 0.25f / 168f, Screen.height * 0.80f / height);
            // Centred at 56.5% of the width with its bottom at 84% of the height, but never above
            // 7% from the top.
            origin = new Vector2(Screen.width * 0.565f - 168f * k * 0.5f, Mathf.Max(Screen.height * 0.07f, Screen.height * 0.84f - height * k));
            var list = Journey.Pc;
            // Ceiling division, at least one page so the clamp below always has a valid range even
            // with an empty PC.
            int pagesN = Mathf.Max(1, (list.Count + Journey.BoxSize - 1) / Journey.BoxSize);
            box = Mathf.Clamp(box, 0, pagesN - 1);
            Fill(R(0, 0, 168, height), new Color(0.060f, 0.080f, 0.140f, 0.92f));
            Fill(R(0, 0, 168, 1), new Color(0.45f, 0.75f, 1f)); Fill(R(0, height - 1, 168, 1), new Color(0.45f, 0.75f, 1f));
            Fill(R(0, 0, 1, height), new Color(0.45f, 0.75f, 1f)); Fill(R(167, 0, 1, height), new Color(0.45f, 0.75f, 1f));
            Text("JOURNEY", 0, 2f, 168, Color.white, 10, TextAnchor.UpperCenter);
            var dex = R(128, 2, 36, 10);                             // Pokedex button, brighter on hover
            Fill(dex, new Color(0.85f, 0.15f, 0.15f, dex.Contains(Event.current.mousePosition) ? 1f : 0.8f));
            Text("POKéDEX", 128, 3f, 36, Color.white, 5, TextAnchor.UpperCenter);
            // The invisible button is laid over the filled rectangle drawn above.
            if (GUI.Button(dex, "", GUIStyle.none)) DexUi.Show();
            bool cont = Journey.Chosen >= 0;
            var fresh = R(4, 14, 78, 14);
            var btn = R(86, 14, 78, 14);
            Fill(fresh, !cont ? new Color(0.95f, 0.35f, 0.3f, 0.95f) : new Color(1f, 1f, 1f, 0.08f));
            Fill(btn, cont ? new Color(0.3f, 0.6f, 1f, 0.95f) : new Color(1f, 1f, 1f, list.Count > 0 ? 0.08f : 0.03f));
            Text("FRESH START", 4, 16f, 78, Color.white, 7, TextAnchor.UpperCenter);
            Text("CONTINUE JOURNEY", 86, 16f, 78, list.Count > 0 ? Color.white : new Color(1f, 1f, 1f, 0.35f), 7, TextAnchor.UpperCenter);
            // The click is consumed either way, but it only acts when Continue Journey is
            // currently selected.
            if (GUI.Button(fresh, "", GUIStyle.none) && cont) { Journey.Chosen = -1; PcUi.PlaySfx("pc_ball", 0.6f); }
            if (GUI.Button(btn, "", GUIStyle.none))
            {
                // Selects the first slot of the current page, clamped so a partial last page still
                // gives a valid index.
                if (list.Count == 0) PcUi.PlaySfx("pc_failure", 0.4f);   // locked: nothing stored yet
                else if (!cont) { Journey.Chosen = Mathf.Clamp(box * Journey.BoxSize, 0, list.Count - 1); PcUi.PlaySfx("pc_select", 0.6f); }
            }
            if (!cont)
            {
                Text(list.Count > 0 ? "Professor Oak sends his three starters. Switch to Continue Journey to bring a Pokémon from your PC."
                                    : "Professor Oak sends his three starters. Store Pokémon in a Bill's PC during a run (or win with them in your party) to unlock Continue Journey.",
                    8, 34f, 152, new Color(0.75f, 0.8f, 0.9f), 6);
                DrawCursor(Event.current.mousePosition);
                return;
            }
            // the PC box itself: a wallpaper as the sheet, 6x5 cells 24px apart, page arrows on either side of the label
            int shown = Mathf.Min(Journey.BoxSize, list.Count - box * Journey.BoxSize);
            float left = 4f, top = 40f;
            // The page number picks one of 16 wallpapers; a null lookup falls back to the first.
            Img(PcUi.T("pcwall_" + (box % 16).ToString("00")) ?? PcUi.T("pcwall_00"), left, top);   // box wallpaper
            Text("BOX " + (box + 1), left, top + 5f, 160, new Color(0.20f, 0.20f, 0.25f), 9, TextAnchor.UpperCenter);
            if (pagesN > 1)                                          // page buttons beside the label
            {
                float nudge = Mathf.Sin(Time.unscaledTime * 6f) * 1.2f;
                // Adding pagesN - 1 wraps backwards without a negative remainder: page 0 of 3 goes
                // to page 2.
                if (GUI.Button(R(left + 2, top + 2, 18, 18), "", GUIStyle.none)) { box = (box + pagesN - 1) % pagesN; PcUi.PlaySfx("pc_bag_pocket", 0.6f); }
                if (GUI.Button(R(left + 140, top + 2, 18, 18), "", GUIStyle.none)) { box = (box + 1) % pagesN; PcUi.PlaySfx("pc_bag_pocket", 0.6f); }
                Text("◀", left + 5f - nudge, top + 5f, 12, Color.white, 9);
                Text("▶", left + 146f + nudge, top + 5f, 12, Color.white, 9);
            }
            // Hover is rebuilt on every OnGUI call from the cells under the mouse.
            hover = -1;
            var m = Event.current.mousePosition;
            for (int i = 0; i < shown; i++)
            {
                int idx = box * Journey.BoxSize + i;
                // Six cells per row, 24 window pixels apart; i = 7 gives column 1, row 1, so cx =
                // left + 32 and cy = top + 48.
                float cx = left + 8f + (i % 6) * 24f, cy = top + 24f + (i / 6) * 24f;
                var cell = R(cx, cy, 24, 24);
                if (cell.Contains(m)) { hover = idx; Fill(cell, new Color(1, 1, 1, 0.12f)); var hl = new Color(1f, 1f, 1f, 0.55f + Mathf.Sin(Time.unscaledTime * 6f) * 0.15f); Fill(new Rect(cell.x, cell.y, cell.width, k), hl); Fill(new Rect(cell.x, cell.yMax - k, cell.width, k), hl); Fill(new Rect(cell.x, cell.y, k, cell.height), hl); Fill(new Rect(cell.xMax - k, cell.y, k, cell.height), hl); }
                if (idx == Journey.Chosen) Fill(cell, new Color(1f, 0.85f, 0.3f, 0.35f));   // chosen partner
                var p = list[idx];
                // A non-positive number yields no icon texture, and Part then draws nothing for
                // that cell.
                int n = Species.Dex(p.dex);
                var t = n > 0 ? PcUi.T("pcicon_" + n.ToString("000")) : null;
                // Hovered or chosen icons alternate between the sheet's two 32-pixel frames, each
                // shown for about a sixth of a second.
                bool animate = (hover == idx || idx == Journey.Chosen) && Mathf.Repeat(Time.unscaledTime * 3f, 1f) > 0.5f;
                Part(t, cx - 4, cy - 6, 0, (animate ? 1 : 0) * 32, 32, 32, 32, 32);
                if (p.shiny) Text("<color=#ffd84a>★</color>", cx + 15, cy - 2f, 10, Color.white, 6);     // shiny corner star
                if (GUI.Button(cell, "", GUIStyle.none))
                {
                    Journey.Chosen = idx;
                    PcUi.PlaySfx("pc_select", 0.6f);
                }
                if (idx == Journey.Chosen)                               // the chosen partner gets a pointing hand above its cell
                    Part(PcUi.T("pchand"), cx + 2f, cy - 18f + Mathf.Sin(Time.unscaledTime * 5f) * 1.5f, 0, 0, 32, 32, 32, 32);
            }
            // info panel: species, level, desc
            float info = top + 146f;
            Fill(R(4, info, 160, 34), new Color(1, 1, 1, 0.06f));
            // The info panel shows the chosen partner, otherwise the hovered cell, otherwise the
            // Fresh Start text.
            int shownIdx = Journey.Chosen >= 0 ? Journey.Chosen : hover;
            if (list.Count == 0)
                Text("Your PC is empty. Store Pokémon in a Bill's PC during a run (or win with them in your party) to unlock Continue Journey.", 8, info + 4f, 152, new Color(0.75f, 0.8f, 0.9f), 6);
            else if (shownIdx >= 0 && shownIdx < list.Count)
            {
                var p = list[shownIdx];
                int n = Species.Dex(p.dex);
                var f = n > 0 ? PcUi.T((p.shiny ? "pcshiny_" : "pcfront_") + n.ToString("000")) : null;
                Img(f, 6, info + 1f, 32, 32);
                var e = Pokedex.Get(p.dex);
                string who = (p.shiny ? "<color=#ffd84a>★</color>" : "") + p.dex.ToUpperInvariant();
                // Legendary entries get a lavender name.
                Text(who + "  <color=#9ab>Lv. 5</color>", 42, info + 4f, 120, e != null && e.legendary ? new Color(0.85f, 0.75f, 1f) : Color.white, 9);
                Text(Journey.Chosen >= 0 ? "Your starting partner. Switch to Fresh Start for Oak's starters." : "Click to start the run with it.", 42, info + 18f, 120, new Color(0.7f, 0.8f, 0.95f), 6);
            }
            else Text("Fresh Start: Professor Oak sends his three starters. Click a Pokémon to continue with it instead.", 8, info + 6f, 152, new Color(0.75f, 0.8f, 0.9f), 6);
            // lastHover persists between calls, so the cursor sound plays once on entering a new
            // cell, not every frame.
            if (hover != lastHover) { if (hover >= 0) PcUi.PlaySfx("pc_bag_cursor", 0.25f); lastHover = hover; }
            DrawCursor(m);
            string what = list.Count == 0 ? "" : (Pad.Using ? "RT / LT  choose" : "Click a Pokémon  ·  ◀ ▶ pages");
            // Footer hint, one text line above the window's bottom edge.
            Text(what + (list.Count > 0 ? "   (" + list.Count + " stored)" : ""), 0, height - 9f, 168, new Color(0.6f, 0.65f, 0.75f), 6, TextAnchor.UpperCenter);
        }
        /// <summary>
        /// Stored index of the cell under the mouse, or -1; set only while the box is drawn.
        /// </summary>
        private int hover = -1;
        private int lastHover = -1;
    }
}
