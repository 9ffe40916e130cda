/*
 * Builds networked interactable prefabs at load time from Unity primitives, bundle visuals and a
 * procedural texture: mart stands, a healing center, starter, caught, legend and master balls, a
 * safari gate and a PC, plus spawn cards for the ones the director places. Init must run first,
 * because it fills the public prefab fields, the private cards and centerFoot, which all later
 * placement code reads. On each populated stage the server's OnPostPopulateScene gets random
 * ground positions through Spawn. It scores them with FitsCenter, Roominess, BestFacing and
 * SafeGround raycasts against the world layer, then spawns the center, the PC beside it and a row
 * of mart stands.
 */
using R2API;
using RoR2;
using RoR2.Navigation;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // world interactables you can buy stuff from
    public static class Interactables
    {
        /// <summary>
        /// One prefab per Products entry at the same index. Only index 0 gets the clerk and is
        /// placed through the spawn card; the others are lined up beside it at runtime.
        /// </summary>
        public static GameObject[] MartPrefabs;
        public static GameObject[] StarterBallPrefabs;
        public static GameObject CenterPrefab, PcPrefab;
        private static Bounds centerFoot;                // approximate mesh footprint for terrain fit
        /// <summary>
        /// Built once in Init. The center and safari cards use the Golem hull and skip floor
        /// orientation; the others use the Human hull.
        /// </summary>
        private static InteractableSpawnCard martCard, centerCard, legendCard, pcCard, masterCard, safariCard;
        public static GameObject SafariGatePrefab;

        /// <summary>
        /// baseCost is not the shown price: SetupMart passes it through the run's difficulty
        /// scaling and writes the result to the stand's PurchaseInteraction.
        /// </summary>
        public struct Product { public string name; public ItemDef item; public int count; public int baseCost; };
        public static Product[] Products;

        public static GameObject MasterSpotPrefab;   // the Master Ball's on a podium
        public static GameObject CaughtBallPrefab;   // a ball holding a caught Pokemon
        public static GameObject LegendBallPrefab;   // a legendary's ball

        /// <summary>
        /// Shared by every Text3D label, created on the first call that finds a font and reused
        /// afterwards.
        /// </summary>
        private static Material textMat;

        /// <summary>
        /// Order matters: Products must exist before the mart loop sizes MartPrefabs, and
        /// centerFoot is measured here from the building bundle before any placement code reads it.
        /// </summary>
        public static void Init()
        {
            // three ball sizes
            Products = new[] {
                new Product { name = "3 Poke Balls",  item = TrainerItems.PokeBall,  count = 3, baseCost = 15 },
                new Product { name = "2 Great Balls", item = TrainerItems.GreatBall, count = 2, baseCost = 25 },
                new Product { name = "Ultra Ball",    item = TrainerItems.UltraBall, count = 1, baseCost = 30 },
            };

            // MartPrefabs has the same length as Products, so MartTerminal.product can index both
            // arrays.
            MartPrefabs = new GameObject[Products.Length];
            for (int i = 0; i < Products.Length; i++)
            {
                // Each stand gets its own context token, e.g. i = 1 gives the token ending in _1
                // with the text "Buy 2 Great Balls".
                string ctx = "POKETRAINER_MART_CONTEXT_" + i;
                LanguageAPI.Add(ctx, "Buy " + Products[i].name);
                // little sales pad with a ball on it
                MartPrefabs[i] = Make("PokeTrainerMart" + i, PrimitiveType.Cylinder,
                    new Vector3(1.2f, 0.55f, 1.2f), new Color(0.92f, 0.94f, 0.98f),
                    "POKETRAINER_MART_NAME", ctx);
                // The blue plate's collider is removed, so only the Solid box below blocks
                // movement. At y 1.1 it sits on top of the pad: a cylinder with y scale 0.55,
                // lifted by Make, spans 0 to 1.1.
                var plate = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(plate.GetComponent<Collider>());
                plate.GetComponent<MeshRenderer>().sharedMaterial = Assets.Mat(new Color(0.2f, 0.45f, 1f));
                plate.transform.SetParent(MartPrefabs[i].transform, false);
                plate.transform.localScale = new Vector3(1.28f, 0.08f, 1.28f);
                plate.transform.localPosition = new Vector3(0, 1.1f, 0);
                // The ball visual index is the product index, so each stand shows the ball it
                // sells; MartSpin bobs and turns it.
                var ball = Assets.MakeBallVisual(i, 0.7f);
                if (ball)
                {
                    ball.transform.SetParent(MartPrefabs[i].transform, false);
                    ball.transform.localPosition = new Vector3(0, 1.75f, 0);
                    ball.AddComponent<MartSpin>();
                }
                // A 1 by 1.1 by 1 box centred at 0.55 covers the pad from the ground to its top at
                // 1.1, because the visual parts carry no colliders.
                Solid(MartPrefabs[i], new Vector3(0, 0.55f, 0), new Vector3(1f, 1.1f, 1f));
                // SetupMart reads this index to look up baseCost once the stand is in a run.
                var th = MartPrefabs[i].AddComponent<MartTerminal>();
                th.product = i;

                // first sign gets the clerk
                if (i == 0)
                {
                    // The clerk is scaled with the configured TrainerSize, set 1.6 units to the
                    // side, and given its own 1.7-tall collider box so players can't walk through
                    // it.
                    var clerk = Assets.BundleVisual("martclerk", 1.7f * Plugin.TrainerSize.Value);
                    if (clerk)
                    {
                        Assets.RelaxArms(clerk);
                        clerk.transform.SetParent(MartPrefabs[i].transform, false);
                        clerk.transform.localPosition = new Vector3(-1.6f, 0, 0);
                        Solid(MartPrefabs[i], new Vector3(-1.6f, 0.85f, 0), new Vector3(0.7f, 1.7f, 0.7f));
                    }
                }
            }

            // the center: a nurse behind the counter and an 8-bit building behind her
            CenterPrefab = Make("PokeTrainerCenter", PrimitiveType.Capsule,
                new Vector3(3f, 2.5f, 3f), new Color(1f, 0.45f, 0.55f),
                "POKETRAINER_CENTER_NAME", "POKETRAINER_CENTER_CONTEXT", "RoR2/Base/ShrineHealing/ShrineHealing.prefab");
            // The healing behaviour lives in the PokemonCenter component; the capsule from Make
            // only serves as its interaction shape.
            CenterPrefab.AddComponent<PokemonCenter>();
            // The nurse becomes the visible front of the center. When her bundle is missing, the
            // capsule and the cloned shrine visual stay shown instead.
            var nurse = Assets.BundleVisual("nurse", 1.7f * Plugin.TrainerSize.Value);
            if (nurse)
            {
                Assets.RelaxArms(nurse);
                nurse.transform.SetParent(CenterPrefab.transform, false);
                Solid(CenterPrefab, new Vector3(0, 0.85f, 0), new Vector3(0.7f, 1.7f, 0.7f));
                // hide the pink capsule Model and the building so the glow is only on the nurse
                foreach (var r in CenterPrefab.transform.Find("Model").GetComponentsInChildren<Renderer>())
                    r.enabled = false;
                // Only direct children are scanned here, so any child whose name ends in Visual is
                // switched off, leaving the nurse as the only visible part at the counter.
                foreach (Transform ch in CenterPrefab.transform)
                    if (ch.name.EndsWith("Visual")) ch.gameObject.SetActive(false);
                // The outline is moved to the nurse's first renderer, since the Model renderers it
                // pointed at are now disabled.
                var hh = CenterPrefab.GetComponent<Highlight>();
                var nr = nurse.GetComponentInChildren<Renderer>();
                if (hh && nr) hh.targetRenderer = nr;
            }
            // the building behind the counter, two-sided
            var bld = Assets.BundleVisual("pokemoncenter", 4.8f);
            if (bld)
            {
                bld.transform.SetParent(CenterPrefab.transform, false);
                bld.transform.localPosition = new Vector3(0, -0.5f, -4.2f);
                Assets.DoubleSided(bld);
                // footprint in the center's own coords + a stand-in core volume behind it
                bool gotBounds = false;
                // The bounds are built from mesh corners in the center root's local space, so
                // FitsCenter can rotate them with any yaw it tries.
                Bounds b = new Bounds();
                // Combining world-to-center with each mesh's local-to-world maps mesh space
                // straight into center space, however deeply the mesh is nested in the bundle.
                var w2l = CenterPrefab.transform.worldToLocalMatrix;
                foreach (var mf in bld.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (!mf.sharedMesh) continue;
                    var fb = mf.sharedMesh.bounds;
                    var m = w2l * mf.transform.localToWorldMatrix;
                    // The three low bits pick the sign per axis; e.g. corner 5 (binary 101) gives
                    // x +1, y -1, z +1.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 p = fb.center + Vector3.Scale(fb.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        Vector3 lp = m.MultiplyPoint3x4(p);
                        // The first corner seeds a zero-size box at its own spot. Encapsulating
                        // into a default Bounds would always pull in the origin.
                        if (!gotBounds) { b = new Bounds(lp, Vector3.zero); gotBounds = true; }
                        else b.Encapsulate(lp);
                    }
                }
                if (gotBounds)
                {
                    // When no mesh was found, centerFoot keeps zero size. FitsCenter then accepts
                    // every spot, and Roominess falls back to a reach of 10.
                    centerFoot = b;
                    // The cube keeps its collider on the world layer, so world-mask queries such
                    // as SafeGround's probes treat the building as solid.
                    var core = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    core.name = "CenterCore";
                    core.layer = LayerIndex.world.intVal;                                // so terrain overlaps see it
                    core.GetComponent<MeshRenderer>().sharedMaterial = Assets.Mat(new Color(0.93f, 0.92f, 0.95f));
                    core.transform.SetParent(CenterPrefab.transform, false);
                    // Example: bounds centred at (0, 2, -4) with size (6, 4, 5) put the core at
                    // (0, 1.6, -4.85) with scale (4.8, 2.8, 3.1), slightly inside the mesh.
                    core.transform.localPosition = b.center - Vector3.up * b.size.y * 0.1f - Vector3.forward * b.size.z * 0.17f;
                    core.transform.localRotation = Quaternion.identity;
                    core.transform.localScale = new Vector3(b.size.x * 0.8f, b.size.y * 0.7f, b.size.z * 0.62f);

                    // warm light spilling out its doors, red light from its sign
                    var dl = new GameObject("DoorLight");
                    dl.transform.SetParent(CenterPrefab.transform, false);
                    // The door light sits 0.8 past the front face (b.max.z), at 30% of the
                    // building's height.
                    dl.transform.localPosition = new Vector3(0, b.size.y * 0.3f, b.max.z + 0.8f);
                    var lt = dl.AddComponent<Light>();
                    lt.type = LightType.Point; lt.color = new Color(1f, 0.86f, 0.7f); lt.range = 7f; lt.intensity = 1.6f;
                    var sl = new GameObject("SignLight");
                    sl.transform.SetParent(CenterPrefab.transform, false);
                    sl.transform.localPosition = new Vector3(0, b.max.y - b.size.y * 0.15f, b.max.z + 1.2f);
                    var sgl = sl.AddComponent<Light>();
                    sgl.type = LightType.Point; sgl.color = new Color(1f, 0.55f, 0.6f); sgl.range = 6f; sgl.intensity = 1.4f;
                }
            }

            // starter balls: one per starter
            StarterBallPrefabs = new GameObject[Pokedex.Starters.Length];
            // One free ball per starter; StarterBall.starter holds the index into
            // Pokedex.Starters.
            for (int s = 0; s < Pokedex.Starters.Length; s++)
            {
                // E.g. s = 0 registers the token ending in _0 as "Choose " followed by the first
                // starter's name.
                string ctx = "POKETRAINER_STARTER_CONTEXT_" + s;
                LanguageAPI.Add(ctx, "Choose " + Pokedex.Starters[s]);
                StarterBallPrefabs[s] = Make("PokeTrainerStarterBall" + s, PrimitiveType.Sphere,
                    Vector3.one * 0.9f, Assets.BallColor(0), "POKETRAINER_STARTER_NAME", ctx);
                // CostTypeIndex.None makes choosing free; Make sets every prefab to Money with
                // cost 0 first.
                StarterBallPrefabs[s].GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
                StarterBallPrefabs[s].AddComponent<StarterBall>().starter = s;
                // hide the grey sphere Model, a Poke Ball stands in for it
                if (Assets.BallPrefab(0))
                {
                    // Lifted by half its 0.9 size, so the ball rests on the ground.
                    var v = Assets.MakeBallVisual(0, 0.9f);
                    v.transform.SetParent(StarterBallPrefabs[s].transform, false);
                    v.transform.localPosition = Vector3.up * 0.45f;
                    // Only the renderer is turned off. The hidden sphere's collider and
                    // EntityLocator stay, so interaction still works through the Model.
                    StarterBallPrefabs[s].transform.Find("Model").GetComponent<MeshRenderer>().enabled = false;
                }
            }

            // caught balls
            LanguageAPI.Add("POKETRAINER_CAUGHT_NAME", "Poke Ball");
            LanguageAPI.Add("POKETRAINER_CAUGHT_CONTEXT", "Pick up your Pokemon");
            // Picking up a caught ball is free, just like the starter balls.
            CaughtBallPrefab = Make("PokeTrainerCaughtBall", PrimitiveType.Sphere, Vector3.one * 0.8f,
                Assets.BallColor(0), "POKETRAINER_CAUGHT_NAME", "POKETRAINER_CAUGHT_CONTEXT");
            CaughtBallPrefab.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
            CaughtBallPrefab.AddComponent<CaughtBall>();
            if (Assets.BallPrefab(0))
            {
                var cv = Assets.MakeBallVisual(0, 0.6f);
                cv.transform.SetParent(CaughtBallPrefab.transform, false);
                cv.transform.localPosition = Vector3.up * 0.3f;
                CaughtBallPrefab.transform.Find("Model").GetComponent<MeshRenderer>().enabled = false;
            }
            // MasterGlint is added here as well as on the master spot.
            CaughtBallPrefab.AddComponent<MasterGlint>();

            // the legend ball: a purple-tinted Ultra Ball with a glow
            LanguageAPI.Add("POKETRAINER_LEGEND_NAME", "A Strange Poke Ball");
            LanguageAPI.Add("POKETRAINER_LEGEND_CONTEXT", "Open the ball");
            // The purple colour only shows on the placeholder sphere if the Ultra Ball visual
            // (index 2) is missing.
            LegendBallPrefab = Make("PokeTrainerLegendBall", PrimitiveType.Sphere, Vector3.one * 0.8f,
                new Color(0.55f, 0.25f, 0.85f), "POKETRAINER_LEGEND_NAME", "POKETRAINER_LEGEND_CONTEXT");
            LegendBallPrefab.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
            LegendBallPrefab.AddComponent<LegendBall>();
            if (Assets.BallPrefab(2))
            {
                var lv = Assets.MakeBallVisual(2, 0.8f);
                lv.name = "BallVisual";
                // Renderer.materials returns per-renderer copies, so the tint touches only this
                // visual. A 65% blend takes white to about (0.71, 0.48, 0.94).
                foreach (var rr in lv.GetComponentsInChildren<Renderer>(true))
                    foreach (var mm in rr.materials)
                        mm.color = Color.Lerp(mm.color, new Color(0.55f, 0.2f, 0.9f), 0.65f);
                lv.transform.SetParent(LegendBallPrefab.transform, false);
                lv.transform.localPosition = Vector3.up * 0.8f;
                LegendBallPrefab.transform.Find("Model").GetComponent<MeshRenderer>().enabled = false;
            }
            // The point light is added whether or not the ball visual loaded.
            var glow = new GameObject("Glow");
            glow.transform.SetParent(LegendBallPrefab.transform, false);
            glow.transform.localPosition = Vector3.up * 0.9f;
            var lightc = glow.AddComponent<Light>();
            lightc.type = LightType.Point; lightc.color = new Color(0.7f, 0.4f, 1f); lightc.range = 9f; lightc.intensity = 3f;
            LegendBallPrefab.AddComponent<LegendGlint>();
            // The legend card uses the Human hull; SpawnLegendBall places it through Spawn.
            legendCard = MakeCard(LegendBallPrefab, HullClassification.Human);

            // the Master Ball, resting on its podium
            LanguageAPI.Add("POKETRAINER_MASTER_NAME", "Master Ball");
            LanguageAPI.Add("POKETRAINER_MASTER_CONTEXT", "Pick up the Master Ball");
            // The sphere is tinted with ball colour 3 so a recognisable ball still shows when the
            // model can't be built.
            MasterSpotPrefab = Make("PokeTrainerMasterSpot", PrimitiveType.Sphere, Vector3.one * 0.7f,
                Assets.BallColor(3), "POKETRAINER_MASTER_NAME", "POKETRAINER_MASTER_CONTEXT");
            MasterSpotPrefab.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
            MasterSpotPrefab.AddComponent<MasterSpot>();
            // actual Master Ball model instead of the recolored grey sphere
            var mb = Assets.MakeBallVisual(3, 0.55f);
            if (mb)
            {
                mb.name = "BallVisual";
                mb.transform.SetParent(MasterSpotPrefab.transform, false);
                mb.transform.localPosition = Vector3.up * 0.3f;
                MasterSpotPrefab.transform.Find("Model").GetComponent<MeshRenderer>().enabled = false;
            }
            MasterSpotPrefab.AddComponent<MasterGlint>();
            // PillarOnStart is added to every spawned Master Ball spot.
            MasterSpotPrefab.AddComponent<MoveFx.PillarOnStart>();
            masterCard = MakeCard(MasterSpotPrefab, HullClassification.Human);

            // the Safari Zone gate
            LanguageAPI.Add("POKETRAINER_SAFARI_NAME", "Safari Zone Gate");
            LanguageAPI.Add("POKETRAINER_SAFARI_CONTEXT", "Enter the Safari Zone");
            // The cube only gives the interaction collider; its renderer is hidden, and
            // BuildSafariGate adds the visible building.
            SafariGatePrefab = Make("PokeTrainerSafariGate", PrimitiveType.Cube, new Vector3(3.4f, 3.2f, 1.4f),
                new Color(0.55f, 0.4f, 0.22f), "POKETRAINER_SAFARI_NAME", "POKETRAINER_SAFARI_CONTEXT");
            SafariGatePrefab.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
            SafariGatePrefab.transform.Find("Model").GetComponent<MeshRenderer>().enabled = false;
            BuildSafariGate(SafariGatePrefab);
            SafariGatePrefab.AddComponent<SafariGate>();
            // The Golem hull asks the director for a node with room for a large body, and turning
            // off floor orientation keeps the gate vertical on slopes.
            safariCard = MakeCard(SafariGatePrefab, HullClassification.Golem);
            safariCard.orientToFloor = false;

            // the PC
            LanguageAPI.Add("POKETRAINER_PC_NAME", "Bill's PC");
            LanguageAPI.Add("POKETRAINER_PC_CONTEXT", "Access the PC");
            // As with the gate, the cube's renderer is hidden and BuildPc supplies the look, while
            // the cube's collider stays the interaction shape.
            PcPrefab = Make("PokeTrainerPc", PrimitiveType.Cube,
                new Vector3(1.9f, 2.1f, 1.4f), new Color(0.75f, 0.78f, 0.85f),
                "POKETRAINER_PC_NAME", "POKETRAINER_PC_CONTEXT");
            PcPrefab.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
            PcPrefab.transform.Find("Model").GetComponent<MeshRenderer>().enabled = false;
            BuildPc(PcPrefab);
            // solid desk so you can stand behind the screen, visuals have no colliders
            Solid(PcPrefab, new Vector3(0, 0.8f, -0.05f), new Vector3(1.45f, 1.6f, 0.75f));
            PcPrefab.AddComponent<PcTerminal>();
            // pcCard is only used when the PC can't be placed beside the center, or when there is
            // no center.
            pcCard = MakeCard(PcPrefab, HullClassification.Human);

            // Only stand 0 goes through the director; the other stands are set beside it by
            // OnPostPopulateScene.
            martCard = MakeCard(MartPrefabs[0], HullClassification.Human);
            // The Golem hull makes the director pick nodes with large-body clearance; FitsCenter
            // then checks the actual footprint.
            centerCard = MakeCard(CenterPrefab, HullClassification.Golem);
            // keep the building upright
            centerCard.orientToFloor = false;

            // The prefabs store only token strings, so these shared name tokens can be registered
            // after the prefabs are built.
            LanguageAPI.Add("POKETRAINER_MART_NAME", "Poke Mart");
            LanguageAPI.Add("POKETRAINER_CENTER_NAME", "Pokemon Center");
            LanguageAPI.Add("POKETRAINER_CENTER_CONTEXT", "Heal your party");
            LanguageAPI.Add("POKETRAINER_STARTER_NAME", "Oak's Poke Ball");
        }

        // ---------------- PC art ----------------

        public static GameObject Part(GameObject parent, PrimitiveType t, Vector3 pos, Vector3 size, Material m, Vector3 euler = default)
        {
            // Decorative piece: its collider is destroyed, so it blocks nothing and is invisible
            // to world-layer raycasts.
            var g = GameObject.CreatePrimitive(t);
            UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.transform.localRotation = Quaternion.Euler(euler);
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            return g;
        }

        /// <summary>
        /// Emissive material on the Assets base material. A null texture gives a plain emissive
        /// colour, used for the LED, the lantern boxes and the glass.
        /// </summary>
        public static Material Glow(Texture2D tex, Color em, float power)
        {
            var m = Assets.Mat(Color.white);
            if (tex)
            {
                m.SetTexture("_MainTex", tex);
                m.SetTexture("_EmTex", tex);
            }
            m.SetColor("_EmColor", em);
            m.SetFloat("_EmPower", power);
            // Cull 0 is Unity's CullMode.Off, so both faces render; this is why the screen quad
            // shows from either side.
            m.SetFloat("_Cull", 0f);
            return m;
        }

        // the PC's screen: a blue display with a header strip and a Poke Ball in the middle.
        // Pixel rows count from the bottom; rows 8-19 are the header strip.
        private static Texture2D PcScreenTex()
        {
            // A 128 by 96 texture with bilinear filtering and clamped edges, so the border pixels
            // don't wrap onto the opposite side.
            const int w = 128, h = 96;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[w * h];
            // Ball centre at (64, 53.76). With radius 27 the ball covers rows about 27 to 81,
            // clear of the header strip in rows 8 to 19.
            var c = new Vector2(w * 0.5f, h * 0.56f);
            const float R = 27f;                        // ball radius
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float gy = y / (float)h;
                    // Gradient from dark blue at the bottom row to light blue at the top.
                    Color col = Color.Lerp(new Color(0.08f, 0.25f, 0.75f), new Color(0.35f, 0.68f, 1f), gy);
                    // Every third row is darkened by 12%, before the bezel, header and ball
                    // overwrite it.
                    if (y % 3 == 0) col *= 0.88f;       // scanlines
                    // bezel border, header strip, display window
                    if (x < 3 || x >= w - 3 || y < 3 || y >= h - 3) col = new Color(0.9f, 0.95f, 1f);
                    // The header strip is inset 8 pixels from the sides; the three dark blocks in
                    // rows 12 to 15 stand in for text.
                    if (y >= 8 && y < 20 && x >= 8 && x < w - 8)
                    {
                        col = new Color(0.95f, 0.97f, 1f);
                        if (y >= 12 && y < 16 && ((x >= 14 && x < 44) || (x >= 52 && x < 76) || (x >= 86 && x < 112)))
                            col = new Color(0.25f, 0.3f, 0.45f);   // fake text lines
                    }
                    // Each pixel is sampled at its centre (x + 0.5, y + 0.5), so the circle is
                    // symmetric about c.
                    var d = new Vector2(x + 0.5f, y + 0.5f) - c;
                    float dist = d.magnitude;
                    if (dist < R)
                    {
                        // Later tests override earlier ones: the ring is 24 to 27 pixels out, the
                        // band is within 3 rows of the centre, and red is drawn above the centre,
                        // white below.
                        if (dist > R - 3f) col = new Color(0.12f, 0.12f, 0.15f);   // ball outline
                        else if (Mathf.Abs(d.y) < 3f) col = new Color(0.12f, 0.12f, 0.15f);
                        else col = d.y > 0 ? new Color(0.95f, 0.22f, 0.2f) : new Color(0.97f, 0.97f, 0.97f); // top red, bottom white
                        // The 6-pixel white button sits inside a dark ring out to 9 pixels, drawn
                        // over the band.
                        if (dist < 9f) col = new Color(0.12f, 0.12f, 0.15f);       // button ring
                        if (dist < 6f) col = new Color(0.98f, 0.98f, 0.98f);       // button center
                        // The highlight is a 4-pixel circle centred 12 left and 14 up from the
                        // ball's centre, restricted to the upper-left quadrant.
                        if (d.y > 8f && d.x < -6f && (d - new Vector2(-12f, 14f)).magnitude < 4f)
                            col = new Color(1f, 0.75f, 0.72f);                      // a highlight, sparkly
                    }
                    // Row-major from the bottom row up, the order Texture2D.SetPixels expects.
                    px[y * w + x] = col;
                }
            // Apply uploads the pixel array; without it the texture stays blank on the GPU.
            t.SetPixels(px); t.Apply();
            return t;
        }

        // the PC: a base unit, a monitor with a glowing screen and a keyboard
        private static void BuildPc(GameObject root)
        {
            // Each Assets.Mat call yields the material used by all parts given that colour below.
            var grey = Assets.Mat(new Color(0.9f, 0.92f, 0.97f));     // white casing, a bit of blue in it
            var blue = Assets.Mat(new Color(0.2f, 0.45f, 1f));        // that blue stripe
            var dark = Assets.Mat(new Color(0.72f, 0.76f, 0.84f));    // keyboard deck
            var ivory = Assets.Mat(new Color(0.87f, 0.85f, 0.78f));   // monitor body
            var ivoryD = Assets.Mat(new Color(0.7f, 0.68f, 0.62f));   // stand
            var keyMat = Assets.Mat(new Color(0.55f, 0.55f, 0.52f));  // keys
            var black = Assets.Mat(new Color(0.12f, 0.13f, 0.16f));   // screen bezel, vent slits

            // base unit on the desk: white body, blue bottom band, blue front stripe
            Part(root, PrimitiveType.Cube, new Vector3(0, 0.43f, 0), new Vector3(1.6f, 0.86f, 0.85f), grey);
            // Two blue bands at heights 0.72 and 0.08 are made 0.02 wider than the body so they
            // show around it.
            Part(root, PrimitiveType.Cube, new Vector3(0, 0.72f, 0), new Vector3(1.62f, 0.07f, 0.87f), blue);
            Part(root, PrimitiveType.Cube, new Vector3(0, 0.08f, 0), new Vector3(1.62f, 0.12f, 0.87f), blue);
            Part(root, PrimitiveType.Cube, new Vector3(0, 0.4f, 0.425f), new Vector3(1.3f, 0.42f, 0.02f), dark);
            // The badge sits at z 0.47, just in front of the dark front panel at 0.425.
            var poke = Assets.MakeBallVisual(0, 0.26f); // Poke Ball badge on the front
            if (poke)
            {
                poke.transform.SetParent(root.transform, false);
                poke.transform.localPosition = new Vector3(0, 0.4f, 0.47f);
            }

            // monitor, tilted toward the player
            var mon = new GameObject("Monitor");
            // All monitor parts are children of this node, so the -4 degree tilt applies to them
            // together.
            mon.transform.SetParent(root.transform, false);
            mon.transform.localPosition = new Vector3(0, 0.88f, -0.1f);
            mon.transform.localRotation = Quaternion.Euler(-4f, 0, 0);
            Part(mon, PrimitiveType.Cube, new Vector3(0, 0.08f, 0.05f), new Vector3(0.5f, 0.1f, 0.4f), ivoryD); // stand neck
            // The cabinet is kept because the Highlight outline is pointed at it at the end.
            var cabinet = Part(mon, PrimitiveType.Cube, new Vector3(0, 0.5f, 0.02f), new Vector3(1f, 0.78f, 0.6f), ivory);
            Part(mon, PrimitiveType.Cube, new Vector3(0, 0.48f, -0.4f), new Vector3(0.72f, 0.58f, 0.36f), ivory); // drive back
            Part(mon, PrimitiveType.Cube, new Vector3(0, 0.52f, 0.315f), new Vector3(0.86f, 0.64f, 0.02f), black); // bezel
            // The quad is turned 180 degrees about y so its face points the same way as the
            // keyboard and badge; emission power 1.3 is the base that PcGlow pulses.
            var scr = Part(mon, PrimitiveType.Quad, new Vector3(0, 0.53f, 0.33f), new Vector3(0.8f, 0.58f, 1f),
                Glow(PcScreenTex(), Color.white, 1.3f), new Vector3(0, 180f, 0));
            // PcGlow looks up the path Monitor/Screen; renaming this or the Monitor node stops the
            // flicker on the screen.
            scr.name = "Screen";
            // power LED and off-switch tray along the right edge
            Part(mon, PrimitiveType.Cube, new Vector3(0.4f, 0.16f, 0.33f), new Vector3(0.05f, 0.03f, 0.02f),
                Glow(null, new Color(0.3f, 1f, 0.4f), 3f));
            Part(mon, PrimitiveType.Cube, new Vector3(-0.25f, 0.16f, 0.33f), new Vector3(0.3f, 0.025f, 0.02f), black);

            // keyboard deck: white tray with four rows of dark keys
            var kb = new GameObject("Keyboard");
            kb.transform.SetParent(root.transform, false);
            kb.transform.localPosition = new Vector3(0, 0.9f, 0.26f);
            kb.transform.localRotation = Quaternion.Euler(6f, 0, 0);
            Part(kb, PrimitiveType.Cube, Vector3.zero, new Vector3(0.82f, 0.04f, 0.26f), ivory);
            // Four key rows at z -0.09, -0.03, 0.03 and 0.09, 0.025 above the tray.
            for (int i = 0; i < 4; i++)
                Part(kb, PrimitiveType.Cube, new Vector3(0, 0.025f, -0.09f + i * 0.06f), new Vector3(0.74f, 0.015f, 0.04f), keyMat);

            // a light so the glow lands on props around it
            var lg = new GameObject("ScreenLight");
            lg.transform.SetParent(root.transform, false);
            lg.transform.localPosition = new Vector3(0, 1.4f, 0.9f);
            // The light's base intensity of 1.8 is the value PcGlow scales each frame.
            var l = lg.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(0.45f, 0.7f, 1f); l.range = 4.5f; l.intensity = 1.8f;

            // PcGlow's Start finds this light as the first Light in the children, which is the
            // only one BuildPc adds.
            root.AddComponent<PcGlow>();
            var hh = root.GetComponent<Highlight>();
            // The outline goes on the cabinet, since the hidden Model no longer renders.
            if (hh) hh.targetRenderer = cabinet.GetComponent<Renderer>();
        }

        /// <summary>
        /// TextMesh label with bold text at font size 64 scaled by charSize. It draws on top of
        /// everything, so text flush against a wall never sinks into it.
        /// </summary>
        public static GameObject Text3D(Transform parent, string text, Vector3 pos, bool faceForward, float charSize, Color col)
        {
            var g = new GameObject("Text");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            // With faceForward the label turns 180 degrees about y to read from the same side as
            // the gate's front.
            g.transform.localRotation = faceForward ? Quaternion.Euler(0, 180f, 0) : Quaternion.identity;
            var tm = g.AddComponent<TextMesh>();
            tm.text = text;
            Font font = null;
            // Built-in font lookups that throw are swallowed. If neither name resolves, the
            // TextMesh keeps no font and the shared material is skipped.
            try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            if (!font)
                try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            // always on top: sits flush against the building and must never hide behind it
            if (font)
            {
                tm.font = font;
                // A GUIZTestMode of 8 is CompareFunction.Always, so depth is ignored; queue 3000
                // draws it with transparent geometry after opaque walls.
                if (!textMat) { textMat = new Material(font.material); textMat.SetFloat("unity_GUIZTestMode", 8f); textMat.renderQueue = 3000; }
                g.GetComponent<MeshRenderer>().sharedMaterial = textMat;
            }
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // A large font size with a small characterSize gives sharp glyphs at a small world
            // size.
            tm.fontSize = 64;
            tm.characterSize = charSize;
            tm.color = col;
            tm.fontStyle = FontStyle.Bold;
            return g;
        }
        // a part that keeps its collider on the world layer, so it counts as terrain
        public static GameObject SolidPart(GameObject parent, PrimitiveType t, Vector3 pos, Vector3 size, Material m, Vector3 euler = default)
        {
            // Unlike Part, the primitive's collider is kept and moved to the world layer, so
            // placement raycasts and players treat it as ground or wall.
            var g = GameObject.CreatePrimitive(t);
            g.layer = LayerIndex.world.intVal;
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.transform.localRotation = Quaternion.Euler(euler);
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            return g;
        }

        /// <summary>
        /// Cached after the first successful load; a failed load leaves it null and is tried again
        /// on the next call.
        /// </summary>
        private static Texture2D safariTex;

        /// <summary>
        /// Returns null when no Poke Ball visual can be made, and callers check for that.
        /// </summary>
        public static GameObject SafariBall(float size)
        {
            var ball = Assets.MakeBallVisual(0, size);
            if (!ball) return null;
            // Loaded once per session through TrainerSurvivor.LoadTex.
            if (!safariTex) safariTex = TrainerSurvivor.LoadTex("safariball_tex.png");
            foreach (var r in ball.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.materials)
                {
                    // Materials that already have a main texture get the safari texture. All
                    // others, or all of them if the texture is missing, are tinted 55% toward
                    // green.
                    if (safariTex && m.HasProperty("_MainTex") && m.GetTexture("_MainTex"))
                        m.SetTexture("_MainTex", safariTex);
                    else
                        m.color = Color.Lerp(m.color, new Color(0.45f, 0.62f, 0.3f), 0.55f);
                }
            return ball;
        }

        // a grassy gate: wall, roof, posts, glass doors, a banner and the balls on either side
        private static void BuildSafariGate(GameObject root)
        {
            // glass is kept as a reference: the highlight target is found by comparing renderers'
            // shared material to it.
            var gold = Assets.Mat(new Color(0.95f, 0.9f, 0.74f));
            var green = Assets.Mat(new Color(0.24f, 0.55f, 0.27f));
            var darkG = Assets.Mat(new Color(0.17f, 0.4f, 0.2f));
            var wood = Assets.Mat(new Color(0.5f, 0.34f, 0.18f));
            // The glass is an untextured emissive material whose base colour is then tinted light
            // blue.
            var glass = Glow(null, new Color(0.35f, 0.55f, 0.65f), 0.6f);
            glass.SetColor("_Color", new Color(0.55f, 0.78f, 0.92f));
            var banner = Assets.Mat(new Color(0.98f, 0.95f, 0.82f));
            var grassy = Assets.Mat(new Color(0.22f, 0.5f, 0.25f));
            var hedge = Assets.Mat(new Color(0.2f, 0.48f, 0.22f));

            // The main wall is the only solid piece, an 8 by 4.2 by 5 block behind the doorway;
            // every other gate part is decoration.
            SolidPart(root, PrimitiveType.Cube, new Vector3(0, 2.1f, -3.1f), new Vector3(8f, 4.2f, 5f), gold); // wall
            Part(root, PrimitiveType.Cube, new Vector3(0, 0.15f, -3.1f), new Vector3(8.1f, 0.3f, 5.1f), wood);
            Part(root, PrimitiveType.Cube, new Vector3(0, 4.45f, -3.1f), new Vector3(9f, 0.45f, 6f), green); // roof
            Part(root, PrimitiveType.Cube, new Vector3(0, 5.05f, -3.1f), new Vector3(7f, 0.8f, 4.2f), darkG);
            Part(root, PrimitiveType.Cube, new Vector3(0, 5.55f, -3.1f), new Vector3(5f, 0.3f, 2.4f), green);
            // The corner posts at x plus or minus 3.95 sit at z -0.6, on the wall's front face
            // (-3.1 + 2.5).
            foreach (float x in new[] { -3.95f, 3.95f })
                Part(root, PrimitiveType.Cube, new Vector3(x, 2.1f, -0.6f), new Vector3(0.35f, 4.2f, 0.35f), wood); // posts
            Part(root, PrimitiveType.Cube, new Vector3(0, 1.45f, -0.6f), new Vector3(2.9f, 2.9f, 0.12f), wood); // frame
            Part(root, PrimitiveType.Cube, new Vector3(-0.62f, 1.4f, -0.52f), new Vector3(1.15f, 2.6f, 0.05f), glass);
            Part(root, PrimitiveType.Cube, new Vector3(0.62f, 1.4f, -0.52f), new Vector3(1.15f, 2.6f, 0.05f), glass);
            Part(root, PrimitiveType.Cube, new Vector3(0, 1.4f, -0.5f), new Vector3(0.08f, 2.6f, 0.07f), wood);
            Part(root, PrimitiveType.Cube, new Vector3(0, 0.03f, 0.6f), new Vector3(3.4f, 0.06f, 2.2f), Assets.Mat(new Color(0.72f, 0.3f, 0.25f))); // welcome mat front
            foreach (float x in new[] { -2.6f, 2.6f })
            {
                Part(root, PrimitiveType.Cube, new Vector3(x, 2f, -0.58f), new Vector3(1.3f, 1.1f, 0.08f), wood);
                Part(root, PrimitiveType.Cube, new Vector3(x, 2f, -0.53f), new Vector3(1.1f, 0.9f, 0.05f), glass);
            }
            Part(root, PrimitiveType.Cube, new Vector3(0, 3.55f, -0.45f), new Vector3(5.4f, 1.15f, 0.2f), grassy); // banner
            Part(root, PrimitiveType.Cube, new Vector3(0, 3.55f, -0.38f), new Vector3(5.1f, 0.9f, 0.1f), banner);
            // The text at z -0.3 sits just in front of the banner board at -0.38.
            Text3D(root.transform, "SAFARI ZONE", new Vector3(0, 3.55f, -0.3f), true, 0.075f, new Color(0.15f, 0.4f, 0.15f));
            foreach (float x in new[] { -3.1f, 3.1f })
            {
                // A safari ball at each end of the banner, turned 180 degrees to face front like
                // the text.
                var b = SafariBall(0.6f);
                if (b)
                {
                    b.transform.SetParent(root.transform, false);
                    b.transform.localPosition = new Vector3(x, 3.55f, -0.3f);
                    b.transform.localRotation = Quaternion.Euler(0, 180f, 0);
                }
            }
            // hedges flanking the gateway, lanterns glowing on the wall above them
            foreach (float x in new[] { -2.4f, 2.4f })
            {
                // Hedges at x plus or minus 2.4; the lanterns above them are pushed out to plus or
                // minus 3.552 (2.4 × 1.48), with each light 0.6 in front of its glowing box.
                Part(root, PrimitiveType.Sphere, new Vector3(x, 0.55f, 0.1f), new Vector3(1.3f, 1.1f, 1.1f), hedge);
                Part(root, PrimitiveType.Cube, new Vector3(x * 1.48f, 2.9f, -0.2f), new Vector3(0.25f, 0.35f, 0.25f),
                    Glow(null, new Color(1f, 0.8f, 0.45f), 2.5f));
                var lt = new GameObject("Lantern");
                lt.transform.SetParent(root.transform, false);
                lt.transform.localPosition = new Vector3(x * 1.48f, 2.9f, 0.4f);
                var lnt = lt.AddComponent<Light>();
                lnt.type = LightType.Point; lnt.color = new Color(1f, 0.82f, 0.55f); lnt.range = 6f; lnt.intensity = 1.3f;
            }
            var hh = root.GetComponent<Highlight>();
            // The first renderer using glass is the left door pane, which becomes the outline
            // target.
            var trg = root.GetComponentsInChildren<Renderer>().FirstOrDefault(r => r.sharedMaterial == glass);
            if (hh && trg) hh.targetRenderer = trg;
        }

        // collider-only wall
        private static void Solid(GameObject parent, Vector3 localCenter, Vector3 size)
        {
            // Collider only, on the world layer: blocks players and counts for placement probes
            // without drawing anything.
            var g = new GameObject("Solid") { layer = LayerIndex.world.intVal };
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = localCenter;
            g.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// Builds a root with a NetworkIdentity, a coloured primitive named Model, a
        /// PurchaseInteraction, a Highlight and a display name, then turns it into a networked
        /// prefab. Callers find the primitive by the name Model.
        /// </summary>
        private static GameObject Make(string name, PrimitiveType shape, Vector3 size, Color color, string nameToken, string contextToken, string visualAddress = null)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkIdentity>();

            var vis = GameObject.CreatePrimitive(shape);
            vis.name = "Model";
            vis.transform.SetParent(go.transform, false);
            vis.transform.localScale = size;
            // sit on the ground
            vis.transform.localPosition = new Vector3(0, size.y * (shape == PrimitiveType.Cylinder ? 1f : 0.5f), 0);
            var rend = vis.GetComponent<MeshRenderer>();
            rend.sharedMaterial = Assets.Mat(color);
            // EntityLocator maps a hit on the Model collider back to the root that carries the
            // PurchaseInteraction.
            vis.AddComponent<EntityLocator>().entity = go;

            // swap the debug shape for the real visual when an address is given
            Renderer trg = rend;
            // When the address loads, its first renderer gets the outline and the Model renderer
            // is hidden; otherwise the primitive stays visible.
            var pretty = visualAddress != null ? Assets.CloneVisual(visualAddress) : null;
            if (pretty)
            {
                pretty.transform.SetParent(go.transform, false);
                rend.enabled = false;
                var pr = pretty.GetComponentInChildren<Renderer>();
                if (pr)
                    trg = pr;
            }

            // Every prefab starts as a free Money purchase. Callers switch costType to None, or
            // SetupMart sets the real price.
            var interact = go.AddComponent<PurchaseInteraction>();
            interact.displayNameToken = nameToken;
            interact.contextToken = contextToken;
            interact.costType = CostTypeIndex.Money;
            interact.cost = 0;
            interact.available = true;

            var hl = go.AddComponent<Highlight>();
            hl.targetRenderer = trg; // outline
            hl.highlightColor = Highlight.HighlightColor.interactive;
            hl.strength = 1f;
            var dnp = go.AddComponent<GenericDisplayNameProvider>();
            dnp.displayToken = nameToken;

            // InstantiateClone with true makes a network-registered prefab copy; the scene
            // template is destroyed afterwards.
            var proto = PrefabAPI.InstantiateClone(go, name, true);
            UnityEngine.Object.Destroy(go);
            return proto;
        }

        private static InteractableSpawnCard MakeCard(GameObject prefab, HullClassification hull)
        {
            // Spawn cards cost no director credits and are never placed on nodes flagged
            // NoShrineSpawn.
            var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = "isc" + prefab.name;
            card.prefab = prefab;
            card.sendOverNetwork = true;
            card.hullSize = hull;
            card.nodeGraphType = MapNodeGroup.GraphType.Ground;
            card.requiredFlags = NodeFlags.None;
            card.forbiddenFlags = NodeFlags.NoShrineSpawn;
            card.directorCreditCost = 0;
            card.occupyPosition = true;
            card.orientToFloor = true;
            return card;
        }

        public static bool AnyTrainerInRun()
        {
            // Null controllers are skipped, so stale entries in the instance list don't throw.
            return PlayerCharacterMasterController.instances.Any(p => p && TrainerSurvivor.IsTrainer(p.master));
        }

        public static void OnPostPopulateScene(SceneDirector director)
        {
            // Runs only on the server, only with at least one trainer player, and only while a run
            // exists.
            if (!NetworkServer.active || !AnyTrainerInRun() || !Run.instance) return;
            var sceneDef = SceneCatalog.mostRecentSceneDef;
            // Non-stage scenes are left alone.
            if (!sceneDef || sceneDef.sceneType != SceneType.Stage) return;

            // One value is drawn from the stage generator to seed a private one, so the placements
            // here follow the stage seed.
            var rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);

            // the center plants in a real clearing: somewhere its footprint has room and few buildings, facing away from walls
            GameObject center = null;
            if (Plugin.SpawnCenter.Value)
            {
                Vector3 cPos = Vector3.zero; Quaternion cRot = Quaternion.identity;
                // Starting below zero means any spot that passes FitsCenter wins, even with a
                // roominess of 0.
                float best = -1f;
                for (int attempt = 0; attempt < 14; attempt++)
                {
                    // The director spawn only picks a valid random node: the object is destroyed
                    // at once, and its position is scored.
                    var cGo = Spawn(centerCard, rng);
                    if (!cGo) continue;
                    var gp = cGo.transform.position;
                    NetworkServer.Destroy(cGo);
                    // The facing prefers 5 units of walkable ground behind. FitsCenter may then
                    // turn this yaw in 45-degree steps until the footprint fits.
                    var rot = BestFacing(gp, 5f);
                    if (!FitsCenter(gp, ref rot)) continue;
                    float room = Roominess(gp);
                    if (room > best) { best = room; cPos = gp; cRot = rot; }
                    // Each of the eight directions adds at most 1, so 7 open sides plus one partly
                    // open give 7.35; only all eight fully open stop the search early.
                    if (room >= 7.5f) break;          // open on all sides
                }
                // If none of the 14 attempts fit, no center spawns this stage and the PC falls
                // back to its own card.
                if (best >= 0)
                {
                    center = UnityEngine.Object.Instantiate(CenterPrefab, cPos, cRot);
                    NetworkServer.Spawn(center);
                }
            }
            if (center)
            {
                // PC beside the center, on the first safe spot
                var cp = center.transform;
                // Tried in order: front-right and front-left diagonals, then straight ahead, then
                // right and left, all in the center's own axes.
                var offsets = new[] {
                    cp.right * 3f + cp.forward * 2.5f, -cp.right * 3f + cp.forward * 2.5f,
                    cp.forward * 4f, cp.right * 4f, -cp.right * 4f };
                bool pcPlaced = false;
                foreach (var off in offsets)
                    if (SafeGround(cp.position + off, cp.position.y, out var g))
                    {
                        // The PC's facing blends the direction back toward the center with the
                        // center's own forward.
                        NetworkServer.Spawn(UnityEngine.Object.Instantiate(PcPrefab, g,
                            Quaternion.LookRotation((-off).normalized + cp.forward, Vector3.up)));
                        pcPlaced = true;
                        break;
                    }
                // When every offset fails SafeGround, the PC goes to a random director node
                // instead.
                if (!pcPlaced) Spawn(pcCard, rng);
            }
            else Spawn(pcCard, rng);
            // Grass runs on the same private generator, after the center and PC have used it.
            Encounters.SpawnGrass(rng);
            if (Plugin.SpawnMart.Value)
            {
                // Stand 0 spawns first; the others are placed beside it and skipped if it fails.
                var martGo = Spawn(martCard, rng);
                if (martGo)
                {
                    // Reface replaces the object, so martGo must be reassigned; BestFacing asks
                    // for 3 units of ground behind it.
                    martGo = Reface(martGo, MartPrefabs[0], BestFacing(martGo.transform.position, 3f));
                    SetupMart(martGo);
                    // spread the other stands in a row so they don't overlap
                    var t = martGo.transform;
                    // p is the next product to place. Example: both right slots pass, so p goes 1
                    // to 3 and the left side places nothing; if right slot 1 fails, p stays 1 and
                    // stands 1 and 2 go to the left.
                    int p = 1;
                    foreach (float side in new[] { 1f, -1f })
                        for (int i = 1; i < Products.Length && p < Products.Length; p++, i++)
                        {
                            // Stands are 2.6 apart along the first stand's right axis and must be
                            // at its height. The first failing slot ends that side.
                            if (!SafeGround(t.position + t.right * side * 2.6f * i, t.position.y, out var g)) break;
                            var stand = UnityEngine.Object.Instantiate(MartPrefabs[p], g, t.rotation);
                            NetworkServer.Spawn(stand);
                            SetupMart(stand);
                        }
                }
            }
        }

        // ground check for extra objects: flat, at the same height as where it's wanted
        private static bool SafeGround(Vector3 pos, float refY, out Vector3 ground)
        {
            // ground holds pos unless every check passes.
            ground = pos;
            // The ray starts 3 above and reaches 5 below pos; a miss means no floor nearby.
            if (!Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out var hit, 8f, LayerIndex.world.mask)) return false;
            // A normal y of 0.75 allows slopes up to about 41 degrees; the floor must lie within
            // 1.2 of refY.
            if (hit.normal.y < 0.75f || Mathf.Abs(hit.point.y - refY) > 1.2f) return false;
            // player-sized ring: if the floor drops out a body-length away, someone has to walk backwards to leave
            for (int i = 0; i < 6; i++)
            {
                // Six probes 1.3 out at 60-degree steps, each from 2 above, reaching 1.5 below the
                // hit point; any miss means a drop nearby.
                var dir = Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * 1.3f;
                if (!Physics.Raycast(hit.point + dir + Vector3.up * 2f, Vector3.down, out _, 3.5f, LayerIndex.world.mask)) return false;
            }
            // something's already standing here: a pile, a log, a terminal
            if (Physics.CheckSphere(hit.point + Vector3.up * 1.1f, 0.6f, LayerIndex.world.mask)) return false;
            // The sphere spans 0.5 to 1.7 above the floor, so low bumps pass but anything at body
            // height rejects the spot.
            ground = hit.point;
            return true;
        }

        // yaw of whichever horizontal direction has the most room before a wall/cliff (needBehind =
        // require ground this far behind you in the facing direction, so whatever stands there doesn't
        // wedge whoever walks up behind it, 0 = no preference for that)
        private static Quaternion BestFacing(Vector3 pos, float needBehind)
        {
            // Tries 12 yaws 30 degrees apart. Each scores the open distance ahead (16 if no hit),
            // plus 4 for each safe spot at 3, 6 and 9 ahead, plus 6 for ground behind: at most 34.
            float best = -1f;
            Vector3 bestDir = Vector3.forward;
            for (int i = 0; i < 12; i++)
            {
                var dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                // The ray is cast 1.5 above pos so low floor bumps don't count as walls.
                float score = Physics.Raycast(pos + Vector3.up * 1.5f, dir, out var h, 16f, LayerIndex.world.mask)
                    ? h.distance : 16f;
                for (float d = 3f; d <= 9f; d += 3f)
                    if (SafeGround(pos + dir * d, pos.y, out _)) score += 4f;
                // A needBehind of 0 skips this bonus.
                if (needBehind > 0f && SafeGround(pos - dir * needBehind, pos.y, out _)) score += 6f;
                if (score > best) { best = score; bestDir = dir; }
            }
            // Ties keep the earliest direction, so all-equal scores leave forward.
            return Quaternion.LookRotation(bestDir, Vector3.up);
        }

        // how much open ground is around here at all: clear lines and walkable ground out at the center's reach
        private static float Roominess(Vector3 pos)
        {
            // The reach scales with the footprint. E.g. extents of 4 give 13; an empty footprint
            // gives 5, which the floor of 8 turns into 10.
            float reach = Mathf.Max(centerFoot.extents.x, centerFoot.extents.z) * 2f + 5f;
            if (reach < 8f) reach = 10f;
            float score = 0f;
            for (int i = 0; i < 8; i++)
            {
                var dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                // This is true when the ray hits world geometry within reach, i.e. the direction
                // is blocked.
                bool clear = Physics.Raycast(pos + Vector3.up * 1.5f, dir, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                // Ground probe from 4 above the far point down 9; it counts only within 3 height
                // units of pos.
                bool ground = Physics.Raycast(pos + dir * reach + Vector3.up * 4f, Vector3.down, out var g,
                    9f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(g.point.y - pos.y) < 3f;
                // Unblocked with ground at the far end adds 1. Exactly one of the two adds 0.35,
                // and neither adds nothing; the maximum is 8.
                if (!clear && ground) score += 1f;          // open both ways
                else if (!clear || ground) score += 0.35f;  // one open way (wall or cliff, not both)
            }
            return score;
        }

        // footprint fit at `pos`: no terrain under the interior (it would be buried), floor under all four corners
        private static bool FitsCenter(Vector3 pos, ref Quaternion rot)
        {
            // A zero-size footprint (no building bundle) accepts every spot and leaves rot
            // unchanged.
            if (centerFoot.size == Vector3.zero) return true;   // bundle not loaded yet, don't reject blindly
            for (int i = 0; i < 8; i++)
            {
                // Eight yaws 45 degrees apart, starting from the given rotation; the first that
                // passes both checks is written back.
                var r = Quaternion.Euler(0f, i * 45f, 0f) * rot;
                // Maps a point in the center's local space to the world under the trial yaw.
                Vector3 at(Vector3 s) => pos + r * s;
                var center = at(centerFoot.center);
                // The box is 95% of the footprint across and 45% of its half-height tall. Starting
                // 1.2 above pos, it tolerates low floor bumps.
                var half = new Vector3(centerFoot.extents.x * 0.95f, centerFoot.extents.y * 0.45f, centerFoot.extents.z * 0.95f);
                // Colliders whose root object name contains PokeTrainer are ignored, so the mod's
                // own spawned objects don't block the fit.
                if (Physics.OverlapBox(new Vector3(center.x, pos.y + 1.2f + half.y, center.z), half, r,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore).Any(h => h && h.transform.root.name.IndexOf("PokeTrainer", System.StringComparison.OrdinalIgnoreCase) < 0))
                    continue;
                // corners: close to the surface that is at pos, so a cliff's far side doesn't count
                bool corners = true;
                foreach (float sx in new[] { -1f, 1f })
                    foreach (float sz in new[] { -1f, 1f })
                    {
                        // The corners are taken at 85% of the footprint so the rays land just
                        // inside the building's edge.
                        var corner = at(centerFoot.center + new Vector3(sx * centerFoot.extents.x * 0.85f, 0, sz * centerFoot.extents.z * 0.85f));
                        // The ray runs from 3 above pos down 7, to 4 below, so a far-lower floor
                        // past a cliff doesn't count as support.
                        if (!Physics.Raycast(new Vector3(corner.x, pos.y + 3f, corner.z), Vector3.down, 7f, LayerIndex.world.mask))
                            corners = false;
                    }
                if (corners) { rot = r; return true; }
            }
            return false;
        }

        // respawn at the same spot with a new facing
        private static GameObject Reface(GameObject go, GameObject prefab, Quaternion rot)
        {
            // The old object is destroyed on the network, and the returned instance replaces it;
            // callers must drop their old reference.
            var p = go.transform.position;
            NetworkServer.Destroy(go);
            var g = UnityEngine.Object.Instantiate(prefab, p, rot);
            NetworkServer.Spawn(g);
            return g;
        }

        /// <summary>
        /// Both return null when no director exists or no node is found.
        /// </summary>
        public static GameObject SpawnLegendBall(Xoroshiro128Plus rng) => Spawn(legendCard, rng);
        public static GameObject SpawnMasterSpot(Xoroshiro128Plus rng) => Spawn(masterCard, rng);
        public static GameObject SpawnSafariGate(Xoroshiro128Plus rng)
        {
            // The gate asks for 12 units of ground behind its chosen facing, much more than the
            // mart's 3.
            var g = Spawn(safariCard, rng);
            // face it toward open ground
            if (g) g = Reface(g, SafariGatePrefab, BestFacing(g.transform.position, 12f));
            return g;
        }

        /// <summary>
        /// Random placement over the ground node graph, with the caller's generator, so results
        /// follow its seed.
        /// </summary>
        private static GameObject Spawn(InteractableSpawnCard card, Xoroshiro128Plus rng)
        {
            var placement = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random };
            // Without a DirectorCore, null is returned and no request is made.
            if (!DirectorCore.instance) return null;
            return DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, placement, rng));
        }

        private static void SetupMart(GameObject go)
        {
            var th = go.GetComponent<MartTerminal>();
            // Needs a MartTerminal and a running Run. The price scales with the run's difficulty
            // and is kept on the terminal.
            th.price = Run.instance.GetDifficultyScaledCost(Products[th.product].baseCost);
            // Networkcost is the networked setter, so clients see the scaled price.
            go.GetComponent<PurchaseInteraction>().Networkcost = th.price;
        }

        /// <summary>
        /// Bobs the mart ball 0.08 up and down while turning it 90 degrees per second about the
        /// world up axis.
        /// </summary>
        public class MartSpin : MonoBehaviour
        {
            private Vector3 home;
            private bool set;
            void Update()
            {
                // The home position is read on the first Update, after the stand has been placed,
                // so the bob centres on the local spot set in Init.
                if (!set) { home = transform.localPosition; set = true; }
                transform.localPosition = home + Vector3.up * (0.08f * Mathf.Sin(Time.time * 2f));
                transform.Rotate(0, 90f * Time.deltaTime, 0, Space.World);
            }
        }
        // flickers the screen's light and glow
        public class PcGlow : MonoBehaviour
        {
            /// <summary>
            /// The light and screen renderer are found once in Start; either may be missing and is
            /// then skipped.
            /// </summary>
            private Light l;
            private Renderer scr;
            private MaterialPropertyBlock mpb;
            void Start()
            {
                l = GetComponentInChildren<Light>();
                // Depends on the Monitor and Screen names set in BuildPc.
                var st = transform.Find("Monitor/Screen");
                scr = st ? st.GetComponent<Renderer>() : null;
                // A property block overrides _EmPower per renderer without changing the shared
                // glow material.
                mpb = new MaterialPropertyBlock();
            }
            void Update()
            {
                // Two sines give an uneven flicker between 0.9 and 1.1, so the light ranges 1.62
                // to 1.98 and emission 1.17 to 1.43.
                float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 23f) + 0.04f * Mathf.Sin(Time.time * 7.3f);
                if (l) l.intensity = 1.8f * pulse;
                // The current block is read first so other overrides on the screen are kept.
                if (scr) { scr.GetPropertyBlock(mpb); mpb.SetFloat("_EmPower", 1.3f * pulse); scr.SetPropertyBlock(mpb); }
            }
        }
    }
}
