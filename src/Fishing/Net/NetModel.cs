using UnityEngine;
using FeelGood.Camp;

namespace FeelGood.Fishing.Net
{
    /// <summary>
    /// The standing net. Origin at the shaft's butt; the frame is a ring of 0.27m standing 1.39m
    /// — taller than a head, while the bag hangs behind it. The standing ring is what
    /// sells it as a scaled-up scoop rather than a bed: a person stepping towards it reads the
    /// size before they read anything else.
    /// </summary>
    internal static class NetModel
    {
        public const float Butt = -0.42f, Neck = 1.12f, HoopRadius = 0.27f;
        public const float Top = Neck + HoopRadius * 2f;

        public static Transform Build(Transform parent, bool icon = false)
        {
            CampMats.Init();
            var go = new GameObject("net") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var set = new MeshSet();
            var pine = set.Of(CampMats.Pine);
            var rope = set.Of(CampMats.Rope);
            var lea = set.Of(CampMats.Leather);

            // The shaft.
            pine.Rod(new Vector3(0, Butt, 0), new Vector3(0, Neck, 0), 0.028f, 0.022f, 10, 1.0f, 1.0f, true);
            // The grip: a wooden cap and a leather wrap.
            pine.Rod(new Vector3(0, -0.45f, 0), new Vector3(0, -0.40f, 0), 0.036f, 0.036f, 10, 1.0f, 1.0f, true);
            lea.Rod(new Vector3(0, -0.14f, 0), new Vector3(0, 0.20f, 0), 0.033f, 0.032f, 10, 1.0f, 1.0f, true);

            // Three turns of cord where the shaft meets the hoop.
            for (int i = 0; i < 3; i++)
                rope.Rod(new Vector3(0, 1.03f + i * 0.035f, 0), new Vector3(0, 1.052f + i * 0.035f, 0), 0.031f, 0.031f, 10, 1.0f, 1.0f, true);

            // The hoop: rope whipped over a wooden wand, standing in the net's plane (xy).
            var c = new Vector3(0f, Neck + HoopRadius, 0f);
            int n = 20;
            for (int i = 0; i < n; i++)
            {
                var a = OnHoop(c, HoopRadius, i, n);
                var b = OnHoop(c, HoopRadius, i + 1, n);
                // Each segment runs a little long on both ends: on a circle the chord cuts INSIDE
                // the arc at the joints.
                var ext = (b - a) * 0.08f;
                pine.Rod(a - ext, b + ext, 0.017f, 0.017f, 8, 1.0f, 1.0f, true);
                if (i % 2 == 0)
                    rope.Rod(Vector3.Lerp(a, b, 0.4f), Vector3.Lerp(a, b, 0.6f), 0.0215f, 0.0215f, 8, 1.0f, 1.0f, true);
            }
            // Two braces from the shaft up to the hoop.
            pine.Rod(new Vector3(0f, 1f, 0f), OnHoop(c, HoopRadius, 2, n), 0.012f, 0.010f, 6, 1.0f, 1.0f, true);
            pine.Rod(new Vector3(0f, 1f, 0f), OnHoop(c, HoopRadius, n - 2, n), 0.012f, 0.010f, 6, 1.0f, 1.0f, true);

            // The bag: cords fanned back from the hoop, crossing at each ring so it reads as a
            // round mesh bag rather than a fan of individual strings.
            float[] ring = { 0f, 0.10f, 0.19f, 0.26f, 0.30f };     // z depths
            float[] cordR = { HoopRadius, 0.235f, 0.18f, 0.11f, 0.035f };
            int cords = 14;
            for (int i = 0; i < cordR.Length - 1; i++)
            {
                for (int k = 0; k < cords; k++)
                {
                    var hi = OnHoop(c, cordR[i], k * 2 + i, cords * 2, ring[i]);
                    var hi1 = OnHoop(c, cordR[i + 1], k * 2 + i - 1, cords * 2, ring[i + 1]);
                    var hi2 = OnHoop(c, cordR[i + 1], k * 2 + i + 1, cords * 2, ring[i + 1]);
                    rope.Rod(hi, hi1, 0.0042f, 0.0042f, 4, 1.0f, 1.0f, true);
                    rope.Rod(hi, hi2, 0.0042f, 0.0042f, 4, 1.0f, 1.0f, true);
                }
            }
            int last = ring.Length - 1;
            for (int k = 0; k < cords; k++)
            {
                var a = OnHoop(c, cordR[last], k * 2 + last - 1, cords * 2, ring[last]);
                var b = OnHoop(c, cordR[last], k * 2 + last + 1, cords * 2, ring[last]);
                rope.Rod(a, b, 0.0055f, 0.0055f, 4, 1.0f, 1.0f, true);
            }

            set.Emit(go.transform, "net", icon);
            return go.transform;
        }

        private static Vector3 OnHoop(Vector3 centre, float r, int i, int n, float z = 0f)
        {
            // Starts at the bottom of the ring and runs round it.
            float a = (float)i / n * Mathf.PI * 2f - Mathf.PI / 2f;
            return centre + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z);
        }
    }
}
