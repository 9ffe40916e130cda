using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    /// <summary>
    /// Sways the child grass meshes with wind, a decaying rustle, and bodies standing in them.
    /// </summary>
    public class GrassSway : MonoBehaviour
    {
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Vector3[]> rest = new List<Vector3[]>();
        private readonly List<Vector3[]> work = new List<Vector3[]>();
        private readonly List<float[]> heights = new List<float[]>();
        private static readonly List<Vector3> pushers = new List<Vector3>();

        private float rustle;
        private float nextUpdate;
        private float phase;

        public void Rustle()
        {
            rustle = 1f;
        }

        private void Start()
        {
            phase = UnityEngine.Random.value * 10f;
            // Each filter gets its own mesh copy so its vertices can be moved independently.
            foreach (var filter in GetComponentsInChildren<MeshFilter>())
            {
                // Each copy is destroyed in OnDestroy.
                var mesh = Object.Instantiate(filter.sharedMesh);
                filter.mesh = mesh;
                var verts = mesh.vertices;
                var uv = mesh.uv;
                var h = new float[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    // uv.y rises toward the tip and squared gives a soft bend curve, so vertices in the blade roots do not move and the blade accelerates over its length.
                    h[i] = uv[i].y * uv[i].y;
                }
                meshes.Add(mesh);
                rest.Add(verts);
                work.Add((Vector3[])verts.Clone());
                heights.Add(h);
            }
        }

        private void OnDestroy()
        {
            foreach (var mesh in meshes) Destroy(mesh);
        }

        private void Update()
        {
            if (Time.time < nextUpdate || meshes.Count == 0) return;

            var cam = Camera.main;
            float dist = cam ? (cam.transform.position - transform.position).magnitude : 0f;
            // Past this range the motion is not visible, so the vertex pass is skipped.
            if (dist > 70f)
            {
                nextUpdate = Time.time + 0.5f;
                return;
            }

            // The update interval tightens when the camera is close.
            nextUpdate = Time.time + (dist > 35f ? 0.066f : 0.033f);
            // The rustle fades by 0.9 per second of update interval, so a full rustle dies out in
            // about 1.1 s.
            rustle = Mathf.MoveTowards(rustle, 0f, 0.9f * (nextUpdate - Time.time));

            pushers.Clear();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body.isFlying) continue;
                var local = transform.InverseTransformPoint(body.footPosition);
                // Only bodies within 8.5 units across and 3 units up or down, in local space, push
                // the grass, and at most 6 of them.
                if (local.x * local.x + local.z * local.z < 8.5f * 8.5f && Mathf.Abs(local.y) < 3f)
                {
                    pushers.Add(local);
                }
                if (pushers.Count >= 6) break;
            }

            float t = Time.time + phase;
            for (int m = 0; m < meshes.Count; m++)
            {
                var src = rest[m];
                var dst = work[m];
                var h = heights[m];
                for (int i = 0; i < src.Length; i++)
                {
                    float bend = h[i];
                    if (bend <= 0f)
                    {
                        dst[i] = src[i];
                        continue;
                    }
                    var basePos = src[i];
                    // Two sines of different frequency and position-based phase keep the clumps from moving in lockstep.
                    float wind = Mathf.Sin(t * 1.6f + basePos.x * 0.35f + basePos.z * 0.2f) * 0.12f
                               + Mathf.Sin(t * 3.1f + basePos.z * 0.9f) * 0.04f;
                    // The vertex index shifts the phase, so a rustle makes neighbouring vertices
                    // shiver apart.
                    float gust = rustle * Mathf.Sin(t * 28f + i * 0.37f) * 0.35f;
                    var off = new Vector3(wind + gust, 0f, wind * 0.5f + gust * 0.7f) * bend;
                    for (int p = 0; p < pushers.Count; p++)
                    {
                        var d = basePos - pushers[p];
                        d.y = 0f;
                        float mag = d.magnitude;
                        // Pushes within 1.4 units, stronger when closer. For example, at 0.4 the
                        // push is 0.8 times bend. The lower bound avoids dividing by zero.
                        if (mag < 1.4f && mag > 0.001f)
                        {
                            off += (d / mag) * (1.4f - mag) * 0.8f * bend;
                        }
                    }
                    // The vertex sinks in proportion to how far it was pushed, so the blade bends instead of stretching.
                    dst[i] = basePos + off - Vector3.up * (off.magnitude * 0.3f) * bend;
                }
                // The same work array is filled and assigned each pass, so no new vertex array is
                // allocated per update.
                meshes[m].vertices = dst;
            }
        }
    }
}
