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
                host.Set("10 Visual", "WhistleVolume", "0.5");
                AudioListener.volume = 0.5f;
                host.Key(KeyCode.J, "Alt");
                AudioSource played = GameObject.Find("TC_Whistle")?.GetComponent<AudioSource>();
                AudioListener.volume = 1f;
                Assert.NotNull(played);
                Assert.True(played.isPlaying);
                Assert.Equal(0.25f, played.volume, 3);
                Assert.Equal(host.Player.transform.position, played.transform.position);

                host.Wait(2f);
                Assert.Null(GameObject.Find("TC_Whistle"));
                host.Set("10 Visual", "CallWhistle", "false");
                host.Key(KeyCode.J, "Alt");
                Assert.Null(GameObject.Find("TC_Whistle"));
            }
        }
    }
}
