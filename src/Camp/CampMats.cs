/*
 * Builds every camp material once, from copies of wood materials found on the game's prefabs. Init
 * copies three wood materials first: the wall wood also becomes _base, the donor for all cloth,
 * and the cart wood becomes _standard, the donor for icon twins. On a headless server the pixel
 * work is skipped, so no textures are cropped and no cloth is built. A final pass then fills every
 * field that is still null with a plain coloured material. After Init, no public field is null.
 * IconTwin builds icon variants on demand and caches them per source material.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood.Camp
{
    /// <summary>
    /// All camp materials, every one copied at runtime from the game's own
    /// prefab materials; cloth and fur get procedural textures.
    /// Headless servers keep the materials and skip the pixel work.
    /// </summary>
    internal static class CampMats
    {
        public static Material Hide, DarkHide, Leather, Linen, Stripes, RedTrim, BlueTrim;
        public static Material Ticking, Rope, Lining, RedDye, BlueDye, AwningLining;
        public static Material Pine, Plank, Tarred, Wolf, Deer, DeerDark, Lox;
        private static Material _base, _standard;
        private static bool _done;

        public static void Init()
        {
            // The flag is set before any work is done. A call that failed part way is never
            // retried; the fallback pass below covers whatever is missing.
            if (_done) return; _done = true;
            bool headless = GUIManager.IsHeadless();
            try
            {
                // The Rect is a UV region of the donor's colour map: x, y, width and height as
                // fractions. A full rect (0, 0, 1, 1) copies the whole texture. Cut only crops
                // when a graphics device is present.
                Plank = Cut(_base = Find("woodwall", "woodwall"), "Plank", new Rect(0, 0, 1f, 1f));
                Pine = Cut(Find("wood_log_26", "logwall"), "Pine", new Rect(0.02f, 0.02f, .5f, .96f));
                // The two prefabs are tried in order, and the same material name is looked up on
                // both.
                Tarred = Cut(Find("darkwood_beam", "DarkWood_mat") ?? Find("darkwood_arch", "DarkWood_mat"),
                    "Tarred", new Rect(0.02f, 0, .38f, 1f));
                // _standard is kept as a plain copy source for IconTwin and never gets a texture
                // of its own.
                _standard = Find("Cart", "cart_wood");

                if (!headless)
                {
                    Hide = Cloth("Hide", CampTex.Hide(), Color.white);
                    DarkHide = Cloth("DarkHide", CampTex.Hide(), new Color(.72f, .58f, .48f));
                    Linen = Cloth("Linen", CampTex.Linen(false), Color.white);
                    Stripes = Cloth("Stripes", CampTex.Linen(true), Color.white);
                    RedTrim = Cloth("RedTrim", CampTex.Trim(new Color(.55f, .11f, .07f), new Color(.72f, .55f, .2f)), Color.white);
                    BlueTrim = Cloth("BlueTrim", CampTex.Trim(new Color(.1f, .17f, .36f), new Color(.7f, .65f, .52f)), Color.white);
                    Ticking = Cloth("Ticking", CampTex.Linen(false), new Color(.78f, .72f, .62f));
                    Rope = Cloth("Rope", CampTex.Rope(), Color.white);
                    Leather = Cloth("Leather", CampTex.Hide(), new Color(.95f, .88f, .82f));
                    Lining = Cloth("Lining", CampTex.Lining(), Color.white);
                    AwningLining = Cloth("AwningLining", CampTex.AwningLining(), Color.white);
                    RedDye = Cloth("RedDye", CampTex.Linen(false), new Color(.72f, .16f, .11f));
                    BlueDye = Cloth("BlueDye", CampTex.Linen(false), new Color(.2f, .32f, .62f));
                    Wolf = Cloth("Wolf", CampTex.Fur("furWolf", new Color(.27f, .27f, .28f), new Color(.62f, .61f, .58f), 61), Color.white);
                    // One texture feeds both deer materials. DeerDark only differs by its darker
                    // tint, which multiplies the texture colour.
                    var deerTex = CampTex.Fur("furDeer", new Color(.42f, .3f, .19f), new Color(.68f, .54f, .37f), 71);
                    Deer = Cloth("Deer", deerTex, Color.white);
                    DeerDark = Cloth("DeerDark", deerTex, new Color(.86f, .8f, .74f));
                    Lox = Cloth("Lox", CampTex.Fur("furLox", new Color(.2f, .13f, .08f), new Color(.5f, .34f, .19f), 81), Color.white);
                }
            }
            catch (Exception e) { FeelGoodPlugin.Log.LogWarning("Camp materials: " + e); }

            // Every reference null-resolved too, so a renderer never holds a null
            // material (Unity renders magenta). Missing ones fall back to a plain
            // colour on the base shader.
            Plank = Plank ?? Fallback("Plank", new Color(.62f, .45f, .28f));
            Pine = Pine ?? Fallback("Pine", new Color(.7f, .5f, .32f));
            Tarred = Tarred ?? Fallback("Tarred", new Color(.2f, .14f, .1f));
            Wolf = Wolf ?? Fallback("Wolf", new Color(.7f, .7f, .72f));
            Deer = Deer ?? Fallback("Deer", new Color(.6f, .4f, .24f));
            DeerDark = DeerDark ?? Fallback("DeerDark", new Color(.45f, .3f, .18f));
            Leather = Leather ?? Fallback("Leather", new Color(.4f, .22f, .12f));
            AwningLining = AwningLining ?? Fallback("AwningLining", new Color(.62f, .45f, .26f));
            Lining = Lining ?? Fallback("Lining", new Color(.76f, .69f, .54f));
            RedDye = RedDye ?? Fallback("RedDye", new Color(.46f, .09f, .06f));
            BlueDye = BlueDye ?? Fallback("BlueDye", new Color(.12f, .2f, .4f));
            Lox = Lox ?? Fallback("Lox", new Color(.45f, .33f, .22f));
            Hide = Hide ?? Fallback("Hide", new Color(.62f, .46f, .32f));
            DarkHide = DarkHide ?? Fallback("DarkHide", new Color(.4f, .28f, .2f));
            Linen = Linen ?? Fallback("Linen", new Color(.86f, .82f, .72f));
            Stripes = Stripes ?? Fallback("Stripes", new Color(.8f, .6f, .55f));
            RedTrim = RedTrim ?? Fallback("RedTrim", new Color(.55f, .11f, .07f));
            BlueTrim = BlueTrim ?? Fallback("BlueTrim", new Color(.12f, .2f, .42f));
            Ticking = Ticking ?? Fallback("Ticking", new Color(.7f, .64f, .55f));
            Rope = Rope ?? Fallback("Rope", new Color(.55f, .45f, .32f));
        }

        /// <summary>Cloth: a copy of the base wood material with a procedural
        /// texture as its colour map. The donor's other texture slots are cleared
        /// so they don't drag in its own marks or grain.</summary>
        internal static Material Cloth(string name, Texture2D tex, Color tint)
        {
            var m = Copy(_base, name);
            if (m == null) return null;
            m.SetTexture(MainTex, tex);
            m.SetTextureScale(MainTex, Vector2.one);
            m.SetTextureOffset(MainTex, Vector2.zero);
            foreach (var s in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap",
                "_OcclusionMap", "_ParallaxMap", "_DetailAlbedoMap" })
                if (m.HasProperty(s)) m.SetTexture(s, null);
            foreach (var kw in new[] { "_NORMALMAP", "_PARALLAXMAP", "_METALLICGLOSSMAP",
                "_EMISSION", "_DETAIL_MULX2" })
                m.DisableKeyword(kw);
            if (m.HasProperty("_Color")) m.color = tint;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", .04f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0);
            return m;
        }

        /// <summary>
        /// Returns the first material on any renderer of the prefab, inactive children included,
        /// whose name is matName itself or matName followed by a space. The second form covers
        /// Unity's " (Instance)" suffix. A missing prefab or a lookup that throws gives null with
        /// no warning; a prefab without the material logs a warning.
        /// </summary>
        private static Material Find(string prefab, string matName)
        {
            GameObject prefabRef = null;
            try { prefabRef = PrefabManager.Instance.GetPrefab(prefab); } catch (Exception) { }
            if (prefabRef == null) return null;
            foreach (var r in prefabRef.GetComponentsInChildren<Renderer>(true))
            if (r != null)
                foreach (var m in r.sharedMaterials)
                    if (m != null && (m.name == matName || m.name.StartsWith(matName + " ", StringComparison.Ordinal))) return m;
            FeelGoodPlugin.Log.LogWarning("Camp: material " + matName + " not found on " + prefab);
            return null;
        }

        private static Material Copy(Material src, string name)
        {
            if (src == null) return null;
            // The "fg_camp_" prefix is stripped again by MeshSet.Emit when it names child objects.
            // DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from unloading the
            // material.
            return new Material(src) { name = "fg_camp_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        }

        private static Material Cut(Material src, string name, Rect region)
        {
            var m = Copy(src, name);
            // The copy keeps the donor's shader and settings. A null donor stays null, and on a
            // headless server the copy keeps the donor's full texture uncropped.
            if (m == null || GUIManager.IsHeadless()) return m;
            var t = m.mainTexture;
            var tex = t != null ? Crop(t, region, name) : null;
            // If the donor has no colour map, or cropping yields nothing, the copy is returned
            // unchanged with its normal and other maps still in place.
            if (tex == null) return m;
            m.SetTexture(MainTex, tex);
            m.SetTextureScale(MainTex, Vector2.one);
            m.SetTextureOffset(MainTex, Vector2.zero);
            // The other maps are cleared because they were laid out for the uncropped texture and
            // would no longer line up with the cropped region.
            foreach (var s in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap",
                "_OcclusionMap", "_ParallaxMap", "_DetailAlbedoMap" })
                if (m.HasProperty(s)) m.SetTexture(s, null);
            foreach (var kw in new[] { "_NORMALMAP", "_PARALLAXMAP", "_METALLICGLOSSMAP",
                "_EMISSION", "_DETAIL_MULX2" })
                m.DisableKeyword(kw);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0);
            return m;
        }

        private static Texture2D Crop(Texture src, Rect r, string name)
        {
            // Output size is the region's share of the source, never below 16. For example, the
            // Pine region (0.02, 0.02, 0.5, 0.96) on a 1024×1024 source gives 512×983.
            int w = Mathf.Max(16, Mathf.RoundToInt(src.width * r.width));
            int h = Mathf.Max(16, Mathf.RoundToInt(src.height * r.height));
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                // Blit scale and offset map the destination's 0..1 UV onto the region, so only
                // that part of the source is drawn into the temporary target.
                Graphics.Blit(src, rt, new Vector2(r.width, r.height), new Vector2(r.x, r.y));
                RenderTexture.active = rt;
                var t = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                {
                    name = "fg_camp_" + name, wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.DontUnloadUnusedAsset,
                };
                // ReadPixels copies from the active render target. That is why rt is made active
                // first, and why the previous target is restored in finally.
                t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                // Apply(true, ...) uploads the pixels and builds mip maps, which trilinear
                // filtering needs.
                t.Apply(true, false);
                return t;
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }

        private static Material Fallback(string name, Color c)
        {
            // a null shader + a null material would just relocate the null.
            var sh = _base != null ? _base.shader
                : (Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"));
            // The colour goes into _Color, which the shader multiplies with the colour map. With
            // no colour map, the material renders as that flat colour.
            return new Material(sh) { name = "fg_camp_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset, color = c };
        }

        /// <summary>Cached icon twins: copies of the cart wood material carrying
        /// the source material's colour map and tint.</summary>
        private static readonly System.Collections.Generic.Dictionary<Material, Material> Twins
            = new System.Collections.Generic.Dictionary<Material, Material>();

        /// <summary>
        /// Returns src itself when src is null, already uses the Standard shader, or no cart donor
        /// was found; those cases are never cached. Otherwise a cart-wood copy carrying src's
        /// colour map, tiling, offset and tint is created once and reused on later calls.
        /// </summary>
        public static Material IconTwin(Material src)
        {
            if (src == null) return null;
            // Cached twins are reused unless the cached twin has been destroyed, in which case
            // Unity's overloaded null check fails and the twin is rebuilt.
            if (Twins.TryGetValue(src, out var t) && t != null) return t;
            // a bare-Standard donor's twin is itself, not a copy
            if (src.shader != null && src.shader.name == "Standard") return src;
            if (_standard == null) return src;
            t = new Material(_standard) { name = src.name + "_icon", hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.SetTexture(MainTex, src.mainTexture);
            t.SetTextureScale(MainTex, src.mainTextureScale);
            t.SetTextureOffset(MainTex, src.mainTextureOffset);
            // Only the normal map is dropped, because one made for the cart wood would not match
            // the copied colour map.
            if (t.HasProperty("_BumpMap")) t.SetTexture("_BumpMap", null);
            t.DisableKeyword("_NORMALMAP");
            t.DisableKeyword("_PARALLAXMAP");
            t.color = src.HasProperty("_Color") ? src.color : Color.white;
            if (t.HasProperty("_Metallic")) t.SetFloat("_Metallic", 0);
            if (t.HasProperty("_Glossiness")) t.SetFloat("_Glossiness", 0.1f);
            Twins[src] = t;
            return t;
        }
        /// <summary>
        /// The property id is looked up once and shared by every SetTexture call above.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    }
}
