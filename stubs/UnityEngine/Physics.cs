// Stand-in for the Unity engine's physics queries: a flat ground at height 0 on layer "terrain" plus the
// world bounds of the enabled colliders of active objects. Raycasts, sphere casts and overlaps test
// those boxes; nothing moves by itself. Also LayerMask (a fixed table of layer names) and Rigidbody (data).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every query goes through Colliders, which first makes sure the ground exists. It then
    /// collects the enabled colliders of active objects whose layer bit is in the mask, leaving out
    /// triggers only for QueryTriggerInteraction.Ignore. Casts sort their hits nearest first. The
    /// NonAlloc forms copy as many hits as fit into the caller's array and return that count.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    public enum ForceMode { VelocityChange = 2 }

    public struct LayerMask
    {
        public int value;
        public static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
                "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "Default_small", "vehicle", "character_net",
                "character_noenv", "character_ghost", "hitbox", "skybox", "weapon", "blocker", "smoke" };
            Array.Copy(names, s_names, names.Length);
        }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // The world box of a local box, through the transform.
        public Bounds WorldBox(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => WorldBox(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (2f * radius);
                size[direction] = Mathf.Max(height, 2f * radius);
                return WorldBox(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        public override Bounds bounds => sharedMesh == null ? base.bounds : WorldBox(sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // A velocity change applies at once; a force would need a simulation.
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (mode == ForceMode.VelocityChange) linearVelocity += force;
        }
    }

    public static class Physics
    {
        public static GameObject s_ground;

        // The ground: a wide slab whose top is at height 0, on layer "terrain".
        public static GameObject Ground()
        {
            if (s_ground != null) return s_ground;
            s_ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
            BoxCollider box = s_ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -50f, 0f);
            box.size = new Vector3(100000f, 100f, 100000f);
            return s_ground;
        }

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            Ground();
            bool triggers = q != QueryTriggerInteraction.Ignore;
            return StandInLoop.LiveObjects().Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.m_components.OfType<Collider>()).Where(c => c != null && c.enabled && (triggers || !c.isTrigger)).ToList();
        }

        // A ray (or a sphere swept along it, as a ray against boxes grown by its radius) against the boxes.
        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, q))
            {
                Bounds b = c.bounds;
                b.Expand(2f * radius);
                if (!b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                Vector3 p = ray.GetPoint(d);
                hits.Add(new RaycastHit { collider = c, distance = d, point = p, normal = FaceNormal(b, p, ray.direction) });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        static Vector3 FaceNormal(Bounds b, Vector3 p, Vector3 dir)
        {
            Vector3 min = b.min, max = b.max, n = -dir;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float dl = Mathf.Abs(p[i] - min[i]), dh = Mathf.Abs(p[i] - max[i]);
                if (dl < best) { best = dl; n = Vector3.zero; n[i] = -1f; }
                if (dh < best) { best = dh; n = Vector3.zero; n[i] = 1f; }
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) =>
            OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        // The capsule touches a box when the nearest point of its segment is within the radius
        // (the distance along the segment to a box is convex, so a ternary search finds it).
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c =>
            {
                Bounds b = c.bounds;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (b.SqrDistance(Vector3.Lerp(point0, point1, m1)) <= b.SqrDistance(Vector3.Lerp(point0, point1, m2))) hi = m2; else lo = m1;
                }
                return b.SqrDistance(Vector3.Lerp(point0, point1, (lo + hi) * 0.5f)) <= radius * radius;
            }).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        // The overlap of the two world boxes: the shortest way out along an axis.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // The positions and rotations passed in are ignored here and each collider's current
            // transform gives its box, whereas Unity places both colliders at the poses passed in.
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            direction = Vector3.zero; distance = 0f;
            if (!a.Intersects(b)) return false;
            distance = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float up = b.max[i] - a.min[i], down = a.max[i] - b.min[i];
                if (up < distance) { distance = up; direction = Vector3.zero; direction[i] = 1f; }
                if (down < distance) { distance = down; direction = Vector3.zero; direction[i] = -1f; }
            }
            return distance > 0f;
        }

        /// <summary>
        /// The body is empty in this stub, and nothing is lost by that, since every query reads
        /// collider bounds from the transforms at that moment; Unity uses this call to push pending
        /// transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
