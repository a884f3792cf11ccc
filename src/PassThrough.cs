/*
 * Each frame, Tick measures the companion's horizontal speed and asks Wanted whether pass-through
 * should be on. When it is, the companion either ignores collisions with every player within 14 m,
 * or accumulates idle time toward releasing them. Apply records every player collider it touches
 * in _pairs, so TryRelease restores exactly those pairs and nothing else. Release waits 1.5 s of
 * not being wanted and is put off while bounds still overlap. The companion's own collider list is
 * cached and rebuilt at most every 10 s. Width and the Rays and Tmp buffers are static and shared
 * by all instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Stops tame companions from shoving players, for instance in doorways.
    ///
    /// While it is wanted (narrow spaces, high-up dungeons, a moving or fighting companion, or
    /// always by setting), collisions between the companion's solid colliders and those of nearby
    /// players are ignored. Once it is no longer wanted and the bodies no longer overlap, the
    /// collisions are restored after a short delay.
    /// </summary>
    internal sealed class PassThrough
    {
        /// <summary>
        /// These strings are compared against the configured mode, so they must match the option
        /// text exactly.
        /// </summary>
        internal const string ModeNarrow = "Narrow & Dungeons";
        internal const string ModeAlways = "Always";
        internal const string ModeOff = "Off";

        /// <summary>
        /// Wanted looks for players within 8 m, but Apply pairs every player within 14 m.
        /// </summary>
        private const float ScanRange = 8f;
        private const float ApplyRange = 14f;
        private const float ReleaseDelay = 1.5f;
        /// <summary>
        /// Applied to both sides of the player's bounds.
        /// </summary>
        private const float OverlapMargin = 0.3f;
        private const float OwnRefresh = 10f;
        /// <summary>
        /// A ray that hits nothing counts as 6 m, so Width never exceeds 12.
        /// </summary>
        private const float RayCap = 6f;

        private static int WallMask
        {
            get
            {
                if (_wallMask < 0)
                    _wallMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain");
                return _wallMask;
            }
        }

        private readonly CompanionController _c;
        private readonly List<Collider> _own = new List<Collider>();
        private readonly Dictionary<Player, List<Collider>> _pairs = new Dictionary<Player, List<Collider>>();
        /// <summary>
        /// _ghost is true while pass-through is on; _idle holds the seconds since it was last
        /// wanted.
        /// </summary>
        private bool _ghost;
        private float _idle;
        private float _ownAt = -999f;
        private Vector3 _lastPos;
        private bool _havePos;
        private bool _moving;

        private const float MovingSpeed = 1.2f;
        private static int _wallMask = -1;
        /// <summary>
        /// Ray i points at i × 45°, so rays i and i+4 point in opposite directions.
        /// </summary>
        private static readonly float[] Rays = new float[8];
        /// <summary>
        /// Scratch list reused for collider lookups to avoid a new list on each call.
        /// </summary>
        private static readonly List<Collider> Tmp = new List<Collider>();

        internal PassThrough(CompanionController c) { _c = c; }

        internal void Tick(float dt)
        {
            Vector3 p = _c.transform.position;
            // Speed is XZ distance over dt; e.g. 0.05 m in 0.02 s gives 2.5 m/s, which counts as
            // moving. The first tick, or a dt of 0.01 s or less, counts as still.
            _moving = _havePos && dt > 0.01f && AiAccess.DistanceXZ(p, _lastPos) / dt > MovingSpeed;
            _lastPos = p;
            _havePos = true;

            if (Wanted())
            {
                _idle = 0f;
                // Apply runs on every wanted frame, so players entering range and new colliders
                // are covered too.
                Apply();
                if (!_ghost)
                {
                    _ghost = true;
                    if (Cfg.DebugLog.Value)
                        TameCompanionsPlugin.Log.LogInfo("PassThrough AN: " + _c.name);
                }
            }
            else
            {
                // With nothing applied there is nothing to release, so idle time is not counted.
                if (!_ghost && _pairs.Count == 0) return;
                _idle += dt;
                // For example, after 1.5 s of not being wanted, release is attempted.
                if (_idle < ReleaseDelay) return;
                TryRelease();
            }
        }

        private bool Wanted()
        {
            // The checks run in a fixed order, and each reason below returns true before the width
            // test is reached.
            if (!Cfg.Enabled.Value || Cfg.PassThroughMode == null) return false;
            string mode = Cfg.PassThroughMode.Value;
            if (mode == ModeOff) return false;

            Character ch = _c.Ch;
            if (ch == null || !ch.IsTamed()) return false;

            Vector3 pos = _c.transform.position;
            Player nearest = NearestPlayer(pos, ScanRange);
            if (nearest == null) return false;

            // A companion close to its own leader always lets the leader through.
            if (CallCommand.IsClose(nearest) && _c.LeaderId == nearest.GetPlayerID()) return true;

            // A moving or fighting companion must not shove players aside.
            if (Cfg.NoPushWhileMoving.Value)
            {
                if (_moving) return true;
                try
                {
                    if (_c.Ai != null && _c.Ai.IsAlerted() && _c.Ai.HaveTarget()) return true;
                }
                catch { }
            }

            if (mode == ModeAlways) return true;
            if (_c.IsDowned) return true;

            Vector3 lp = nearest.transform.position;
            // A height above 3000 on either body turns pass-through on regardless of width.
            if (pos.y > 3000f || lp.y > 3000f) return true;

            float width = Cfg.NarrowWidth.Value;
            // Either the companion's spot or the player's spot being narrower than the configured
            // width is enough.
            return Width(pos) < width || Width(lp) < width;
        }

        private static Player NearestPlayer(Vector3 pos, float range)
        {
            Player best = null;
            // The comparison is strict, so a player exactly at range is excluded; dead players are
            // skipped and ties keep the earlier player.
            float bestSq = range * range;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player pl = all[i];
                if (pl == null || pl.IsDead()) continue;
                float d = (pl.transform.position - pos).sqrMagnitude;
                if (d < bestSq)
                {
                    bestSq = d;
                    best = pl;
                }
            }
            return best;
        }

        /// <summary>Smallest span across four axes 45 degrees apart, each ray stopping at 6 m.</summary>
        internal static float Width(Vector3 pos)
        {
            // Rays start 1 m above the feet.
            Vector3 origin = pos + Vector3.up * 1f;
            int mask = WallMask;
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                Rays[i] = Physics.Raycast(
                    origin, dir, out RaycastHit hit, RayCap, mask, QueryTriggerInteraction.Ignore)
                    ? hit.distance : RayCap;
            }
            float min = float.MaxValue;
            // For example, opposite rays of 1.0 m and 0.8 m give 1.8; open ground gives 12.
            for (int i = 0; i < 4; i++) min = Mathf.Min(min, Rays[i] + Rays[i + 4]);
            return min;
        }

        private void RefreshOwn()
        {
            // The list is rebuilt when empty or older than 10 s; only enabled, non-trigger
            // colliders on active objects are kept.
            if (_own.Count > 0 && Time.time - _ownAt < OwnRefresh) return;
            _ownAt = Time.time;
            _own.Clear();
            Tmp.Clear();
            _c.GetComponentsInChildren(false, Tmp);
            for (int i = 0; i < Tmp.Count; i++)
            {
                Collider k = Tmp[i];
                if (k != null && k.enabled && !k.isTrigger) _own.Add(k);
            }
            Tmp.Clear();
        }

        private void DropDeadPlayers()
        {
            List<Player> dead = null;
            // Destroyed players compare equal to null in Unity. They are collected first and
            // removed afterwards, because the dictionary cannot change while it is being
            // enumerated.
            foreach (KeyValuePair<Player, List<Collider>> kv in _pairs)
                if (kv.Key == null)
                {
                    if (dead == null) dead = new List<Player>();
                    dead.Add(kv.Key);
                }
            if (dead != null)
                foreach (Player pl in dead) _pairs.Remove(pl);
        }

        private void Apply()
        {
            RefreshOwn();
            // Without solid colliders of its own there is nothing to ignore.
            if (_own.Count == 0) return;
            DropDeadPlayers();
            Vector3 pos = _c.transform.position;
            const float applySq = ApplyRange * ApplyRange;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player pl = all[i];
                if (pl == null) continue;
                // Players beyond 14 m are skipped, but the pairs already recorded for them remain
                // and are restored on release.
                if ((pl.transform.position - pos).sqrMagnitude > applySq) continue;

                List<Collider> pc;
                if (!_pairs.TryGetValue(pl, out pc))
                {
                    pc = new List<Collider>();
                    _pairs[pl] = pc;
                }

                Tmp.Clear();
                pl.GetComponentsInChildren(false, Tmp);
                for (int j = 0; j < Tmp.Count; j++)
                {
                    Collider c = Tmp[j];
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    // Each player collider is recorded once, so release can restore it even after
                    // the player moves away.
                    if (!pc.Contains(c)) pc.Add(c);
                    for (int k = 0; k < _own.Count; k++)
                    {
                        Collider mine = _own[k];
                        if (mine == null) continue;
                        if (!Physics.GetIgnoreCollision(c, mine))
                            Physics.IgnoreCollision(c, mine, true);
                    }
                }
                Tmp.Clear();
            }
        }

        /// <summary>
        /// True when any recorded player collider, grown by 0.3 m on each side (Expand takes the
        /// total size), touches one of the companion's colliders.
        /// </summary>
        private bool Overlapping()
        {
            foreach (KeyValuePair<Player, List<Collider>> kv in _pairs)
            {
                Player pl = kv.Key;
                if (pl == null) continue;
                foreach (Collider pcol in kv.Value)
                {
                    if (pcol == null) continue;
                    Bounds b = pcol.bounds;
                    b.Expand(OverlapMargin * 2f);
                    for (int i = 0; i < _own.Count; i++)
                    {
                        Collider mine = _own[i];
                        if (mine != null && b.Intersects(mine.bounds)) return true;
                    }
                }
            }
            return false;
        }

        private void TryRelease()
        {
            if (Overlapping())
            {
                // Setting _idle to the full delay makes each following unwanted tick retry at once
                // instead of waiting another 1.5 s.
                _idle = ReleaseDelay;
                return;
            }

            // Only pairs currently ignored are restored; colliders destroyed meanwhile are
            // skipped.
            foreach (KeyValuePair<Player, List<Collider>> kv in _pairs)
                foreach (Collider pcol in kv.Value)
                {
                    if (pcol == null) continue;
                    for (int i = 0; i < _own.Count; i++)
                    {
                        Collider mine = _own[i];
                        if (mine != null && Physics.GetIgnoreCollision(pcol, mine))
                            Physics.IgnoreCollision(pcol, mine, false);
                    }
                }
            // Clearing the record after restoring means the next Apply starts from scratch.
            _pairs.Clear();
            _ghost = false;
            _idle = 0f;
            if (Cfg.DebugLog.Value)
                TameCompanionsPlugin.Log.LogInfo("PassThrough AUS: " + _c.name);
        }
    }
}
