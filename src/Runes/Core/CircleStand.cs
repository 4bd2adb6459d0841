/*
 * Tracks where a player stands against the circle and decides when standing has lasted long
 * enough. Classify turns a flat distance and a height into a zone, with an edge band between
 * inside and outside. Step is called once per tick and counts time only while armed, inside and
 * not paused. The caller then calls Used after a collection, or Retry to try again shortly.
 */
namespace FeelGood.Runes.Core
{
    /// <summary>Where a point lies against the circle; the centre is the inside zone.</summary>
    public enum Zone { Outside, Edge, Inside, Centre = Inside }

    /// <summary>
    /// Where the watched player stands against the circle, and whether that has gone on long enough. Leaving the circle arms it;
    /// standing inside while armed accumulates time until the need is met.
    /// </summary>
    public sealed class CircleStand
    {
        public bool Armed { get; private set; }
        public float Standing { get; private set; }

        /// <summary>
        /// The inside zone's flat radius and height range, and the radius beyond which a point is outside.
        /// </summary>
        public const float InsideRadius = 0.95f;
        public const float OutsideRadius = 1.35f;
        public const float InsideAbove = 3f;
        public const float InsideBelow = 0.6f;

        /// <summary>
        /// <paramref name="horizontal"/> is the flat distance from the circle's centre; <paramref name="above"/> is the point's height
        /// relative to it (negative below).
        /// </summary>
        public static Zone Classify(float horizontal, float above)
        {
            // Outside means beyond 1.35 across, more than 4 above, or more than 1.6 below;
            // anything between that and the inside limits is Edge, for example a distance of 1.1
            // at ground height.
            if (horizontal > OutsideRadius || above > InsideAbove + 1f || above < -InsideBelow - 1f)
            {
                return Zone.Outside;
            }
            return (horizontal <= InsideRadius && above <= InsideAbove && above >= -InsideBelow) ? Zone.Inside : Zone.Edge;
        }

        /// <summary>
        /// Advances one step; <see langword="true"/> when the circle should collect.
        /// </summary>
        public bool Step(Zone zone, bool travelling, bool paused, float dt, float need)
        {
            if (travelling)
            {
                // Travelling both disarms and clears the timer, so the player has to leave and
                // come back.
                Armed = false;
                Standing = 0f;
                return false;
            }
            if (zone == Zone.Outside)
            {
                Armed = true;
                Standing = 0f;
                return false;
            }
            // Edge and pause clear the timer but keep Armed, so stepping out only onto the edge
            // never re-arms.
            if (zone == Zone.Edge || !Armed || paused)
            {
                Standing = 0f;
                return false;
            }
            Standing += dt;
            // With need 2 and dt 0.5, the fourth inside step returns true.
            return Standing >= need;
        }

        /// <summary>
        /// Disarms after a collection.
        /// </summary>
        public void Used()
        {
            Armed = false;
            Standing = 0f;
        }

        public void Retry(float need, float after = 0.5f)
        {
            // Leaves Armed as it is and sets the timer short of need: need 3 gives 2.5, so Step
            // fires again after 0.5 more seconds; need 0.3 gives 0.
            Standing = need > after ? need - after : 0f;
        }
    }
}
