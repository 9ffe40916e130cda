/*
 * Builds a disc of grass as six meshes, one per angular sector, under a given root transform.
 * Build scatters clumps with a fixed seed, picks each clump's sector from its angle, and has
 * AddBlade append the blades to that sector's vertex, UV and triangle lists. Each sector then
 * becomes a child object with a material and one of three gradient textures from Gradient. The UV
 * y value runs from 0 at a blade's root to 1 at its tip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PokeTrainer
{
    public static class GrassMesh
    {
        public const int Chunks = 6;

        public static void Build(Transform root, float radius)
        {
            var tints = new[]
            {
                Gradient(new Color(0.07f, 0.22f, 0.06f), new Color(0.22f, 0.52f, 0.14f), new Color(0.60f, 0.80f, 0.28f)),
                Gradient(new Color(0.06f, 0.20f, 0.07f), new Color(0.18f, 0.47f, 0.16f), new Color(0.48f, 0.74f, 0.25f)),
                Gradient(new Color(0.09f, 0.24f, 0.05f), new Color(0.27f, 0.56f, 0.12f), new Color(0.70f, 0.84f, 0.33f)),
            };

            // The fixed seed gives the same layout on every build.
            var rng = new System.Random(7);
            float R() => (float)rng.NextDouble();

            var verts = new List<Vector3>[Chunks];
            var uvs = new List<Vector2>[Chunks];
            var tris = new List<int>[Chunks];
            for (int c = 0; c < Chunks; c++)
            {
                verts[c] = new List<Vector3>();
                uvs[c] = new List<Vector2>();
                tris[c] = new List<int>();
            }

            // Clump count grows with area: a radius of 10 gives 135 clumps.
            int clumps = Mathf.RoundToInt(radius * radius * 1.35f);
            for (int k = 0; k < clumps; k++)
            {
                float a = R() * Mathf.PI * 2f;
                // The square root spreads clumps evenly over the area; a plain uniform distance
                // would crowd them at the center.
                float dist = Mathf.Sqrt(R()) * radius;
                var center = new Vector3(Mathf.Cos(a) * dist, 0f, Mathf.Sin(a) * dist);
                // Shorter toward the rim so the edge fades out instead of ending in a hard seam.
                float sparse = 1f - Mathf.Pow(dist / radius, 3f) * 0.55f;
                // The angle picks the sector, e.g. a = π gives 0.5 × 6 = 3; the clamp keeps float
                // rounding near 2π inside 0..5.
                int chunk = Mathf.Clamp((int)((a / (Mathf.PI * 2f)) * Chunks), 0, Chunks - 1);
                // Each clump gets 6 to 9 blades.
                int blades = 6 + rng.Next(4);

                for (int b = 0; b < blades; b++)
                {
                    float height = (0.85f + R() * 0.75f) * sparse;
                    float width = 0.07f + R() * 0.05f;
                    float ang = R() * Mathf.PI * 2f;
                    // Baked lean built in so every blade is bent, not straight spikes.
                    var lean = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (0.15f + R() * 0.45f);
                    // The width axis is perpendicular to a direction turned 1.3 rad from the lean,
                    // so a blade's face sits at a slant to its bend.
                    var right = new Vector3(-Mathf.Sin(ang + 1.3f), 0f, Mathf.Cos(ang + 1.3f));
                    // Bases are jittered up to ±0.125 around the clump and sunk 0.05 below ground.
                    var basePos = center + new Vector3(R() - 0.5f, 0f, R() - 0.5f) * 0.25f + Vector3.down * 0.05f;
                    AddBlade(verts[chunk], uvs[chunk], tris[chunk], basePos, height, width, lean, right);
                }
            }

            for (int c = 0; c < Chunks; c++)
            {
                var holder = new GameObject("GrassChunk" + c);
                holder.transform.SetParent(root, false);

                var mesh = new Mesh { name = "PokeTrainerGrass" + c };
                mesh.SetVertices(verts[c]);
                mesh.SetUVs(0, uvs[c]);
                mesh.SetTriangles(tris[c], 0);
                var normals = new Vector3[verts[c].Count];
                for (int n = 0; n < normals.Length; n++)
                {
                    // Cheap upward normals for every vertex.
                    normals[n] = Vector3.up;
                }
                mesh.normals = normals;
                mesh.RecalculateBounds();
                var bounds = mesh.bounds;
                // Grows the box by 1.5 in each axis, leaving margin for vertices that are moved
                // after the build.
                bounds.Expand(1.5f);
                mesh.bounds = bounds;
                holder.AddComponent<MeshFilter>().sharedMesh = mesh;

                var rend = holder.AddComponent<MeshRenderer>();
                var m = Assets.Mat(Color.white);
                // Three tints cycle over six sectors, so sector 4 uses tint 1.
                m.mainTexture = tints[c % tints.Length];
                // Two sided, so blades are visible from both faces.
                if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
                rend.sharedMaterial = m;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Two stacked quads converging on a single tip triangle give the blade its taper.
        private static void AddBlade(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 basePos, float h, float w, Vector3 lean, Vector3 side)
        {
            // Every blade adds seven vertices: three left/right pairs at rising heights, then the
            // tip at offset 6.
            int i0 = v.Count;
            float[] stages = { 0f, 0.38f, 0.72f };
            foreach (float s in stages)
            {
                // Lean grows with the square of the stage, so the blade curves; at s = 0.72 the
                // half-width is w × 0.46.
                var center = basePos + Vector3.up * h * s + lean * h * s * s;
                float half = w * (1f - s * 0.75f);
                v.Add(center - side * half); uv.Add(new Vector2(0f, s));
                v.Add(center + side * half); uv.Add(new Vector2(1f, s));
            }
            v.Add(basePos + Vector3.up * h + lean * h); uv.Add(new Vector2(0.5f, 1f));

            // Quad k joins pair k to pair k+1 with two triangles.
            for (int k = 0; k < 2; k++)
            {
                int o = i0 + k * 2;
                t.Add(o); t.Add(o + 2); t.Add(o + 1);
                t.Add(o + 1); t.Add(o + 2); t.Add(o + 3);
            }
            // The top pair (offsets 4 and 5) closes on the tip.
            t.Add(i0 + 4); t.Add(i0 + 6); t.Add(i0 + 5);
        }

        private static Texture2D Gradient(Color root, Color mid, Color tip)
        {
            var tex = new Texture2D(4, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
            for (int y = 0; y < 64; y++)
            {
                // Row y maps to t from 0 to 1; rows below the middle blend root to mid, the rest
                // mid to tip.
                float t = y / 63f;
                var c = t < 0.5f ? Color.Lerp(root, mid, t / 0.5f) : Color.Lerp(mid, tip, (t - 0.5f) / 0.5f);
                for (int x = 0; x < 4; x++)
                {
                    // The outer columns are darkened so the blade edges read darker than its spine.
                    tex.SetPixel(x, y, x == 0 || x == 3 ? c * 0.85f : c);
                }
            }
            tex.Apply();
            return tex;
        }
    }
}
