// Stand-in for Jotunn's custom piece table (Jotunn.Entities.CustomPieceTable): a new build table
// prefab that pieces name in their PieceConfig.PieceTable.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPieceTable
    {
        public GameObject PieceTablePrefab;
        public PieceTable PieceTable;

        public CustomPieceTable(string name, PieceTableConfig config)
        {
            PieceTablePrefab = PrefabManager.Instance.CreateEmptyPrefab(name);
            PieceTable = PieceTablePrefab.AddComponent<PieceTable>();
            PieceTable.m_canRemovePieces = config.CanRemovePieces;
        }
    }
}
