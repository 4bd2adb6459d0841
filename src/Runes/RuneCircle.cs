/*
 * Runs one placed rune circle each frame. Update works out where the local player stands relative
 * to the piece and feeds that zone and the frame time into a CircleStand. When Step returns true
 * and a target is found, it teleports the player through the sibling TeleportWorld. LateUpdate
 * turns the same stand count, plus whether any player is within NearRange, into an emission colour
 * on the portal model's material. Awake disables the component when the portal, view or ZDO is
 * missing.
 */
using FeelGood.Camp;
using FeelGood.Runes.Core;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood.Runes;

/// <summary>A rune circle. Standing on it (see <see cref="CircleStand"/> for the rules) teleports you to its partner.</summary>
public class RuneCircle : MonoBehaviour
{
    // A warm pool under the stones: amber.
    public static readonly Color Glow = new(1f, 0.42f, 0.07f);
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    // Brightness levels: dim when idle, steadier while someone stands near, full while you stand on it.
    public const float IdleGlow = 0.7f, NearGlow = 1.5f, FullGlow = 3f;
    public const float NearRange = 4f;

    public float Brightness { get; private set; }
    public CircleStand Stand => _stand;

    // The timer itself lives in CircleStand; the circle observes the player and the seconds,
    // steps the machine, and does the teleport CircleStand keeps out.
    private readonly CircleStand _stand = new();
    private TeleportWorld _portal;
    private ZNetView _nview;
    private Player _seen;
    private Material _glow;
    private float _near, _nextNear;
    private bool _someone;

    private void Awake()
    {
        _portal = GetComponent<TeleportWorld>();
        _nview = GetComponent<ZNetView>();
        // No ZDO, nothing synced: a testbed or a half-baked prefab.
        if (_portal == null || _nview == null || _nview.GetZDO() == null) { enabled = false; return; }
    }

    private void Update()
    {
        // Invalid before the network has the piece and after it has let go of it.
        if (!_nview.IsValid()) { return; }
        var player = Player.m_localPlayer;
        // With no local player, this makes the same Edge, busy, zero-time Step that the new-player
        // branch below uses to drop the count.
        if (player == null) { _stand.Step(Zone.Edge, true, false, 0f, 1f); return; }
        // A new local player (new session): drop the count.
        if (player != _seen) { _seen = player; _stand.Step(Zone.Edge, true, false, 0f, 1f); }

        Vector3 d = player.transform.position - transform.position;
        // Horizontal distance on the XZ plane and the height offset are passed separately, so
        // standing above the stones is judged apart from standing off-centre.
        Zone zone = CircleStand.Classify(new Vector2(d.x, d.z).magnitude, d.y);
        bool busy = player.IsTeleporting() || player.IsDead();
        // At the centre, being attached, riding or typing counts as bracing.
        bool bracing = zone == Zone.Centre && (player.IsAttached() || player.IsRiding()
            || (TextInput.instance != null && TextInput.IsVisible()));
        float seconds = RuneCircleCfg.StandSeconds.Value;
        if (!_stand.Step(zone, busy, bracing, Time.deltaTime, seconds)) { return; }

        // Uncoupled circles are normal: standing on one alone does nothing.
        if (!_portal.HaveTarget()) { return; }
        // Paired but out of loading range: retry soon.
        if (!_portal.TargetFound()) { _stand.Retry(seconds, 0.5f); return; }
        _stand.Used();
        _portal.Teleport(player);
    }

    private void LateUpdate()
    {
        if (_portal.m_model == null) { return; }
        if (Time.time >= _nextNear)
        {
            // The closest-player search runs at most four times a second, and _someone keeps its
            // last answer in between.
            _nextNear = Time.time + 0.25f;
            _someone = Player.GetClosestPlayer(transform.position, NearRange) != null;
        }
        // At 2 per second, the near level fades fully in or out in half a second.
        _near = Mathf.MoveTowards(_near, _someone ? 1f : 0f, Time.deltaTime * 2f);
        // Standing counts up through the pool's glow.
        float seconds = Mathf.Max(0.01f, RuneCircleCfg.StandSeconds.Value);
        // The 0.01 floor covers a StandSeconds of 0, which its range allows: fill then saturates
        // at 1 instead of dividing by zero.
        float fill = Mathf.Clamp01(_stand.Standing / seconds);
        // With _near 1, fill 0.5 and alpha 1, Lerp(1.5, 3, 0.5) gives 2.25.
        Brightness = _portal.m_colorAlpha * Mathf.Lerp(Mathf.Lerp(IdleGlow, NearGlow, _near), FullGlow, fill);

        // Renderer.material hands back this renderer's own copy, fetched once here, and OnDestroy
        // destroys that copy.
        if (_glow == null) { _glow = _portal.m_model.material; }
        _glow.SetColor(EmissionColor, Glow * Brightness);
    }

    private void OnDestroy()
    {
        if (_glow != null) { Destroy(_glow); }
    }
}
