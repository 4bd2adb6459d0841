/*
 * Keeps a per-character log of in-game days in the local player's custom data, sampling every two
 * seconds and saving changes at most every ten. Tick drives everything. It calls Sample, which
 * gets or creates today's open page through Today and adds seconds per biome, weather and nearby
 * player, plus events for friends' deaths, raids and chosen powers. Ensure loads the log lazily
 * when the local character changes, and Flush prunes it and serializes it back. All state is
 * static and belongs to one local player at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using FeelGood.Diary.Core;

namespace FeelGood.Diary
{
    /// Samples the day into the player's save and keeps it for the diary to quote:
    /// biome, weather, who is near, plus a few events such as a friend's death
    /// or a raid.
    internal static class DiaryLog
    {
        /// <summary>
        /// MaxDays caps stored pages, not distinct days, since one day can have several parts.
        /// </summary>
        public const string KeyDays = "zap.feelgood.diary.days";
        public const int MaxDays = 30;

        private static List<DiaryDay> _days;
        /// <summary>
        /// A new player ID reloads the log from the save; a new Player object with the same ID only
        /// rebinds _player.
        /// </summary>
        private static long _owner;
        private static Player _player;
        private static bool _dirty;
        private static float _nextFlush;
        private static float _nextSample;
        /// <summary>
        /// -1 means no day seen since loading, so the first sample after a login never sends a
        /// reminder.
        /// </summary>
        private static int _lastDay = -1;

        public static bool Enabled => Cfg.Diary != null && Cfg.Diary.Value;

        public static IReadOnlyList<DiaryDay> Days
        {
            // Returns an empty list before any log has been loaded.
            get { Ensure(); return _days ?? new List<DiaryDay>(); }
        }

        public static long WorldUid => ZNet.instance != null && ZNet.m_world != null ? ZNet.m_world.m_uid : 0L;
        public static string WorldName => ZNet.instance != null ? (ZNet.instance.GetWorldName() ?? "") : "";

        public static int CurrentDay => EnvMan.instance != null && ZNet.instance != null
            ? EnvMan.instance.GetDay() : 0;

        // --- persistence ---

        /// Loads the log the first time someone asks after a login, and tells
        /// whether there is anybody to ask about at all.
        private static bool Ensure()
        {
            var p = Player.m_localPlayer;
            // With no local player, an already loaded log is kept and reported.
            if (p == null) return _days != null;
            long id = p.GetPlayerID();
            if (_days != null && _owner == id && _player == p) return true;
            // Only a different character reloads; a respawned Player with the same ID keeps the
            // in-memory log with its unsaved changes.
            if (_days == null || _owner != id)
            {
                _days = new List<DiaryDay>();
                // An unreadable value leaves the log empty instead of failing the caller; the next
                // Flush writes that empty log back.
                if (p.m_customData.TryGetValue(KeyDays, out var raw))
                    try { _days = DiaryStore.ReadDays(raw); }
                    catch (Exception e) { FeelGoodPlugin.Log.LogWarning($"Diary: could not read the day log: {e.Message}"); }
                _owner = id;
                _lastDay = -1;
            }
            _player = p;
            // Marked dirty so the next Tick saves the log into the newly bound Player's data.
            _dirty = true;
            return true;
        }

        public static void Flush(Player p)
        {
            // Writes only for the loaded owner, so one character's log never lands in another's
            // save.
            if (_days == null || p == null || p != Player.m_localPlayer || p.GetPlayerID() != _owner) return;
            Prune();
            p.m_customData[KeyDays] = DiaryStore.WriteDays(_days);
            _dirty = false;
        }

        public static void MarkDirty() => _dirty = true;

        private static void Prune()
        {
            // Example: on day 12 a closed part of day 11 without own text is dropped, while a
            // closed part of day 12 in this world is kept.
            int today = CurrentDay;
            long uid = WorldUid;
            // Closed pages without text of their own go, unless they are today's.
            _days.RemoveAll(d => d.Closed && d.OwnText == null && (d.WorldUid != uid || d.Day != today));
            // Past 30 pages the lowest day number goes first, whatever its world; today's pages go last.
            while (_days.Count > MaxDays)
            {
                var old = _days.OrderBy(d => d.WorldUid == uid && d.Day == today).ThenBy(d => d.Day).First();
                _days.Remove(old);
            }
        }

        /// Today's open page, created when the first thing is logged. Once
        /// today's page is closed, a new part of the day is started.
        public static DiaryDay Today()
        {
            // Null when the diary is off or the world is not up, which makes every recorder below
            // a no-op.
            if (!Enabled || !Ensure() || ZNet.instance == null || EnvMan.instance == null) return null;
            long uid = WorldUid;
            int day = CurrentDay;
            DiaryDay open = null;
            int maxPart = -1;
            foreach (var d in _days)
            {
                if (d.WorldUid != uid || d.Day != day) continue;
                // If day 12 already has parts 0 and 1, both closed, the new page is part 2; with
                // no pages for the day it is part 0.
                maxPart = Math.Max(maxPart, d.Part);
                if (!d.Closed) open = d;
            }
            if (open != null) return open;
            // Seed falls in 1 to 999999, since Unity's integer Range excludes its upper bound.
            open = new DiaryDay(WorldName, uid, day, maxPart + 1)
            {
                Seed = UnityEngine.Random.Range(1, 1_000_000)
            };
            _days.Add(open);
            _dirty = true;
            return open;
        }

        /// Drops a page from the log.
        public static void Remove(DiaryDay d)
        {
            // Only a page actually in the log marks it dirty.
            if (_days != null && _days.Remove(d)) _dirty = true;
        }

        // --- recording ---

        public static void Count(string cat, string key, double amount = 1)
        {
            var d = Today();
            // Nothing is recorded for an empty key or when Today yields no page.
            if (d == null || string.IsNullOrEmpty(key)) return;
            d.Add(cat, key, amount);
            _dirty = true;
        }

        public static void Max(string cat, string key, double value)
        {
            var d = Today();
            if (d == null || string.IsNullOrEmpty(key)) return;
            d.Max(cat, key, value);
            _dirty = true;
        }

        public static void Event(string cat, params string[] fields)
        {
            var d = Today();
            if (d == null) return;
            d.Event(cat, fields);
            _dirty = true;
            // Events are saved at once instead of waiting for the ten-second timer.
            if (Player.m_localPlayer != null) Flush(Player.m_localPlayer);
        }

        public static List<string> PlayersNear(float range)
        {
            var list = new List<string>();
            var me = Player.m_localPlayer;
            if (me == null) return list;
            // Distance is between transforms and inclusive of range; the local player is left out.
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p != me && Vector3.Distance(p.transform.position, me.transform.position) <= range)
                    list.Add(p.GetPlayerName());
            return list;
        }

        public static void OnOwnDeath()
        {
            // Counts only while a raid is latched; the raid is then recorded with 0 instead of 1.
            if (_raid != null) _diedInRaid = true;
        }

        /// <summary>
        /// Any non-null value acts as the flag; the next Sample clears it and counts the player's
        /// current guardian power.
        /// </summary>
        public static void OnPowerChosen() => _pendingPower = "?";

        // --- sampling ---

        private static readonly Dictionary<ZDOID, bool> _friendDead = new Dictionary<ZDOID, bool>();
        /// <summary>
        /// Keyed "day/raid name", so one raid is logged once per day even if the player leaves and
        /// re-enters its area.
        /// </summary>
        private static readonly HashSet<string> _raidsSeen = new HashSet<string>();

        private static RandomEvent _raid;
        private static bool _diedInRaid;
        private static string _pendingPower; // set when a power was chosen; read by the next sample

        /// Called every frame; rate-limited inside.
        public static void Tick(Player p)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer) return;
            float t = Time.time;
            if (t >= _nextSample)
            {
                // The first sample adds no time (dt 0) because _nextSample starts at 0; after that
                // each sample credits a fixed 2 s, whatever the real gap.
                float dt = _nextSample <= 0 ? 0 : 2f;
                _nextSample = t + 2f;
                try { Sample(p, dt); } catch (Exception e) { FeelGoodPlugin.Log.LogWarning($"Diary sampler: {e.Message}"); }
            }
            if (_dirty && t >= _nextFlush)
            {
                // Dirty changes reach the save at most every 10 s.
                _nextFlush = t + 10f;
                Flush(p);
            }
        }

        private static void Sample(Player p, float dt)
        {
            var d = Today();
            if (d == null) return;

            int day = d.Day;
            // A step from day 11 to 12 sends the reminder for day 11; a backwards step or the
            // first sample only updates _lastDay.
            if (_lastDay >= 0 && day > _lastDay) NewDay(p, _lastDay);
            _lastDay = day;

            // The day check runs even while dead or teleporting, but no time is credited then.
            if (dt <= 0 || p.IsDead() || p.IsTeleporting()) return;

            var biome = p.GetCurrentBiome();
            if (biome != Heightmap.Biome.None)
                d.Add("biome", "$biome_" + biome.ToString().ToLowerInvariant(), dt);

            var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            // Inside interiors the weather is logged as "dark" instead of the outdoor environment.
            if (env != null && !string.IsNullOrEmpty(env.m_name))
                d.Add("wx", p.InInterior() ? "dark" : env.m_name, dt);

            if (p.InInterior()) d.Add("inside", "dungeon", dt);

            // Who is near, and who has just died.
            foreach (var o in Player.GetAllPlayers())
            {
                if (o == null || o == p) continue;
                float away = Vector3.Distance(o.transform.position, p.transform.position);
                if (away <= 40f && !o.IsDead()) d.Add("with", o.GetPlayerName(), dt);

                var id = o.GetZDOID();
                bool dead = o.IsDead();
                // A death counts only if the previous sample saw that player alive and the body
                // lies within 40 m; someone first seen already dead records nothing.
                if (_friendDead.TryGetValue(id, out bool was) && dead && !was && away <= 40f)
                    Event("fdeath", o.GetPlayerName());
                _friendDead[id] = dead;
            }

            // Raids. The event is latched while we stand inside it and recorded
            // once, with the news that went out and how it ended.
            var res = RandEventSystem.instance;
            var ev = res != null ? res.GetCurrentRandomEvent() : null;
            bool inside = ev != null && res.IsInsideRandomEventArea(ev, p.transform.position);
            // The raid is latched on entering its area and released once the player leaves or the
            // event ends.
            if (inside && _raid == null)
            {
                _raid = ev;
                _diedInRaid = false;
            }
            else if (!inside && _raid != null)
            {
                // On release the raid is written with its name, start message and 1 if the player
                // survived, 0 if he died inside it.
                string key = d.Day + "/" + _raid.m_name;
                if (_raidsSeen.Add(key))
                    Event("raid", _raid.m_name, _raid.m_startMessage ?? "", _diedInRaid ? "0" : "1");
                _raid = null;
            }

            if (_pendingPower != null)
            {
                _pendingPower = null;
                // Nothing is counted when the player has no guardian power set.
                if (p.m_guardianSE != null) Count("power", p.m_guardianSE.m_name);
            }
            _dirty = true;
        }

        private static void NewDay(Player p, int previous)
        {
            // The reminder only comes while the player carries his own book.
            if (!Cfg.DiaryReminder.Value || !DiaryItem.CarriesOwn(p)) return;
            // previous is the day that just ended.
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.T("fg_diary_reminder", previous));
        }
    }
}
