/*
 * Checks plugin startup: the config file exists with its defaults, six input buttons are
 * registered under the plugin Guid, and the patch classes are applied. The assembly attribute
 * turns off parallel runs for every test here. This matters because tests change shared static
 * state such as Localization.instance and Cfg.
 */
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using TameCompanions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TameCompanions.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeLoadsConfigRegistersButtonsAndAppliesEveryPatch()
        {
            using (var host = new Host())
            {
                Assert.True(File.Exists(host.Plugin.Config.ConfigFilePath));
                Assert.Contains("HelpInFights = true", File.ReadAllText(host.Plugin.Config.ConfigFilePath));
                foreach (string b in new[] { "TC_CommandAll", "TC_Call", "TC_HintMain", "TC_HintMod", "TC_HintCallMain", "TC_HintCallMod" })
                    Assert.Equal(TameCompanionsPlugin.Guid, InputManager.Instance.Buttons[b].mod);
                // Counts the types that carry HarmonyPatch and compares them with the distinct
                // declaring types of prefixes and postfixes owned by the Guid. Transpilers and
                // finalizers are not counted, so a class with only those would make the numbers
                // differ.
                int patchClasses = typeof(TameCompanionsPlugin).Assembly.GetTypes()
                    .Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
                int owned = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                    .SelectMany(i => i.Prefixes.Concat(i.Postfixes)).Where(p => p.owner == TameCompanionsPlugin.Guid)
                    .Select(p => p.PatchMethod.DeclaringType).Distinct().Count();
                Assert.Equal(patchClasses, owned);
            }
        }
    }
}
