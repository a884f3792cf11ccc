/*
 * Checks that tames step out of harmful ground, a burning effect area or a hostile attack's damage
 * field, but stay put in a field that belongs to their owner and cannot hit friends. Each hazard
 * is placed on a tame's spot after the tame has settled, and positions are read after a few
 * simulated seconds.
 */
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class HazardTests
    {
        [Fact]
        public void TameStepsOutOfGroundFire()
        {
            using (var host = new Host())
            {
                int wolf = host.Spawn("Wolf", 6f, 6f);
                host.Tame(wolf);
                host.Wait(1f);
                var fire = new GameObject("fire");
                fire.transform.position = new Vector3(6f, 0f, 6f);
                Collider col = fire.AddComponent<Collider>();
                col.isTrigger = true;
                col.size = new Vector3(2f, 1f, 2f);
                fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
                host.Wait(3f);
                // SqrDistance returns a squared value, so more than 0.5 means the point half a
                // unit above the wolf is over about 0.71 from the fire's box.
                float gap = col.bounds.SqrDistance(host.At(wolf).transform.position + Vector3.up * 0.5f);
                Object.Destroy(fire);
                Assert.True(gap > 0.5f, "still at the fire: " + host.Status());
            }
        }

        /// <summary>An attack's lasting damage field, cloned from its prefab as the game spawns it.</summary>
        static Aoe SpawnAoe(Character owner, bool hitFriendly, Vector3 at)
        {
            var prefab = new GameObject("aoe_prefab").AddComponent<Aoe>();
            // Harmony's Traverse sets the Aoe's private fields by name on the prefab before it is
            // cloned at the given spot, and the prefab is destroyed so only the clone stays in the
            // scene.
            var t = Traverse.Create(prefab);
            t.Field("m_owner").SetValue(owner);
            t.Field("m_hitFriendly").SetValue(hitFriendly);
            t.Field("m_ttl").SetValue(10f);
            t.Field("m_radius").SetValue(2f);
            t.Field("m_damage").SetValue(new HitData.DamageTypes { m_fire = 10f });
            Aoe aoe = Object.Instantiate(prefab, at, Quaternion.identity);
            Object.Destroy(prefab.gameObject);
            return aoe;
        }

        [Fact]
        public void TameLeavesAHostileDamageFieldButNotItsOwnersHarmlessOne()
        {
            using (var host = new Host())
            {
                int a = host.Spawn("Wolf", 6f, 6f), b = host.Spawn("Wolf", -6f, 6f);
                host.Tame(a); host.Tame(b);
                host.Wait(1f);
                // The hostile field has no owner and can hit friends, while the friendly one
                // belongs to the player and cannot; each is centered on one wolf.
                Aoe hostile = SpawnAoe(null, true, new Vector3(6f, 0f, 6f));
                Aoe friendly = SpawnAoe(host.Player, false, new Vector3(-6f, 0f, 6f));
                host.Wait(3f);
                // Positions are read before the fields are destroyed: the first wolf must end more
                // than the 2 unit radius away, and the second within 0.5 of where it started.
                Vector3 pa = host.At(a).transform.position, pb = host.At(b).transform.position;
                Object.Destroy(hostile.gameObject);
                Object.Destroy(friendly.gameObject);
                Assert.True(Vector3.Distance(pa, new Vector3(6f, 0f, 6f)) > 2f, host.Status());
                Assert.True(Vector3.Distance(pb, new Vector3(-6f, 0f, 6f)) < 0.5f, host.Status());
            }
        }
    }
}
