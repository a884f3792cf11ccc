/*
 * Answers whether a position near a companion's feet is dangerous by pooling four sources:
 * damaging EffectArea objects rebuilt from the game's list at most every 1.5 seconds, lasting Aoe
 * objects handed in through RegisterAoe, spots stored with Remember, and Ashlands lava and hot
 * water read from the world systems. IsHazard gives a yes or no, Source also names the first
 * matching hazard with a centre and radius, and PathCrossesHazard and SegmentDeadly test points
 * sampled between two positions. All lists and caches are static and shared by every caller, and
 * Clear empties most of them. Most lookups catch exceptions and then answer false or null.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Hazards around a companion: damaging effect areas, registered
    /// damage-over-time Aoe objects, remembered spots where damage was
    /// taken, and in the Ashlands lava and hot water. All questions are
    /// asked by position.
    /// </summary>
    internal static class Hazards
    {
        /// <summary>
        /// Time after which AoeAt next removes destroyed Aoes; it starts at zero, so the first
        /// AoeAt call with a registered Aoe prunes.
        /// </summary>
        private static float _aoePrune;

        /// <summary>
        /// Solid layers including vehicles, resolved on first use and then kept.
        /// </summary>
        internal static int SolidMask
        {
            get
            {
                // The -1 starting value in the backing field marks the mask as not yet resolved.
                if (_solidMask < 0)
                    _solidMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _solidMask;
            }
        }

        /// <summary>
        /// Solid layers without vehicles, resolved on first use and then kept.
        /// </summary>
        internal static int WallMask
        {
            get
            {
                if (_wallMask < 0)
                    _wallMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain");
                return _wallMask;
            }
        }

        /// <summary>
        /// Backing fields for the two masks; -1 until the first read of the property.
        /// </summary>
        private static int _solidMask = -1;
        private static int _wallMask = -1;

        // ------------------------------------------------------------------
        // Remembered spots where damage was taken.
        // ------------------------------------------------------------------

        /// <summary>
        /// One remembered hazard spot and the time it expires.
        /// </summary>
        private struct Zone
        {
            public Vector3 Pos;
            public float Radius;
            /// <summary>
            /// Expiry on the Time.time clock; the zone counts as gone once Until is at or before
            /// the current time.
            /// </summary>
            public float Until;
        }

        /// <summary>
        /// Upper bound of a remembered spot's radius, also when spots merge.
        /// </summary>
        private const float MaxZoneRadius = 4f;

        /// <summary>
        /// Live zones in insertion order, held to at most 48 by dropping the oldest in Remember.
        /// </summary>
        private static readonly List<Zone> Zones = new List<Zone>();

        /// <summary>
        /// Remembers a spot for the given seconds; a spot overlapping an
        /// existing one is merged into it.
        /// </summary>
        internal static void Remember(Vector3 pos, float radius, float seconds)
        {
            // A zero or negative duration stores nothing.
            if (seconds <= 0f) return;

            float now = Time.time;
            // Expired zones are dropped first, so they are neither merged into nor counted toward
            // the 48-zone limit.
            PruneZones(now);

            for (int i = 0; i < Zones.Count; i++)
            {
                Zone z = Zones[i];
                float d = AiAccess.DistanceXZ(z.Pos, pos);
                // Only the first zone that is horizontally closer than the larger of the two radii
                // and within 2.5 vertically is merged; its centre stays put and only radius and
                // expiry grow. Example: zone radius 2 at the origin, new spot 1.5 away with radius
                // 1.5: 1.5 < 2, so the radius becomes max(2, 1.5 + 0.9) = 2.4, capped at 4.
                if (d < Mathf.Max(z.Radius, radius) && Mathf.Abs(z.Pos.y - pos.y) < 2.5f)
                {
                    z.Radius = Mathf.Min(MaxZoneRadius,
                        Mathf.Max(z.Radius, d + radius * 0.6f));
                    // Expiry can only be pushed later, never earlier.
                    z.Until = Mathf.Max(z.Until, now + seconds);
                    Zones[i] = z;
                    return;
                }
            }

            // At 48 zones the oldest one is dropped to make room.
            if (Zones.Count >= 48) Zones.RemoveAt(0);
            Zones.Add(new Zone
            {
                Pos = pos,
                Radius = Mathf.Clamp(radius, 0.8f, MaxZoneRadius),
                Until = now + seconds
            });
        }

        private static void PruneZones(float now)
        {
            // Walks backwards so removal does not shift entries still to be checked.
            for (int i = Zones.Count - 1; i >= 0; i--)
                if (Zones[i].Until <= now) Zones.RemoveAt(i);
        }

        /// <summary>
        /// Reports the first live zone whose horizontal distance to feet is within the zone radius
        /// plus the query radius and whose height differs by at most 2.5; expired zones are skipped
        /// but not removed here. On false the outputs are feet and 0.
        /// </summary>
        internal static bool InMemory(Vector3 feet, float radius, out Vector3 center, out float zoneRadius)
        {
            center = feet;
            zoneRadius = 0f;
            if (Zones.Count == 0) return false;

            float now = Time.time;
            for (int i = 0; i < Zones.Count; i++)
            {
                Zone z = Zones[i];
                if (z.Until <= now) continue;
                if (Mathf.Abs(z.Pos.y - feet.y) > 2.5f) continue;
                if (AiAccess.DistanceXZ(z.Pos, feet) > z.Radius + radius) continue;

                center = z.Pos;
                zoneRadius = z.Radius;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Attack fields that deal damage or status over a time.
        // ------------------------------------------------------------------

        /// <summary>
        /// Whether a status effect harms the creature: burning, poison or
        /// any stats effect that takes health. The answer per name is cached.
        /// </summary>
        private static readonly Dictionary<string, bool> HarmfulStatus =
            new Dictionary<string, bool>();

        /// <summary>
        /// Caches OnCreature per component; the whole cache is emptied once it grows past 512
        /// entries.
        /// </summary>
        private static readonly Dictionary<Component, bool> CreatureOwned =
            new Dictionary<Component, bool>();

        /// <summary>
        /// Looks the effect up in ObjectDB by the name's stable hash. When no ObjectDB exists yet,
        /// false is returned without caching, so the name is evaluated again later.
        /// </summary>
        internal static bool IsHarmfulStatus(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            bool known;
            if (HarmfulStatus.TryGetValue(name, out known)) return known;

            ObjectDB db = ObjectDB.instance;
            if (db == null) return false;

            bool harmful = false;
            try
            {
                StatusEffect st = db.GetStatusEffect(name.GetStableHashCode());
                if (st is SE_Burning || st is SE_Poison) harmful = true;

                SE_Stats s = st as SE_Stats;
                if (s != null && (s.m_healthPerTick < 0f || s.m_healthOverTime < 0f
                    || s.m_healthUpFront < 0f)) harmful = true;

                // A name that ObjectDB does not know is judged by whether it contains "burn" or
                // "poison", case-insensitively.
                if (st == null)
                {
                    string low = name.ToLowerInvariant();
                    harmful = low.Contains("burn") || low.Contains("poison");
                }
            }
            catch { harmful = false; }

            // Every answer is cached, false and exception results included, and Clear does not
            // empty this cache.
            HarmfulStatus[name] = harmful;
            return harmful;
        }

        /// <summary>
        /// Active EffectArea instances that burn or give harmful status
        /// effects and do not sit on a creature.
        ///
        /// The list is rebuilt at most every 1.5 seconds.
        /// </summary>
        private struct DangerArea
        {
            public EffectArea Area;
            public Collider Col;
        }

        private static readonly List<DangerArea> DangerAreas = new List<DangerArea>();
        /// <summary>
        /// -99 lies well before any game time, so the first RefreshDangerAreas call rebuilds.
        /// </summary>
        private static float _dangerAt = -99f;

        private static readonly AccessTools.FieldRef<EffectArea, Collider> AreaCollider =
            AiAccess.Ref<EffectArea, Collider>("m_collider");

        private static void RefreshDangerAreas()
        {
            float now = Time.time;
            // Rebuilds at most once per 1.5 seconds; between rebuilds FireAt uses the old list.
            if (now - _dangerAt < 1.5f) return;
            _dangerAt = now;

            DangerAreas.Clear();
            List<EffectArea> all = null;
            // If the game list cannot be read, the danger list stays empty until the next rebuild.
            try { all = EffectArea.GetAllAreas(); } catch { }
            if (all == null) return;

            for (int i = 0; i < all.Count; i++)
            {
                EffectArea ea = all[i];
                if (ea == null || !ea.isActiveAndEnabled) continue;
                // An area is kept if it has the Burning type flag or its status effect is judged
                // harmful.
                if ((ea.m_type & EffectArea.Type.Burning) == 0
                    && !IsHarmfulStatus(ea.m_statusEffect)) continue;
                if (OnCreature(ea)) continue;

                Collider col = null;
                // The collider comes from the private field when the accessor exists, otherwise
                // from the same GameObject; areas with neither are left out.
                try { col = AreaCollider != null ? AreaCollider(ea) : null; } catch { }
                if (col == null) col = ea.GetComponent<Collider>();
                if (col == null) continue;

                DangerAreas.Add(new DangerArea { Area = ea, Col = col });
            }
        }

        /// <summary>
        /// An area on a living creature is not ground fire. The answer does
        /// not change with the position, so it is remembered.
        /// </summary>
        private static bool OnCreature(Component c)
        {
            bool owned;
            if (CreatureOwned.TryGetValue(c, out owned)) return owned;
            // Once over 512 entries the whole cache is dropped rather than trimmed.
            if (CreatureOwned.Count > 512) CreatureOwned.Clear();
            // Looks through the component's parents for a Character.
            owned = c.GetComponentInParent<Character>() != null;
            CreatureOwned[c] = owned;
            return owned;
        }

        /// <summary>
        /// Returns the first cached danger area whose collider bounds lie within radius of a point
        /// 0.5 above the feet. Bounds.SqrDistance is zero inside the box, so r2 is compared with
        /// squared distance: with radius 1, a point 0.8 outside the box gives 0.64 &lt;= 1 and
        /// counts.
        /// </summary>
        internal static EffectArea FireAt(Vector3 feet, float radius)
        {
            try
            {
                RefreshDangerAreas();
                if (DangerAreas.Count == 0) return null;

                Vector3 p = feet + Vector3.up * 0.5f;
                float r2 = radius * radius;

                for (int i = 0; i < DangerAreas.Count; i++)
                {
                    DangerArea da = DangerAreas[i];
                    // Areas and colliders can be destroyed or disabled between rebuilds, so each
                    // one is checked again here.
                    if (da.Area == null || da.Col == null || !da.Col.enabled) continue;
                    if (da.Col.bounds.SqrDistance(p) > r2) continue;
                    return da.Area;
                }
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------------------
        // Ashlands ground.
        // ------------------------------------------------------------------

        internal static bool IsLavaAt(Vector3 p)
        {
            try
            {
                return ZoneSystem.instance != null && ZoneSystem.instance.IsLava(p, false);
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsAshlands(Vector3 p)
        {
            try
            {
                return WorldGenerator.instance != null
                    && WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.AshLands;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsHotWaterAt(Vector3 p)
        {
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null) return false;
                float water = zs.m_waterLevel;
                // True when the ground is more than 0.4 below sea level and the point is less than
                // 0.6 above it; with water at 30, ground 29.5 and p.y 30.5 qualify. This method
                // does not check the biome itself.
                return zs.GetGroundHeight(p) < water - 0.4f && p.y < water + 0.6f;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Registered Aoe objects.
        // ------------------------------------------------------------------

        private sealed class AoeFields
        {
            /// <summary>
            /// Accessors for private Aoe fields; every use checks the accessor for null and sits
            /// inside a try.
            /// </summary>
            internal readonly AccessTools.FieldRef<Aoe, Character> Owner = AiAccess.Ref<Aoe, Character>("m_owner");
            internal readonly AccessTools.FieldRef<Aoe, bool> HitFriendly = AiAccess.Ref<Aoe, bool>("m_hitFriendly");
            internal readonly AccessTools.FieldRef<Aoe, bool> HitEnemy = AiAccess.Ref<Aoe, bool>("m_hitEnemy");
            internal readonly AccessTools.FieldRef<Aoe, float> Ttl = AiAccess.Ref<Aoe, float>("m_ttl");
            internal readonly AccessTools.FieldRef<Aoe, float> Interval = AiAccess.Ref<Aoe, float>("m_hitInterval");
            internal readonly AccessTools.FieldRef<Aoe, float> Radius = AiAccess.Ref<Aoe, float>("m_radius");
            internal readonly AccessTools.FieldRef<Aoe, HitData.DamageTypes> Damage = AiAccess.Ref<Aoe, HitData.DamageTypes>("m_damage");
            internal readonly AccessTools.FieldRef<Aoe, string> Status = AiAccess.Ref<Aoe, string>("m_statusEffect");
        }

        private static readonly List<Aoe> Aoes = new List<Aoe>();
        private static readonly AoeFields A = new AoeFields();

        /// <summary>
        /// Keeps a lasting Aoe that hits repeatedly and deals damage or a
        /// harmful status effect.
        /// </summary>
        internal static void RegisterAoe(Aoe aoe)
        {
            try
            {
                // Only Aoes that live at least one second and hit at a positive interval are kept.
                if (aoe == null || A.Ttl == null || A.Interval == null) return;
                if (A.Ttl(aoe) < 1f || A.Interval(aoe) <= 0f) return;

                bool harmful = false;
                if (A.Damage != null)
                {
                    HitData.DamageTypes dmg = A.Damage(aoe);
                    // Positive total damage is enough; only damage-free Aoes have their status
                    // effect checked.
                    harmful = dmg.GetTotalDamage() > 0f;
                }
                if (!harmful && A.Status != null) harmful = IsHarmfulStatus(A.Status(aoe));
                if (!harmful) return;

                // Destroyed entries are cleared out once the list passes 200; at 256 further Aoes
                // are ignored.
                if (Aoes.Count > 200) PruneAoes();
                if (Aoes.Count < 256) Aoes.Add(aoe);
            }
            catch { }
        }

        private static void PruneAoes()
        {
            for (int i = Aoes.Count - 1; i >= 0; i--)
                if (Aoes[i] == null) Aoes.RemoveAt(i);
        }

        /// <summary>
        /// Whether the Aoe can hit tames: an Aoe of a player or tame hits
        /// them when it hits friends, any other when it hits enemies.
        /// </summary>
        private static bool HostileToTames(Aoe aoe)
        {
            Character owner = null;
            try { if (A.Owner != null) owner = A.Owner(aoe); } catch { }

            // Flags that cannot be read default to true, so an unreadable Aoe counts as able to
            // hit.
            bool hitFriendly = true;
            bool hitEnemy = true;
            try { if (A.HitFriendly != null) hitFriendly = A.HitFriendly(aoe); } catch { }
            try { if (A.HitEnemy != null) hitEnemy = A.HitEnemy(aoe); } catch { }

            // Without an owner the Aoe counts as hostile if it hits either side.
            if (owner == null) return hitFriendly | hitEnemy;
            if (owner.IsPlayer() || owner.IsTamed()) return hitFriendly;
            return hitEnemy;
        }

        internal static bool AoeAt(Vector3 feet, float radius, out Vector3 center, out float aoeRadius)
        {
            center = feet;
            aoeRadius = 0f;
            if (Aoes.Count == 0) return false;

            // Destroyed Aoes are pruned at most once every two seconds.
            if (Time.time > _aoePrune)
            {
                _aoePrune = Time.time + 2f;
                PruneAoes();
            }

            for (int i = 0; i < Aoes.Count; i++)
            {
                Aoe aoe = Aoes[i];
                if (aoe == null || !aoe.gameObject.activeInHierarchy) continue;

                // Falls back to a radius of 2 when the field is unreadable or 0.1 or less.
                float r = 2f;
                try
                {
                    if (A.Radius != null && A.Radius(aoe) > 0.1f) r = A.Radius(aoe);
                }
                catch { }

                Vector3 pos = aoe.transform.position;
                // Height tolerance grows with the Aoe radius: r + 2.5 vertically, r + radius
                // horizontally.
                if (Mathf.Abs(pos.y - feet.y) > r + 2.5f) continue;
                if (AiAccess.DistanceXZ(pos, feet) > r + radius) continue;
                // Owner, flag and parent checks run only for Aoes already within range.
                if (!HostileToTames(aoe) || OnCreature(aoe)) continue;

                center = pos;
                aoeRadius = r;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Combined questions.
        // ------------------------------------------------------------------

        internal static void Clear()
        {
            // HarmfulStatus and _aoePrune are left as they are; resetting _dangerAt makes the next
            // FireAt rebuild the area list at once.
            Zones.Clear();
            Aoes.Clear();
            CreatureOwned.Clear();
            DangerAreas.Clear();
            _dangerAt = -99f;
        }

        internal static bool IsHazard(Vector3 feet, float radius, bool ashlands)
        {
            // Order is fire, then lava and hot water only when the caller passes ashlands, then
            // remembered spots, then Aoes.
            if (FireAt(feet, radius) != null) return true;
            if (ashlands && (IsLavaAt(feet) || IsHotWaterAt(feet))) return true;

            Vector3 center;
            float r;
            if (InMemory(feet, radius, out center, out r)) return true;
            return AoeAt(feet, radius, out center, out r);
        }

        /// <summary>
        /// Names the hazard at a position with its centre and radius;
        /// area is set for lava and hot water.
        /// </summary>
        internal static bool Source(Vector3 feet, float radius, bool ashlands,
            out Vector3 center, out float hazRadius, out string kind, out bool area)
        {
            // Checks fire, Aoe, remembered spot, lava, then hot water, and reports the first
            // match; the kind values are fixed label strings, not Loc keys.
            area = false;

            EffectArea fire = FireAt(feet, radius);
            if (fire != null)
            {
                center = fire.transform.position;
                hazRadius = 1.5f;
                // Keeps 1.5 if the area's radius cannot be read; otherwise clamps it to 0.5 to 4.
                try { hazRadius = Mathf.Clamp(fire.GetRadius(), 0.5f, 4f); } catch { }
                kind = "Feuer";
                return true;
            }

            if (AoeAt(feet, radius, out center, out hazRadius))
            {
                kind = "Schadensflaeche";
                return true;
            }

            if (InMemory(feet, radius, out center, out hazRadius))
            {
                kind = "erlittener Umgebungsschaden";
                return true;
            }

            if (ashlands && IsLavaAt(feet))
            {
                // Lava and hot water have no source object, so the query point is the centre and
                // area marks them as ground rather than a spot.
                center = feet;
                hazRadius = 2.5f;
                kind = "Lava";
                area = true;
                return true;
            }

            if (ashlands && IsHotWaterAt(feet))
            {
                center = feet;
                hazRadius = 3f;
                kind = "heisses Wasser";
                area = true;
                return true;
            }

            center = feet;
            hazRadius = 0f;
            kind = null;
            return false;
        }

        internal static bool GroundAt(Vector3 p, float up, float down, out Vector3 ground)
        {
            RaycastHit hit;
            // Casts straight down from up above p over up + down, against SolidMask only and
            // ignoring triggers; a hit counts as ground only if its normal's y is at least 0.6,
            // that is a slope of about 53 degrees or less.
            if (Physics.Raycast(p + Vector3.up * up, Vector3.down, out hit, up + down,
                    SolidMask, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.6f)
            {
                ground = hit.point;
                return true;
            }

            // On a miss or too steep a surface, ground is p itself and false is returned.
            ground = p;
            return false;
        }

        internal static bool IsDeadlyAt(Vector3 p)
        {
            return IsLavaAt(p) || IsHotWaterAt(p);
        }

        internal static bool SegmentDeadly(Vector3 from, Vector3 to)
        {
            // Skipped unless at least one end lies in the Ashlands biome.
            if (!IsAshlands(from) && !IsAshlands(to)) return false;

            Vector3 flat = to - from;
            flat.y = 0f;
            // One sample per 1.5 horizontal metres, between 1 and 24; a 6 m segment gives 4
            // samples, and past 36 m the cap spreads them further apart.
            int steps = Mathf.Clamp(Mathf.CeilToInt(flat.magnitude / 1.5f), 1, 24);
            // Starting at 1 skips from and ends exactly at to.
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
                if (IsDeadlyAt(p)) return true;
            }
            return false;
        }

        internal static bool PathCrossesHazard(Vector3 from, Vector3 to, float radius, bool ashlands)
        {
            // Only the points a third and two thirds of the way are tested, each moved onto ground
            // found within 1.5 above and 3 below; the endpoints themselves are not tested.
            for (int i = 1; i <= 2; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, i / 3f);
                Vector3 ground;
                if (GroundAt(p, 1.5f, 3f, out ground)) p = ground;
                if (IsHazard(p, radius, ashlands)) return true;
            }
            return false;
        }
    }
}
