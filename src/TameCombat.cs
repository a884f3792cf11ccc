/*
 * Runs the combat behaviour of one tamed companion on top of the game's monster AI. FastTick,
 * every 0.25 s, picks a target when the companion has none, or switches to one the owner has just
 * flagged. ChooseTarget filters the target the base AI found and prefers to keep the current one.
 * Tick, each frame, re-checks the held target, measures progress toward it and drops it into a
 * timed blacklist with rising penalties when it cannot be reached. SurroundStep and HoldEngaged
 * steer the companion to a ring position (computed by ComputeSlot) among peers fighting the same
 * enemy. Static scratch lists are shared by every instance and cleared at each use.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Each check reads the owning controller _c for position, AI, abilities and leader; the state
    /// below belongs to that one companion.
    /// </summary>
    internal sealed class TameCombat
    {
        /// <summary>
        /// ProgressCheck reads this as a 2.5 s in-attack window; starting at -999 keeps that window
        /// closed until a time is stored here.
        /// </summary>
        internal float LastAttackStart = -999f;
        /// <summary>
        /// Refreshed whenever a target is held or engaged; Tick waits until 6 s have passed since
        /// this before clearing the alert state, and the -999 start lets that wait pass at once.
        /// </summary>
        internal float LastCombatTime = -999f;

        internal TameCombat(CompanionController c) { _c = c; }

        /// <summary>
        /// When this is false, ChooseTarget passes the base AI's choice through unchanged and the
        /// tick methods return early.
        /// </summary>
        private static bool On { get { return Cfg.Enabled.Value && Cfg.CombatAI.Value; } }

        /// <summary>
        /// An entry counts only until its expiry time; entries that have expired stay in the
        /// dictionary until PruneBlacklist removes them, but they already read as not blacklisted.
        /// </summary>
        internal bool Blacklisted(Character t)
        {
            if (t == null) return false;
            float until;
            return _blacklist.TryGetValue(t, out until) && Time.time < until;
        }

        /// <summary>
        /// Runs its checks in order; the first one that fails stores its reason in why and returns
        /// false. With acquire set, the leash shrinks to 85 % and a lava check is added, so a new
        /// target must sit well inside the leash while a held one is only dropped past the full
        /// leash. Example: with a leash of 40, a new target must be within 34 m of the leader, but
        /// a held target is kept out to 40 m.
        /// </summary>
        internal bool CanEngage(Character t, out string why, bool acquire = false)
        {
            why = null;
            // A character at zero health is treated like a dead one.
            if (t == null || t.IsDead() || t.GetHealth() <= 0f)
            {
                why = "tot/entfernt";
                return false;
            }
            if (t == _c.Ch)
            {
                why = "selbst";
                return false;
            }
            if (CompanionController.IsDownedTame(t))
            {
                why = "bewusstlos";
                return false;
            }

            Vector3 me = _c.transform.position;
            Vector3 tp = t.transform.position;
            float tr = AiAccess.Radius(t);

            // If the view range cannot be read or is zero, the range check is skipped. Otherwise
            // it allows 25 % beyond view plus the target's radius. Example: view 20 and radius 1
            // drop the target beyond 26 m.
            float view = 0f;
            try { view = _c.Ai.m_viewRange; } catch { }
            if (view > 0f && Vector3.Distance(me, tp) > view * 1.25f + tr) { why = "ausser Sichtweite"; return false; }

            // The leash is measured from the leader to the target, not from the companion, so the
            // companion is kept near its owner.
            Player leader = _c.LeaderId != 0L ? CompanionController.FindPlayer(_c.LeaderId) : null;
            if (leader != null && Vector3.Distance(leader.transform.position, tp) > Leash() * (acquire ? 0.85f : 1f))
            { why = WhyLeash; return false; }

            // Only for new targets, and only in the Ashlands: a deadly segment between companion
            // and target rules the target out.
            if (acquire && _c.InAshlands && Hazards.SegmentDeadly(me, tp)) { why = "hinter Lava"; return false; }

            // Melee walkers cannot hit high fliers. A target counts as airborne if it flies, or if
            // it can fly and is neither on the ground nor swimming. Such a target is refused when
            // it is higher above the companion than its height plus reach plus 0.3 m. Example:
            // height 2 and reach 1.5 refuse it when it is more than 3.8 m up.
            if (!_c.Ability.CanFly && !_c.Ability.Ranged)
            {
                bool airborne = false;
                try { airborne = t.IsFlying() || (!t.IsOnGround() && !t.IsSwimming() && t.m_flying); } catch { }
                float lift = tp.y - me.y;
                if (airborne && lift > _c.Ability.Height + CurrentReach() + 0.3f) { why = "fliegt ausser Reichweite"; return false; }
            }
            return true;
        }

        // Linecast gegen Tuer/Mauer, kein Mob-Treffer. Annahme bei Fehler.
        private bool LineOfSight(Character t)
        {
            try
            {
                // The ray runs from 80 % of the companion's height, clamped to 0.5–3 m, to the
                // middle of the target's height, clamped to 0.3–3 m.
                Vector3 from = _c.transform.position + Vector3.up * Mathf.Clamp(_c.Ability.Height * 0.8f, 0.5f, 3f);
                Vector3 to = t.transform.position + Vector3.up * Mathf.Clamp(AiAccess.Size(t).y * 0.5f, 0.3f, 3f);
                return !Physics.Linecast(from, to, Hazards.WallMask, QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
        }

        // Nur bei Auto-Ziel, nicht beim belegten Verteidigungsziel.
        private bool Reachable(Character t)
        {
            // Ranged or flying companions need only a clear line. Walkers need a navmesh path of
            // their own agent type.
            if (_c.Ability.Ranged || _c.Ability.CanFly) return LineOfSight(t);
            try
            {
                // If there is no pathfinding instance, the target is assumed reachable, so the
                // target is not dropped.
                if (Pathfinding.instance == null) return true;
                Vector3 dest = t.transform.position;
                Vector3 ground;
                // For a flying target the path is aimed at the ground below it, searched within 30
                // m down, because the navmesh cannot reach the air.
                if (t.IsFlying() && Hazards.GroundAt(dest, 0.5f, 30f, out ground)) dest = ground;
                return Pathfinding.instance.HavePath(_c.transform.position, dest, _c.Ai.m_pathAgentType);
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns the centre distance minus the target's radius, so large monsters count as close
        /// sooner. Example: 3 m apart with radius 1 gives 2. It can go negative when the two
        /// overlap.
        /// </summary>
        internal float AttackDist(Character t)
        {
            float r = 0.5f;
            try { r = t.GetRadius(); } catch { r = AiAccess.Radius(t); }
            return Vector3.Distance(t.transform.position, _c.transform.position) - r;
        }

        // Zuerst die Waffe des Begleiters, dann der Faehigkeitswert.
        internal float CurrentReach()
        {
            try
            {
                Humanoid h = _c.Ch as Humanoid;
                ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
                // A weapon range of 0.1 or less is treated as unset, and the ability reach is used
                // instead.
                if (weapon != null && weapon.m_shared != null && weapon.m_shared.m_aiAttackRange > 0.1f)
                    return weapon.m_shared.m_aiAttackRange;
            }
            catch { }
            return _c.Ability.Reach;
        }

        /// <summary>
        /// A config value of zero or less means no config limit. Either limit is then capped by the
        /// AI's alert range if that is positive. Example: config 50 and alert 30 give 30; with both
        /// unset the result is float.MaxValue.
        /// </summary>
        internal float Leash()
        {
            float leash = Cfg.CombatLeash.Value > 0f ? Cfg.CombatLeash.Value : float.MaxValue;
            try { if (_c.Ai.m_alertRange > 0f) leash = Mathf.Min(leash, _c.Ai.m_alertRange); } catch { }
            return leash;
        }

        /// <summary>
        /// The result is cached for 0.2 s. It is true while the leader used the call command within
        /// the last 4 s; during that time ChooseTarget yields no target and FastTick drops the
        /// current one.
        /// </summary>
        internal bool Called()
        {
            float now = Time.time;
            if (now < _calledCheck) return _called;
            _calledCheck = now + 0.2f;
            _called = false;
            long leaderUid = _c.LeaderId;
            if (leaderUid == 0L) return false;
            Player leader = CompanionController.FindPlayer(leaderUid);
            if (leader == null) return false;
            try { _called = CallCommand.RecentlyCalled(leader, CallCommand.DisengageSeconds); } catch { _called = false; }
            return _called;
        }

        /// <summary>
        /// found is the base AI's candidate; a null return clears the target. The current target is
        /// kept unless found is under half its distance and more than 6 m closer. Example: current
        /// at 20 m and found at 9 m gives 9 &lt; 10 and 11 &gt; 6, so it switches; found at 12 m
        /// keeps the current target.
        /// </summary>
        internal Character ChooseTarget(Character found)
        {
            if (!On) return found;
            if (Called()) return null;

            Character keep = _c.Ai.GetTargetCreature();
            string why;
            if (Cfg.TargetStickiness.Value && keep != null && keep != found && !Blacklisted(keep)
                && CanEngage(keep, out why, false) && BaseAI.IsEnemy(_c.Ch, keep))
            {
                if (found == null) return keep;
                Vector3 me = _c.transform.position;
                float dKeep = Vector3.Distance(me, keep.transform.position);
                float dFound = Vector3.Distance(me, found.transform.position);
                if (!(dFound < dKeep * 0.5f && dKeep - dFound > 6f)) return keep;
            }
            if (found == null) return null;
            // If the candidate fails the checks, a scan for another enemy follows instead of
            // leaving the companion idle. The held target is checked as held, up to the full leash.
            if (!Blacklisted(found) && CanEngage(found, out why, found != keep)) return found;
            return SearchAlternative(found);
        }

        /// <summary>
        /// Returns the nearest enemy within view range (30 m if unset) that passes the blacklist,
        /// CanEngage with acquire set, and line of sight. The distance test comes first and bestD
        /// shrinks with each hit, so the costlier checks run only for closer candidates.
        /// </summary>
        private Character SearchAlternative(Character skip)
        {
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return null;
            Vector3 p = _c.transform.position;
            float view = 30f;
            try { if (_c.Ai.m_viewRange > 0f) view = _c.Ai.m_viewRange; } catch { }
            Character best = null;
            float bestD = view;
            for (int i = 0; i < all.Count; i++)
            {
                Character x = all[i];
                if (x == null || x == skip || x == _c.Ch || x.IsDead()) continue;
                float d = Vector3.Distance(p, x.transform.position);
                if (d >= bestD) continue;
                string why;
                if (!BaseAI.IsEnemy(_c.Ch, x) || Blacklisted(x) || !CanEngage(x, out why, true)) continue;
                if (!LineOfSight(x)) continue;
                best = x;
                bestD = d;
            }
            return best;
        }

        // Wiederholt verworfenes Ziel bleibt laenger gesperrt.
        private void Drop(Character t, float seconds, string why)
        {
            if (t != null && seconds >= 8f)
            {
                int s;
                _strikes.TryGetValue(t, out s);
                _strikes[t] = s + 1;
                seconds = Mathf.Min(60f, seconds * (1 << Mathf.Min(s, 3)));
            }
            if (t != null) _blacklist[t] = Time.time + seconds;
            // Retargeting and logging happen only if the AI accepted the cleared target.
            if (AiAccess.SetTarget(_c.Ai, null))
            {
                AiAccess.RetargetSoon(_c.Ai);
                if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo("Ziel verworfen (" + why + "): " + _c.name + " -> " + (t != null ? t.name : "?"));
            }
            // Clearing _tgt makes the next Tick treat whatever the AI picks as a new target and
            // reset progress tracking.
            SlotActive = false;
            _tgt = null;
        }

        internal void Tick(float dt, bool following, Player leader)
        {
            float now = Time.time;
            // The blacklist is pruned at most every 5 s.
            if (now >= _nextPrune) PruneBlacklist(now);

            if (!On || _c.IsDowned)
            {
                SlotActive = false;
                Publish(null);
                return;
            }

            MonsterAI ai = _c.Ai;
            Character t = ai.GetTargetCreature();
            Vector3 pos = _c.transform.position;
            // Movement since the last tick feeds the crowd-blocking test in ProgressCheck.
            float moved = (pos - _lastPos).magnitude;
            _lastPos = pos;

            // A target change resets progress tracking. Losing a target, with none following it,
            // asks the AI to look for a new one soon.
            if (t != _tgt)
            {
                if (_tgt != null && t == null) AiAccess.RetargetSoon(ai);
                _tgt = t;
                _best = float.MaxValue;
                _noProgress = 0f;
                _blocked = 0f;
            }

            if (t != null)
            {
                LastCombatTime = now;
                string why;
                if (!CanEngage(t, out why, false))
                {
                    // A leash drop lasts only 3 s, so the target can be taken again once the owner
                    // comes closer; other failures block it for 8 s and count as a strike.
                    Drop(t, why == WhyLeash ? 3f : 8f, why);
                    t = null;
                }
                else
                {
                    ProgressCheck(t, dt, moved);
                }
            }

            // The alert state is cleared only while following, and only after 6 s with neither
            // combat nor a target switch.
            if (t == null && following && now - LastCombatTime > 6f && now - _lastSwitch > 6f)
            {
                try { if (ai.IsAlerted()) CompanionManager.SetAlerted(ai, false); } catch { }
            }

            // Publishes what the AI holds after any drop above, so the stored value matches the
            // final target.
            Publish(ai.GetTargetCreature());
        }

        private void ProgressCheck(Character t, float dt, float moved)
        {
            float now = Time.time;
            float d = AttackDist(t);
            float reach = CurrentReach();
            bool inAttack = now - LastAttackStart < 2.5f;
            try { inAttack |= _c.Ch.InAttack(); } catch { }

            // Progress means attacking, being within reach, or getting at least 0.4 m closer than
            // the best distance so far. Example: best 5 and now 4.7 is not progress unless reach
            // is 4.7 or more; otherwise the stall time grows.
            if (inAttack || d < _best - 0.4f || d <= reach)
            {
                _best = Mathf.Min(_best, d);
                _noProgress = 0f;
            }
            else _noProgress += dt;

            // Blocked means standing almost still, at under 0.5 m per tick, between 90 % of reach
            // and reach plus 3 m, while a peer fighting the same target touches the companion.
            // After 1 s of this, collisions with nearby peers are switched off; without a toucher
            // the counter drains again.
            if (Cfg.CrowdPassThrough.Value && !inAttack && d > reach * 0.9f && d < reach + 3f && moved < 0.5f)
            {
                CompanionController blocker = TouchingPeer(t);
                if (blocker != null) _blocked += dt; else _blocked = Mathf.Max(0f, _blocked - dt);
                if (_blocked >= 1f) UnblockAround(t);
            }
            else _blocked = Mathf.Max(0f, _blocked - dt);

            // If the navigator has reported an unsafe route for more than 1.5 s, the target is
            // dropped for 12 s.
            if (_c.Nav != null && _c.Nav.UnsafeFor > 1.5f)
            {
                Drop(t, 12f, "Weg nur durch Lava");
                return;
            }
            // The checks below run only after 4 s without progress.
            if (_noProgress < 4f) return;

            if (Hazards.IsHazard(t.transform.position, 0.5f, _c.InAshlands))
            {
                Drop(t, 10f, "steht in einer Gefahr");
            }
            else if (!Reachable(t))
            {
                Drop(t, 12f, "nicht erreichbar");
            }
            else
            {
                // A target that can still be reached keeps its place; resetting to 2 runs this
                // check again after 2 more stalled seconds instead of waiting 4.
                _noProgress = 2f;
                if (Cfg.CrowdPassThrough.Value) UnblockAround(t);
            }
        }

        // Nur direkt am Mob zaehlt, nicht die ganze Formation im Nahraum.
        private CompanionController TouchingPeer(Character t)
        {
            // Returns the first other companion fighting the same target whose horizontal gap is
            // less than 0.6 m beyond body contact.
            List<CompanionController> peers = Engagements.Of(t);
            Vector3 me = _c.transform.position;
            for (int i = 0; i < peers.Count; i++)
            {
                CompanionController o = peers[i];
                if (o == null || o == _c) continue;
                if (AiAccess.DistanceXZ(o.transform.position, me) < _c.BodyRadius + o.BodyRadius + 0.6f) return o;
            }
            return null;
        }

        private void UnblockAround(Character t)
        {
            // The 1.5 m margin is wider than the touch test, so neighbours about to collide are
            // also passed through for 4 s.
            List<CompanionController> peers = Engagements.Of(t);
            Vector3 me = _c.transform.position;
            for (int i = 0; i < peers.Count; i++)
            {
                CompanionController o = peers[i];
                if (o == null || o == _c) continue;
                if (AiAccess.DistanceXZ(o.transform.position, me) < _c.BodyRadius + o.BodyRadius + 1.5f)
                    _c.Coll.Ignore(o, 4f);
            }
        }

        internal void FastTick(float now)
        {
            // This runs at most every 0.25 s, and never while downed or under survival override.
            if (!On || _c.IsDowned || _c.SurvivalOverride) return;
            if (now < _nextAcquire) return;
            _nextAcquire = now + 0.25f;

            if (Called())
            {
                Character stale = _c.Ai.GetTargetCreature();
                if (stale != null) Drop(stale, 4f, "gerufen");
                return;
            }

            Character current = _c.Ai.GetTargetCreature();
            long leaderUid = _c.LeaderId;
            Player leader = leaderUid != 0L ? CompanionController.FindPlayer(leaderUid) : null;
            // The leader is ignored for assisting when dead, or when the companion is aboard or
            // has a rider; acquisition then uses the leash-limited search around the companion
            // itself.
            if (leader != null && (leader.IsDead() || _c.Aboard || _c.Tm.HaveRider())) leader = null;

            if (current == null)
            {
                Character threat = Acquire(leader);
                if (threat != null) Engage(threat, "Wache");
                return;
            }
            // Switching needs a leader, the assist option, and more than 2 s since the last
            // switch.
            if (leader == null || !Cfg.AssistOwner.Value) return;
            if (now - _lastSwitch <= 2f) return;

            Character spotted = Signals.Recent(leader, true, 3f);
            if (spotted == null || spotted == current) return;

            // A switch is skipped while the current target is within 6 m of the leader. Otherwise
            // the flagged enemy must be under 12 m away and less than 3 m farther than the current
            // one. Example: current at 8 m and flagged at 10 m does switch; flagged at 11 m does
            // not.
            Vector3 me = _c.transform.position;
            float dSpot = Vector3.Distance(me, spotted.transform.position);
            float dCur = Vector3.Distance(me, current.transform.position);
            bool needForOwner = Vector3.Distance(current.transform.position, leader.transform.position) < 6f;
            string why;
            if (needForOwner) return;
            if (dSpot >= 12f || dSpot >= dCur + 3f) return;       // eindeutig naeher
            if (Blacklisted(spotted) || !BaseAI.IsEnemy(_c.Ch, spotted) || !CanEngage(spotted, out why, true)) return;

            Engage(spotted, "schuetzt Besitzer");
        }

        /// <summary>
        /// Nothing changes unless the AI accepts the target. The switch time stored here gates the
        /// 2 s switch wait and the 6 s alert timeout.
        /// </summary>
        private void Engage(Character x, string why)
        {
            if (!AiAccess.SetTarget(_c.Ai, x)) return;
            CompanionManager.SetAlerted(_c.Ai, true);
            float now = Time.time;
            _lastSwitch = now;
            LastCombatTime = now;
            if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo("Ziel (" + why + "): " + _c.name + " -> " + x.name);
        }

        /// <summary>
        /// The lowest score wins, where the score is distance times a factor. The owner's two
        /// recent signals weigh 0.4 and 0.6, targets of same-owner peers within 30 m (900 is 30²)
        /// weigh 0.7, and the general scan uses ThreatFactor.
        /// </summary>
        private Character Acquire(Player leader)
        {
            Vector3 me = _c.transform.position;
            Character best = null;
            float bestScore = float.MaxValue;

            if (leader != null && Cfg.AssistOwner.Value)
            {
                // Nothing is picked while the companion is more than the leash plus 10 m from its
                // leader.
                if (Vector3.Distance(leader.transform.position, me) > Leash() + 10f) return null;

                Consider(Signals.Recent(leader, true, 8f), me, 0.4f, ref best, ref bestScore);
                Consider(Signals.Recent(leader, false, 8f), me, 0.6f, ref best, ref bestScore);
                long uid = _c.LeaderId;
                List<CompanionController> all = CompanionController.All;
                for (int i = 0; i < all.Count; i++)
                {
                    CompanionController o = all[i];
                    if (o == null || o == _c || o.LeaderId != uid) continue;
                    if ((o.transform.position - me).sqrMagnitude > 900f) continue;
                    Consider(o.EngagedTarget(), me, 0.7f, ref best, ref bestScore);
                }
            }

            float view = 30f;
            try { if (_c.Ai.m_viewRange > 0f) view = _c.Ai.m_viewRange; } catch { }
            // With a leader, only view range limits the scan, because CanEngage already applies
            // the leash from the leader. Without one, the leash around the companion itself caps
            // it.
            float anchor = leader != null ? float.MaxValue : Leash();
            float search = Mathf.Min(view, anchor);
            float searchSq = search * search;
            Vector3 eye = me + Vector3.up * Mathf.Clamp(_c.Ability.Height * 0.8f, 0.5f, 3f);
            Vector3 leaderEye = leader != null ? leader.transform.position + Vector3.up * 1.6f : eye;
            List<Character> characters = Character.GetAllCharacters();
            if (characters == null) return best;
            for (int i = 0; i < characters.Count; i++)
            {
                Character x = characters[i];
                // Keine Spieler als Ziel.
                if (x == null || x == _c.Ch || x.IsPlayer()) continue;
                float dSq = (x.transform.position - me).sqrMagnitude;
                if (dSq > searchSq) continue;
                float d = Mathf.Sqrt(dSq);
                // 0.4 is the smallest factor, so no candidate at this distance can win. Example: a
                // best score of 6 skips everything 15 m or farther.
                if (d * 0.4f >= bestScore) continue;
                if (x.IsDead() || !BaseAI.IsEnemy(_c.Ch, x)) continue;
                float cost = d * ThreatFactor(x, leader);
                if (cost >= bestScore) continue;
                string why;
                if (Blacklisted(x) || !CanEngage(x, out why, true)) continue;
                // The enemy is accepted if it can be seen from the companion's eye, or from 1.6 m
                // above the leader.
                if (!Visible(eye, x) && !(leader != null && Visible(leaderEye, x))) continue;
                best = x;
                bestScore = cost;
            }
            return best;
        }

        /// <summary>
        /// Returns 0.4 for an enemy attacking the leader, a tamed creature or a player, 0.6 for an
        /// alerted enemy with any target, and 1 otherwise, including on error.
        /// </summary>
        private static float ThreatFactor(Character x, Player leader)
        {
            try
            {
                BaseAI ai = x.GetBaseAI();
                if (ai == null) return 1f;
                MonsterAI m = ai as MonsterAI;
                Character tx = m != null ? m.GetTargetCreature() : null;
                if (tx != null && (tx == leader || tx.IsTamed() || tx.IsPlayer())) return 0.4f;
                if (ai.IsAlerted() && ai.HaveTarget()) return 0.6f;
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// This uses the same target height as LineOfSight, but from an eye point the caller
        /// chooses.
        /// </summary>
        private static bool Visible(Vector3 eye, Character x)
        {
            try
            {
                Vector3 to = x.transform.position + Vector3.up * Mathf.Clamp(AiAccess.Size(x).y * 0.5f, 0.3f, 3f);
                return !Physics.Linecast(eye, to, Hazards.WallMask, QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
        }

        /// <summary>
        /// Skipping x == best avoids testing the same signal twice. A candidate needs either a
        /// clear line or a path.
        /// </summary>
        private void Consider(Character x, Vector3 p, float factor, ref Character best, ref float bestScore)
        {
            if (x == null || x == best || x.IsDead()) return;
            float score = Vector3.Distance(p, x.transform.position) * factor;
            if (score >= bestScore) return;
            string why;
            if (Blacklisted(x) || !BaseAI.IsEnemy(_c.Ch, x) || !CanEngage(x, out why, true)) return;
            if (!LineOfSight(x) && !Reachable(x)) return;
            best = x;
            bestScore = score;
        }

        // Nur etwas, wenn das normale Heranfuehren fehlt oder festsitzt.
        internal bool SurroundStep(float dt)
        {
            if (!On || !Cfg.SurroundEnabled.Value || !AiAccess.CanMoveTo || _c.Calm) { SlotActive = false; return false; }
            Character t = _c.Ai.GetTargetCreature();
            if (t == null) { SlotActive = false; return false; }
            // While attacking or staggered, the window is marked as not fully steering, so the
            // stuck check below cannot fire.
            try { if (_c.Ch.InAttack() || _c.Ch.IsStaggering()) { _slotWindowAll = false; return false; } } catch { }

            // Erfolg oder Fehlschlag ohne Weghaltung pruefen, nicht bei jedem Slotwechsel.
            float now = Time.time;
            Vector3 me = _c.transform.position;
            // Every 0.75 s: if the companion steered toward a slot on every call in the window, at
            // least once, yet moved under 0.25 m, ring positioning pauses for 5 s.
            if (now >= _slotCheckAt)
            {
                bool stuck = _slotWindowAny && _slotWindowAll && AiAccess.DistanceXZ(me, _slotCheckPos) < 0.25f;
                _slotCheckAt = now + 0.75f;
                _slotCheckPos = me;
                _slotWindowAll = true;
                _slotWindowAny = false;
                if (stuck)
                {
                    _surroundOffUntil = now + 5f;
                    if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo("Kampfposition nicht erreichbar, Vanilla-Anlauf: " + _c.name);
                }
            }
            if (now < _surroundOffUntil) { SlotActive = false; _slotWindowAll = false; return false; }

            // The slot is recomputed when the target changes, and at most every 0.25 s.
            if (t != _slotTarget || now >= _slotNext)
            {
                _slotTarget = t;
                _slotNext = now + 0.25f;
                ComputeSlot(t);
            }
            bool working = false;
            if (SlotActive)
            {
                float d = AiAccess.DistanceXZ(me, Slot);
                if (d < 0.45f) SlotActive = false;
                else
                {
                    Navigator.Result r = _c.Nav.Steer(Slot, true, 0.35f, dt);
                    // With no path the slot is abandoned and ring positioning pauses for 3 s.
                    if (r == Navigator.Result.NoPath) { SlotActive = false; _surroundOffUntil = now + 3f; }
                    else if (r == Navigator.Result.Arrived) SlotActive = false;
                    else working = true;
                }
            }
            if (working) _slotWindowAny = true; else _slotWindowAll = false;
            return working;
        }

        // Übernimmt getroffene Begleiter, nicht FollowRegroupVP/Aufstellung.
        internal bool HoldEngaged(float dt)
        {
            if (!On || !AiAccess.CanMoveTo || _c.SurvivalOverride) return false;
            Character t = _c.Ai.GetTargetCreature();
            if (t == null || t.IsDead()) return false;
            Vector3 me = _c.transform.position;
            Vector3 tc = t.transform.position;
            float reach = CurrentReach();
            float d = AttackDist(t);
            Vector3 flat = tc - me; flat.y = 0f;
            // It keeps steering to an active slot first. Within 95 % of reach it stops and faces
            // the target. Otherwise it approaches along the line from target to companion.
            if (SlotActive && AiAccess.DistanceXZ(me, Slot) > 0.45f && _c.Nav.Steer(Slot, true, 0.35f, dt) == Navigator.Result.Moving)
                return true;
            if (d <= reach * 0.95f)
            {
                try { _c.Ai.StopMoving(); } catch { }
                if (flat.sqrMagnitude > 0.01f) _c.Ai.LookTowards(flat.normalized);
                return true;
            }
            float tr = 0.5f;
            try { tr = t.GetRadius(); } catch { }
            Vector3 away = flat.sqrMagnitude > 0.01f ? -flat.normalized : -_c.transform.forward;
            // Example: target radius 1, reach 2 and body 0.5 give 1 + max(1.4, 0.65) = 2.4 m from
            // the target's centre. The method returns false only when there is no path.
            Vector3 dest = tc + away * (tr + Mathf.Max(reach * 0.7f, _c.BodyRadius + 0.15f));
            return _c.Nav.Steer(dest, true, 0.3f, dt) != Navigator.Result.NoPath;
        }

        // Slot mit Ziel als Kreismitte; Slotzahl je Radius begrenzt.
        private void ComputeSlot(Character t)
        {
            SlotActive = false;
            // Ranged companions never take a slot, and a slot needs at least two companions on the
            // target.
            if (_c.Ability.Ranged) return;
            List<CompanionController> peers = Engagements.Of(t);
            if (peers.Count < 2) return;
            Vector3 tc = t.transform.position;
            Vector3 me = _c.transform.position;
            float tr = 0.5f;
            try { tr = t.GetRadius(); } catch { tr = AiAccess.Radius(t); }
            float myR = _c.BodyRadius;
            float reach = CurrentReach();
            // The base ring radius is the target's radius plus 70 % of reach, or body radius plus
            // 0.15, whichever is larger.
            float r0 = tr + Mathf.Max(reach * 0.7f, myR + 0.15f);
            float myD = AiAccess.DistanceXZ(me, tc);
            float toMe = Mathf.Atan2(me.z - tc.z, me.x - tc.x);

            Members.Clear();
            float annulus = 0f;
            bool anyBlocker = false;
            float blockerAng = 0f;
            for (int i = 0; i < peers.Count; i++)
            {
                CompanionController o = peers[i];
                if (o == null) continue;
                bool isSelf = o == _c;
                if (!isSelf && o.Ability.Ranged) continue;
                Vector3 op = o.transform.position;
                float d = AiAccess.DistanceXZ(op, tc);
                // Ranged peers, and peers farther than r0 plus their diameter plus 2.5 m, are left
                // out of the ring.
                if (!isSelf && d > r0 + 2f * o.BodyRadius + 2.5f) continue;
                float ang = Mathf.Atan2(op.z - tc.z, op.x - tc.x);
                Members.Add(new Member { Dist = d, Ang = ang, Key = o.StableKey, R = o.BodyRadius, Self = isSelf });
                // annulus sums the arc each member needs: its diameter plus 0.3 m.
                annulus += 2f * o.BodyRadius + 0.3f;
                if (isSelf) continue;
                // A peer blocks the companion if it is nearer the target (ties broken by the lower
                // StableKey), lies within r0 + 1, and its arc gap is under both body radii plus
                // 0.25. blockerAng keeps the angle of the blocker nearest in angle.
                float dAng = Mathf.Abs(Mathf.DeltaAngle(toMe * Mathf.Rad2Deg, ang * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                float arc = dAng * Mathf.Max(r0, Mathf.Min(myD, d));
                // Zwei Körper in gleichem Abstand brauchen sonst denselben Slot.
                bool closer = d < myD - 0.2f || (Mathf.Abs(d - myD) <= 0.2f && o.StableKey < _c.StableKey);
                if (closer && arc < myR + o.BodyRadius + 0.25f && d <= r0 + 1f)
                {
                    if (!anyBlocker || dAng < Mathf.Abs(Mathf.DeltaAngle(toMe * Mathf.Rad2Deg, blockerAng * Mathf.Rad2Deg)) * Mathf.Deg2Rad)
                        blockerAng = ang;
                    anyBlocker = true;
                }
            }
            // With no blocker the companion keeps its direct approach and gets no slot.
            if (!anyBlocker || Members.Count < 2) return;

            int n = Members.Count;
            Group.Clear(); Group.AddRange(Members);
            Group.Sort(ByAng);
            int start = 0;
            float biggestGap = -1f;
            // Finds the largest angular gap between sorted members. Ranks then start just after
            // that gap, so the order runs along the occupied arc without wrapping across the open
            // side.
            for (int i = 0; i < n; i++)
            {
                float gap = i == n - 1 ? (Group[0].Ang + Mathf.PI * 2f) - Group[i].Ang : Group[i + 1].Ang - Group[i].Ang;
                if (gap > biggestGap) { biggestGap = gap; start = (i + 1) % n; }
            }

            // step is the angular spacing. It is at least the mean arc per member over r0 (at most
            // π), otherwise 2π/n scaled by the target's radius relative to the companion's
            // diameter, clamped to 0.35–1, and never more than 2π/n. Example: n = 3, tr = 0.5, myR
            // = 0.5 and r0 = 1.5 give a minRing of 0.87 and a step of 1.05.
            float sweep = annulus / n;
            float minRing = Mathf.Min(Mathf.PI, sweep / Mathf.Max(0.5f, r0));
            float crowd = Mathf.Clamp(tr / (2f * myR), 0.35f, 1f);
            float step = Mathf.Max(minRing, Mathf.PI * 2f / n * crowd);
            if (step * n > Mathf.PI * 2f) step = Mathf.PI * 2f / n;

            float sx = 0f, sy = 0f;
            float marker = 0f;
            int selfRank = 0;
            for (int i = 0; i < n; i++)
            {
                Member m = Group[(start + i) % n];
                float al = m.Ang;
                // Unwraps the angles so they increase from the start member onward.
                if (i > 0) while (al < marker) al += Mathf.PI * 2f;
                marker = al;
                if (m.Self) selfRank = i;
                // The circular mean of each angle minus rank × step is the rotation of an evenly
                // spaced fan that best fits the current positions. The companion's own slot is
                // that rotation plus its rank × step.
                float k = al - i * step;
                sx += Mathf.Cos(k); sy += Mathf.Sin(k);
            }
            float slotAng = Mathf.Atan2(sy, sx) + selfRank * step;
            float offset = Mathf.DeltaAngle(toMe * Mathf.Rad2Deg, slotAng * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            // If the slot is less than 0.6 m of arc away, the companion is pushed to the side away
            // from the blocker, by at least minRing or its diameter plus 0.3 over r0.
            if (Mathf.Abs(offset) * r0 < 0.6f)
            {
                float side = Mathf.DeltaAngle(blockerAng * Mathf.Rad2Deg, toMe * Mathf.Rad2Deg) >= 0f ? 1f : -1f;
                offset = side * Mathf.Max(minRing, (myR * 2f + 0.3f) / Mathf.Max(0.5f, r0));
            }

            // The move is limited to 1 rad per recompute. Large moves use an outer ring, one
            // diameter plus 0.3 m wider, so the path goes around neighbours.
            float clampedOffset = Mathf.Clamp(offset, -1f, 1f);
            float radius = Mathf.Abs(offset) > 1.5f * minRing ? r0 + 2f * myR + 0.3f : r0;
            Vector3 chosen;
            // It tries the offset, then its mirror, then half the offset on the base ring; if none
            // is valid, no slot is set.
            if (!ValidSlot(tc, toMe + clampedOffset, radius, out chosen)
                && !ValidSlot(tc, toMe - clampedOffset, radius, out chosen)
                && !ValidSlot(tc, toMe + clampedOffset * 0.5f, r0, out chosen)) return;
            Slot = chosen;
            SlotActive = true;
        }

        private bool ValidSlot(Vector3 tc, float ang, float r, out Vector3 slot)
        {
            // A valid slot needs ground near the point at the target's height, no hazard within
            // the body margin, and no wall between target and slot. The returned slot is the
            // ground point.
            Vector3 want = tc + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
            slot = want;
            Vector3 ground;
            if (!Hazards.GroundAt(new Vector3(want.x, tc.y, want.z), 2f, 4f, out ground)) return false;
            if (Hazards.IsHazard(ground, _c.BodyRadius * 0.8f + 0.3f, _c.InAshlands)) return false;
            if (Physics.Linecast(tc + Vector3.up, ground + Vector3.up * 0.8f, Hazards.WallMask, QueryTriggerInteraction.Ignore)) return false;
            slot = ground;
            return true;
        }

        // ZDO beim Zielwechsel, nicht je Frame.
        private void Publish(Character t)
        {
            // _publishedAny makes the first call write even when the id is None, and later calls
            // write only when the id changes.
            ZDO z = _c.Nv != null && _c.Nv.IsValid() ? _c.Nv.GetZDO() : null;
            if (z == null) return;
            ZDOID id = t != null ? AiAccess.IdOf(t) : ZDOID.None;
            if (_publishedAny && id == _published) return;
            _published = id;
            _publishedAny = true;
            z.Set(K_Target, id);
        }

        private void PruneBlacklist(float now)
        {
            // Strikes are removed only for dead or null characters, so penalties outlast blacklist
            // expiry. Keys are collected first because a dictionary cannot be changed while it is
            // enumerated.
            _nextPrune = now + 5f;
            if (_strikes.Count > 0)
            {
                TmpChars.Clear();
                foreach (KeyValuePair<Character, int> kv in _strikes)
                    if (kv.Key == null || kv.Key.IsDead()) TmpChars.Add(kv.Key);
                foreach (Character x in TmpChars) _strikes.Remove(x);
                TmpChars.Clear();
            }
            if (_blacklist.Count == 0) return;
            TmpChars.Clear();
            foreach (KeyValuePair<Character, float> e in _blacklist)
                if (e.Key == null || now >= e.Value) TmpChars.Add(e.Key);
            foreach (Character c in TmpChars) _blacklist.Remove(c);
            TmpChars.Clear();
        }

        /// <summary>
        /// Clears slot and progress state only; the blacklist, strikes and published id remain.
        /// </summary>
        internal void Reset()
        {
            SlotActive = false;
            _slotTarget = null;
            _tgt = null;
            _noProgress = 0f;
            _blocked = 0f;
        }

        private readonly CompanionController _c;
        /// <summary>
        /// _tgt is the target seen last tick. _best is the closest AttackDist reached toward it.
        /// _noProgress and _blocked are seconds without progress and seconds blocked.
        /// </summary>
        private Character _tgt;
        private float _best;
        private float _noProgress;
        private Vector3 _lastPos;
        private float _blocked;
        /// <summary>
        /// Maps each blocked character to the Time.time at which its block ends.
        /// </summary>
        private readonly Dictionary<Character, float> _blacklist = new Dictionary<Character, float>();
        private float _nextPrune;
        private ZDOID _published = ZDOID.None;
        private bool _publishedAny;

        /// <summary>
        /// Read and written from outside as well; HoldEngaged keeps steering to Slot while this is
        /// set.
        /// </summary>
        internal bool SlotActive;
        internal Vector3 Slot;
        private float _slotNext;
        private Character _slotTarget;
        private float _surroundOffUntil;
        private float _slotCheckAt;
        private Vector3 _slotCheckPos;
        /// <summary>
        /// _slotWindowAll stays true only if every call in the current 0.75 s window steered;
        /// _slotWindowAny turns true if any did.
        /// </summary>
        private bool _slotWindowAll;
        private bool _slotWindowAny;

        private static readonly List<Character> TmpChars = new List<Character>();

        /// <summary>
        /// The ZDO key under which Publish stores the target id.
        /// </summary>
        internal const string K_Target = "TC_Tgt";

        /// <summary>
        /// Tick compares why against this to give leash drops the short 3 s block.
        /// </summary>
        private const string WhyLeash = "zu weit vom Besitzer";
        private bool _called;
        private float _calledCheck = -99f;
        private float _nextAcquire;
        private readonly Dictionary<Character, int> _strikes = new Dictionary<Character, int>();
        private float _lastSwitch = -99f;

        private struct Member { public float Dist, Ang; public long Key; public float R; public bool Self; }
        private static readonly List<Member> Members = new List<Member>();
        private static readonly List<Member> Group = new List<Member>();
        /// <summary>
        /// Sorts by angle, with ties broken by StableKey, so each companion ranks members in the
        /// same order.
        /// </summary>
        private static readonly Comparison<Member> ByAng = delegate(Member a, Member b)
        {
            int c = a.Ang.CompareTo(b.Ang);
            return c != 0 ? c : a.Key.CompareTo(b.Key);
        };
    }
}
