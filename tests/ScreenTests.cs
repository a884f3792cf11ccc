/*
 * Checks what is drawn on screen: the follower count label, health bar colours and how many bars
 * are drawn. Count searches GUI.drawn for the last entry whose text contains "following you". When
 * there is none it returns the default tuple, whose text is null, and the inventory check relies
 * on that.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class ScreenTests
    {
        static (Rect rect, string text, GUIStyle style) Count() => GUI.drawn.LastOrDefault(d => d.text != null && d.text.Contains("following you"));

        [Fact]
        public void FollowerCountFollowsTheAnchorAndHidesInTheInventory()
        {
            using (var host = new Host())
            {
                int wolf = host.Spawn("Wolf", 3f, 3f);
                host.Tame(wolf);
                host.Interact(wolf);
                host.Wait(1f);
                Assert.Equal("1 tame(s) following you", Count().text);
                // With the default anchor the label starts in the left half of the screen, judged
                // by rect.x.
                Assert.True(Count().rect.x < Screen.width / 2);
                // Bottom Right must push the label past both screen midlines, which the next
                // assertion checks.
                host.Set("10 Visual", "FollowerCountAnchor", "Bottom Right");
                host.Wait(0.5f);
                Assert.True(Count().rect.x > Screen.width / 2 && Count().rect.y > Screen.height / 2);
                InventoryGui.Visible = true;
                host.Wait(0.5f);
                // A null text here means Count found no matching entry once the inventory became
                // visible.
                Assert.Null(Count().text);
            }
        }

        [Fact]
        public void HealthBarsShowOwnCompanionsInTheirOwnColour()
        {
            using (var host = new Host())
            {
                int own = host.Spawn("Wolf", 3f, 3f), wild = host.Spawn("Wolf", -3f, 3f);
                host.Tame(own);
                host.Interact(own);
                host.Wait(1f);
                // The wild wolf's bar is plain white, and the player's own tame must get a
                // different colour.
                Assert.NotEqual(host.BarColor(wild), host.BarColor(own));
                Assert.Equal(Color.white, host.BarColor(wild));
            }
        }

        [Fact]
        public void BarBudgetShowsOnlyTheNearestTames()
        {
            using (var host = new Host())
            {
                // With a budget of one bar and wolves at 3, 6 and 9 m along z, only the nearest
                // gets a bar; BarColor returning null means no bar is drawn.
                host.Set("12 Performance", "MaxTameHealthBars", "1");
                int near = host.Spawn("Wolf", 0f, 3f), mid = host.Spawn("Wolf", 0f, 6f), far = host.Spawn("Wolf", 0f, 9f);
                foreach (int n in new[] { near, mid, far }) host.Tame(n);
                host.Wait(1f);
                Assert.NotNull(host.BarColor(near));
                Assert.Null(host.BarColor(mid));
                Assert.Null(host.BarColor(far));
            }
        }
    }
}
