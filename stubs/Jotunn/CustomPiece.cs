// Stand-in for Jotunn's custom piece (Jotunn.Entities.CustomPiece): a clone of a vanilla piece
// prefab under a new name, set up from its PieceConfig.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public PieceConfig Config;
        public string PieceTable;

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(baseName);
            if (basePrefab == null) { Main.Log.LogError("Base prefab " + baseName + " for piece " + name + " not found"); return; }
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            Piece = PiecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
            PieceTable = pieceConfig.PieceTable;
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (!string.IsNullOrEmpty(pieceConfig.Category)) Piece.m_category = PieceManager.Instance.AddPieceCategory(pieceConfig.Category);
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
        }

        // Looks up the station and resources by name, once the game's prefabs exist.
        public void ResolveRequirements()
        {
            Piece.m_craftingStation = RequirementConfig.GetStation(Config.CraftingStation);
            Piece.m_resources = RequirementConfig.GetRequirements(Config.Requirements);
        }
    }
}
