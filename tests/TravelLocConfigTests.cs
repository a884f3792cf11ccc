/*
 * Covers recalling followers after portal teleports and respawns, the settings that turn recall
 * off, localized message texts, and the migration of renamed config keys. Pack builds the common
 * start, and Gap measures the straight-line distance from a tame to the player. Each test disposes
 * its Host through using, and tests that change the language or Cfg restore them in finally
 * blocks.
 */
using System.IO;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class TravelLocConfigTests
    {
        /// <summary>A tamed wolf follows the player; the plain catch-up teleport is off, so only a recall brings it far.</summary>
        static Host Pack(out int wolf)
        {
            var host = new Host();
            wolf = host.Spawn("Wolf", 0f, -2f);
            host.Tame(wolf);
            host.Interact(wolf);
            host.Set("0 Quick Settings", "TeleportToYou", "false");
            return host;
        }

        static float Gap(Host host, int n) => Vector3.Distance(host.At(n).transform.position, host.Player.transform.position);

        [Fact]
        public void PortalTeleportBringsFollowersButNotStayingTames()
        {
            using (Host host = Pack(out int wolf))
            {
                // The lox is tamed but gets no Interact, and it must stay within 1 m of its spawn
                // point (6,0,0).
                int lox = host.Spawn("Lox", 6f, 0f);
                host.Tame(lox);
                host.Step(1);
                // The target (200,200) lies about 283 m from the start, far beyond the 10 m the
                // wolf must end within.
                Assert.True(host.Teleport(200f, 200f));
                host.Wait(14f);
                Assert.True(Gap(host, wolf) < 10f, "wolf " + Gap(host, wolf));
                Assert.True(Vector3.Distance(new Vector3(6f, 0f, 0f), host.At(lox).transform.position) < 1f);
            }
        }

        [Fact]
        public void RespawnAfterDeathRecallsFollowers()
        {
            using (Host host = Pack(out int wolf))
            {
                // The 500 damage kills the player, so the respawn at (-150,150) counts as one
                // after a death.
                host.Hit(0, 0, 500f);
                Assert.True(host.Player.IsDead());
                host.Respawn(-150f, 150f);
                host.Wait(5f);
                Assert.True(Gap(host, wolf) < 10f, "wolf " + Gap(host, wolf));
            }
        }

        [Fact]
        public void PortalHopLandingWithinNoTeleportNearOfTheFollowerRecallsNothing()
        {
            using (Host host = Pack(out int wolf))
            {
                host.Move(20f, 0f);
                host.Wait(3f);
                // The wolf now stands still where it has walked to, 24 m from where the player lands.
                Character w = host.At(wolf);
                // Setting both speeds to zero means only a teleport could move the wolf, so any
                // shift larger than 1 m shows a recall happened.
                w.m_speed = w.m_runSpeed = 0f;
                Vector3 before = w.transform.position;
                // Landing 24 m from the stopped wolf must fall inside the no-teleport-near
                // distance, and the long wait leaves time for any recall to show.
                host.Teleport(before.x + 24f, 0f);
                host.Wait(21f);
                Assert.True(Vector3.Distance(before, w.transform.position) < 1f, "moved to " + w.transform.position);
            }
        }

        [Fact]
        public void NoRecallWhenItsSettingIsOffOrWithoutADeath()
        {
            using (Host host = Pack(out int wolf))
            {
                // Three phases run on one host, and FollowPortals stays off through all of them: a
                // portal jump, a respawn without a death, and a death followed by a respawn with
                // RecallOnDeath off. Each must leave the wolf more than 50 m away.
                host.Set("2 Follow", "FollowPortals", "false");
                host.Teleport(200f, 200f);
                host.Wait(14f);
                Assert.True(Gap(host, wolf) > 50f, "portal " + Gap(host, wolf));

                host.Respawn(-200f, -200f);
                host.Wait(6f);
                Assert.True(Gap(host, wolf) > 50f, "spawn without death " + Gap(host, wolf));

                host.Set("2 Follow", "RecallOnDeath", "false");
                host.Hit(0, 0, 500f);
                host.Respawn(200f, -200f);
                host.Wait(6f);
                Assert.True(Gap(host, wolf) > 50f, "death " + Gap(host, wolf));
            }
        }

        [Fact]
        public void TextsFollowTheChosenLanguageAndSettingsApplyAtOnce()
        {
            using (var host = new Host())
            {
                int wolf = host.Spawn("Wolf", 0f, -5f);
                host.Tame(wolf);
                // Once the mod language is set to German, the follow message from Interact must be
                // German; the last message is the one checked.
                host.Set("1 General", "Language", "German");
                host.Interact(wolf);
                Assert.Equal("Wolf folgt dir", host.Player.Messages[host.Player.Messages.Count - 1]);

                // Auto defers to the game's Localization.instance.Language. The wolf at 5 m is
                // outside a 3 m CommandRadius, so H with nothing hovered reports that no tames are
                // in range. English is restored before the assertion.
                host.Set("1 General", "Language", "Auto");
                Localization.instance.Language = "Japanese";
                host.Set("2 Follow", "CommandRadius", "3");
                host.Player.m_hovering = null;
                host.Key(KeyCode.H);
                Localization.instance.Language = "English";
                Assert.Equal("範囲内にテイム済みがいません", host.Player.Messages[host.Player.Messages.Count - 1]);
            }
        }

        [Fact]
        public void GameLanguageVariantsMapToOneEntryAndUnknownOnesToEnglish()
        {
            using (var host = new Host())
            {
                host.Set("1 General", "Language", "Auto");
                try
                {
                    // Both game-language variants must resolve to their entry, and the unknown
                    // name must fall back to English; finally restores English for later tests.
                    Localization.instance.Language = "Portuguese_Brazilian";
                    Assert.Equal("Nenhum domesticado ao alcance", Loc.T("none"));
                    Localization.instance.Language = "Chinese_Trad";
                    Assert.Equal("范围内没有驯服的动物", Loc.T("none"));
                    Localization.instance.Language = "Klingon";
                    Assert.Equal("No tames in range", Loc.T("none"));
                    // A placeholder without its argument leaves the text unformatted.
                    Assert.Equal("Follows: {0}", Loc.T("follows"));
                }
                finally { Localization.instance.Language = "English"; }
            }
        }

        [Fact]
        public void OldKeysInTheFileMoveToTheirNewEntries()
        {
            using (var host = new Host())
            {
                string path = Path.Combine(Path.GetTempPath(), "TameCompanionsMigrate.cfg");
                // AssistOwner must turn into HelpInFights and CombatLeash 77 and Formation false
                // must carry over. FollowStopDistance 9 is not carried: the entry reads 6 and the
                // old key leaves the file.
                File.WriteAllText(path, "[7 Defense]\nAssistOwner = false\nCombatLeash = 77\n\n[2 Follow]\nFollowStopDistance = 9\nFormation = false\n");
                try
                {
                    // The finally re-inits Cfg with the plugin's own config, so later tests do not
                    // see the temporary file.
                    Cfg.Init(new ConfigFile(path, false));
                    Assert.False(Cfg.AssistOwner.Value);
                    Assert.Equal(77f, Cfg.CombatLeash.Value);
                    Assert.False(Cfg.FormationEnabled.Value);
                    Assert.Equal(6f, Cfg.FollowStopDistance.Value);
                    string text = File.ReadAllText(path);
                    Assert.Contains("HelpInFights = false", text);
                    Assert.DoesNotContain("AssistOwner =", text);
                    Assert.DoesNotContain("FollowStopDistance =", text);
                }
                finally { Cfg.Init(host.Plugin.Config); File.Delete(path); }
            }
        }
    }
}
