// Stand-in for the Unity engine's renderers, mesh filters, lights, LOD groups and cameras: data
// holders; nothing is drawn. UnityEngine.Rendering's ShadowCastingMode and IndexFormat.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers keep their materials in one array, which the sharedMaterials getter and setter
    /// clone. Renderer.bounds takes the localBounds a subclass reports, from its MeshFilter's mesh
    /// or its own mesh, and turns it into a world box through the transform's matrix.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum LightType { Point = 2 }
    public enum LightShadows { None }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] m_materials = new Material[0];
        [NonSerialized] public bool m_ownMaterials;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => m_materials.FirstOrDefault(); set => m_materials = m_materials.Length == 0 ? new[] { value } : m_materials.Select((m, i) => i == 0 ? value : m).ToArray(); }

        // The first read of material gives this renderer its own copies, as the engine does.
        public Material material
        {
            get
            {
                if (!m_ownMaterials) { m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); m_ownMaterials = true; }
                return m_materials.FirstOrDefault();
            }
        }

        // No per-renderer overrides are ever set here, so the block comes back empty.
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.m_props.Clear();

        public virtual Bounds localBounds => default;
        public Bounds bounds
        {
            get
            {
                Bounds l = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public override Bounds localBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        public LOD[] m_lods = new LOD[0];
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public class MaterialPropertyBlock
    {
        public readonly System.Collections.Generic.Dictionary<string, object> m_props = new System.Collections.Generic.Dictionary<string, object>();
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }
}
