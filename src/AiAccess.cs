/*
 * Binds private MonsterAI fields and BaseAI.MoveTo through Harmony reflection once, when the class
 * is first used, and leaves each binding null when the member is not found, so callers must test
 * it before use. SetTarget and RetargetSoon write the AI's targeting fields directly. MoveTo calls
 * the bound method, and after its first exception it marks itself broken so that CanMoveTo turns
 * false. Size caches an estimated radius and height for each Character from its collider bounds
 * and prunes destroyed entries at most once every 30 seconds. The ZDO helpers turn a network view
 * into a numeric key or an id, and turn an id back into a live Character.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Reflektions-Zugriffe auf private MonsterAI-Felder und BaseAI.MoveTo, mit null-sicheren Reserve-Zugriffen.
    /// </summary>
    internal static class AiAccess
    {
        /// <summary>
        /// Each FieldRef is null when its field is not found, which is why every write below checks
        /// it first.
        /// </summary>
        internal static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = Ref<MonsterAI, Character>("m_targetCreature");
        internal static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = Ref<MonsterAI, StaticTarget>("m_targetStatic");
        internal static readonly AccessTools.FieldRef<MonsterAI, float> UpdateTargetTimer = Ref<MonsterAI, float>("m_updateTargetTimer");
        internal static readonly AccessTools.FieldRef<MonsterAI, Vector3> LastKnownTargetPos = Ref<MonsterAI, Vector3>("m_lastKnownTargetPos");
        internal static readonly AccessTools.FieldRef<MonsterAI, bool> BeenAtLastPos = Ref<MonsterAI, bool>("m_beenAtLastPos");

        /// <summary>
        /// Returns null instead of throwing, because an exception inside a static initializer would
        /// make the whole class unusable through a TypeInitializationException.
        /// </summary>
        internal static AccessTools.FieldRef<T, F> Ref<T, F>(string field)
        {
            try { return AccessTools.Field(typeof(T), field) != null ? AccessTools.FieldRefAccess<T, F>(field) : null; }
            catch { return null; }
        }

        // BaseAI.MoveTo(float dt, Vector3 point, float dist, bool run), per Reflektion gebunden.
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToDel = CreateMoveTo();
        private static System.Reflection.MethodInfo _moveToMethod;
        /// <summary>
        /// Once set, it stays true for the rest of the process, so the warning is logged only once
        /// and CanMoveTo reports false.
        /// </summary>
        private static bool _moveToBroken;

        private static Func<BaseAI, float, Vector3, float, bool, bool> CreateMoveTo()
        {
            try
            {
                _moveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo",
                    new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
                // Only the bool-returning overload is accepted; any other signature leaves the
                // delegate null and CanMoveTo false.
                if (_moveToMethod == null || _moveToMethod.ReturnType != typeof(bool)) return null;
                return AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(_moveToMethod);
            }
            catch { return null; }
        }

        /// <summary>
        /// If MoveTo is called while the delegate is null, the resulting exception is caught there
        /// and also sets the broken flag.
        /// </summary>
        internal static bool CanMoveTo { get { return MoveToDel != null && !_moveToBroken; } }

        internal static bool MoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
        {
            try { return MoveToDel(ai, dt, point, dist, run); }
            catch (Exception e)
            {
                if (!_moveToBroken) TameCompanionsPlugin.Log.LogWarning("MoveTo nicht nutzbar, Formation/Kampfpositionen abgeschaltet: " + e.Message);
                _moveToBroken = true;
                return false;
            }
        }

        /// <summary>
        /// Returns false when the creature field could not be bound or ai is null. A non-null
        /// target also clears the static target, sets the last known position to the target's
        /// current position and resets the been-there flag, so no stale chase state remains. A null
        /// target only clears the creature field.
        /// </summary>
        internal static bool SetTarget(MonsterAI ai, Character target)
        {
            if (TargetCreature == null || ai == null) return false;
            try
            {
                TargetCreature(ai) = target;
                if (target != null)
                {
                    if (TargetStatic != null) TargetStatic(ai) = null;
                    if (LastKnownTargetPos != null) LastKnownTargetPos(ai) = target.transform.position;
                    if (BeenAtLastPos != null) BeenAtLastPos(ai) = false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Zeroes the target-update timer and ignores any failure.
        /// </summary>
        internal static void RetargetSoon(MonsterAI ai)
        {
            try { if (UpdateTargetTimer != null && ai != null) UpdateTargetTimer(ai) = 0f; }
            catch { }
        }

        // ---------------- Koerpergroesse (Radius + Hoehe) ----------------
        private static readonly Dictionary<Character, Vector2> Sizes = new Dictionary<Character, Vector2>();
        /// <summary>
        /// Time.time after which the next prune of destroyed keys may run.
        /// </summary>
        private static float _sizeCleanup;

        /// <summary>x = Radius, y = Hoehe.</summary>
        internal static Vector2 Size(Character c)
        {
            // A null character gets the 0.5 m radius and 1.5 m height defaults, and nothing is
            // cached for it.
            if (c == null) return new Vector2(0.5f, 1.5f);
            Vector2 s;
            if (Sizes.TryGetValue(c, out s)) return s;
            s = new Vector2(0.5f, 1.5f);
            try
            {
                Collider col = c.GetComponent<Collider>() ?? c.GetComponentInChildren<Collider>();
                if (col != null)
                {
                    // Example: extents (0.6, 1.0, 0.4) give radius max(0.6, 0.4) * 0.8 = 0.48 and
                    // height 2.0, clamped to 0.3–8 m and 0.5–20 m.
                    Vector3 e = col.bounds.extents;
                    s = new Vector2(
                        Mathf.Clamp(Mathf.Max(e.x, e.z) * 0.8f, 0.3f, 8f),
                        Mathf.Clamp(e.y * 2f, 0.5f, 20f));
                }
            }
            catch { }
            // Destroyed Unity objects compare equal to null, so their keys are gathered in a
            // separate list first, because removing entries while enumerating a Dictionary throws.
            if (Time.time > _sizeCleanup)
            {
                _sizeCleanup = Time.time + 30f;
                List<Character> dead = null;
                foreach (KeyValuePair<Character, Vector2> kv in Sizes) if (kv.Key == null) { if (dead == null) dead = new List<Character>(); dead.Add(kv.Key); }
                if (dead != null) foreach (Character d in dead) Sizes.Remove(d);
            }
            // The size is computed once per character. Later collider changes are not seen, and if
            // the lookup fails the defaults are cached.
            Sizes[c] = s;
            return s;
        }

        internal static float Radius(Character c) { return Size(c).x; }

        internal static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // ---------------- ZDO-Identitaet ----------------
        internal static long ZdoKey(ZNetView nv)
        {
            try
            {
                // Returns 0 for a null or invalid view or for any failure.
                if (nv == null || !nv.IsValid()) return 0;
                ZDOID u = nv.GetZDO().m_uid;
                // Multiplication binds before XOR: UserID 2 and ID 5 give 794 ^ 5 = 799. Different
                // ids can map to the same key.
                return u.UserID * 397L ^ u.ID;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns ZDOID.None for a null character, a missing or invalid view, or an exception.
        /// </summary>
        internal static ZDOID IdOf(Character c)
        {
            try
            {
                ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
                if (nv != null && nv.IsValid()) return nv.GetZDO().m_uid;
            }
            catch { }
            return ZDOID.None;
        }

        /// <summary>
        /// Returns null for None, when no scene exists, when the instance is not loaded, or when it
        /// has no Character.
        /// </summary>
        internal static Character Resolve(ZDOID id)
        {
            try
            {
                if (id == ZDOID.None || ZNetScene.instance == null) return null;
                GameObject go = ZNetScene.instance.FindInstance(id);
                return go != null ? go.GetComponent<Character>() : null;
            }
            catch { return null; }
        }
    }
}
