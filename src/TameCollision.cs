/*
 * Switches off physics contacts between every collider of this companion and every collider of
 * another companion for a timed window, keeping one deadline per partner. Ignore applies the pairs
 * and records the later deadline. Tick, given an allowed flag, re-applies the pairs while a window
 * runs; once a window expires or is disallowed, it waits until the two stop overlapping, then
 * restores the pairs unless the partner's own instance still wants them off. ReleaseAll does the
 * same at once, and force skips the overlap wait. Collider lists are cached and rebuilt every ten
 * seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameCompanions
{
    // temporarily turns off physics collisions between this companion and another one;
    // the pair is restored once the time is up and the two no longer overlap
    internal sealed class TameCollision
    {
        const float OwnRefresh = 10f;          // seconds before the own collider list is rebuilt
        const float Margin = 0.2f;

        /// <summary>
        /// Scratch lists shared by all instances; each use clears them first, so calls must not be
        /// nested across instances.
        /// </summary>
        static readonly List<Collider> Tmp = new List<Collider>();
        static readonly List<CompanionController> Done = new List<CompanionController>();

        readonly CompanionController _c;
        /// <summary>
        /// Partner to Time.time deadline; entries outlive their deadline until Tick or ReleaseAll
        /// removes them.
        /// </summary>
        readonly Dictionary<CompanionController, float> _until = new Dictionary<CompanionController, float>();
        readonly List<Collider> _own = new List<Collider>();
        float _ownAt = -999f;

        internal TameCollision(CompanionController controller) { _c = controller; }

        /// <summary>
        /// Stays true after deadlines pass until Tick or ReleaseAll drops the entries.
        /// </summary>
        internal bool Active { get { return _until.Count > 0; } }

        // true while this companion still wants collisions with the other one switched off
        internal bool Wants(CompanionController other)
        {
            float until;
            // A partner with deadline 12 is wanted at time 11.9 but not at 12.
            return other != null && _until.TryGetValue(other, out until) && Time.time < until;
        }

        // enabled, non-trigger colliders of this companion, cached for a while
        internal List<Collider> OwnColliders()
        {
            // A list built at time 5 is served until time 15; an empty list is rebuilt on every
            // call.
            if (_own.Count > 0 && Time.time - _ownAt < OwnRefresh) return _own;
            _ownAt = Time.time;
            _own.Clear();
            Tmp.Clear();
            // If the lookup throws, Tmp stays empty and so does the cache.
            try
            {
                _c.GetComponentsInChildren(false, Tmp);
            }
            catch
            {
            }
            for (int i = 0; i < Tmp.Count; i++)
            {
                Collider col = Tmp[i];
                if (col != null && col.enabled && !col.isTrigger) _own.Add(col);
            }
            Tmp.Clear();
            return _own;
        }

        internal void Ignore(CompanionController other, float seconds)
        {
            if (other == null || other == _c || other.Coll == null) return;
            // No deadline is recorded when either side has no colliders or setting the pairs
            // fails.
            if (!SetPairs(other, true)) return;
            float until = Time.time + seconds;
            float current;
            // Deadlines only grow: an existing 12 survives a call at time 5 for 3 seconds, which
            // would give 8.
            if (!_until.TryGetValue(other, out current) || current < until) _until[other] = until;
        }

        bool SetPairs(CompanionController other, bool ignore)
        {
            List<Collider> mine = OwnColliders();
            List<Collider> theirs = other.Coll.OwnColliders();
            if (mine.Count == 0 || theirs.Count == 0) return false;
            try
            {
                for (int i = 0; i < mine.Count; i++)
                {
                    Collider own = mine[i];
                    if (own == null) continue;
                    for (int j = 0; j < theirs.Count; j++)
                    {
                        Collider theirCol = theirs[j];
                        if (theirCol == null) continue;
                        // Skips the physics call for pairs already in the wanted state.
                        if (Physics.GetIgnoreCollision(own, theirCol) != ignore) Physics.IgnoreCollision(own, theirCol, ignore);
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        bool Overlapping(CompanionController other)
        {
            List<Collider> mine = OwnColliders();
            List<Collider> theirs = other.Coll.OwnColliders();
            for (int i = 0; i < mine.Count; i++)
            {
                Collider own = mine[i];
                if (own == null) continue;
                Bounds bounds = own.bounds;
                // Expand grows the size by 0.4, so 0.2 per side: an x span of 0 to 1 becomes -0.2
                // to 1.2.
                bounds.Expand(Margin * 2f);
                for (int j = 0; j < theirs.Count; j++)
                {
                    Collider theirCol = theirs[j];
                    if (theirCol != null && bounds.Intersects(theirCol.bounds)) return true;
                }
            }
            return false;
        }

        internal void Tick(bool allowed)
        {
            if (_until.Count == 0) return;
            float now = Time.time;
            Done.Clear();
            foreach (KeyValuePair<CompanionController, float> pair in _until)
            {
                CompanionController other = pair.Key;
                if (other == null || other.Coll == null)
                {
                    Done.Add(other);
                    continue;
                }
                // When not allowed, every window counts as expired regardless of its deadline.
                bool expired = !allowed || now >= pair.Value;
                if (!expired)
                {
                    // Re-applied each tick so colliders picked up by a cache rebuild are ignored
                    // too.
                    SetPairs(other, true);
                    continue;
                }
                // still inside each other: keep ignoring until they separate
                if (Overlapping(other)) continue;
                // If the partner still wants the pairs off, they stay off and only this entry is
                // dropped.
                if (!other.Coll.Wants(_c)) SetPairs(other, false);
                Done.Add(other);
            }
            // Removal waits until after the loop because the dictionary cannot change while it is
            // enumerated.
            for (int i = 0; i < Done.Count; i++) _until.Remove(Done[i]);
            Done.Clear();
        }

        internal void ReleaseAll(bool force)
        {
            if (_until.Count == 0) return;
            Done.Clear();
            foreach (KeyValuePair<CompanionController, float> pair in _until)
            {
                CompanionController other = pair.Key;
                if (other == null || other.Coll == null)
                {
                    Done.Add(other);
                    continue;
                }
                // Without force, overlapping partners keep their entry for a later call.
                if (!force && Overlapping(other)) continue;
                try
                {
                    if (!other.Coll.Wants(_c)) SetPairs(other, false);
                }
                catch
                {
                }
                Done.Add(other);
            }
            for (int i = 0; i < Done.Count; i++) _until.Remove(Done[i]);
            Done.Clear();
        }
    }
}
