/*
 * Keeps one record per leader id that all followers of that leader share, and turns it into a slot
 * for each follower. Get is the entry point: it creates or refreshes the group, rebuilds its
 * sorted member list once a second, polls close follow, samples the leader's motion and purges
 * stale groups. Offset maps a follower's sorted index to a rank and file distance and World turns
 * that into a position, so Track or Offset must be called regularly for speed, away and heading to
 * stay current.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameCompanions
{
    // ---------------------------------------------------------------
    // Pack offsets
    //
    // Followers are grouped by leader and placed in ranks and files
    // behind that leader, along the leader's direction of travel. The
    // group tracks the leader's speed, heading, whether the leader has
    // walked away from where it stood, close follow, and whether the
    // way is narrow.
    // ---------------------------------------------------------------
    internal static class Formation
    {
        private sealed class Group
        {
            public long Id;
            public readonly List<CompanionController> Members = new List<CompanionController>();
            public readonly Dictionary<CompanionController, int> Index = new Dictionary<CompanionController, int>();
            public float NextRebuild;
            /// <summary>
            /// Largest body radius among members, between 0.4 and 2.5 after a rebuild; it sets the
            /// spacing of the whole line.
            /// </summary>
            public float MaxRadius = 0.5f;
            public Vector3 Heading = Vector3.forward;
            public bool HaveHeading;
            public Vector3 SamplePos;
            public float SampleTime = -1f;
            public float StillSince = -1f;
            public float Speed;
            public bool Narrow;
            public float NextNarrow;
            public float LastUse;
            /// <summary>
            /// Where the leader last stood still; Away turns on once the leader walks far enough
            /// from it.
            /// </summary>
            public Vector3 RestAnchor;
            public bool Away;
            public bool Close;
            public float NextClose;
            /// <summary>
            /// Ring buffer of the last 16 sampled positions; TrailI is the next slot to write and,
            /// once TrailN reaches 16, also the oldest entry.
            /// </summary>
            public readonly Vector3[] Trail = new Vector3[16];
            public int TrailN;
            public int TrailI;
            public Vector3 HeadAnchor;
            public bool HaveAnchor;
        }

        private static readonly Dictionary<long, Group> Groups = new Dictionary<long, Group>();
        private static readonly List<long> Dead = new List<long>();
        /// <summary>
        /// Sorting by stable key gives each follower the same slot whatever order
        /// CompanionController.All lists them in.
        /// </summary>
        private static readonly System.Comparison<CompanionController> ByStableKey = (a, b) =>
        {
            // Order by the creature's stable key, then by instance id.
            long ka = a.StableKey, kb = b.StableKey;
            return ka != kb ? ka.CompareTo(kb) : a.GetInstanceID().CompareTo(b.GetInstanceID());
        };
        private static float _cleanup;

        private static Group Get(long id, Player leader)
        {
            float now = Time.time;
            if (!Groups.TryGetValue(id, out Group g))
            {
                g = new Group { Id = id };
                Groups[id] = g;
            }
            g.LastUse = now;
            // A new group has NextRebuild 0, so its first Get always builds the member list.
            if (now >= g.NextRebuild) Rebuild(g, now);
            // Poll the close follow setting every quarter second.
            if (now >= g.NextClose)
            {
                g.NextClose = now + 0.25f;
                bool on = false;
                try { on = CallCommand.IsClose(leader); } catch { }
                // Switching close follow on or off clears away and makes the current spot the rest
                // anchor, so followers re-settle under the new distances.
                if (on != g.Close)
                {
                    g.Close = on;
                    g.Away = false;
                    g.RestAnchor = leader.transform.position;
                }
            }
            Sample(g, leader, now);
            // Cleanup runs at most every 20 seconds across all groups, removing any that Get has
            // not touched for more than 20 seconds.
            if (now >= _cleanup)
            {
                _cleanup = now + 20f;
                Dead.Clear();
                foreach (var kv in Groups)
                    if (now - kv.Value.LastUse > 20f) Dead.Add(kv.Key);
                foreach (long k in Dead) Groups.Remove(k);
            }
            return g;
        }

        private static void Rebuild(Group g, float now)
        {
            g.NextRebuild = now + 1.0f;
            g.Members.Clear();
            g.Index.Clear();
            float maxR = 0.4f;
            List<CompanionController> all = CompanionController.All;
            for (int i = 0; i < all.Count; i++)
            {
                CompanionController c = all[i];
                // Only live, valid, tamed companions whose LeaderId matches join; any others get
                // no slot until a later rebuild finds them.
                if (c == null || c.Nv == null || !c.Nv.IsValid() || c.Ch == null || !c.Ch.IsTamed()) continue;
                if (c.LeaderId != g.Id) continue;
                g.Members.Add(c);
                if (c.BodyRadius > maxR) maxR = c.BodyRadius;
            }
            g.Members.Sort(ByStableKey);
            for (int i = 0; i < g.Members.Count; i++) g.Index[g.Members[i]] = i;
            // Example: radii 0.3 and 0.9 give 0.9; radii all below 0.4 give 0.4; a 3.0 body is
            // capped at 2.5.
            g.MaxRadius = Mathf.Min(maxR, 2.50f);
        }

        // Samples the leader at most every 0.2 seconds: smoothed speed,
        // a trail of recent positions, the away state and the heading.
        // A gap of more than two seconds starts the sampling over.
        private static void Sample(Group g, Player leader, float now)
        {
            Vector3 lp = leader.transform.position;
            // A reset sample measures nothing: speed drops to 0, the trail empties and the leader
            // counts as standing still right here.
            if (g.SampleTime < 0f || now - g.SampleTime > 2f)
            {
                g.SamplePos = lp;
                g.SampleTime = now;
                g.Speed = 0f;
                g.RestAnchor = lp;
                g.StillSince = now;
                g.Away = false;
                g.HeadAnchor = lp;
                g.HaveAnchor = true;
                g.TrailN = 0;
                g.TrailI = 0;
                // Start the line facing where the leader is facing.
                if (!g.HaveHeading)
                {
                    Vector3 f = leader.transform.forward;
                    f.y = 0f;
                    if (f.sqrMagnitude > 0.01f) { g.Heading = f.normalized; g.HaveHeading = true; }
                }
                return;
            }

            float dt = now - g.SampleTime;
            if (dt < 0.2f) return;

            Vector3 moved = lp - g.SamplePos;
            moved.y = 0f;
            float inst = moved.magnitude / dt;
            // Speed moves 60 percent of the way to the new reading: from 0 with an instant 5 it
            // becomes 3, then 4.2 if 5 repeats.
            g.Speed = Mathf.Lerp(g.Speed, inst, 0.6f);
            g.SamplePos = lp;
            g.SampleTime = now;

            g.Trail[g.TrailI] = lp;
            g.TrailI = (g.TrailI + 1) % g.Trail.Length;
            if (g.TrailN < g.Trail.Length) g.TrailN++;

            // Speed at or under 0.8 for a full second makes the current position the new rest
            // anchor and clears away.
            if (g.Speed <= 0.8f)
            {
                if (g.StillSince < 0f) g.StillSince = now;
                if (now - g.StillSince >= 1f)
                {
                    g.Away = false;
                    g.RestAnchor = lp;
                }
            }
            else
            {
                g.StillSince = -1f;
                if (!g.Away)
                {
                    // Away once the leader has covered enough ground from
                    // where it stood still.
                    float threshold = (g.Close ? CallCommand.CloseStart : Mathf.Max(2f, Cfg.FollowStartDistance.Value))
                        * (lp.y > 3000f ? 0.6f : 1f);
                    // Example: FollowStartDistance 4 gives a threshold of 4 and a setting of 1 is
                    // raised to 2; above height 3000 a threshold of 4 becomes 2.4, and close
                    // follow uses 1.5.
                    Vector3 d = lp - g.RestAnchor;
                    d.y = 0f;
                    if (d.sqrMagnitude > threshold * threshold) g.Away = true;
                }
                else if (g.TrailN == g.Trail.Length)
                {
                    // With a full trail the oldest entry is 16 samples back, at least 3.2 seconds;
                    // still moving yet within 2.5 of it, as 25/4 is 2.5 squared, ends away and
                    // re-anchors here.
                    Vector3 oldest = g.Trail[g.TrailI];
                    Vector3 d = lp - oldest;
                    d.y = 0f;
                    if (d.sqrMagnitude < 25f / 4f)
                    {
                        g.Away = false;
                        g.RestAnchor = lp;
                    }
                }
            }

            // Direction of travel, held while the leader stands still.
            // Detect 1.5 of travel, ignore above 30.
            if (!g.HaveAnchor)
            {
                g.HeadAnchor = lp;
                g.HaveAnchor = true;
            }
            Vector3 step = lp - g.HeadAnchor;
            step.y = 0f;
            float sm = step.magnitude;
            // A jump over 30 only re-anchors without turning the line, so a teleport does not
            // swing the heading.
            if (sm > 30f) g.HeadAnchor = lp;
            else if (sm >= 1.5f)
            {
                // Only ground walked at walking pace turns the line.
                bool walk = inst > 0.8f && g.Speed > 0.8f;
                if (walk)
                {
                    // A dot product below -0.3 means a turn of more than about 107 degrees.
                    Vector3 dir = step / sm;
                    // A reversal replaces the heading at once; otherwise it
                    // is smoothed towards the new direction.
                    g.Heading = Vector3.Dot(dir, g.Heading) < -0.3f
                        ? dir : Vector3.Lerp(g.Heading, dir, 0.6f).normalized;
                    g.HaveHeading = true;
                }
                g.HeadAnchor = lp;
            }

            // Narrow way check, once a second.
            if (now >= g.NextNarrow)
            {
                g.NextNarrow = now + 1f;
                // Above height 3000 the way always counts as narrow; below it a measured width
                // under NarrowWidth plus 0.5 does, and a failed measurement counts as wide.
                bool narrow = lp.y > 3000f;
                if (!narrow)
                {
                    try { narrow = PassThrough.Width(lp) < Cfg.NarrowWidth.Value + 0.5f; }
                    catch { narrow = false; }
                }
                g.Narrow = narrow;
            }
        }

        internal static void Track(CompanionController c, Player leader)
        {
            long id = c.LeaderId;
            if (id != 0L && leader != null) Get(id, leader);
        }

        internal static float LeaderSpeed(long leaderId)
        {
            return Groups.TryGetValue(leaderId, out Group g) ? g.Speed : 0f;
        }

        // Close follow as last polled for this leader.
        internal static bool IsClose(long leaderId)
        {
            return Groups.TryGetValue(leaderId, out Group g) && g.Close;
        }
        /// <summary>
        /// FollowDist, Space and StartDist swap fixed close follow values in for the config values
        /// while close follow is on.
        /// </summary>
        internal static float FollowDist(long leaderId)
        {
            return IsClose(leaderId) ? CallCommand.CloseFollow : Cfg.FollowStopDistance.Value;
        }
        internal static float Space(long leaderId)
        {
            return IsClose(leaderId) ? CallCommand.CloseSpace : Cfg.PersonalSpace.Value;
        }
        internal static float StartDist(long leaderId)
        {
            return IsClose(leaderId) ? CallCommand.CloseStart : Cfg.FollowStartDistance.Value;
        }

        // True when there is no group for the leader.
        internal static bool LeaderAway(long leaderId)
        {
            return !Groups.TryGetValue(leaderId, out Group g) || g.Away;
        }

        // Where this companion should fall in behind its leader: depth
        // back along the heading and lateral offset across it, plus the
        // heading itself and the narrow reading.
        internal static bool Offset(CompanionController c, Player leader,
            out float back, out float side,
            out Vector3 heading, out bool narrow)
        {
            back = side = 0f;
            heading = Vector3.forward;
            narrow = false;
            long id = c.LeaderId;
            if (id == 0L || leader == null) return false;
            Group g = Get(id, leader);
            if (!g.Index.TryGetValue(c, out int i))
            {
                // A follower missing from the index, such as one that joined since the last
                // rebuild, forces an immediate rebuild; if it is still absent it gets no slot.
                Rebuild(g, Time.time);
                if (!g.Index.TryGetValue(c, out i)) return false;
            }
            int n = g.Members.Count;
            narrow = g.Narrow;
            heading = g.Heading;

            float depthScale = leader.transform.position.y > 3000f ? 0.6f : 1f;
            float gap = g.Close ? CallCommand.CloseGap : Mathf.Max(0.3f, Cfg.FormationGap.Value);
            float pitch = 2f * g.MaxRadius + gap;
            float lat = Mathf.Max(g.Close ? 1.0f : 1.3f, pitch * (narrow ? 0.95f : 0.8f));
            // The first rank stands at the stop distance plus the body radius.
            float rowBack = ((g.Close ? CallCommand.CloseFollow : Cfg.FollowStopDistance.Value) + g.MaxRadius) * depthScale;
            // Ranks hold 4 for up to 7 followers, else ceil(sqrt n)+1 within 4 to 7, so 20
            // followers give 6; the first rank holds at most 3 or 4, and narrow ways use single
            // file below 7 followers and pairs from 7.
            int perRow = n <= 7 ? 4 : Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(n)) + 1, 4, 7);
            int firstRowCap = narrow
                ? (n >= 7 ? 2 : 1)
                : Mathf.Min(perRow, n <= 7 ? 3 : 4);
            int laterRowCap = narrow
                ? (n >= 7 ? 2 : 1)
                : perRow;
            int row = 0;
            int placed = 0;
            int take = firstRowCap;
            // Walks rank by rank until reaching the one that holds index i; placed counts the
            // followers in earlier ranks.
            while (i >= placed + take)
            {
                placed += take;
                row++;
                take = laterRowCap;
            }
            int inRow = Mathf.Min(take, n - placed);
            int idx = i - placed;
            // Example: 5 followers, MaxRadius 0.5, gap 0.5, stop distance 2, not narrow: pitch
            // 1.5, lat 1.3, rowBack 2.5, first rank 3 then 4. Index 4 is second of 2 in rank 1, so
            // back is 3.8 and side is 0.75 plus the 0.375 quarter pitch, 1.125.
            back = rowBack + row * lat * depthScale;
            side = (idx - (inRow - 1) * 0.5f) * pitch;
            // Odd ranks are shifted a quarter pitch outside narrow ways.
            if (!narrow && row % 2 == 1) side += pitch * 0.25f;
            return true;
        }

        /// <summary>World position of a line coordinate behind the leader.</summary>
        internal static Vector3 World(Vector3 leaderPos, Vector3 heading, float back, float side)
        {
            // For a heading of (0,0,1) the cross product is (1,0,0), so positive side lies to the
            // right; Sample keeps the heading horizontal and of unit length.
            Vector3 rightV = Vector3.Cross(Vector3.up, heading);
            return leaderPos - heading * back + rightV * side;
        }

        internal static void Clear()
        {
            // With every group gone, the next Get recreates a group and resamples from scratch.
            Groups.Clear();
        }
    }
}
