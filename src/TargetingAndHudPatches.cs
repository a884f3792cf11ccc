/*
 * Changes how tamed creatures pick fights and how they are shown by hooking the game's AI, damage,
 * HUD and player lifecycle methods. Most patches look up a companion in CompanionController's
 * ByCharacter or ByAi maps, and they leave the game's result alone when the mod or a Cfg switch is
 * off or the creature isn't registered. Targeting decisions from IsEnemy and FindEnemy are passed
 * to the companion's Combat object, and each successful MonsterAI.UpdateAI is followed by the
 * companion's AfterAiUpdate. The teleport, death and respawn patches share
 * CompanionManager.PlayerDied to start a recall. BarColors and HudBudget cache their results on
 * timers so the HUD patch can query them every frame.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TameCompanions
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class P_IsEnemy
    {
        // The rules apply in order: a downed tame is never an enemy, an unprovoked wild creature
        // is not an enemy of a registered tame, and a pair the game found neutral can still become
        // hostile when the wild side is targeting a player or a tame.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (a == null || b == null || ReferenceEquals(a, b)) return;
            // With no registered companions there is nothing to adjust, so the game's answer
            // stands.
            if (CompanionController.All.Count == 0) return;
            // This is checked first, so a downed tame stays neutral even when a later rule would
            // make the pair hostile.
            if (Cfg.Enabled.Value && Cfg.DownedIgnoredByEnemies.Value &&
                (CompanionController.IsDownedTame(a) || CompanionController.IsDownedTame(b)))
            { __result = false; return; }
            // This only covers the ordering where a is the registered tame and b is a wild
            // non-player creature.
            if (__result && Cfg.Enabled.Value && Cfg.PassiveUntilProvoked.Value &&
                a.IsTamed() && !b.IsTamed() && !b.IsPlayer() &&
                CompanionController.ByCharacter.ContainsKey(a))
            {
                var ai = b.GetBaseAI();
                // b counts as provoked when its AI is alerted or Provoke has recorded it;
                // otherwise it stays neutral toward the tame.
                if (!(ai != null && ai.IsAlerted()) && !Provoke.IsProvoked(b)) { __result = false; return; }
            }
            // From here on, only pairs the game considered non-hostile can be turned hostile.
            if (__result) return;
            if (!Cfg.DefenseEnabled.Value || !Cfg.Enabled.Value) return;
            bool aTame = a.IsTamed(), bTame = b.IsTamed();
            // Exactly one side must be tamed; pairs of two tames or two wild creatures keep the
            // game's answer.
            if (aTame == bTame) return;
            Character tame = aTame ? a : b, other = aTame ? b : a;
            if (other.IsPlayer() || tame.IsPlayer()) return;
            if (!CompanionController.ByCharacter.TryGetValue(tame, out var c) || c == null) return;
            // With DefenseNonFollowers off, only tames whose Tameable is commandable take part in
            // defence.
            if (!Cfg.DefenseNonFollowers.Value && (c.Tm == null || !c.Tm.m_commandable)) return;
            var otherAi = other.GetBaseAI() as MonsterAI;
            if (otherAi == null) return;
            var t = otherAi.GetTargetCreature();
            // Example: a wolf whose MonsterAI targets the owner becomes an enemy of the tame even
            // though the game treated the two as neutral.
            if (t != null && (t.IsPlayer() || t.IsTamed()))
                __result = true;
        }
    }

    [HarmonyPatch]
    internal static class P_MonsterAI_UpdateAI
    {
        private static bool _warned;
        /// <summary>
        /// Both field accessors are resolved once; they are null when the field isn't found, and
        /// each use checks for null so that step is skipped.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef = Ref<Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticRef = Ref<StaticTarget>("m_targetStatic");
        private static AccessTools.FieldRef<MonsterAI, F> Ref<F>(string field)
        { try { return AccessTools.Field(typeof(MonsterAI), field) != null ? AccessTools.FieldRefAccess<MonsterAI, F>(field) : null; } catch { return null; } }
        private static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");
        /// <summary>
        /// When Prepare returns false, the whole patch is skipped if MonsterAI doesn't declare
        /// UpdateAI.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// Runs before each AI tick and swallows every exception, so the game's own update always
        /// runs afterward.
        /// </summary>
        private static void Prefix(MonsterAI __instance)
        {
            try
            {
                if (!Cfg.Enabled.Value) return;
                if (TargetRef != null && Cfg.DownedIgnoredByEnemies.Value)
                {
                    var t = __instance.GetTargetCreature();
                    // Writing the private field directly makes the attacker drop a downed tame
                    // before the tick chooses its next move.
                    if (t != null && CompanionController.IsDownedTame(t)) TargetRef(__instance) = null;
                }
                if (CompanionController.ByAi.TryGetValue(__instance, out var c) && c != null && c.Ch != null && c.Ch.IsTamed())
                {
                    if (StaticRef != null && Cfg.TamesIgnoreStructures.Value && __instance.GetStaticTarget() != null)
                        StaticRef(__instance) = null;
                    // Alert is forced only on the client that owns the creature's ZNetView, and
                    // only when the tame already has a creature target.
                    if (Cfg.CombatAI.Value && !__instance.IsAlerted() && __instance.GetTargetCreature() != null &&
                        c.Nv != null && c.Nv.IsValid() && c.Nv.IsOwner())
                        CompanionManager.SetAlerted(__instance, true);
                }
            }
            catch { }
        }

        private static void Postfix(MonsterAI __instance, bool __result)
        {
            // The companion logic runs only on ticks where UpdateAI returned true.
            if (!__result) return;
            try
            {
                if (CompanionController.ByAi.TryGetValue(__instance, out var c) && c != null) c.AfterAiUpdate();
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a failing companion doesn't flood the log
                // on every tick.
                if (!_warned) { _warned = true; TameCompanionsPlugin.Log.LogWarning("Gefahren-Logik: " + e); }
            }
        }
    }

    [HarmonyPatch]
    internal static class P_BaseAI_FindEnemy
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            try { return AccessTools.DeclaredMethod(typeof(BaseAI), "FindEnemy", Type.EmptyTypes); }
            catch { return null; }
        }
        private static bool Prepare()
        {
            var mi = TargetMethod() as System.Reflection.MethodInfo;
            // The patch applies only when FindEnemy returns a Character and takes no parameters.
            return mi != null && mi.ReturnType == typeof(Character) && mi.GetParameters().Length == 0;
        }

        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            try
            {
                if (!Cfg.Enabled.Value || !Cfg.CombatAI.Value) return;
                if (!CompanionController.ByAi.TryGetValue(__instance, out var c) || c == null || c.Combat == null || !c.Ch.IsTamed()) return;
                // ChooseTarget receives the game's pick, which may be null, and can replace it.
                __result = c.Combat.ChooseTarget(__result);
            }
            catch { }
        }
    }

    [HarmonyPatch]
    internal static class P_BaseAI_RandomMovementArroundPoint
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            try { return AccessTools.DeclaredMethod(typeof(BaseAI), "RandomMovementArroundPoint",
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }); }
            catch { return null; }
        }
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// __0 is the first float argument of RandomMovementArroundPoint. Returning false skips the
        /// game's wandering while HoldEngaged says the tame should stay in the fight; every other
        /// case, and any exception, lets the wandering run.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float __0)
        {
            try
            {
                if (!(Cfg.Enabled.Value && Cfg.CombatAI.Value) || !Cfg.StayInFight.Value) return true;
                if (!CompanionController.ByAi.TryGetValue(__instance, out var c) || c == null || c.Combat == null || !c.Ch.IsTamed()) return true;
                return !c.Combat.HoldEngaged(__0);
            }
            catch { return true; }
        }
    }

    [HarmonyPatch]
    internal static class P_Humanoid_StartAttack
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            try { return AccessTools.DeclaredMethod(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }); }
            catch { return null; }
        }
        private static bool Prepare()
        {
            var mi = TargetMethod() as System.Reflection.MethodInfo;
            return mi != null && mi.ReturnType == typeof(bool);
        }

        /// <summary>
        /// While SurvivalOverride is set, the attack is reported as not started and the game's
        /// StartAttack is skipped.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return true;
                if (!CompanionController.ByCharacter.TryGetValue(__instance, out var c) || c == null) return true;
                if (!c.SurvivalOverride) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// The postfix sees the final result, so attacks blocked by the prefix or refused by the
        /// game don't update LastAttackStart.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result) return;
            try
            {
                if (CompanionController.ByCharacter.TryGetValue(__instance, out var c) && c != null && c.Combat != null)
                    c.Combat.LastAttackStart = Time.time;
            }
            catch { }
        }
    }

    [HarmonyPatch]
    internal static class P_Aoe_Awake
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            try { return AccessTools.DeclaredMethod(typeof(Aoe), "Awake", Type.EmptyTypes); }
            catch { return null; }
        }
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(Aoe __instance)
        {
            try
            {
                // Each Aoe is registered as a hazard when it wakes, but only while all three
                // switches are on.
                if (Cfg.Enabled.Value && Cfg.AvoidHazards.Value && Cfg.DynamicHazards.Value) Hazards.RegisterAoe(__instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })]
    internal static class P_Character_Damage_Signal
    {
        // Runs before damage is applied, and only hits from this client's own player on a wild
        // non-player creature are signalled for owner assistance.
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || __instance == null || !Cfg.Enabled.Value || !Cfg.CombatAI.Value || !Cfg.AssistOwner.Value) return;
                var me = Player.m_localPlayer;
                if (me == null || hit.GetAttacker() != me) return;
                if (__instance.IsPlayer() || __instance.IsTamed()) return;
                Signals.LocalPlayerHit(__instance);
            }
            catch { }
        }
    }

    internal static class StructureGuard
    {
        /// <summary>
        /// Returns true only when a tamed non-player attacker hits an object that has a Piece
        /// component; any exception returns false, so the damage goes through.
        /// </summary>
        internal static bool Blocks(Component target, HitData hit)
        {
            try
            {
                if (hit == null || !Cfg.Enabled.Value || !Cfg.TamesIgnoreStructures.Value) return false;
                Character att = hit.GetAttacker();
                if (att == null || att.IsPlayer() || !att.IsTamed()) return false;
                return target != null && target.GetComponent<Piece>() != null;
            }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class P_WearNTear_Damage
    {
        /// <summary>
        /// A false return from the prefix skips the game's Damage entirely.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
            => !StructureGuard.Blocks(__instance, hit);
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    internal static class P_Destructible_Damage
    {
        private static bool Prefix(Destructible __instance, HitData hit)
            => !StructureGuard.Blocks(__instance, hit);
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class P_Game_Start
    {
        /// <summary>
        /// Both recall RPCs take a long and a Vector3 and are registered once the game starts; a
        /// failure is logged only once through WarnOnce.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.Register<long, Vector3>(CompanionManager.RecallRpc, CompanionManager.RPC_Recall);
                    ZRoutedRpc.instance.Register<long, Vector3>(CompanionManager.RecallRetryRpc, CompanionManager.RPC_RecallRetry);
                }
            }
            catch (Exception e) { TameCompanionsPlugin.WarnOnce("RPC-Registrierung", "RPC-Registrierung: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class P_Player_TeleportTo
    {
        private static void Postfix(Player __instance, bool __result)
        {
            try
            {
                // Only a successful teleport of this client's own player triggers a recall; the
                // false argument separates it from the recall after death.
                if (!__result || __instance != Player.m_localPlayer) return;
                if (!Cfg.Enabled.Value || !Cfg.FollowPortals.Value) return;
                CompanionManager.StartRecall(__instance, false);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class P_Player_OnDeath
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) CompanionManager.PlayerDied = true;
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class P_Player_OnSpawned
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // The flag is used up by the first spawn after a death, so each death triggers at
                // most one recall, and it is cleared even when RecallOnDeath is off.
                if (__instance != Player.m_localPlayer || !CompanionManager.PlayerDied) return;
                CompanionManager.PlayerDied = false;
                if (Cfg.Enabled.Value && Cfg.RecallOnDeath.Value)
                    CompanionManager.StartRecall(__instance, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Gives each player a bar colour index. Each player publishes their own choice on their ZDO
    /// under Key, and every client resolves clashes deterministically from player ids.
    /// </summary>
    internal static class BarColors
    {
        internal const string Key = "TC_BarColor";
        private static float _next;
        private static Dictionary<long, int> _assigned = new Dictionary<long, int>();
        private static float _nextPublish;
        /// <summary>
        /// A deterministic 64-bit scramble of id and salt, so every client gets the same order for
        /// the same inputs without exchanging messages.
        /// </summary>
        private static ulong Mix(long id, int salt)
        {
            unchecked
            {
                ulong x = (ulong)id * 0x9E3779B97F4A7C15UL + (ulong)salt * 0xBF58476D1CE4E5B9UL;
                x ^= x >> 30; x *= 0xBF58476D1CE4E5B9UL; x ^= x >> 27; x *= 0x94D049BB133111EBUL; x ^= x >> 31;
                return x;
            }
        }
        internal static void PublishOwn()
        {
            // Publishing is throttled to once every 2 seconds.
            if (Time.time < _nextPublish) return;
            _nextPublish = Time.time + 2f;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            int idx = Cfg.GetBarColorIndex();
            // The ZDO is written only when the stored value differs, which avoids a change on
            // every call.
            if (nv.GetZDO().GetInt(Key, -1) != idx) nv.GetZDO().Set(Key, idx);
        }
        private static void Recompute()
        {
            _next = Time.time + 1f;
            int n = Cfg.ColorCount;
            var ids = new List<long>();
            var selById = new Dictionary<long, int>();
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                long id = p.GetPlayerID();
                if (id == 0 || selById.ContainsKey(id)) continue;
                int sel = -1;
                // The local player's choice is read straight from config, so a change takes effect
                // locally before it is published.
                if (p == Player.m_localPlayer) sel = Cfg.GetBarColorIndex();
                else { var nv = p.GetComponent<ZNetView>(); if (nv != null && nv.IsValid()) sel = nv.GetZDO().GetInt(Key, -1); }
                // A selection outside 0..ColorCount-1 is treated as no choice.
                if (sel < 0 || sel >= n) sel = -1;  
                ids.Add(id); selById[id] = sel;
            }
            // Sorting by id gives every client the same claimant lists in the same order.
            ids.Sort();
            var assigned = new Dictionary<long, int>();
            var noChoice = new List<long>();
            var claimed = new SortedDictionary<int, List<long>>();
            foreach (var id in ids)
            {
                int sel = selById[id];
                if (sel < 0) { noChoice.Add(id); continue; }
                if (!claimed.TryGetValue(sel, out var l)) { l = new List<long>(); claimed[sel] = l; }
                l.Add(id);
            }
            foreach (var kv in claimed)
            {
                var claimants = kv.Value;
                // The claimant with the lowest Mix(id, colour) wins. Example: players 5 and 9 both
                // pick colour 2; whichever has the smaller Mix(id, 2) keeps 2, and the other joins
                // noChoice.
                long winner = claimants[0]; ulong bestMix = Mix(winner, kv.Key);
                for (int i = 1; i < claimants.Count; i++) { ulong h = Mix(claimants[i], kv.Key); if (h < bestMix) { bestMix = h; winner = claimants[i]; } }
                foreach (var id in claimants)
                {
                    if (id == winner) assigned[id] = kv.Key;
                    else noChoice.Add(id);
                }
            }
            var free = new List<int>();
            // Free colours are those no winner holds.
            for (int c = 0; c < n; c++) if (!assigned.ContainsValue(c)) free.Add(c);
            // noChoice is ordered by Mix(id, 1), so the order in which players draw free colours
            // is the same on every client.
            noChoice.Sort((x, y) => Mix(x, 1).CompareTo(Mix(y, 1)));
            foreach (var id in noChoice)
            {
                if (free.Count > 0)
                {
                    // Example: with free colours [0, 3, 4] and Mix(id, 7919) % 3 == 1, the player
                    // gets colour 3, which is then removed from the free list.
                    int k = (int)(Mix(id, 7919) % (ulong)free.Count);
                    assigned[id] = free[k]; free.RemoveAt(k);
                }
                else
                {
                    // Once the free colours run out, a player falls back to their own selection
                    // even if it is taken, or to 0 if they made none, so colours repeat when
                    // players outnumber ColorCount.
                    int sel = selById[id];
                    assigned[id] = sel >= 0 ? sel : 0;  
                }
            }
            _assigned = assigned;
        }
        internal static bool TryGet(long playerId, out Color color)
        {
            // Recomputation is lazy and happens at most once per second, when a colour is asked
            // for.
            if (Time.time >= _next) Recompute();
            if (_assigned.TryGetValue(playerId, out int idx)) { color = Cfg.ColorAt(idx); return true; }
            color = Color.white; return false;
        }
    }

    /// <summary>
    /// Limits how many tame health bars are shown, nearest first. Bars already shown get extra
    /// distance and rank slack so they don't flicker at the edges.
    /// </summary>
    internal static class HudBudget
    {
        private static readonly HashSet<Character> Allowed = new HashSet<Character>();
        private static readonly List<Cand> Tmp = new List<Cand>();
        private static float _next;
        private struct Cand { public Character C; public float Score; public bool Keep; }

        internal const float DownedShowDistance = 60f;

        internal static bool ForceShow(Character c)
        {
            if (c == null || !Cfg.ShowAllDownedTimers.Value) return false;
            if (!CompanionController.ByCharacter.TryGetValue(c, out var cc) || cc == null || !cc.IsDowned) return false;
            var me = Player.m_localPlayer;
            if (me == null) return false;
            return (c.transform.position - me.transform.position).sqrMagnitude <= DownedShowDistance * DownedShowDistance;
        }

        internal static bool IsAllowed(Character c)
        {
            // Non-companions and untamed creatures are never limited, and with both limits off
            // (max ≤ 0 and dist ≤ 0) every tame is allowed.
            if (c == null || !CompanionController.ByCharacter.TryGetValue(c, out var cc) || cc == null) return true;
            int max = Cfg.MaxTameHuds.Value;
            float dist = Cfg.TameHudDistance.Value;
            if (max <= 0 && dist <= 0f) return true;
            if (!c.IsTamed()) return true;
            var me = Player.m_localPlayer;
            if (me == null) return true;
            // Unscaled time keeps the 0.3 s refresh running whatever the time scale is.
            if (Time.unscaledTime >= _next) Recompute(max, dist);
            return Allowed.Contains(c);
        }

        private static void Recompute(int max, float dist)
        {
            _next = Time.unscaledTime + 0.3f;
            Vector3 mp = Player.m_localPlayer.transform.position;
            Tmp.Clear();
            var all = CompanionController.All;
            for (int i = 0; i < all.Count; i++)
            {
                var cc = all[i];
                if (cc == null || cc.Ch == null || !cc.Ch.IsTamed()) continue;
                // When ShowAllDownedTimers is on, downed tames are left out here; ForceShow
                // handles those within 60 units.
                if (Cfg.ShowAllDownedTimers.Value && cc.IsDowned) continue;
                float d = Vector3.Distance(mp, cc.transform.position);
                bool keep = Allowed.Contains(cc.Ch);
                // A tame already shown is kept until it is 4 units past the limit. Example: with
                // dist 30, a shown tame at 33 stays, while a new one at 33 is excluded.
                if (dist > 0f && d > (keep ? dist + 4f : dist)) continue;
                // A downed tame's distance counts half, so one at 40 ranks like a healthy tame at
                // 20.
                Tmp.Add(new Cand { C = cc.Ch, Score = d * (cc.IsDowned ? 0.5f : 1f), Keep = keep });
            }
            Tmp.Sort((x, y) => x.Score.CompareTo(y.Score));
            Allowed.Clear();
            int budget = max > 0 ? max : int.MaxValue;
            for (int i = 0; i < Tmp.Count; i++)
            {
                var c = Tmp[i];
                // Already-shown candidates may rank up to two places past the budget. Example:
                // with max 3, new candidates need rank 0–2 and kept ones rank 0–4, so at most five
                // bars are shown.
                bool take = c.Keep ? max <= 0 || i < budget + 2 : max <= 0 || i < budget;
                if (take) Allowed.Add(c.C);
            }
            Tmp.Clear();
        }
    }

    [HarmonyPatch]
    internal static class P_EnemyHud_TestShow
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.DeclaredMethod(typeof(EnemyHud), "TestShow");
        private static bool Prepare()
        {
            var mi = TargetMethod() as System.Reflection.MethodInfo;
            // The patch applies only when TestShow returns bool and takes a Character as its first
            // parameter.
            if (mi == null || mi.ReturnType != typeof(bool)) return false;
            var ps = mi.GetParameters();
            return ps.Length >= 1 && ps[0].ParameterType == typeof(Character);
        }

        private static void Postfix(Character __0, ref bool __result)
        {
            try
            {
                if (!Cfg.Enabled.Value) return;
                // ForceShow overrides the game's decision; otherwise the budget can only hide bars
                // the game would show, never add new ones.
                if (HudBudget.ForceShow(__0)) { __result = true; return; }
                if (__result && !HudBudget.IsAllowed(__0)) __result = false;
            }
            catch { }
        }
    }
}
