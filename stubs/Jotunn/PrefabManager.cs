// Stand-in for Jotunn's prefab manager (Jotunn.Managers.PrefabManager): finds prefabs by name,
// clones prefabs, and raises OnVanillaPrefabsAvailable once the game's prefabs exist.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Prefabs made or added through the managers, by name.
        public Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        // Clones and new prefabs sit under this inactive object, so their components stay asleep
        // (no Awake) as prefabs do; Instantiate of such a prefab gives a live object.
        public GameObject containerObject;
        public Transform PrefabContainer
        {
            get
            {
                if (containerObject == null)
                {
                    containerObject = new GameObject("JotunnPrefabs");
                    containerObject.SetActive(false);
                }
                return containerObject.transform;
            }
        }

        // The host raises this once ZNetScene and ObjectDB are up (as the game's start does);
        // afterwards the items and pieces added during the event are registered into them.
        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            ItemManager.Instance.Register();
            PieceManager.Instance.Register();
        }

        // Looks in the managers' own prefabs, then ZNetScene, then ObjectDB, then among all
        // GameObjects alive for one of that name that is a root or asleep (a held prefab).
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            if (found != null) return found;
            GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
            return Array.Find(all, go => go.name == name && go.transform.parent == null)
                ?? Array.Find(all, go => go.name == name && !go.activeInHierarchy);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, PrefabContainer);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(PrefabContainer, false);
            return go;
        }

        public void AddPrefab(GameObject prefab) => Prefabs[prefab.name] = prefab;

        // For a host that starts the game again in the same process: forgets the handlers and prefabs.
        public static void Reset()
        {
            OnVanillaPrefabsAvailable = null;
            Instance.Prefabs.Clear();
            Instance.containerObject = null;
        }
    }
}
