/*
 * Harmony patches that connect the game's Tameable, BaseAI and Character classes to
 * CompanionController. Tameable.Awake attaches a controller and the hover text is extended.
 * Interact is intercepted to help downed companions and to route command presses to single or
 * group toggles. Death is diverted into a downed state from both CheckDeath and OnDeath through
 * DeathGuard. RPC_Damage blocks hits on downed or recovering companions, marks wild creatures
 * provoked in their network data, forwards hits, and awards kills; a Damage prefix reports
 * butcher-knife hits by the local player. Most patches catch their own exceptions and let the
 * original method run.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class P_Tameable_Awake
    {
        /// <summary>
        /// Runs after Awake; the check prevents a second controller on the same object.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            try
            {
                if (__instance.GetComponent<CompanionController>() == null)
                    __instance.gameObject.AddComponent<CompanionController>();
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.WarnOnce("Tameable.Awake", "Tameable.Awake: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class P_Tameable_Hover
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return;
                CompanionController c = __instance.GetComponent<CompanionController>();
                // The controller's text is appended after the game's own hover text.
                if (c != null) __result += c.ExtraHover();
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class P_Tameable_Interact
    {
        /// <summary>
        /// Returning false skips the game's Interact, with __result set to true to report the press
        /// as handled.
        /// </summary>
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return true;
                CompanionController c = __instance.GetComponent<CompanionController>();
                Player pl = user as Player;
                if (c == null || pl == null || !c.Ch.IsTamed()) return true;

                if (c.IsDowned)
                {
                    // Hold presses are ignored, and one static timestamp limits help to once per
                    // 0.4 s across all companions.
                    if (!hold && Time.time - CompanionManager.LastHelp > 0.4f)
                    {
                        CompanionManager.LastHelp = Time.time;
                        c.Help();
                    }
                    __result = true;
                    return false;
                }

                if (Cfg.DebugLog.Value)
                    TameCompanionsPlugin.Log.LogInfo("Interact " + c.name +
                        ": hold=" + hold + " alt=" + alt + " gamepad=" + ZInput.IsGamepadActive() +
                        " locked=" + c.ActionLocked);

                // A group command applies while the pad modifier is held, or within 0.4 s of
                // another group command.
                bool all = PadInput.Held(Cfg.CommandAllPadModifier.Value) ||
                           Time.time - CompanionManager.LastGroupCommand < 0.4f;

                if (!hold && all)
                {
                    // The press is consumed even when CanTakeInput refuses it.
                    if (CompanionManager.CanTakeInput(pl)) CompanionManager.ToggleAll(pl);
                    __result = true;
                    return false;
                }

                if (!hold && !alt && __instance.m_commandable)
                {
                    // A locked companion still consumes the press, but nothing toggles.
                    if (!c.ActionLocked) CompanionManager.ToggleSingle(c, pl);
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.WarnOnce("Interact", "Interact: " + e.Message);
            }
            // Every other case, including exceptions, runs the game's Interact.
            return true;
        }
    }

    [HarmonyPatch]
    internal static class P_BaseAI_Follow
    {
        private static MethodBase TargetMethod()
        {
            // The overload is chosen by signature, and Prepare skips the whole patch when it is
            // absent.
            return AccessTools.DeclaredMethod(typeof(BaseAI), "Follow", new Type[] { typeof(GameObject), typeof(float) });
        }

        private static bool Prepare() { return TargetMethod() != null; }

        /// <summary>
        /// __1 binds the second argument by position; when FollowStep returns true the companion
        /// moved itself, and the game's Follow is skipped.
        /// </summary>
        private static bool Prefix(BaseAI __instance, GameObject go, float __1)
        {
            try
            {
                if (!Cfg.Enabled.Value) return true;
                CompanionController c;
                if (!CompanionController.ByAi.TryGetValue(__instance, out c) || c == null) return true;
                return !c.FollowStep(go, __1);
            }
            catch { return true; }
        }
    }

    internal static class DeathGuard
    {
        /// <summary>
        /// Returns true only when the companion was downed instead of dying. It returns false when
        /// protection is off, the character is a player or untamed, it has no controller, or an
        /// active butcher flag lets the death through.
        /// </summary>
        internal static bool TryKnockOut(Character c)
        {
            if (!Cfg.Enabled.Value || !Cfg.TamesProtected()) return false;
            if (c == null || c.IsPlayer() || !c.IsTamed()) return false;

            CompanionController cc;
            if (!CompanionController.ByCharacter.TryGetValue(c, out cc) || cc == null) return false;
            if (Cfg.OnlyButcherKnifeKills.Value && cc.ButcherActive) return false;

            cc.EnterDowned();
            return true;
        }
    }

    [HarmonyPatch]
    internal static class P_Character_CheckDeath
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(typeof(Character), "CheckDeath");
        }

        private static bool Prepare() { return TargetMethod() != null; }

        private static bool Prefix(Character __instance)
        {
            try
            {
                if (!CompanionController.ByCharacter.ContainsKey(__instance)) return true;
                // Only a living companion at zero or less health is intercepted.
                if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
                return !DeathGuard.TryKnockOut(__instance);
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.WarnOnce("CheckDeath", "CheckDeath: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class P_OnDeath
    {
        private static bool Prefix(Character __instance)
        {
            try
            {
                if (!DeathGuard.TryKnockOut(__instance)) return true;
                // The downed state replaces death, so the dead flag set before OnDeath is cleared.
                CompanionController.ClearDeadFlag(__instance);
                return false;
            }
            catch (Exception e)
            {
                TameCompanionsPlugin.WarnOnce("OnDeath", "OnDeath: " + e.Message);
            }
            return true;
        }
    }

    internal static class Provoke
    {
        /// <summary>
        /// The key stores, in the creature's network data, the server time of the last provoking
        /// hit in milliseconds.
        /// </summary>
        internal const string Key = "TC_Prov";
        internal const long WindowMs = 30000L;

        private static long NowMs()
        {
            return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        internal static void Mark(Character victim)
        {
            if (ZNet.instance == null || victim == null) return;
            ZNetView nv = victim.GetComponent<ZNetView>();
            // Only the owner writes the value, so other clients read the owner's record.
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(Key, NowMs());
        }

        internal static bool IsProvoked(Character c)
        {
            if (ZNet.instance == null || c == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            long t = nv.GetZDO().GetLong(Key, 0L);
            // For example, a mark at 100000 ms is provoked at 125000 but not at 130000; 0 means
            // never marked.
            return t != 0L && NowMs() - t < WindowMs;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class P_RPC_Damage
    {
        /// <summary>
        /// __state records whether the victim was alive before the hit, so the postfix can detect a
        /// kill.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __state)
        {
            __state = false;
            try
            {
                CompanionController c;
                // Downed or recovering companions ignore the hit entirely unless an active butcher
                // flag lets it through.
                if (Cfg.Enabled.Value && Cfg.TamesProtected() && __instance.IsTamed() &&
                    CompanionController.ByCharacter.TryGetValue(__instance, out c) &&
                    (c.IsDowned || c.RecoverProtected) &&
                    (!Cfg.OnlyButcherKnifeKills.Value || !c.ButcherActive))
                    return false;
                __state = __instance.GetHealth() > 0f;
            }
            catch { }
            return true;
        }

        private static void MarkProvoked(Character victim, HitData hit)
        {
            // Only wild creatures hit by a player or a tame are marked.
            if (!Cfg.PassiveUntilProvoked.Value || victim == null || victim.IsPlayer() ||
                victim.IsTamed()) return;
            Character atk = hit.GetAttacker();
            if (atk != null && (atk.IsPlayer() || atk.IsTamed())) Provoke.Mark(victim);
        }

        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            try
            {
                if (hit != null && Cfg.Enabled.Value) MarkProvoked(__instance, hit);
            }
            catch { }

            try
            {
                if (hit != null && Cfg.Enabled.Value)
                {
                    CompanionController c;
                    // Companions handle their own hits; otherwise a wild creature hitting the
                    // local player is signalled.
                    if (CompanionController.ByCharacter.TryGetValue(__instance, out c) && c != null)
                        c.OnHit(hit);
                    else if (__instance == Player.m_localPlayer)
                    {
                        Character atk = hit.GetAttacker();
                        if (atk != null && !atk.IsPlayer() && !atk.IsTamed())
                            Signals.LocalPlayerAttackedBy(atk);
                    }
                }
            }
            catch { }

            try
            {
                // A kill is awarded only for a hit that took the victim from alive to dead; e.g.
                // health 5 before the hit and 0 after.
                if (!(__state && hit != null) || !Cfg.Enabled.Value) return;
                if (__instance.GetHealth() > 0f) return;
                CompanionManager.AwardKill(__instance, hit.GetAttacker());
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
    internal static class P_Character_Damage_Butcher
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Only the local player's butcher-knife hits on a tame reach the controller,
                // before Damage runs.
                if (!Cfg.Enabled.Value || !Cfg.OnlyButcherKnifeKills.Value || hit == null) return;
                Player pl = Player.m_localPlayer;
                if (pl == null || __instance == null || __instance.IsPlayer() || !__instance.IsTamed()) return;
                if (hit.GetAttacker() != pl) return;
                if (!CompanionManager.IsButcherKnife(pl.GetCurrentWeapon())) return;

                CompanionController c;
                if (CompanionController.ByCharacter.TryGetValue(__instance, out c))
                    c.NotifyButcher();
            }
            catch { }
        }
    }
}
