/*
 * Checks that companions earn experience and stars from kills, and that their healing rate depends
 * on combat and hunger. Xp reads the experience a companion keeps in its network data under the
 * controller's key.
 */
using Example;
using Xunit;

namespace TameCompanions.Tests
{
    public class GrowthTests
    {
        static float Xp(Character c) => c.GetComponent<ZNetView>().GetZDO().GetFloat(CompanionController.K_Xp);

        [Fact]
        public void KillsGiveExperienceAndStarsSharedOnlyWithinRadius()
        {
            using (var host = new Host())
            {
                // The first star comes at 30 experience, and companions in range get half of each
                // kill's experience.
                host.Set("6 Stars", "XpStar1", "30");
                host.Set("6 Stars", "XpShare", "0.5");
                int[] w = Followers.Spawn(host, ("Wolf", 3f, 0f), ("Wolf", -3f, 0f));
                Character killer = host.At(w[0]), other = host.At(w[1]);
                // A greydwarf (40 health) beyond XpShareRadius (30) of both companions.
                int far = host.Spawn("Greydwarf", 45f, 0f);
                host.Step(1);
                host.Hit(w[0], far, 100f);
                // The killer gets 40, the greydwarf's health; reaching 30 gives it level 2 and
                // twice the base health of 80.
                Assert.Equal(40f, Xp(killer));
                Assert.Equal(2, killer.GetLevel());
                Assert.Equal(160f, killer.GetMaxHealth());
                Assert.Contains("Star gained! (1/2)", Chat.instance.NpcTexts);
                Assert.Equal(0f, Xp(other));

                // The player's own kill nearby gives each companion the shared part.
                int near = host.Spawn("Greydwarf", 8f, 0f);
                host.Step(1);
                host.Hit(0, near, 100f);
                // The player's kill 8 units out shares half of 40 with each wolf: the killer goes
                // from 40 to 60, and the other from 0 to 20, short of the 30 for a star.
                Assert.Equal(60f, Xp(killer));
                Assert.Equal(20f, Xp(other));
                Assert.Equal(1, other.GetLevel());
            }
        }

        [Fact]
        public void WoundedCompanionHealsFastestAtRestSlowerInCombatOrHungry()
        {
            using (var host = new Host())
            {
                Character w = host.At(Followers.Spawn(host, ("Wolf", 3f, 0f))[0]);
                float Healed(float seconds) { float h = w.GetHealth(); host.Wait(seconds); return w.GetHealth() - h; }
                // 80 health; a drop counts as combat for 8 s; fed for 30 s after taming.
                w.SetHealth(20f);
                // The first 4 second sample falls inside the 8 second combat window, the next runs
                // from 9 s to 13 s at rest, and the last starts at 43 s, past the fed time.
                float combat = Healed(4f);
                host.Wait(5f);
                float rest = Healed(4f);
                host.Wait(30f);
                float hungry = Healed(4f);
                // 80 health times the rate times the fed or hungry factor, over 4 seconds, gives
                // 3.84 at rest, 0.48 in combat and 1.28 when hungry, each compared to one decimal.
                Assert.Equal(80f * 0.008f * 1.5f * 4f, rest, 1);
                Assert.Equal(80f * 0.001f * 1.5f * 4f, combat, 1);
                Assert.Equal(80f * 0.008f * 0.5f * 4f, hungry, 1);
            }
        }
    }
}
