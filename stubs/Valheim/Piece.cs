// Stand-in for the game's Piece and PieceTable: a buildable piece (its costs, station, comfort,
// placement rules, creator) and a tool's table of pieces with the ones the player may build.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }
    public enum ComfortGroup { None, Bed }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public bool m_clipEverything;
    public bool m_clipGround;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_noInWater;
    public bool m_noClipping;
    public bool m_notOnTiltingSurface;
    public bool m_isUpgrade;
    public bool m_allowedInDungeons;
    public long m_creator;
    public ZNetView m_nview;

    public void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator", m_creator);
    }

    public void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_creator;

    // What the piece cost comes back as items lying where it stood.
    public void DropResources()
    {
        foreach (var req in m_resources)
        {
            if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
            var drop = Instantiate(req.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity).GetComponent<ItemDrop>();
            // This stub drops the whole amount as one stack at a single point above the piece,
            // while the game splits the amount into stacks no larger than the item's maximum stack
            // size and scatters them.
            drop.SetStack(req.m_amount);
        }
    }
    public int GetComfort() => m_comfort;

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece.m_comfort > 0 && piece.gameObject.activeInHierarchy && Vector3.Distance(piece.transform.position, p) < radius)
                pieces.Add(piece);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public bool m_canRemoveFeasts;
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public List<Piece> m_availablePieces = new List<Piece>();
    public Piece m_selectedPiece;

    // The player may build the enabled pieces it knows, or every enabled one without costs.
    public void UpdateAvailable(HashSet<string> knownRecipes, Player player, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (var go in m_pieces)
        {
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled && (noPlacementCost || knownRecipes.Contains(piece.m_name)))
                m_availablePieces.Add(piece);
        }
        if (m_selectedPiece != null && !m_availablePieces.Contains(m_selectedPiece)) m_selectedPiece = null;
    }

    public bool SetSelected(Piece piece)
    {
        if (!m_availablePieces.Contains(piece)) return false;
        m_selectedPiece = piece;
        return true;
    }

    public Piece GetSelectedPiece() => m_selectedPiece;
}
