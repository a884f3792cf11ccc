/*
 * Works out which ship a player is riding and where on its deck a follower can stand. ShipOf tries
 * the player's standing-on-ship lookup, then GetLocalShip reached by reflection, then a ray down,
 * and caches the answer. TryFindDeck casts rings of rays around the leader and keeps hits on that
 * ship, in a height band, with headroom and away from other companions. Every ray query writes
 * into the one shared hit buffer, so each caller reads its hits before the next query runs.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace TameCompanions
{
    // ------------------------------------------------------------------
    // Ship riding. A pet rides whatever its leader rides: the ship is
    // found from what the leader stands on, and free deck space is found
    // by casting rays down around the leader.
    // ------------------------------------------------------------------
    internal static class ShipHelper
    {
        /// <summary>
        /// May be null if the method is not found, which ShipOf checks before invoking it as a
        /// static method.
        /// </summary>
        private static readonly MethodInfo GetLocalShip = AccessTools.Method(typeof(Ship), "GetLocalShip");
        // Scratch buffer shared by every ray query here.
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        // The last lookup is cached for a quarter second, keyed on the
        // player id.
        private static long _cId;
        private static float _cTime = -1f;
        private static Ship _cShip;

        private static readonly NameList ShipList = new NameList();

        private static Ship ShipBelow(Vector3 pos, float maxDown)
        {
            // The ray starts 0.6 above the point and is lengthened by the same 0.6, so it reaches
            // maxDown below pos and still hits a deck the point lies on.
            int n = Physics.RaycastNonAlloc(pos + Vector3.up * 0.6f,
                Vector3.down, Hits, maxDown + 0.6f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // The first hit in buffer order whose collider has a Ship among its parents wins;
            // colliders of other objects are skipped.
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].collider == null) continue;
                Ship s = Hits[i].collider.GetComponentInParent<Ship>();
                if (s != null) return s;
            }
            return null;
        }

        // The ship the player stands on; for the local player the game's
        // own local ship lookup is asked too, and last a short ray down.
        internal static Ship ShipOf(Player p)
        {
            if (p == null) return null;
            long id = p.GetPlayerID();
            // A single cache entry: a lookup for another player id replaces it, and a cached null
            // is returned just like a found ship.
            if (id == _cId && Time.time - _cTime < 0.25f) return _cShip;
            Ship s = null;
            try
            {
                s = p.GetStandingOnShip();
                if (s == null && p == Player.m_localPlayer && GetLocalShip != null)
                    s = GetLocalShip.Invoke(null, null) as Ship;
                if (s == null)
                    s = ShipBelow(p.transform.position, 2f);
            }
            catch { s = null; }
            // An exception from any lookup leaves s null, and that null is cached for the quarter
            // second as well.
            _cId = id; _cTime = Time.time; _cShip = s;
            return s;
        }

        // Scans rings of 1.6, 2.4, 3.2 and 4.0 around the leader, nine
        // directions 40 degrees apart, starting from a phase taken from
        // this companion's instance id so the group spreads round the
        // leader. Each ray starts 2.5 above the leader and looks for a flat
        // surface of the same ship within 1.2 of the leader's height.
        // Returns the point slightly above the deck; when no spot is free
        // it returns false.
        internal static bool TryFindDeck(Ship ship, Player leader, CompanionController self,
            out Vector3 pos)
        {
            pos = Vector3.zero;
            Vector3 lp = leader.transform.position;
            // Example: an instance id of -12345 gives 12345 % 9 = 6, so the first ray of every
            // ring points at 240 degrees.
            int phase = Mathf.Abs(self.GetInstanceID()) % 9;
            float[] rings = { 1.6f, 2.4f, 3.2f, 4.0f };
            foreach (float ring in rings)
            for (int k = 0; k < 9; k++)
            {
                float a = ((phase + k) % 9) * 40f;
                Vector3 offset = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * ring;
                Vector3 orig = lp + offset + Vector3.up * 2.5f;
                int n = Physics.RaycastNonAlloc(orig, Vector3.down, Hits, 5f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                bool got = false;
                RaycastHit hit = default;
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = Hits[i];
                    // A normal with y below 0.6 is steeper than about 53 degrees and is not
                    // treated as standable.
                    if (h.collider == null || h.normal.y < 0.6f) continue;
                    if (h.collider.GetComponentInParent<Ship>() != ship) continue;
                    if (h.point.y < lp.y - 1.2f || h.point.y > lp.y + 1.2f) continue;
                    // The nearest qualifying hit is the highest surface under the ray within the
                    // band, so an upper deck wins over a lower one.
                    if (!got || h.distance < hit.distance) { hit = h; got = true; }
                }
                if (!got) continue;
                Vector3 p = hit.point + Vector3.up * 0.25f;
                // The deck has to have headroom for the body.
                if (Physics.Linecast(hit.point + Vector3.up * 0.3f,
                    hit.point + Vector3.up * 1.6f, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore)) continue;
                bool blocked = false;
                foreach (CompanionController other in CompanionController.All)
                {
                    if (other == null || other == self) continue;
                    // A squared distance under 1 means another companion already stands within 1
                    // unit of the candidate point.
                    if ((other.transform.position - p).sqrMagnitude < 1.0f) { blocked = true; break; }
                }
                if (blocked) continue;                 // someone's already on the spot
                pos = p;
                return true;
            }
            return false;
        }

        internal static bool Excluded(GameObject go)
        {
            // The object's cleaned name is matched, ignoring case, against the ShipExcluded config
            // list.
            return ShipList.Contains(Cfg.ShipExcluded.Value,
                CompanionManager.CleanName(go.name));
        }

        // A point is on the ship if a short ray down finds a collider of
        // that same ship.
        internal static bool IsAboard(Vector3 pos, Ship ship)
        {
            try
            {
                // A null ship never counts, and any exception from the ray reads as not aboard.
                return ship != null && ShipBelow(pos, 1.3f) == ship;
            }
            catch { return false; }
        }

        // The ship counts as moving above 1 m/s.
        internal static bool IsMoving(Ship ship)
        {
            try
            {
                Rigidbody rb = ship.GetComponent<Rigidbody>();
                // Comparing squared velocity with 1 avoids a square root; a null ship throws
                // inside the try and reads as not moving.
                return rb != null && rb.linearVelocity.sqrMagnitude > 1f;
            }
            catch { return false; }
        }
    }
}
