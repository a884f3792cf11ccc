/*
 * Covers what keeps tames from dying or doing harm: a lethal hit knocks them out for a while,
 * enemies ignore them while they are down, their hits leave building pieces alone, and only the
 * player holding a butcher knife can kill one. The last test checks that a wild creature struck by
 * the player counts as a tame's enemy for a limited time.
 */
using Example;
using Xunit;

namespace TameCompanions.Tests
{
    public class DownedTests
    {
        [Fact]
        public void LethalHitKnocksOutIgnoredByEnemiesThenRecovers()
        {
            using (var host = new Host())
            {
                int wolf = host.Spawn("Wolf", 3f, 3f), dwarf = host.Spawn("Greydwarf", 3f, 20f);
                host.Tame(wolf);
                host.Interact(wolf);
                host.Wait(1f);
                // 200 damage is far over the wolf's health, yet it stays alive and downed, and the
                // greydwarf stops treating it as an enemy.
                host.Hit(dwarf, wolf, 200f);
                host.Wait(0.5f);
                Character w = host.At(wolf);
                Assert.False(w.IsDead());
                Assert.True(w.GetComponent<CompanionController>().IsDowned);
                Assert.False(BaseAI.IsEnemy(host.At(dwarf), w));
                host.Wait(25f);
                Assert.False(w.GetComponent<CompanionController>().IsDowned);
                // After 25 seconds the wolf is up again with 24 health, compared to zero decimal
                // places, and is an enemy once more.
                Assert.Equal(24f, w.GetHealth(), 0);
                Assert.True(BaseAI.IsEnemy(host.At(dwarf), w));
            }
        }

        [Fact]
        public void TamesLeaveBuildingsAloneWhileOthersDamageThem()
        {
            using (var host = new Host())
            {
                int tame = host.Spawn("Wolf", 3f, 3f), wild = host.Spawn("Wolf", -3f, 3f);
                host.Tame(tame);
                host.Step(1);
                var wall = new UnityEngine.GameObject("wall");
                wall.AddComponent<Piece>();
                WearNTear wnt = wall.AddComponent<WearNTear>();
                var rock = new UnityEngine.GameObject("rock").AddComponent<Destructible>();
                // Number 0 is the player, so the tame, the wild wolf and the player each strike
                // the wall piece and the rock once with a fresh 5 slash hit; the healths are read
                // right away, without stepping.
                foreach (int n in new[] { tame, wild, 0 })
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_slash = 5f;
                    hit.SetAttacker(host.At(n));
                    wnt.Damage(hit);
                    rock.Damage(hit);
                }
                Assert.Equal(90f, wnt.m_health);
                Assert.Equal(-5f, rock.m_health);
                UnityEngine.Object.Destroy(wall);
                UnityEngine.Object.Destroy(rock.gameObject);
            }
        }

        [Fact]
        public void OnlyThePlayersButcherKnifeKillsATame()
        {
            using (var host = new Host())
            {
                int a = host.Spawn("Wolf", 3f, 3f), b = host.Spawn("Wolf", -3f, 3f);
                host.Tame(a); host.Tame(b);
                host.Wait(1f);
                host.Hit(0, a, 200f);
                Assert.False(host.At(a).IsDead());
                // A right hand item carrying the butcher knife's name is what lets the second 200
                // damage hit kill; the item is cleared again before the assertion.
                host.Player.m_rightItem = new ItemDrop.ItemData();
                host.Player.m_rightItem.m_shared.m_name = "$item_knife_butcher";
                host.Hit(0, b, 200f);
                host.Player.m_rightItem = null;
                // Creature numbers start at 1, hence the b - 1 index, and the wolf counts as
                // killed whether it was removed or only marked dead.
                Assert.True(host.Creatures[b - 1] == null || host.Creatures[b - 1].IsDead());
            }
        }

        [Fact]
        public void WildCreatureHitByThePlayerIsATamesEnemyForThirtySeconds()
        {
            using (var host = new Host())
            {
                int wolf = host.Spawn("Wolf", -50f, 0f), dwarf = host.Spawn("Greydwarf", 30f, 0f);
                // The wolf and the greydwarf start 80 apart, and the greydwarf sees only 5 units.
                host.At(dwarf).GetComponent<MonsterAI>().m_viewRange = 5f;
                host.Tame(wolf);
                host.Wait(1f);
                Character w = host.At(wolf), d = host.At(dwarf);
                Assert.False(BaseAI.IsEnemy(w, d));
                host.Hit(0, dwarf, 1f);
                Assert.True(BaseAI.IsEnemy(w, d));
                // The dwarf is still an enemy 28 seconds after the hit and no longer one at 31,
                // which brackets the thirty second window; Status is printed if the last check
                // fails.
                host.Wait(28f);
                Assert.True(BaseAI.IsEnemy(w, d));
                host.Wait(3f);
                Assert.False(BaseAI.IsEnemy(w, d), host.Status());
            }
        }
    }
}
