/*
 * Covers two things: wild Pokémon behaviour on the server and the party summary at the end of a
 * run. Roamer turns a wild Pokémon's stock AIs off and drives its input bank itself. It wanders to
 * random points in its grass patch, while timid ones run from the nearest trainer or trainer's
 * Pokémon. It brings strays back to the patch, despawns ones left alone, and hands control back to
 * the AIs once a battle starts. RunEnd must be set up through Init. It remembers the local
 * player's last non-empty party each frame. At game over it files each unsaved member as kept
 * (added to the PC) or lost, then draws that list while the game-end report panel exists.
 */
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Networking;
using BepInEx;
using R2API;
using System.Runtime.CompilerServices;
using R2API.Utils;
using R2API.Networking;

namespace PokeTrainer
{
    // ----- WILD ROAMERS ----------------------------------------------------
    // Server-side only: wild Pokémon wander their grass patch. Timid ones run from a nearby party;
    // a hit, or a party close by while a trainer stands in the patch, starts a battle.
    public class Roamer : MonoBehaviour
    {
        public GrassPatch patch;        // the patch this Pokémon belongs to (it walks within it)
        public bool timid;              // flees on sight instead of fighting
        CharacterMaster master;
        BaseAI[] ais;
        bool battling;
        /// <summary>
        /// −1 marks "no reading yet", so the first tick never counts as a hit.
        /// </summary>
        float lastHealth = -1f;
        /// <summary>Number of enabled roamers.</summary>
        public static int Count;
        Vector3 goal;
        /// <summary>
        /// lonely counts seconds spent with every party beyond DespawnRange.
        /// </summary>
        float pauseUntil, nextGoal, fleeUntil, lonely;
        float nextHome;
        /// <summary>
        /// Proximity starts a battle within NoticeRange × 1.6 = 14.4 units; SpotRange is where
        /// timid ones flee and bold ones stare.
        /// </summary>
        const float NoticeRange = 9f;
        const float SpotRange = 16f;
        const float DespawnRange = 95f;

        public bool Battling { get { return battling; } }

        /// <summary>
        /// Count rises and falls with enabling, so disabled roamers are not counted.
        /// </summary>
        void OnEnable() { Count++; }
        void OnDisable() { Count--; }

        /// <summary>
        /// False for any body without a Roamer, and for roamers already battling.
        /// </summary>
        public static bool IsPeaceful(CharacterBody b)
        {
            Roamer r = b && b.master ? b.master.GetComponent<Roamer>() : null;
            return r && !r.battling;
        }
        public static void Provoke(CharacterBody b)
        {
            Roamer r = b && b.master ? b.master.GetComponent<Roamer>() : null;
            // Starting a battle is server-only; on clients this does nothing.
            if (r && !r.battling && NetworkServer.active) r.StartBattle(b);
        }

        void Start()
        {
            master = GetComponent<CharacterMaster>();
            ais = GetComponents<BaseAI>();
            // Turn the stock AIs off — StartBattle turns them back on.
            foreach (BaseAI a in ais) a.enabled = false;
            PickGoal();
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !master) return;
            CharacterBody body = master.GetBody();
            if (!body || !body.inputBank) return;
            // A roamer 15+ units below its patch is handled at most once every 3 s.
            if (patch && body.footPosition.y < patch.transform.position.y - 15f && Time.time > nextHome)
            {
                nextHome = Time.time + 3f;
                // No ground below at all: remove it; otherwise bring it back to its patch.
                if (!Physics.Raycast(body.corePosition + Vector3.up, Vector3.down, 200f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    Plugin.Log.LogInfo("Wild " + body.GetDisplayName() + " fell out of the world; respawning its patch.");
                    NetworkServer.Destroy(body.gameObject);
                    NetworkServer.Destroy(master.gameObject);
                    return;
                }
                // It lands 0.5 units above the ground at the patch centre and gets a fresh goal so
                // it doesn't walk straight back to where it fell.
                TeleportHelper.TeleportBody(body, Plugin.GroundAt(patch.transform.position) + Vector3.up * 0.5f, false);
                PickGoal();
            }
            // Once battling, the re-enabled stock AIs control it and none of the code below runs,
            // including hit detection.
            if (battling) return;
            HealthComponent hc = body.healthComponent;
            if (!hc || !hc.alive) return;
            CharacterBody threat = null;
            float threatDist = float.MaxValue;
            // The threat is the closest trainer body or active Pokémon body across all parties,
            // measured between core positions.
            foreach (TrainerParty party in TrainerParty.All)
            {
                if (!party) continue;
                foreach (CharacterBody tb in new[] { party.trainer ? party.trainer.GetBody() : null, party.activeMaster ? party.activeMaster.GetBody() : null })
                {
                    if (!tb) continue;
                    float d = (tb.corePosition - body.corePosition).magnitude;
                    if (d < threatDist) { threatDist = d; threat = tb; }
                }
            }
            // A drop of more than 0.5 health since last tick counts as a hit: 100 → 99.4 triggers,
            // 100 → 99.6 does not.
            bool gotHit = lastHealth >= 0f && hc.health < lastHealth - 0.5f;
            lastHealth = hc.health;
            // A nearby party only provokes the roamer while a trainer stands inside its patch; a hit always does.
            bool playerNearby = false;
            if (patch)
            {
                foreach (TrainerParty tp in TrainerParty.All)
                {
                    CharacterBody pb = tp && tp.trainer ? tp.trainer.GetBody() : null;
                    if (!pb) continue;
                    Vector3 d = pb.footPosition - patch.transform.position;
                    d.y = 0f;
                    // Inside the patch means horizontally within GrassPatch.Radius of its centre
                    // and within 6 units vertically.
                    if (d.magnitude < GrassPatch.Radius && Mathf.Abs(pb.footPosition.y - patch.transform.position.y) < 6f)
                    {
                        playerNearby = true;
                        break;
                    }
                }
            }
            // fleeUntil also blocks proximity battles, so a timid roamer gets its 3-second head
            // start before being caught.
            if (gotHit || (playerNearby && threat && threatDist < NoticeRange * 1.6f && Time.time > fleeUntil)) { StartBattle(body); return; }
            // With no parties at all threatDist stays at MaxValue, so the roamer leaves after 12
            // s.
            if (threatDist > DespawnRange) { lonely += Time.fixedDeltaTime; if (lonely > 12f) { Leave(body); return; } }
            else lonely = 0f;

            Vector3 move = Vector3.zero;
            // Wandering uses 35 % of full input; fleeing uses full input, straight away from the
            // threat.
            float speed = 0.35f;
            if (timid && threat && threatDist < SpotRange)
            {
                // The cry plays at most once per 3-second flee window.
                if (fleeUntil < Time.time) { fleeUntil = Time.time + 3f; Cry.Server(body, Cry.Kind.Name, 1f); }
                move = body.corePosition - threat.corePosition;
                speed = 1f;
            }
            else if (Time.time > pauseUntil)
            {
                Vector3 toGoal = goal - body.footPosition;
                toGoal.y = 0f;
                // On reaching within 1 unit of the goal, or after 8 s, it pauses 1–3.5 s and picks
                // a new goal.
                if (toGoal.magnitude < 1f || Time.time > nextGoal) { pauseUntil = Time.time + UnityEngine.Random.Range(1f, 3.5f); PickGoal(); }
                else move = toGoal;
            }
            // While pausing, bold ones turn to face a nearby party.
            else if (threat && threatDist < SpotRange)
            {
                Vector3 look = threat.corePosition - body.corePosition;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f) body.inputBank.aimDirection = look.normalized;
            }
            move.y = 0f;
            // Input is a unit direction times speed, and aim follows movement so the body faces
            // where it walks.
            body.inputBank.moveVector = move.sqrMagnitude > 0.01f ? move.normalized * speed : Vector3.zero;
            if (move.sqrMagnitude > 0.01f) body.inputBank.aimDirection = move.normalized;
            // All four skill buttons are released every tick so a roaming body never attacks.
            body.inputBank.skill1.PushState(false);
            body.inputBank.skill2.PushState(false);
            body.inputBank.skill3.PushState(false);
            body.inputBank.skill4.PushState(false);
        }

        void PickGoal()
        {
            Vector3 center = patch ? patch.transform.position : transform.position;
            // Goals fall within 85 % of the patch radius, or around its own position when it has
            // no patch.
            Vector2 circle = UnityEngine.Random.insideUnitCircle * GrassPatch.Radius * 0.85f;
            goal = center + new Vector3(circle.x, 0f, circle.y);
            nextGoal = Time.time + 8f;
        }

        /// <summary>
        /// Only trainer bodies count here, not their Pokémon; returns null when no trainer has a
        /// body.
        /// </summary>
        static CharacterMaster NearestTrainer(CharacterBody near)
        {
            CharacterMaster best = null;
            float bd = float.MaxValue;
            foreach (TrainerParty p in TrainerParty.All)
            {
                CharacterBody b = p && p.trainer ? p.trainer.GetBody() : null;
                if (!b) continue;
                float d = (b.corePosition - near.corePosition).sqrMagnitude;
                if (d < bd) { bd = d; best = p.trainer; }
            }
            return best;
        }

        void StartBattle(CharacterBody body)
        {
            battling = true;
            // Handing control back to the stock AIs is what makes it fight; its movement input is
            // zeroed so the last wander step does not carry over.
            foreach (BaseAI a in ais) if (a) a.enabled = true;
            body.inputBank.moveVector = Vector3.zero;
            Cry.Server(body, Cry.Kind.Name, 1f);
            MoveFxMsg.PlaySpecial("__appear", "", body);
            Pokedex.WildTag wt = Pokedex.TagOf(master);
            bool shiny = wt != null && wt.shiny;
            // The announced name comes from the body's name token, upper-cased, in gold for
            // shinies and green otherwise.
            string species = Language.GetString(body.baseNameToken);
            Plugin.Say(shiny ? "<color=#ffe066>★ A wild SHINY " + species.ToUpperInvariant() + " appeared!</color>"
                : "<color=#8fd16a>A wild " + species.ToUpperInvariant() + " appeared!</color>");
            // The announcer calls the species out by dex number, and the nearest trainer reacts.
            PokemonVisual pv = body.GetComponent<PokemonVisual>();
            if (pv) Voice.Say("stadium.name." + Species.Dex(pv.SpeciesName), 0.6f, false, NearestTrainer(body));
            Voice.Reply("ash.wild", 0.35f, 1.6f, NearestTrainer(body));
        }

        void Leave(CharacterBody body)
        {
            // Removal from the patch list happens here and again in OnDestroy, so the list is
            // cleaned however the roamer goes away.
            if (patch) patch.roamers.Remove(master);
            if (body) NetworkServer.Destroy(body.gameObject);
            NetworkServer.Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (patch) patch.roamers.Remove(master);
        }
    }

    // ----- AFTER A RUN -------------------------------------------------------
    // When the run ends, every Pokémon your party held is sent to the PC on a win, or listed as lost otherwise.
    public class RunEnd : MonoBehaviour
    {
        /// <summary>
        /// last keeps the most recent non-empty party view, so it survives the trainer's body dying
        /// before game over.
        /// </summary>
        static PartyView last;
        static bool won, haveReport;
        /// <summary>What this run kept / what went with it — shown once, on the game-over screen.</summary>
        static readonly List<Journey.Saved> kept = new List<Journey.Saved>(), lost = new List<Journey.Saved>();

        public static void Init()
        {
            Plugin.Instance.gameObject.AddComponent<RunEnd>();
            // Each new run clears the previous run's party and report.
            Run.onRunStartGlobal += _ => { last = null; haveReport = false; kept.Clear(); lost.Clear(); };
            Run.onClientGameOverGlobal += (run, report) => OnGameOver(report);
        }

        void Update()
        {
            if (!Run.instance) return;
            CharacterBody b = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Only a local trainer body with a known, non-empty party view updates last.
            if (b && TrainerSurvivor.IsTrainerBody(b) && PartyView.ByTrainer.TryGetValue(b.netId, out PartyView pv) && pv != null && pv.members.Count > 0) last = pv;
        }

        static void OnGameOver(RunReport report)
        {
            // Handles one report per run, and nothing if no party was ever seen.
            if (last == null || haveReport) return;
            haveReport = true;
            won = report != null && report.gameEnding && report.gameEnding.isWin;
            foreach (PartyView.Slot s in last.members)
            {
                // Empty slots and unknown species are skipped; members with saved set are neither
                // kept nor lost.
                if (s == null || String.IsNullOrEmpty(s.dex) || Pokedex.Get(s.dex) == null) continue;
                if (!s.saved)
                {
                    if (won)
                    {
                        kept.Add(new Journey.Saved { dex = s.dex, shiny = s.shiny });
                        // On a win each kept member is also added to the PC on this machine.
                        Journey.ApplyLocal(PcSaveMsg.Op.Add, s.dex, s.shiny, "");
                    }
                    else lost.Add(new Journey.Saved { dex = s.dex, shiny = s.shiny });
                }
            }
        }

        // ----- THE BILL'S PC, AFTER A RUN: winning keeps the party, losing lost it -----
        // Runs on every player's machine, shown only while the game-over screen is up.
        GUIStyle txt;
        void OnGUI()
        {
            // Shows nothing when both lists are empty; only the list matching the result is drawn.
            if (!haveReport || (kept.Count == 0 && lost.Count == 0)) return;
            if (!UnityEngine.Object.FindObjectOfType<RoR2.UI.GameEndReportPanelController>()) return;
            if (txt == null) txt = new GUIStyle(GUI.skin.label) { richText = true, fontStyle = FontStyle.Bold, wordWrap = true };
            // Scale is 1.5 at 1080 pixels tall and 3 at 2160.
            float s = Screen.height / 1080f * 1.5f;
            List<Journey.Saved> list = won ? kept : lost;
            // 44 units of header plus 26 per row of six icons: 7 entries need 2 rows, so the
            // height is 96 × s.
            float w = 176f * s, h = (44f + Mathf.CeilToInt(list.Count / 6f) * 26f) * s;
            Rect r = new Rect(16f * Screen.height / 1080f, 16f * Screen.height / 1080f, w, h);
            Color oldC = GUI.color;
            GUI.color = new Color(0.06f, 0.08f, 0.14f, 0.94f); GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = won ? new Color(0.5f, 0.9f, 0.6f) : new Color(1f, 0.45f, 0.4f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), Texture2D.whiteTexture);
            GUI.color = oldC;
            txt.fontSize = Mathf.RoundToInt(9f * s); txt.alignment = TextAnchor.UpperCenter;
            txt.normal.textColor = Color.white;
            GUI.Label(new Rect(r.x, r.y + 3f * s, r.width, 14f * s), won ? "YOUR PARTY MADE IT HOME!" : "YOUR PARTY SCATTERED...", txt);
            txt.fontSize = Mathf.RoundToInt(6f * s); txt.normal.textColor = new Color(0.75f, 0.8f, 0.9f);
            GUI.Label(new Rect(r.x + 6f * s, r.y + 16f * s, r.width - 12f * s, 22f * s),
                won ? "These Pokémon were sent to your PC. You can start your next run with any of them."
                    : "Only Pokémon stored in a Bill's PC are safe. These ones were in your party and are gone.", txt);
            for (int i = 0; i < list.Count; i++)
            {
                int dex = Species.Dex(list[i].dex);
                Texture2D tex = dex > 0 ? PcUi.T("pcicon_" + dex.ToString("000")) : null;
                // A missing icon is skipped but keeps its grid slot, since i still counts it.
                if (!tex) continue;
                // Six columns 27 units apart, rows 26 units apart, below the header.
                Rect rr = new Rect(r.x + (8 + (i % 6) * 27) * s, r.y + (40 + (i / 6) * 26) * s, 32f * s, 32f * s);
                // Lost ones fade; the kept ones animate.
                if (!won) GUI.color = new Color(1f, 1f, 1f, 0.45f);
                // Kept icons alternate between the two halves of the sheet about three times a
                // second, offset by 0.3 per icon so they don't flap in step; lost icons stay on
                // the half from v 0.5 at 45 % opacity.
                int frame = won && Mathf.Repeat(Time.unscaledTime * 3f + i * 0.3f, 1f) > 0.5f ? 1 : 0;
                GUI.DrawTextureWithTexCoords(rr, tex, new Rect(0f, frame == 1 ? 0f : 0.5f, 1f, 0.5f));
                GUI.color = oldC;
            }
        }
    }
}
