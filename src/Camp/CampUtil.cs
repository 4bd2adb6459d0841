/*
 * Small transform helpers: copying a layer down a hierarchy, making a positioned child that
 * inherits its parent's layer, and removing all children.
 */
using UnityEngine;

namespace FeelGood.Camp
{
    /// <summary>Shared small helpers for the builders: layers and parenting.</summary>
    internal static class CampUtil
    {
        /// <summary>Sets the layer on a GameObject and, recursively, on all its
        /// children.</summary>
        public static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform t in go.transform) SetLayer(t.gameObject, layer);
        }
        public static Transform Child(Transform parent, string name, Vector3 pos) => Child(parent, name, pos, Quaternion.identity);
        public static Transform Child(Transform parent, string name, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localRotation = rot;
            return go.transform;
        }
        public static void DestroyChildren(Transform t)
        {
            // The loop runs backwards because DestroyImmediate detaches each child at once, which
            // shifts the later indices.
            for (int i = t.childCount - 1; i >= 0; i--)
                GameObject.DestroyImmediate(t.GetChild(i).gameObject);
        }
    }
}
