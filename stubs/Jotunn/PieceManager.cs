// Stand-in for Jotunn's piece manager (Jotunn.Managers.PieceManager): piece categories, custom
// piece tables, and custom pieces registered into their piece table and ZNetScene.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();
        public List<CustomPieceTable> PieceTables { get; } = new List<CustomPieceTable>();
        // Categories added by name; a vanilla category name gives the game's own value.
        public Dictionary<string, Piece.PieceCategory> PieceCategories { get; } = new Dictionary<string, Piece.PieceCategory>();

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory vanilla) && Enum.IsDefined(typeof(Piece.PieceCategory), vanilla)) return vanilla;
            if (PieceCategories.TryGetValue(name, out Piece.PieceCategory known)) return known;
            int next = Math.Max(Enum.GetValues(typeof(Piece.PieceCategory)).Cast<int>().Max(), PieceCategories.Values.Select(c => (int)c).DefaultIfEmpty(0).Max()) + 1;
            return PieceCategories[name] = (Piece.PieceCategory)next;
        }

        public bool AddPieceTable(CustomPieceTable customPieceTable)
        {
            if (PieceTables.Exists(t => t.PieceTablePrefab.name == customPieceTable.PieceTablePrefab.name)) return false;
            PieceTables.Add(customPieceTable);
            PrefabManager.Instance.AddPrefab(customPieceTable.PieceTablePrefab);
            return true;
        }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece.PiecePrefab == null || Pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        // A table by name: a custom table, else the build table of the tool item of that name
        // (e.g. "Hammer"), else a prefab of that name that is a table.
        public PieceTable GetPieceTable(string name)
        {
            CustomPieceTable custom = PieceTables.Find(t => t.PieceTablePrefab.name == name);
            if (custom != null) return custom.PieceTable;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return null;
            ItemDrop tool = prefab.GetComponent<ItemDrop>();
            return tool != null ? tool.m_itemData.m_shared.m_buildPieces : prefab.GetComponent<PieceTable>();
        }

        // Puts every custom piece into its table and the current ZNetScene where it is missing.
        // Runs when the host raises OnVanillaPrefabsAvailable (after the items of that event are
        // added, so a piece may cost a mod item) and as ZNetScene wakes.
        public void Register()
        {
            ZNetScene scene = ZNetScene.instance;
            foreach (CustomPiece piece in Pieces)
            {
                if (scene != null && !scene.m_prefabs.Contains(piece.PiecePrefab))
                {
                    scene.m_prefabs.Add(piece.PiecePrefab);
                    scene.m_namedPrefabs[piece.PiecePrefab.name.GetStableHashCode()] = piece.PiecePrefab;
                }
                PieceTable table = GetPieceTable(piece.PieceTable);
                if (table == null || table.m_pieces.Contains(piece.PiecePrefab)) continue;
                piece.ResolveRequirements();
                table.m_pieces.Add(piece.PiecePrefab);
            }
        }
    }
}
