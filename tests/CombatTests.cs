/*
 * Exercises how following tames pick combat targets: they take on what the player hits or what
 * hits the player, spread around a shared foe, respect a chase leash and leave high fliers to
 * ranged companions. Each test starts from Pack, which leaves one tamed wolf following the player,
 * and Hit uses number 0 for the player. Foes have their MonsterAI disabled, so they stay where
 * they were spawned and only the companions act.
 */
using Example;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class CombatTests
    {
        /// <summary>
        /// Spawns a wolf two units behind the origin, tames it and interacts with it so it follows;
        /// the caller owns the returned Host and must dispose of it.
        /// </summary>
        static Host Pack(out int wolf)
        {
            var host = new Host();
            wolf = host.Spawn("Wolf", 0f, -2f);
            host.Tame(wolf);
            host.Interact(wolf);
            return host;
        }

        [Fact]
        public void CompanionAttacksWhatItsLeaderHit()
        {
            using (Host host = Pack(out int wolf))
            {
                int boar = host.Spawn("Boar", 0f, 31f);
                // The boar sits 31 units out with its AI off, so any target the wolf gets comes
                // from the player's hit alone.
                host.At(boar).GetComponent<MonsterAI>().enabled = false;
                host.Wait(1f);
                MonsterAI ai = host.At(wolf).GetComponent<MonsterAI>();
                Assert.Null(ai.GetTargetCreature());
                host.Hit(0, boar, 1f);
                host.Wait(0.5f);
                Assert.Equal(host.At(boar), ai.GetTargetCreature());
            }
        }

        [Fact]
        public void TwoCompanionsOnOneTargetTakeSeparateSlots()
        {
            using (Host host = Pack(out int a))
            {
                int b = host.Spawn("Wolf", 0.5f, -3f);
                host.Tame(b);
                host.Interact(b);
                int foe = host.Spawn("Lox", 0f, 8f);
                host.At(foe).GetComponent<MonsterAI>().enabled = false;
                host.Wait(1f);
                host.Hit(0, foe, 1f);
                host.Wait(6f);
                Vector3 c = host.At(foe).transform.position;
                Vector3 da = host.At(a).transform.position - c, db = host.At(b).transform.position - c;
                // Atan2 on each wolf's x and z offset gives its bearing around the lox, and
                // DeltaAngle wraps the difference into -180..180; bearings of 10° and 100° give
                // 90°, while two wolves in one slot would give close to 0.
                float angle = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(da.z, da.x) * Mathf.Rad2Deg, Mathf.Atan2(db.z, db.x) * Mathf.Rad2Deg));
                Assert.True(angle > 20f, "angle " + angle);
            }
        }

        [Fact]
        public void CompanionTurnsOnWhatAttackedItsLeader()
        {
            using (Host host = Pack(out int wolf))
            {
                int boar = host.Spawn("Boar", 0f, 30f), dwarf = host.Spawn("Greydwarf", 10f, 12.5f);
                host.At(boar).GetComponent<MonsterAI>().enabled = false;
                host.At(dwarf).GetComponent<MonsterAI>().enabled = false;
                host.Wait(1f);
                host.Hit(0, boar, 1f);
                host.Wait(0.5f);
                MonsterAI ai = host.At(wolf).GetComponent<MonsterAI>();
                Assert.Equal(host.At(boar), ai.GetTargetCreature());
                host.Wait(2f);
                host.Hit(0, dwarf, 1f);
                // The dwarf hits the player in the same step as the player hits it, so within half
                // a second the wolf must drop its held boar for the dwarf.
                host.Hit(dwarf, 0, 1f);
                host.Wait(0.5f);
                Assert.Equal(host.At(dwarf), ai.GetTargetCreature());
            }
        }

        [Fact]
        public void LeashBoundsNewTargetsTighterThanHeldOnes()
        {
            using (Host host = Pack(out int wolf))
            {
                // With MaxChaseDistance 10 and the player at the origin, a boar 9 away is still
                // refused as a new target; once the player stands at (0, 1) it is 8 away and is
                // taken.
                host.Set("0 Quick Settings", "MaxChaseDistance", "10");
                int far = host.Spawn("Boar", 0f, 9f);
                host.At(far).GetComponent<MonsterAI>().enabled = false;
                host.Wait(1f);
                host.Hit(0, far, 1f);
                host.Wait(1f);
                MonsterAI ai = host.At(wolf).GetComponent<MonsterAI>();
                Assert.Null(ai.GetTargetCreature());
                host.Move(0f, 1f);
                host.Hit(0, far, 1f);
                host.Wait(0.5f);
                Assert.Equal(host.At(far), ai.GetTargetCreature());
                int near = host.Spawn("Boar", -8.2f, 1.5f);
                host.At(near).GetComponent<MonsterAI>().enabled = false;
                // A second boar, alerted but frozen, stands about 8.3 from the origin, nearer than
                // the held one at 9, yet the wolf must keep its held target.
                CompanionManager.SetAlerted(host.At(near).GetComponent<MonsterAI>(), true);
                host.Move(0f, 0f);
                host.Wait(2.5f);
                Assert.Equal(host.At(far), ai.GetTargetCreature());
                // At (0, -2) the held boar is 11 away, past the limit of 10, so the wolf lets it
                // go.
                host.Move(0f, -2f);
                host.Wait(0.5f);
                Assert.Null(ai.GetTargetCreature());
            }
        }

        [Fact]
        public void OnlyARangedCompanionTakesOnAHighFlier()
        {
            using (Host host = Pack(out int wolf))
            {
                int archer = host.Spawn("Wolf", 2f, -2f);
                ItemDrop bow = new GameObject("bow").AddComponent<ItemDrop>();
                // A default item with a 20 unit AI range and a projectile attack is what makes the
                // second wolf ranged; it is given before taming.
                bow.m_itemData.m_shared.m_aiAttackRange = 20f;
                bow.m_itemData.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile };
                ((Humanoid)host.At(archer)).m_defaultItems = new[] { bow.gameObject };
                host.Tame(archer);
                host.Interact(archer);
                int bat = host.Spawn("Boar", 0f, 8f);
                host.At(bat).GetComponent<MonsterAI>().enabled = false;
                // The boar is made a flier and raised 8 units up, out of the melee wolf's reach.
                host.At(bat).m_flying = true;
                host.At(bat).transform.position = new Vector3(0f, 8f, 8f);
                host.Wait(1f);
                host.Hit(0, bat, 1f);
                host.Wait(0.5f);
                // The bow object is destroyed before the assertions, so it is removed even if one
                // of them fails.
                Object.Destroy(bow.gameObject);
                Assert.Null(host.At(wolf).GetComponent<MonsterAI>().GetTargetCreature());
                Assert.Equal(host.At(bat), host.At(archer).GetComponent<MonsterAI>().GetTargetCreature());
            }
        }
    }
}
