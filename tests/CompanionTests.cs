/*
 * Covers the basic follow and stay controls: interacting with one tame, the command-all key and
 * gamepad combo for every follower, and how followers space out behind a moving player. Follow
 * targets and positions are read from the Host after simulated seconds pass.
 */
using Example;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class CompanionTests
    {
        [Fact]
        public void TamedCreatureGetsCompanionHoverAndInteractTogglesFollow()
        {
            using (var host = new Host())
            {
                int wolf = host.Spawn("Wolf", 3f, 3f);
                host.Tame(wolf);
                // One step after taming is enough for the companion controller to be attached and
                // for the hover text to offer follow / stay.
                host.Step(1);
                Assert.NotNull(host.At(wolf).GetComponent<CompanionController>());
                Assert.Contains("All follow / stay", host.Hover(wolf));
                MonsterAI ai = host.At(wolf).GetComponent<MonsterAI>();
                host.Interact(wolf);
                Assert.Equal(host.Player.gameObject, ai.GetFollowTarget());
                host.Move(12f, 0f);
                host.Wait(3f);
                // After the player moves 12 units, the following wolf closes to within 8 of it in
                // 3 seconds.
                Assert.True(Vector3.Distance(host.At(wolf).transform.position, host.Player.transform.position) < 8f);
                host.Wait(1f);
                // The second interaction switches the wolf to stay, and it then holds within 3 of
                // its spot while the player moves 30 away.
                host.Interact(wolf);
                Assert.Null(ai.GetFollowTarget());
                Vector3 stay = host.At(wolf).transform.position;
                host.Move(30f, 0f);
                host.Wait(2f);
                Assert.True(Vector3.Distance(stay, host.At(wolf).transform.position) < 3f);
            }
        }

        [Fact]
        public void CommandAllKeyAndPadComboToggleEveryFollowerWithAMessage()
        {
            using (var host = new Host())
            {
                int[] n = Followers.Spawn(host, ("Wolf", 3f, 3f), ("Wolf", -3f, 3f));
                int a = n[0], b = n[1];
                // H sends every follower to stay and reports the count; the trigger plus south
                // button combo then sends them all back to following.
                host.Key(KeyCode.H);
                Assert.Null(host.At(a).GetComponent<MonsterAI>().GetFollowTarget());
                Assert.Null(host.At(b).GetComponent<MonsterAI>().GetFollowTarget());
                Assert.Contains("2 tame(s) staying", host.Player.Messages[host.Player.Messages.Count - 1]);
                host.Wait(1f);
                host.Pad("LeftTrigger", "ButtonSouth");
                Assert.Equal(host.Player.gameObject, host.At(a).GetComponent<MonsterAI>().GetFollowTarget());
                Assert.Equal(host.Player.gameObject, host.At(b).GetComponent<MonsterAI>().GetFollowTarget());
            }
        }

        [Fact]
        public void FollowersLineUpBehindTheLeaderApartFromEachOther()
        {
            using (var host = new Host())
            {
                int[] w = Followers.Spawn(host, ("Wolf", 3f, 3f), ("Wolf", -3f, 3f), ("Wolf", 0f, 4f));
                host.Move(20f, 0f);
                host.Wait(5f);
                for (int i = 0; i < w.Length; i++)
                {
                    Vector3 p = host.At(w[i]).transform.position;
                    // The player was moved along +x, so 2 to 8 behind means a smaller x; only the
                    // x gap is checked, and every pair of wolves must be more than 1.2 apart.
                    Assert.InRange(host.Player.transform.position.x - p.x, 2f, 8f);
                    for (int j = i + 1; j < w.Length; j++)
                        Assert.True(Vector3.Distance(p, host.At(w[j]).transform.position) > 1.2f);
                }
            }
        }
    }
}
