/*
 * Builds the quiver's visual model for the ground item, the back copy and the inventory icon.
 * Build creates a root on the parent's layer and has Tube add the tier's generated tube meshes. It
 * then stands five copies of the first arrow prefab that exists in the tube's mouth and finally
 * destroys every collider under the root. Prefabs are looked up through PrefabManager first and
 * ObjectDB second.
 */
using System.Linq;
using FeelGood.Camp;
using FeelGood.Gameplay;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood.Quiver
{
    /// <summary>
    /// The quiver's model: a tube with arrows standing out of its mouth.
    /// </summary>
    internal static class QuiverModel
    {
        /// <summary>
        /// The tube runs from y = 0 to this height; R interpolates the radius over it.
        /// </summary>
        public const float Height = 0.56f;
        /// <summary>
        /// The arrow length, passed to PlacePart and subtracted from each tip height, so every
        /// arrow's base lies Arrow below its tip.
        /// </summary>
        public const float Arrow = 0.57f;

        /// <summary>Pole pieces per tier, best match first.</summary>
        private static readonly string[][] Tubes =
        {
            new[] { "wood_pole_log", "wood_pole2", "wood_pole" },
            new[] { "woodiron_pole", "wood_pole_log" },
            new[] { "darkwood_pole", "stave_pole_2m", "wood_pole_log" },
            new[] { "piece_dvergr_pole", "dvergrprops_pole", "ashwood_pole",
                    "blackmarble_column_1", "woodiron_pole" },
        };

        private static readonly float[] Width = { 0.120f, 0.120f, 0.120f, 0.130f };

        /// <summary>Arrows shown in the quiver per tier — the first one that
        /// exists is used.</summary>
        private static readonly string[][] Arrows =
        {
            new[] { "ArrowFlint", "ArrowWood" },
            new[] { "ArrowIron", "ArrowBronze", "ArrowWood" },
            new[] { "ArrowNeedle", "ArrowObsidian", "ArrowWood" },
            new[] { "ArrowCarapace", "ArrowCharred", "ArrowWood" },
        };

        /// <summary>Extra turn of each arrow. The default is right for a
        /// straight rod; a model with a bend needs the value that makes its
        /// own tip point up.</summary>
        public static Vector3 ArrowFlip = new Vector3(0f, 0f, 0f);

        /// <summary>
        /// Returns null when neither source has the name, including while ObjectDB.instance is
        /// null.
        /// </summary>
        private static GameObject Find(string n)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(n);
            return go != null ? go : (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(n) : null);
        }

        /// <summary>
        /// The tube: cloth underneath, a wrap whose material changes with
        /// the tier, bands, sleeves and a strap.
        /// </summary>
        private static void Tube(Transform root, int tier, bool icon)
        {
            // Called first so that the CampMats materials are ready before they are read below.
            CampMats.Init();
            var set = new MeshSet();

            // Indexed by tier, so a tier outside 0 to 3 throws an index exception here.
            Material cloth = new[] { CampMats.Leather, CampMats.DarkHide, CampMats.Hide, CampMats.Leather }[tier];
            // Tier 0 gets DarkHide for its wraps and bands; every higher tier gets Tarred.
            Material wrap  = tier == 0 ? CampMats.DarkHide : CampMats.Tarred;
            Material ring  = CampMats.DarkHide;

            const float rb = 0.054f; // radius at the foot
            const float rt = 0.070f; // radius at the mouth, a little wider

            // Straight-line radius over the height, for example R(0) = 0.054, R(0.28) = 0.062 and
            // R(0.56) = 0.070; the wraps and bands add a few millimetres to it so they sit outside
            // the shell.
            float R(float y) => Mathf.Lerp(rb, rt, y / Height);

            set.Of(cloth).Rod(Vector3.zero,               new Vector3(0f, Height, 0f), rb, rt, 16, 1f, 1.3f, false);
            // A closed base.
            set.Of(cloth).Rod(Vector3.zero,                new Vector3(0f, 0.002f, 0f), rb, rb, 16, 1f, 1.3f, true);
            // Ring just below the mouth.
            set.Of(ring).Rod(new Vector3(0f, 0.525f, 0f), new Vector3(0f, 0.527f, 0f), R(0.525f) - 0.002f, R(0.525f) - 0.002f, 16, 1f, 1.3f, true);

            // The top wrap starts at 0.530, where R is about 0.069, and widens to 0.077 at the
            // mouth, 7 mm outside the shell.
            float topFrom = 0.530f;
            set.Of(wrap).Rod(new Vector3(0f, topFrom, 0f), new Vector3(0f, Height, 0f),
                             R(topFrom) + 0.007f, R(Height) + 0.007f, 16, 1f, 1.3f, false);
            // A lip turning in at the mouth.
            set.Of(wrap).Rod(new Vector3(0f, 0.556f, 0f), new Vector3(0f, Height, 0f),
                             R(Height) + 0.007f, R(Height) - 0.004f, 16, 1f, 1.3f, false);

            // A foot ring.
            set.Of(wrap).Rod(new Vector3(0f, 0f, 0f), new Vector3(0f, 0.040f, 0f),
                             rb + 0.006f, R(0.04f) + 0.006f, 16, 1f, 1.3f, false);
            // A thin 3 mm disc at the foot with the foot ring's radius.
            set.Of(wrap).Rod(new Vector3(0f, 0f, 0f), new Vector3(0f, 0.003f, 0f),
                             rb + 0.006f, rb + 0.006f, 16, 1f, 1.3f, true);

            // Two bands around the tube.
            foreach (float by in new[] { 0.170f, 0.370f })
            {
                // Each band is 36 mm tall, centred at 0.170 or 0.370, and stands 5 mm outside the
                // shell.
                set.Of(wrap).Rod(new Vector3(0f, by - 0.018f, 0f), new Vector3(0f, by + 0.018f, 0f),
                                 R(by - 0.018f) + 0.005f, R(by + 0.018f) + 0.005f, 16, 1f, 1.3f, false);
                // Rivets only from tier 1 up.
                if (tier != 0)
                    // Rivets in the band.
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight rivets 45 degrees apart, set 7 mm out from R at the band's centre;
                        // at 0.170 that is about 0.059 + 0.007 = 0.066.
                        float a = i * Mathf.PI * 2f / 8f;
                        var o = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        set.Of(CampMats.Rope).Ellipsoid(o * (R(by) + 0.007f) + new Vector3(0f, by, 0f),
                                                        new Vector3(0.011f, 0.011f, 0.011f), Quaternion.identity, 6, 4);
                    }
            }

            // Two sleeves on the back of the tube.
            foreach (float y in new[] { 0.14f, 0.40f })
                set.Of(CampMats.DarkHide).Box(new Vector3(0f, y, -R(y) - 0.004f),
                                              new Vector3(0.050f, 0.040f, 0.014f),
                                              Quaternion.identity, 1.2f);

            var rope = CampMats.Rope;
            // A straight strap on the +X side from y 0.060 to 0.500, at a fixed distance from the
            // axis taken from R(0.3).
            set.Of(rope).Rod(new Vector3(R(0.3f) + 0.003f, 0.060f, 0f),
                             new Vector3(R(0.3f) + 0.003f, 0.500f, 0f), 0.006f, 0.006f, 6, 1f, 4f, false);

            // Everything collected in the set goes out under root as "fg_tube", with the icon flag
            // passed on.
            set.Emit(root, "fg_tube", icon);
        }

        /// <summary>
        /// Returns the new root untransformed; callers such as AddOne turn and move it themselves.
        /// </summary>
        internal static Transform Build(Transform parent, int tier, bool icon = false)
        {
            var root = new GameObject("fg_quiver_model");
            // The root takes the parent's layer, because it is added under the parent after that
            // parent's layer has been set.
            root.layer = parent.gameObject.layer;
            root.transform.SetParent(parent, false);

            Tube(root.transform, tier, icon);

            // The first name in the tier's list that exists is used; when none does, the model is
            // the bare tube.
            string arrow = Arrows[tier].FirstOrDefault(n => Find(n) != null);
            if (arrow != null)
            {
                var src = Find(arrow);
                (float x, float z, float pitch, float yaw)[] at =
                {
                    (-0.028f,  0.015f, -4f,  3f),
                    ( 0.030f,  0.012f,  3f, -4f),
                    ( 0.000f, -0.032f,  2f,  4f),
                    ( 0.008f,  0.034f, -3f, -4f),
                    (-0.032f, -0.024f, -4f, -2f),
                };
                // i % 3 steps the tips to 0.620, 0.645, 0.670, 0.620 and 0.645, so their bases lie
                // at 0.05 to 0.10. Each arrow is turned a further 67 degrees about Y, and
                // ArrowFlip is added last.
                for (int i = 0; i < at.Length; i++)
                    TotemModel.PlacePart(root.transform, new TotemModel.Part
                    {
                        Name = "arrow" + i, Src = arrow,
                        At = new Vector3(at[i].x, 0.620f + (i % 3) * 0.025f - Arrow, at[i].z),
                        Euler = new Vector3(at[i].pitch, i * 67f, at[i].yaw) + ArrowFlip,
                        Item = true, Length = Arrow, Width = 0f,
                    }, src);
            }

            // Nothing here touches the player's physics.
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(c);
            return root.transform;
        }
    }
}
