/*
 * Gives the awning piece its hover text and its use: a plain use by the local player only shows a
 * hint, while the alternate use hands the piece to CampPack to be packed back into its bundle.
 * Awake registers the piece's network view with CampPack under the kind's item name.
 */
using UnityEngine;

namespace FeelGood.Camp;

/// <summary>
/// The awning, which grants no bed. Interacting shows a hint; the alternate use
/// packs it back into its bundle.
/// </summary>
public class Awning : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// SetupPiece overwrites this with the kind's index when it adds the component to the piece.
    /// </summary>
    public int KindIndex = 3;

    private const string AltUse = "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]";

    private ZNetView _nview;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        if (_nview != null && _nview.GetZDO() != null)
        {
            CampPack.Register(_nview, TentKind.All[KindIndex].Item);
        }
    }

    public string GetHoverName()
    {
        return Lang.T(TentKind.All[KindIndex].Item);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(
            GetHoverName() + "\n"
            + Lang.T("fg_awning_hint") + "\n"
            + AltUse + " " + Lang.T("fg_camp_pack"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || _nview == null || _nview.GetZDO() == null)
        {
            return false;
        }
        Player p = user as Player;
        // Only the local player's own use counts; anyone else gets false and nothing happens.
        if (p == null || p != Player.m_localPlayer)
        {
            return false;
        }
        if (!alt)
        {
            p.Message(MessageHud.MessageType.Center, Lang.T("fg_awning_hint"));
            return false; // Seats are not a bed.
        }
        CampPack.Request(this, _nview, p);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }
}
