/*
 * Holds the arithmetic of following as pure functions plus three small watchers, with no Unity
 * calls; callers pass in time and positions. The functions turn distance and player speed into a
 * wanted speed, a cap and a ceiling, pick a detour angle, and decide when to run or catch up. Each
 * watcher keeps a start time and point between calls, so one instance serves one creature, and
 * Reset starts it afresh.
 */
using System;

namespace FeelGood.Follow.Core
{
    public static class FollowMath
    {
        // Faster while further away: Slack is the gap the creature may keep, Stop the gap it never
        // closes, and Gain the extra metre-per-second it adds for every metre left over of that gap,
        // at most maxExtra.
        public static float WantedSpeed(float playerSpeed, float distance, float stop, float slack, float gain, float maxExtra)
        {
            // Example: player 5 m/s, distance 10, stop 2, slack 3, gain 0.5 and maxExtra 4 leave 5
            // m over, worth 2.5 extra, so the result is 7.5. A negative player speed counts as 0.
            float overDistance = distance - (stop + slack);
            float extra = overDistance > 0f ? Math.Min(maxExtra, overDistance * gain) : 0f;
            return Math.Max(0f, playerSpeed) + extra;
        }

        // Left at its own pace unless it is being pushed; a boost is clamped to the cap, and never
        // below the creature's own speed.
        public static float Boost(float speed, float wanted, float cap)
        {
            if (wanted <= speed) return speed;
            return Math.Max(speed, Math.Min(wanted, cap));
        }

        public static float Cap(float ownSpeed, float maxFactor, float maxSpeed)
        {
            // Example with factor 2 and max 14: own 5 gives 10, own 8 gives 14, and own 20 stays
            // 20, since the cap never falls below the own speed.
            return Math.Max(ownSpeed, Math.Min(ownSpeed * Math.Max(1f, maxFactor), maxSpeed));
        }

        // How far the speed may rise while a creature closes the gap to its player - the speed the
        // player moves at, plus an allowance for every metre the creature still holds back, and never
        // below floor.
        public static float Ceiling(float playerSpeed, float distance, float hold, float gain, float floor)
        {
            // Example: player 6, distance 12, hold 4 and gain 0.5 give 10. Closer than hold, the
            // allowance turns negative and only floor stops the fall.
            return Math.Max(floor, playerSpeed + (distance - hold) * gain);
        }

        // 1 up to full degrees off, 0 from none degrees off, and falling evenly between them.
        public static float HeadingFactor(float angle, float full, float none)
        {
            angle = Math.Abs(angle);
            if (angle <= full) return 1f;
            if (angle >= none) return 0f;
            // Example: full 30, none 90 and angle -60 give 0.5. When none equals full this line is
            // never reached.
            return (none - angle) / (none - full);
        }

        // Whether the creature should run: always when it is far behind or wants more than a trot,
        // and while it already runs, a little longer on the way down.
        public static bool ShouldRun(bool running, float distance, float wanted, float trotSpeed)
        {
            if (distance > 10f) return true;
            if (wanted > trotSpeed * 1f) return true;
            // Between 8 and 10 m, or between 0.85 and 1 trot speed, a running creature keeps
            // running and a walking one does not start, so the choice does not switch back and
            // forth at a single threshold.
            if (running && (wanted > trotSpeed * 0.85f || distance > 8f)) return true;
            return false;
        }

        // The first direction, measured out from the way to the player, that has room enough:
        // 0 is straight ahead, side times an angle is to the right (positive) or left (negative).
        // side is the creature's preference, 1, -1 or 0 for none yet; freeAt is the room (in metres)
        // the creature has that way, and need is as much as it asks. A creature with a preference tries
        // that side first and then the other; one with none takes the side with more room. NaN is no
        // way at all, and the preference goes with it.
        public static float PickAngle(Func<float, float> freeAt, float step, float maxAngle, float need, ref int side)
        {
            if (freeAt(0f) >= need) return 0f;

            bool Room(float angle, out float metres)
            {
                metres = freeAt(angle);
                return metres >= need;
            }

            if (side != 0)
            {
                // The added 0.01 lets a summed angle still reach maxAngle despite float rounding;
                // step 15 and max 90 try 15, 30 and so on up to 90.
                for (float angle = step; angle <= maxAngle + 0.01f; angle += step)
                    if (Room(side * angle, out _)) return side * angle;

                side = -side;
                for (float angle = step; angle <= maxAngle + 0.01f; angle += step)
                    if (Room(side * angle, out _)) return side * angle;

                side = 0;
                return float.NaN;
            }

            for (float angle = step; angle <= maxAngle + 0.01f; angle += step)
            {
                // Both sides are tried at each angle before a wider one, so the smallest turn
                // wins. Room only breaks ties, and equal room goes right.
                bool right = Room(angle, out float right_room);
                bool left = Room(-angle, out float left_room);
                if (right && left)
                {
                    side = right_room >= left_room ? 1 : -1;
                    return side * angle;
                }
                if (right) { side = 1; return angle; }
                if (left) { side = -1; return -angle; }
            }
            return float.NaN;
        }

        // Last resort: only when enabled, far enough from the player, without headway for long enough,
        // with the player settled and not seeing it.
        public static bool MayCatchUp(bool enabled, float distance, float minDistance,
            float noHeadwaySeconds, float after, bool playerSettled, bool seen)
        {
            return enabled && distance >= minDistance && noHeadwaySeconds >= after && playerSettled && !seen;
        }
    }

    // Tells when a creature that is trying to move has not moved minMove within window seconds.
    public sealed class StuckWatch
    {
        float _t0 = float.NaN;
        float _x0, _z0;

        public void Reset() { _t0 = float.NaN; }

        public bool Update(float time, float x, float z, bool trying, float window, float minMove)
        {
            // Not trying clears the window, so pauses do not count towards being stuck.
            if (!trying) { _t0 = float.NaN; return false; }

            if (float.IsNaN(_t0)) { _t0 = time; _x0 = x; _z0 = z; return false; }

            float dx = x - _x0, dz = z - _z0;
            if (dx * dx + dz * dz >= minMove * minMove) { _t0 = time; _x0 = x; _z0 = z; return false; }
            if (time - _t0 < window) return false;

            // this counts the try; one look every window, not one look a frame
            _t0 = time; _x0 = x; _z0 = z;
            // Example: window 2, minMove 0.5, start at t 0. Still within 0.5 m at t 2.1 gives true
            // and a new start, so the next true comes no sooner than t 4.1.
            return true;
        }
    }

    // How long a creature has kept to roughly the place it first stopped in.
    public sealed class ConfinedWatch
    {
        float _t0 = float.NaN;
        float _x0, _z0;

        public void Reset() { _t0 = float.NaN; }

        public float Update(float time, float x, float z, float radius)
        {
            float dx = x - _x0, dz = z - _z0;
            // On the first call the NaN test ignores the stale origin. Leaving the radius restarts
            // the clock, so the result is the seconds since the creature last entered its present
            // circle.
            if (float.IsNaN(_t0) || dx * dx + dz * dz > radius * radius)
            {
                _t0 = time; _x0 = x; _z0 = z;
            }
            return time - _t0;
        }
    }

    // The closest distance reached, and how long a creature has gone without improving on it by
    // more than step.
    public sealed class HeadwayWatch
    {
        float _best = float.PositiveInfinity;
        float _since = float.NaN;

        public void Reset() { _best = float.PositiveInfinity; _since = float.NaN; }

        public float Update(float time, float distance, float step)
        {
            // Example with step 1: best 30 is set at t 0. A distance of 29.5 at t 5 only lowers
            // best and returns 5. Then 28.4 at t 6 beats 29.5 by more than 1, so the clock
            // restarts.
            if (float.IsNaN(_since) || distance < _best - step)
            {
                _best = distance; _since = time; return 0f;
            }
            if (distance < _best) _best = distance;
            return time - _since;
        }
    }
}
