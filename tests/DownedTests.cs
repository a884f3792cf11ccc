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
                host.Hit(dwarf, wolf, 200f);
                host.Wait(0.5f);
                Character w = host.At(wolf);
                Assert.False(w.IsDead());
                Assert.True(w.GetComponent<CompanionController>().IsDowned);
                Assert.False(BaseAI.IsEnemy(host.At(dwarf), w));
                host.Wait(25f);
                Assert.False(w.GetComponent<CompanionController>().IsDowned);
                Assert.Equal(24f, w.GetHealth(), 0);
                Assert.True(BaseAI.IsEnemy(host.At(dwarf), w));
            }
        }
    }
}
