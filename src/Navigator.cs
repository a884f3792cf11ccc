/*
 * Steers a companion toward a goal each frame, choosing between a straight line, a route from the
 * game's pathfinding, and local obstacle avoidance. Steer is the entry point. It caches the
 * straight-line verdict briefly, replans a stale route at throttled intervals, and walks a
 * waypoint index along the route. When no route exists, it falls back to SteerAround. In the
 * Ashlands, each mode checks for hazards and reports Unsafe instead of walking into one. ForcePath
 * suppresses the straight line for a while and Reset drops cached route state. The layer masks are
 * built lazily and shared by all instances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameCompanions
{
    internal sealed class Navigator
    {
        /// <summary>
        /// Steer returns Arrived once within the arrival radius and Unsafe when a hazard blocks the
        /// way; Moving covers every other outcome, including detours.
        /// </summary>
        internal enum Result { Moving, Arrived, NoPath, Unsafe }

        /// <summary>
        /// -1 marks a mask that is not built yet; both masks are static, so each is built once for
        /// all companions.
        /// </summary>
        private static int _obstacleMask = -1;
        private static int _wallMask = -1;

        /// <summary>
        /// Detour angles in degrees, tried smallest first on both sides of the goal direction.
        /// </summary>
        private static readonly float[] AvoidAngles = { 35f, 70f, 105f };

        private readonly CompanionController _c;
        private readonly List<Vector3> _path = new List<Vector3>();
        private int _idx;
        private Vector3 _pathGoal;
        private bool _pathOk;
        /// <summary>
        /// -99 makes the first time comparisons see the plan and the straight-line verdict as long
        /// overdue.
        /// </summary>
        private float _pathAt = -99f;
        private Vector3 _directGoal;
        private bool _direct;
        private float _directAt = -99f;
        /// <summary>
        /// Until this time the straight line is skipped and only routes or detours are used.
        /// </summary>
        private float _forcePathUntil;
        private Vector3 _avoidDir;
        private float _avoidUntil;
        /// <summary>
        /// The side (+1 or -1) of the last successful detour, tried first next time so detours keep
        /// turning the same way.
        /// </summary>
        private int _avoidSide = 1;
        /// <summary>
        /// _unsafeSince is the start of the current unsafe stretch, or -1 when there is none;
        /// _unsafeLast is the time of the latest Unsafe result.
        /// </summary>
        private float _unsafeSince = -1f;
        private float _unsafeLast = -99f;

        internal float UnsafeFor
        {
            get
            {
                float now = Time.time;
                // A stretch only counts while Unsafe was returned within the last 0.6 s; e.g.
                // unsafe since 10.0 and last at 12.3 gives 2.5 at time 12.5, but 0 at time 13.0.
                return (_unsafeSince >= 0f && now - _unsafeLast < 0.6f) ? now - _unsafeSince : 0f;
            }
        }

        private Result Unsafe(float now)
        {
            // A gap of more than 0.6 s since the previous Unsafe result starts a new stretch.
            if (_unsafeSince < 0f || now - _unsafeLast > 0.6f) _unsafeSince = now;
            _unsafeLast = now;
            // Exceptions from StopMoving are swallowed, so the caller still receives Unsafe.
            try { _c.Ai.StopMoving(); } catch { }
            return Result.Unsafe;
        }

        internal Navigator(CompanionController c) { _c = c; }

        private static int ObstacleMask
        {
            get
            {
                // The obstacle mask leaves out terrain, so ground slopes are judged separately in
                // DirectClear.
                if (_obstacleMask < 0)
                    _obstacleMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "vehicle");
                return _obstacleMask;
            }
        }

        private static int WallMask
        {
            get
            {
                if (_wallMask < 0)
                    _wallMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
                return _wallMask;
            }
        }

        /// <summary>
        /// True only while a plan succeeded and still has waypoints left.
        /// </summary>
        internal bool HasPath { get { return _pathOk && _idx < _path.Count; } }

        internal void ForcePath(float seconds)
        {
            // Setting _pathAt to -99 makes the next Steer call treat the plan as stale and replan
            // at once.
            _forcePathUntil = Time.time + seconds;
            _direct = false;
            _pathAt = -99f;
        }

        /// <summary>
        /// Only route and straight-line state is cleared; detour and unsafe tracking carry over.
        /// </summary>
        internal void Reset()
        {
            _path.Clear();
            _pathOk = false;
            _idx = 0;
            _pathAt = -99f;
            _directAt = -99f;
            _direct = false;
        }

        internal Result Steer(Vector3 goal, bool run, float arrive, float dt)
        {
            Vector3 p = _c.transform.position;
            // Arrival is measured on the horizontal plane only, so a goal above or below still
            // counts once its XZ distance is within arrive.
            if (AiAccess.DistanceXZ(p, goal) <= arrive)
                return Result.Arrived;

            // Flying creatures, or a missing pathfinder, fall back to AiAccess.MoveTo, and its
            // return value is taken as arrival.
            if (_c.Ch.IsFlying() || Pathfinding.instance == null)
                return AiAccess.MoveTo(_c.Ai, dt, goal, arrive, run) ? Result.Arrived : Result.Moving;

            float now = Time.time;
            bool ash = _c.InAshlands;

            if (now >= _forcePathUntil)
            {
                // The verdict is recomputed every 0.2 s, or sooner when the goal has moved more
                // than 1 m since the last test.
                if (now - _directAt > 0.2f || AiAccess.DistanceXZ(goal, _directGoal) > 1.0f)
                {
                    _directAt = now;
                    _directGoal = goal;
                    // In the Ashlands a direct line is only taken when it crosses no hazard.
                    _direct = DirectClear(p, goal) && (!ash || !Hazards.SegmentDeadly(p, goal));
                }
                if (_direct)
                {
                    // Dropping the plan here means that, once the straight line fails, the route
                    // counts as stale and a fresh one is drawn.
                    _pathOk = false;
                    Move(goal - p, run);
                    return Result.Moving;
                }
            }

            bool stale = !_pathOk
                || _idx >= _path.Count
                || AiAccess.DistanceXZ(goal, _pathGoal) > 1.5f
                || now - _pathAt > 2.0f;
            // A companion that has no way forward must look again quickly, and one that just
            // finished a path must check that the next one is still clear, because the leader
            // keeps moving and nothing has told us otherwise.
            float recheck = !_pathOk ? 1.0f : (_idx >= _path.Count ? 0.2f : 0.5f);
            // Staleness alone does not replan; e.g. a goal that drifts 2 m replans only once 0.5 s
            // have passed since the last Plan call.
            if (stale && now - _pathAt > recheck) Plan(p, goal, now, ash);

            if (!_pathOk)
            {
                // Without a route, steer around obstacles; in the Ashlands stop when the way
                // toward the goal is deadly.
                if (!SteerAround(p, goal, run, now, ash)) return Unsafe(now);
                // Making progress ends any unsafe stretch.
                _unsafeSince = -1f;
                return Result.Moving;
            }

            _unsafeSince = -1f;
            // Waypoints closer than 1.0 m when running, or 0.6 m when walking, count as passed;
            // the loop may skip several in one frame.
            float reach = run ? 1.0f : 0.6f;
            while (_idx < _path.Count && AiAccess.DistanceXZ(p, _path[_idx]) < reach) _idx++;

            if (_idx >= _path.Count)
            {
                Vector3 step = goal - p;
                step.y = 0f;
                // An old plan must not carry a companion into a hazard that appeared after it was
                // drawn, so the final approach is checked every frame.
                if (ash && step.sqrMagnitude > 0.01f
                    && DeadlyAhead(p, step.normalized)) return Unsafe(now);
                Move(step, run);
                return Result.Moving;
            }
            // The current waypoint is followed even if the goal itself is in plain view.
            Move(_path[_idx] - p, run);
            return Result.Moving;
        }

        /// <summary>
        /// Returns false only in the Ashlands when the direct heading is deadly; otherwise it
        /// always moves or counts as done.
        /// </summary>
        private bool SteerAround(Vector3 p, Vector3 goal, bool run, float now, bool ash)
        {
            Vector3 toGoal = goal - p; toGoal.y = 0f;
            // A goal straight above or below leaves no horizontal direction, so this counts as
            // success without moving.
            if (toGoal.sqrMagnitude < 0.0001f) return true;
            toGoal.Normalize();

            if (ash && DeadlyAhead(p, toGoal)) return false;

            // A chosen direction is held for 0.25 s before being reconsidered, so it does not
            // change every frame.
            if (now < _avoidUntil) { Move(_avoidDir, run); return true; }
            _avoidUntil = now + 0.25f;
            _avoidDir = toGoal;

            if (!Blocked(p, toGoal)) { Move(toGoal, run); return true; }

            // The order is 35° on the preferred side, 35° on the other side, then 70° and 105°;
            // e.g. with both 35° directions blocked and the side at +1, +70° is tried next.
            for (int i = 0; i < AvoidAngles.Length; i++)
            {
                for (int k = 0; k < 2; k++)
                {
                    int side = k == 0 ? _avoidSide : -_avoidSide;
                    Vector3 d = Quaternion.AngleAxis(AvoidAngles[i] * side, Vector3.up) * toGoal;
                    if (Blocked(p, d) || (ash && DeadlyAhead(p, d))) continue;
                    _avoidSide = side;
                    _avoidDir = d;
                    Move(d, run);
                    return true;
                }
            }

            // When all six detours fail, the companion pushes straight at the goal, whose heading
            // already passed the hazard check.
            Move(toGoal, run);
            return true;
        }

        // Checks well ahead of the body, so a companion held back from a hazard is not steered
        // straight back onto it.
        private static bool DeadlyAhead(Vector3 p, Vector3 dir)
        {
            // Probes the ground at 1.5 m and 3 m along the direction.
            return Hazards.IsDeadlyAt(p + dir * 1.5f) || Hazards.IsDeadlyAt(p + dir * 3f);
        }

        private bool Blocked(Vector3 p, Vector3 dir)
        {
            try
            {
                // The sphere is 60% of the body radius, clamped to 0.2–0.8; e.g. a radius of 2.0
                // gives 1.2, clamped to 0.8. It starts 0.3 m above its own radius so it misses the
                // floor, and sweeps 2 m.
                float r = Mathf.Clamp(_c.BodyRadius * 0.6f, 0.2f, 0.8f);
                return Physics.SphereCast(
                    p + Vector3.up * (r + 0.3f), r, dir, out _, 2f,
                    ObstacleMask, QueryTriggerInteraction.Ignore);
            }
            catch { return false; }
        }

        /// <summary>
        /// Time and goal are recorded even when planning fails, so the recheck delay in Steer also
        /// throttles failed attempts.
        /// </summary>
        private void Plan(Vector3 p, Vector3 goal, float now, bool ash)
        {
            _pathAt = now;
            _pathGoal = goal;
            _idx = 0;
            _path.Clear();

            try
            {
                // GetPath fills _path; a successful call that yields no waypoints still counts as
                // no route.
                _pathOk = Pathfinding.instance.GetPath(
                   p, goal, _path, _c.Ai.m_pathAgentType, false, true, false) && _path.Count > 0;
            }
            catch { _pathOk = false; }

            // In the Ashlands every leg of a route, not just its nodes, must stay clear of
            // hazards; an unsafe route is worse than none at all.
            if (_pathOk && ash)
            {
                // The first leg runs from the current position to the first node, then each leg
                // runs node to node.
                Vector3 checkFrom = p;
                for (int i = 0; i < _path.Count; i++)
                {
                    if (Hazards.SegmentDeadly(checkFrom, _path[i]))
                    {
                        _pathOk = false;
                        _path.Clear();
                        break;
                    }
                    checkFrom = _path[i];
                }
            }
        }

        private void Move(Vector3 dir, bool run)
        {
            dir.y = 0f;
            // Near-zero vectors are ignored so that normalizing does not produce an invalid
            // direction.
            if (dir.sqrMagnitude < 0.0001f) return;
            _c.Ai.MoveTowards(dir.normalized, run);
        }

        /// <summary>
        /// Returns true only when the straight line is open: a goal within 0.3 m passes at once,
        /// and one beyond 30 m always fails and is left to pathfinding.
        /// </summary>
        private bool DirectClear(Vector3 p, Vector3 goal)
        {
            Vector3 d = goal - p;
            d.y = 0f;
            float dist = d.magnitude;
            if (dist < 0.3f) return true;
            if (dist > 30f) return false;
            Vector3 dir = d / dist;
            try
            {
                // This is the same sphere as Blocked, but swept the full distance to the goal.
                float r = Mathf.Clamp(_c.BodyRadius * 0.6f, 0.2f, 0.8f);
                Vector3 from = p + Vector3.up * (r + 0.3f);
                if (Physics.SphereCast(
                        from, r, dir, out _, dist, ObstacleMask, QueryTriggerInteraction.Ignore))
                    return false;

                // The spherecast runs close to the ground; a line at body height also catches
                // ledges and walls.
                float legY = Mathf.Clamp(_c.Ability.Height * 0.7f, 0.8f, 2f);
                Vector3 legOrigin = p + Vector3.up * legY;
                Vector3 legTarget = new Vector3(goal.x, goal.y + legY, goal.z);
                if (Physics.Linecast(legOrigin, legTarget, WallMask, QueryTriggerInteraction.Ignore))
                    return false;

                // The obstacle mask leaves out terrain, so the ground along the line is sampled:
                // steep, dropping or rising ground is refused, and for non-swimmers ground below
                // the water level too.
                bool noSwim = !CanSwim();
                // Without a zone system the level is -1000, so the water check never refuses.
                float waterY = ZoneSystem.instance != null
                    ? ZoneSystem.instance.m_waterLevel : -1000f;
                // Samples lie at 1/4, 1/2 and 3/4 of the way; the expected height is interpolated
                // between both ends.
                for (int i = 1; i <= 3; i++)
                {
                    Vector3 sample = Vector3.Lerp(p, goal, i / 4f);
                    float expect = sample.y;
                    // The ray starts 3 m above the higher end and reaches 12 m down; finding no
                    // ground refuses the line.
                    if (!Physics.Raycast(
                            new Vector3(sample.x, Mathf.Max(p.y, goal.y) + 3f, sample.z),
                            Vector3.down, out RaycastHit floor, 12f,
                            WallMask, QueryTriggerInteraction.Ignore))
                        return false;
                    // A normal whose y is below 0.55 means a slope steeper than about 57°.
                    if (floor.normal.y < 0.55f) return false;
                    // For example, with p.y 10 and goal.y 14 the midpoint expects 12, so ground at
                    // 9 (3 m below) is refused.
                    if (expect - floor.point.y > 2.5f) return false;
                    if (floor.point.y - expect > 2f) return false;
                    if (noSwim && floor.point.y < waterY - 0.4f) return false;
                }
            }
            catch { return false; }
            return true;
        }

        private bool CanSwim()
        {
            try
            {
                // Swimming is assumed unless the agent type's name contains either marker; an
                // exception also assumes swimming.
                string name = _c.Ai.m_pathAgentType.ToString();
                return name.IndexOf("NoSwim", System.StringComparison.Ordinal) < 0
                    && name.IndexOf("AvoidWater", System.StringComparison.Ordinal) < 0;
            }
            catch { return true; }
        }
    }
}
