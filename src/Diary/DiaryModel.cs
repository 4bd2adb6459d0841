/*
 * Builds the diary's mesh from boxes collected in a MeshSet and emits them under the given parent;
 * the same geometry serves the dropped item and, with the icon flag, the inventory icon.
 */
using UnityEngine;
using FeelGood.Camp;

namespace FeelGood.Diary
{
    /// A small leather-bound book built from boxes: covers, spine, page block,
    /// ties, corner caps, a clasp and a ribbon marker.
    internal static class DiaryModel
    {
        /// <summary>
        /// Width, Depth and Thick also size the item's collider in DiaryItem.
        /// </summary>
        public const float Width = 0.24f;    // across the covers
        public const float Depth = 0.32f;    // length of the book
        public const float Thick = 0.066f;   // height of the closed book
        /// <summary>
        /// Board is the cover thickness; Uv goes to Box for the hide pieces, while smaller parts
        /// pass 6.
        /// </summary>
        const float Board = 0.008f;
        const float Uv = 3f;

        public static void Build(Transform parent, bool icon)
        {
            var m = new MeshSet();
            float halfW = Width / 2, halfD = Depth / 2;
            var identity = Quaternion.identity;

            // Cover and back cover in dark hide.
            var hide = m.Of(CampMats.DarkHide);
            // y runs from 0 at the bottom cover to Thick at the top, x across the width, z along
            // the length.
            hide.Box(new Vector3(0f, Board / 2, 0f), new Vector3(Width, Board, Depth), identity, Uv);
            hide.Box(new Vector3(0f, Thick - Board / 2, 0f), new Vector3(Width, Board, Depth), identity, Uv);
            // The spine.
            hide.Box(new Vector3(-halfW + 0.006f, Thick / 2, 0f), new Vector3(0.012f, Thick, Depth), identity, Uv);

            // The page block between the covers.
            var page = m.Of(CampMats.Ticking);
            // Shifted 0.004 toward the fore edge and 0.016 narrower, the block spans −0.108 to
            // 0.116, flush with the inner face of the 0.012 spine; its height of 0.05 leaves
            // exactly one Board above and below.
            page.Box(new Vector3(0.004f, Thick / 2, 0f), new Vector3(Width - 0.016f, Thick - 0.016f, Depth - 0.014f), identity, 6f);

            // Three ties at the spine.
            var tie = m.Of(CampMats.Tarred);
            foreach (float z in new[] { -0.09f, 0f, 0.09f })
                tie.Box(new Vector3(-halfW + 0.004f, Thick / 2, z), new Vector3(0.014f, Thick + 0.004f, 0.016f), identity, 6f);

            // Corner caps, so the book reads as a worn object, not a painting.
            foreach (float side in new[] { -1f, 1f })
                foreach (float y in new[] { Board / 2, Thick - Board / 2 })
                    tie.Box(new Vector3(halfW - 0.016f, y, side * (halfD - 0.016f)),
                        new Vector3(0.034f, 0.011f, 0.034f), identity, 6f);

            // A clasp on the fore edge, the one spot that is neither page nor
            // spine: a little buckle so the icon does not read as flat paper.
            var metal = m.Of(CampMats.Tarred);
            // Half the clasp stands just outside the fore edge, 0.006 taller than the book.
            metal.Box(new Vector3(halfW + 0.002f, Thick / 2, 0f), new Vector3(0.004f, Thick + 0.006f, 0.036f), identity, 6f);
            // The strap lies on the top cover, centred at Thick + 0.002, and reaches 0.074 inward
            // from the fore edge.
            metal.Box(new Vector3(halfW - 0.035f, Thick + 0.004f / 2, 0f), new Vector3(0.074f, 0.004f, 0.036f), identity, 6f);

            // A red ribbon marker hanging out of the pages.
            m.Of(CampMats.RedTrim).Box(new Vector3(0.03f, Thick * 0.45f, -halfD - 0.025f),
                new Vector3(0.012f, 0.002f, 0.05f), identity, 6f);

            m.Emit(parent, "fg_diary", icon);
        }
    }
}
