/*
 * Checks the call command, pressed as J with Alt: it plays a whistle sound at the player and
 * gathers following tames close to the player, and each test builds its own Host and disposes of
 * it at the end of its using block.
 */
using Example;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class CallTests
    {
        [Fact]
        public void CallWhistlePlaysAtTheSetVolumeAndNotWhenOff()
        {
            using (var host = new Host())
            {
                // A whistle volume of 0.5 times a listener volume of 0.5 gives the expected source
                // volume of 0.25.
                host.Set("10 Visual", "WhistleVolume", "0.5");
                AudioListener.volume = 0.5f;
                host.Key(KeyCode.J, "Alt");
                AudioSource played = GameObject.Find("TC_Whistle")?.GetComponent<AudioSource>();
                // The listener volume is global, so it goes back to 1 before any assertion can
                // fail and leave it changed for later tests.
                AudioListener.volume = 1f;
                Assert.NotNull(played);
                Assert.True(played.isPlaying);
                Assert.Equal(0.25f, played.volume, 3);
                Assert.Equal(host.Player.transform.position, played.transform.position);

                // Two seconds later the whistle object is gone, and with CallWhistle off the call
                // plays no sound at all.
                host.Wait(2f);
                Assert.Null(GameObject.Find("TC_Whistle"));
                host.Set("10 Visual", "CallWhistle", "false");
                host.Key(KeyCode.J, "Alt");
                Assert.Null(GameObject.Find("TC_Whistle"));
            }
        }

        [Fact]
        public void CallGathersFollowersCloseUntilThePlayerLeavesTheSpot()
        {
            using (var host = new Host())
            {
                int[] n = Followers.Spawn(host, ("Wolf", 3f, 3f), ("Wolf", -3f, 3f));
                int a = n[0], b = n[1];
                host.Move(10f, 0f);
                host.Wait(4f);
                // Far is the distance from the player to whichever of the two wolves is farther
                // away.
                float Far() => Mathf.Max(Vector3.Distance(host.At(a).transform.position, host.Player.transform.position),
                                         Vector3.Distance(host.At(b).transform.position, host.Player.transform.position));
                Assert.True(Far() > 4f);
                host.Key(KeyCode.J, "Alt");
                Assert.Equal("2 tame(s): come here!", host.Player.Messages[host.Player.Messages.Count - 1]);
                host.Wait(4f);
                Assert.True(Far() < 2.5f);
                // Moving the player 20 units further ends the gathering, and the wolves are again
                // more than 4 away.
                host.Move(30f, 0f);
                host.Wait(4f);
                Assert.True(Far() > 4f);
            }
        }
    }
}
