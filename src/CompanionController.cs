/*
 * Drives one tamed creature as a companion. Each creature carries one instance that registers RPCs
 * on every client, while follow, rescue, hazard, knockout and regeneration logic runs only on the
 * owner of its network object. Update gathers frame time into half-second ticks that run the
 * knockout countdown, regeneration, FollowAndTeleport and combat. FollowStep, HoldFollow and
 * AfterAiUpdate are internal hooks that steer the AI directly. Shared state lives in the object's
 * ZDO under the TC_ keys (leader id, knockout time and stamps, experience, level, recall flag), so
 * every client reads the same values. Nothing runs until TryInit finds a valid network view and
 * adds the controller to the static indexes, which OnDestroy removes it from again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TameCompanions
{
    // Laeuft auf JEDEM Client (RPCs muessen ankommen), Nutzerlogik nur beim Owner.
    internal class CompanionController : MonoBehaviour
    {
        /// <summary>
        /// ZDO key names. The string setters and the hashed getters (H_Leader, H_DownLeft) use the
        /// same names, so both address the same entry.
        /// </summary>
        internal const string K_Leader = "TC_Leader";
        /// <summary>
        /// Seconds of knockout left. Any value above zero means downed, see IsDowned.
        /// </summary>
        internal const string K_DownLeft = "TC_DownLeft";
        /// <summary>
        /// Network time in milliseconds when DownLeft was last reduced; TickDowned subtracts the
        /// span since this stamp and then rewrites it.
        /// </summary>
        internal const string K_DownStamp = "TC_DownStamp";
        /// <summary>
        /// Accumulated experience total that RPC_AddXp compares against the star thresholds.
        /// </summary>
        internal const string K_Xp = "TC_Xp";
        /// <summary>
        /// Character level to show (stars + 1); 0 means no level has been stored, and
        /// SyncLevelVisual then leaves the level alone.
        /// </summary>
        internal const string K_Level = "TC_Level";
        /// <summary>
        /// Recall flag; FollowAndTeleport clears it after waiting for the area and teleports the
        /// creature behind the leader.
        /// </summary>
        internal const string K_Snap = "TC_Snap";
        /// <summary>
        /// Network time in milliseconds of the last recovery; ActionLocked and RecoverProtected
        /// measure their windows from it, and 0 means never recovered.
        /// </summary>
        internal const string K_RecStamp = "TC_RecStamp";
        /// <summary>
        /// Every initialized controller. Entries are added in TryInit and removed in OnDestroy, and
        /// neighbour loops such as GhostAfterTeleport, UnblockNeighbours and BlockedBySettled scan
        /// it.
        /// </summary>
        internal static readonly List<CompanionController> All = new List<CompanionController>();
        /// <summary>
        /// Lookups from the Character or the AI component to its controller, filled in TryInit so
        /// that only initialized controllers are found.
        /// </summary>
        internal static readonly Dictionary<Character, CompanionController> ByCharacter = new Dictionary<Character, CompanionController>();
        internal static readonly Dictionary<BaseAI, CompanionController> ByAi = new Dictionary<BaseAI, CompanionController>();
        internal static readonly int H_Leader = K_Leader.GetStableHashCode();
        private static readonly int H_DownLeft = K_DownLeft.GetStableHashCode();
        /// <summary>
        /// Key holding the leader's player name, written by SetFollow next to the numeric leader
        /// id.
        /// </summary>
        private static readonly int H_VanillaFollow = "follow".GetStableHashCode();
        private static readonly int H_Sleeping = "sleeping".GetStableHashCode();

        internal ZNetView Nv;
        internal Character Ch;
        internal MonsterAI Ai;
        internal Tameable Tm;
        /// <summary>
        /// Whether the creature stands on the leader's ship; recomputed every owner tick while the
        /// leader is on a ship, and false otherwise.
        /// </summary>
        internal bool Aboard;
        internal float LastToggle = -999f;
        /// <summary>
        /// Hysteresis latch shared by FollowStep and HoldFollow: once set, the creature stands
        /// still until the distance grows past the resume threshold.
        /// </summary>
        private bool _holding;
        /// <summary>
        /// Earliest time of the next boarding teleport, spaced 3 s apart.
        /// </summary>
        private float _nextBoard;
        /// <summary>
        /// Local end of the post-recovery action lock, extended by Recover and Help on top of the
        /// ZDO-based window.
        /// </summary>
        private float _lockUntil;
        /// <summary>
        /// Reflection handles may be null; every use checks for null and catches exceptions.
        /// </summary>
        private static readonly MethodInfo IsHungryMethod = AccessTools.Method(typeof(Tameable), "IsHungry");
        private static readonly MethodInfo WakeupMethod = AccessTools.Method(typeof(MonsterAI), "Wakeup");
        private static readonly FieldInfo SleepingField = AccessTools.Field(typeof(MonsterAI), "m_sleeping");
        /// <summary>
        /// Accessors for Character fields; FieldRefOrNull yields null when a field is missing, and
        /// the readers then fall back to neutral values.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef = FieldRefOrNull<Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, bool> IsDeadRef = FieldRefOrNull<bool>("m_isDead");
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitudeRef = FieldRefOrNull<float>("m_maxAirAltitude");
        /// <summary>
        /// Angles in degrees tried in Settle when the straight ring goal cannot be resolved,
        /// alternating sides and widening.
        /// </summary>
        private static readonly float[] SettleTurns = new float[] { 25f, -25f, 50f, -50f, 75f, -75f };
        /// <summary>
        /// Hit type names that OnHit treats as environment damage; hits of other types are ignored
        /// there.
        /// </summary>
        private static readonly HashSet<string> EnvHitTypes = new HashSet<string> { "Burning", "Poisoned", "Smoke", "CinderFire", "AshlandsOcean", "Water", "Undefined" };
        /// <summary>
        /// Extra radius added per search ring in PlanEscape; the search stops at the first ring
        /// that yields a usable point.
        /// </summary>
        private static readonly float[] EscapeRings = new float[] { 0f, 1.5f, 3f };

        /// <summary>
        /// Reads the ZDO, so owner and non-owner clients agree on the knockout.
        /// </summary>
        internal bool IsDowned { get { return DownLeft > 0f; } }

        private Rigidbody _rb;
        private Animator _anim;
        private ZSyncAnimation _zanim;
        /// <summary>
        /// Tick accumulator, started at a random offset so that many companions do not all tick in
        /// the same frame.
        /// </summary>
        private float _acc;
        /// <summary>
        /// Health seen at the end of the last owner tick; a drop below it marks the time of the
        /// last damage.
        /// </summary>
        private float _lastHp;
        private float _lastDamageTime = -999f;
        /// <summary>
        /// True only while SetAiActive(false) has switched the AI off; TickDowned wakes the
        /// creature when no knockout time is left but this is still set.
        /// </summary>
        private bool _aiOffByUs;
        private bool _errLogged;
        private bool _inited;
        private PassThrough _pass;
        private bool _ptErr;
        /// <summary>
        /// Time of the last recovery, used to log the first movement afterwards; -1 means no
        /// measurement is pending.
        /// </summary>
        private float _recoverAt = -1f;
        private int _snapWait;     // Snap abwarten, bis das Areal am Zielort geladen ist
        /// <summary>
        /// Retries in TeleportBehind while the area at the leader is not ready; after 6 retries the
        /// teleport goes ahead anyway.
        /// </summary>
        private int _areaWait;
        private Vector3 _lastPos;
        /// <summary>
        /// Seconds without progress toward the leader, and the escalation stage reached (0 none, 1
        /// soft reset, 2 hard reset).
        /// </summary>
        private float _stuckTime;
        private int _stuckStage;
        private float _butcherUntil;
        /// <summary>
        /// End of the 20 s window after recovery in which OwnerTick keeps checking for a leftover
        /// lying pose.
        /// </summary>
        private float _recoverCheckUntil;
        /// <summary>
        /// End of the 4 s window after recovery in which LateUpdate keeps forcing the AI and
        /// animator awake.
        /// </summary>
        private float _standUntil;
        /// <summary>
        /// Gate for the per-frame knockout check; as a struct field it starts at zero and is
        /// updated in place.
        /// </summary>
        private Throttle _downedTick;
        private Vector3 _recoverPos;
        private bool _rebindDone;
        private bool _visualDown;
        /// <summary>
        /// Next time for CheckHazard, started at a random offset; setting it to 0 forces a check on
        /// the next AfterAiUpdate.
        /// </summary>
        private float _hazNext;
        /// <summary>
        /// Active escape: target point and deadline. While this is set, combat is skipped and
        /// AfterAiUpdate only moves toward the target.
        /// </summary>
        private bool _escaping;
        private Vector3 _escapeTo;
        private float _escapeUntil;
        /// <summary>
        /// Look-ahead steering: next check time, end of the current detour, its direction, whether
        /// every direction was blocked, and the side last used (+1 or -1).
        /// </summary>
        private float _steerNext;
        private float _steerUntil;
        private Vector3 _steerDir;
        private bool _steerBlocked;
        private int _steerSide = 1;
        /// <summary>
        /// Next biome check and its cached result; hazard checks pass this result on as the
        /// ash-lands flag.
        /// </summary>
        private float _biomeNext;
        private bool _ashlands;
        /// <summary>
        /// Count of blocked look-ahead results within a 4 s window; more than 3 outside deadly
        /// ground make LookAhead give up the detour.
        /// </summary>
        private int _blockCount;
        private float _blockWindow = -99f;
        /// <summary>
        /// Consecutive escapes that ended while still standing in a hazard; the third one triggers
        /// a teleport in EndEscape.
        /// </summary>
        private int _escapeFails;
        private float _lastEscape = -99f;
        private float _lastEnvMark = -99f;
        private float _lastCreatureHit = -99f;
        /// <summary>
        /// Last time a hold path stopped the creature; WaitingByChoice is true for 0.75 s after it.
        /// </summary>
        private float _holdStamp = -999f;
        /// <summary>
        /// Cached body radius; negative until BodyRadius first measures the collider.
        /// </summary>
        private float _radius = -1f;
        /// <summary>
        /// Per-name cache of animator parameter lookups, including names that were not found.
        /// </summary>
        private readonly Dictionary<string, bool> _paramCache = new Dictionary<string, bool>();
        // Zustandsautomat: das Tier waehlt eine feste Haltung
        internal enum TameState : int
        {
            /// <summary>
            /// Stance reported by SetState; Downed, Aboard, Ridden and Escape override the follow
            /// and combat states.
            /// </summary>
            Stay, Wait, Follow, CatchUp, Hold, Return, Escape, Engage,
            Reposition, Attack, Downed, Aboard, Ridden
        }

        private TameState _state = TameState.Stay;
        internal TameState State { get { return _state; } }
        /// <summary>
        /// True for 4 s after SetState detects rapid switching into Reposition or Escape.
        /// </summary>
        internal bool Calm { get { return Time.time < _calmUntil; } }

        /// <summary>
        /// Counts entries into Reposition or Escape within a 6 s window. If the window started at
        /// t=0, the ninth entry before t=6 makes the counter 9, which is more than 8, so Calm runs
        /// until t+4. An entry more than 6 s after the window start restarts the count at 1.
        /// </summary>
        private void SetState(TameState s)
        {
            // Repeating the current state neither counts as a switch nor logs.
            if (s == _state) return;
            float now = Time.time;
            if (s == TameState.Reposition || s == TameState.Escape)
            {
                if (now - _switchWindow > 6f) { _switchWindow = now; _switches = 0; }
                if (++_switches > 8 && !Calm)
                {
                    _calmUntil = now + 4f;
                    if (Cfg.DebugLog.Value) Dbg("Zustands-Schleife erkannt, " + name + " greift 4 s lang ohne Umpositionieren an (" + _state + " <-> " + s + ")");
                }
            }
            if (Cfg.DebugLog.Value && Cfg.DebugStates.Value) Dbg("Zustand " + name + ": " + _state + " -> " + s);
            _state = s;
        }

        /// <summary>
        /// Resolved once on first access and then reused.
        /// </summary>
        internal TameAbility Ability { get { return _ability ?? (_ability = TameAbility.Of(Ch)); } }
        internal bool InAshlands { get { return _ashlands; } }
        /// <summary>
        /// Exposes whether an escape is running, during which OwnerTick skips combat.
        /// </summary>
        internal bool SurvivalOverride { get { return _escaping; } }

        internal TameCombat Combat;
        internal TameCollision Coll;
        internal Navigator Nav;
        private TameAbility _ability;
        /// <summary>
        /// Per-creature key from the ZDO, cached once it is non-zero; Settle uses its low bits to
        /// pick a spreading direction.
        /// </summary>
        private long _stableKey;
        internal long StableKey
        {
            get
            {
                if (_stableKey == 0) _stableKey = AiAccess.ZdoKey(Nv);
                return _stableKey;
            }
        }

        /// <summary>
        /// Last resolved formation slot on the ground and whether it is valid; _slotDist (back +
        /// |side|) widens the resume and catch-up distances.
        /// </summary>
        private Vector3 _slot;
        private bool _slotOk;
        private Vector3 _slotLeaderPos;
        private float _slotDist;
        /// <summary>
        /// Layer mask for building pieces, looked up once on first use.
        /// </summary>
        private static int _pieceMask = -1;
        // das Folgeziel wird nur beim Wechsel als Spieler aufgeloest (nicht jeden Tick)
        private GameObject _ftGo;
        /// <summary>
        /// Player resolved from the follow target, refreshed only when the target object changes.
        /// </summary>
        private Player _ftPlayer;
        /// <summary>
        /// Set by FollowStep when the creature is far behind; UpdateState reports CatchUp from it.
        /// </summary>
        private bool _catchUp;
        /// <summary>
        /// Slot distance at which the creature last stopped, used as the base of the release
        /// threshold.
        /// </summary>
        private float _arriveDist;
        /// <summary>
        /// Whether FollowStep currently runs instead of walking; it changes at most once per second
        /// (see _runSince).
        /// </summary>
        private bool _followRun;
        /// <summary>
        /// Time of the last UpdateSlot; -99 forces a recompute on the next CurrentSlot.
        /// </summary>
        private float _slotAt = -99f;
        /// <summary>
        /// Slot data from Formation.Offset: the leader heading and the back and side offsets, plus
        /// the slot's ground height relative to the leader.
        /// </summary>
        private Vector3 _slotHeading = Vector3.forward;
        private float _slotBack, _slotSide, _slotDy;
        // feste Folge-Haltung, damit das Tier nicht vor/zurueck laeuft
        private bool _settled;
        /// <summary>
        /// Settle state: settled flag, blocked-check throttle, resolved and raw ring goal with its
        /// time and validity, and a window during which Settle yields to the formation.
        /// </summary>
        private float _settleCheckAt;
        private bool _settleBlocked;
        private Vector3 _settleGoal;
        private Vector3 _settleGoalRaw;
        private float _settleGoalAt = -99f;
        private bool _settleGoalOk;
        private float _settleFallbackUntil;
        /// <summary>
        /// Time of the last FollowStep call; UpdateState reports Wait once it is more than 0.6 s
        /// old.
        /// </summary>
        private float _followStamp = -99f;
        /// <summary>
        /// Time of the last run/walk change, enforcing at least 1 s between changes.
        /// </summary>
        private float _runSince = -99f;
        /// <summary>
        /// Cached combat target for non-owner clients, resolved from the ZDO id and refreshed on a
        /// change or after 2 s.
        /// </summary>
        private ZDOID _engId = ZDOID.None;
        private float _engAt = -99f;
        private Character _engChar;

        internal bool Settled { get { return _settled; } }
        /// <summary>
        /// Switch counter and window start used by SetState's loop detection, and the end time of
        /// Calm.
        /// </summary>
        private int _switches;
        private float _switchWindow;
        private float _calmUntil;
        /// <summary>
        /// Leader id cached for the frame number in _leaderFrame.
        /// </summary>
        private long _leaderCache;
        /// <summary>
        /// Set once the lava avoidance flags have been written to the AI, so SetLavaFlags runs at
        /// most once.
        /// </summary>
        private bool _lavaFlags;

        /// <summary>
        /// Checks that the field exists before building the accessor, and returns null on any
        /// failure so callers can test for null and skip the access.
        /// </summary>
        private static AccessTools.FieldRef<Character, F> FieldRefOrNull<F>(string field)
        {
            try { return AccessTools.Field(typeof(Character), field) != null ? AccessTools.FieldRefAccess<Character, F>(field) : null; }
            catch { return null; }
        }
        /// <summary>
        /// Zero when the accessor is missing or fails; LookAhead treats a near-zero direction as
        /// standing still.
        /// </summary>
        private Vector3 MoveDir
        {
            get { try { return MoveDirRef != null ? MoveDirRef(Ch) : Vector3.zero; } catch { return Vector3.zero; } }
        }

        /// <summary>
        /// False for null, untamed creatures and creatures without an initialized controller.
        /// </summary>
        internal static bool IsDownedTame(Character c)
        {
            if (c == null || !c.IsTamed()) return false;
            CompanionController cc;
            return ByCharacter.TryGetValue(c, out cc) && cc != null && cc.IsDowned;
        }

        /// <summary>
        /// Components are gathered first; if a required one is missing the behaviour disables
        /// itself so that Update never runs. The helpers are built before TryInit, so they exist
        /// even while init is still pending.
        /// </summary>
        private void Awake()
        {
            Nv = GetComponent<ZNetView>();
            Ch = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();
            Tm = GetComponent<Tameable>();
            _rb = GetComponent<Rigidbody>();
            _zanim = GetComponent<ZSyncAnimation>();
            _anim = GetComponentInChildren<Animator>();
            _acc = Random.Range(0f, 0.5f);
            _hazNext = Random.Range(0f, 0.25f);
            if (Nv == null || Ch == null || Ai == null || Tm == null)
            {
                enabled = false;
                return;
            }
            Combat = new TameCombat(this);
            Coll = new TameCollision(this);
            Nav = new Navigator(this);
            // This can fail while the network view is not yet valid; Update retries each frame.
            TryInit();
        }

        /// <summary>
        /// Runs once per instance after the view becomes valid, registering the RPC handlers before
        /// the controller is published in the shared indexes.
        /// </summary>
        private void TryInit()
        {
            if (_inited || Nv == null) return;
            if (!Nv.IsValid()) return;
            _inited = true;
            Nv.Register<float>("TC_AddXp", RPC_AddXp);
            Nv.Register<float>("TC_Help", RPC_Help);
            Nv.Register("TC_Butcher", RPC_Butcher);
            All.Add(this);
            ByCharacter[Ch] = this;   // nur nach Registrierung
            ByAi[Ai] = this;
            // Seeds the health baseline so that the first owner tick does not register damage.
            try { _lastHp = Ch.GetHealth(); } catch { }
            _lastPos = transform.position;
        }

        /// <summary>
        /// Releases collision ignores first. The (object) casts compare references, so the map
        /// entries are removed even if the components already count as destroyed under Unity's null
        /// rules.
        /// </summary>
        private void OnDestroy()
        {
            try { if (Coll != null) Coll.ReleaseAll(true); } catch { }
            All.Remove(this);
            if ((object)Ch != null) ByCharacter.Remove(Ch);
            if ((object)Ai != null) ByAi.Remove(Ai);
        }

        /// <summary>
        /// Per frame: the knockout visual and an early knockout end on every client; every 0.5 s
        /// the level visual, passers-by and collision on every client; then the owner-only tick.
        /// </summary>
        private void Update()
        {
            if (!_inited)
            {
                TryInit();
                if (!_inited) return;
            }
            if (Nv == null || !Nv.IsValid()) return;

            bool tamed = Ch.IsTamed();
            // Also runs on untamed creatures whose down visual is still set, so that visual is
            // cleared.
            if (tamed || _visualDown) ApplyDownVisual(tamed && IsDowned);
            // Bewusstlosigkeit auch zwischen den 0.5-s-Ticks rechtzeitig beenden
            if (tamed && _downedTick.Check(Time.deltaTime) && Cfg.Enabled.Value && Nv.IsOwner() && IsDowned && DownedWillEnd())
                try { if (ZNet.instance != null) TickDowned(0f); } catch { }

            // Long frames are capped: an accumulated 3 s counts as 1 s for regeneration and the
            // timers.
            _acc += Time.deltaTime;
            if (_acc < 0.5f) return;
            float dt = Mathf.Min(_acc, 1f);
            _acc = 0f;

            // Keeps the displayed level in line with the stored level on every client.
            if (tamed) SyncLevelVisual();

            // Passanten im 0.5-s-Takt
            try { if (_pass != null || (Cfg.Enabled.Value && tamed)) { if (_pass == null) _pass = new PassThrough(this); _pass.Tick(dt); } }
            catch (Exception e) { if (!_ptErr) { _ptErr = true; TameCompanionsPlugin.Log.LogWarning("PassThrough: " + e); } }

            // Ticks on every client and is told whether owner logic is active.
            try { if (Coll != null) Coll.Tick(Cfg.Enabled.Value && tamed && Nv.IsOwner()); } catch { }

            if (!Cfg.Enabled.Value || !tamed || !Nv.IsOwner()) return;
            // Only the first exception is logged, so a repeating fault does not flood the log.
            try { OwnerTick(dt); }
            catch (Exception e)
            {
                if (!_errLogged) { _errLogged = true; TameCompanionsPlugin.Log.LogWarning("Controller-Fehler: " + e); }
            }
        }

        /// <summary>
        /// Order matters: a knockout returns early before anything else; then the AI is re-enabled,
        /// a stale dead flag and leftover lying pose are cleared, damage is tracked, health
        /// regenerates, follow and teleport run, and finally combat.
        /// </summary>
        private void OwnerTick(float dt)
        {
            if (ZNet.instance == null) return;

            if (TickDowned(dt))
            {
                SetState(TameState.Downed);
                return;
            }
            // A tick that gets past the knockout means the creature is up, so the AI comes back on
            // here even if something else switched it off.
            if (!Ai.enabled) Ai.enabled = true;
            _aiOffByUs = false;
            // Tot-Markierung bei lebendem Tier entfernen
            if (IsDeadFlagSet(Ch) && Ch.GetHealth() > 0f) { if (Cfg.DebugLog.Value) Dbg("Tot-Markierung bei lebendem Tier entfernt: " + name); ClearDeadFlag(Ch); }

            // nach der Erholung einen Rest-Knockdown bereinigen
            if (Time.time < _recoverCheckUntil)
            {
                try
                {
                    if (IsStillLying())
                    {
                        if (Cfg.DebugLog.Value) Dbg("Rest-Knockdown nach Erholung bereinigt: " + name + " | " + DumpState());
                        _visualDown = false;
                        ForceAwake();
                        SetSleepAnim(false);
                        if (!_rebindDone) { _rebindDone = true; ResetAnimator(); }
                    }
                } catch { }
            }

            float hp = Ch.GetHealth();
            // Compares against the health stored after last tick's regeneration, so only real
            // damage counts: 52 stored, now 45, and 45 < 51.99 marks damage.
            if (hp < _lastHp - 0.01f) _lastDamageTime = Time.time;
            bool inCombat = (Time.time - _lastDamageTime) < Cfg.CombatCooldown.Value
                || Ai.GetTargetCreature() != null;

            if (Cfg.RegenEnabled.Value) Regen(dt, inCombat);
            // Stored after regeneration, so the next tick does not read this tick's healing as a
            // health change.
            _lastHp = Ch.GetHealth();

            FollowAndTeleport(dt);

            // beim Ausweichen kein Kampf
            if (!_escaping && Combat != null)
            {
                long lid = LeaderId;
                Player leader = lid != 0L ? FindPlayer(lid) : null;
                bool ready = leader != null && !leader.IsDead()
                    && !Aboard && !Tm.HaveRider();
                Combat.Tick(dt, ready, leader);
            }
        }

        // Leader-Spieler-ID aus dem ZDO, einmal pro Frame gecacht
        internal long LeaderId
        {
            get
            {
                int fr = Time.frameCount;
                if (fr == _leaderFrame) return _leaderCache;
                ZDO z = Nv != null ? Nv.GetZDO() : null;
                _leaderCache = z != null ? z.GetLong(H_Leader, 0L) : 0L;
                _leaderFrame = fr;
                return _leaderCache;
            }
        }
        private int _leaderFrame = -1;

        internal bool FollowsPlayer(Player p)
        {
            long lid = LeaderId;
            // With a stored leader id every client can answer; without one only the owner knows
            // the AI's follow target.
            if (lid != 0) return lid == p.GetPlayerID();
            // Vanilla-Folge ohne Spieler-ID: nur der Owner-Client kennt das Ziel
            return Nv.IsOwner() && Ai.GetFollowTarget() == p.gameObject;
        }

        internal bool FollowsLocalPlayer()
        {
            Player p = Player.m_localPlayer;
            return p != null && LeaderId == p.GetPlayerID();
        }

        /// <summary>
        /// Knockout seconds left as stored in the ZDO; 0 when the view or ZDO is missing.
        /// </summary>
        internal float DownLeft
        {
            get
            {
                ZDO z = Nv != null ? Nv.GetZDO() : null;
                return z != null ? z.GetFloat(H_DownLeft, 0f) : 0f;
            }
        }

        /// <summary>
        /// True shortly after a hold path stopped the creature; the 0.75 s window bridges the
        /// half-second ticks.
        /// </summary>
        private bool WaitingByChoice { get { return (Time.time - _holdStamp) < 0.75f; } }

        /// <summary>
        /// Locked while the local lock runs or the shared recovery stamp is younger than the
        /// configured seconds. With 5 s and a stamp at 100000 ms, now 103000 gives 3000 &lt; 5000,
        /// so it is locked. A setting of 0 or less disables both.
        /// </summary>
        internal bool ActionLocked
        {
            get
            {
                float sec = Cfg.RecoverLockSeconds.Value;
                if (sec <= 0f) return false;
                if (Time.time < _lockUntil) return true;
                ZDO z = Nv != null ? Nv.GetZDO() : null;
                if (z == null || ZNet.instance == null) return false;
                long stamp = z.GetLong(K_RecStamp, 0L);
                if (stamp == 0) return false;
                return (NowMs() - stamp) < (long)(sec * 1000f);
            }
        }

        /// <summary>
        /// Same window test as ActionLocked, but with its own duration setting and without the
        /// local lock.
        /// </summary>
        internal bool RecoverProtected
        {
            get
            {
                float sec = Cfg.RecoverProtectSeconds.Value;
                if (sec <= 0f) return false;
                ZDO z = Nv != null ? Nv.GetZDO() : null;
                if (z == null || ZNet.instance == null) return false;
                long stamp = z.GetLong(K_RecStamp, 0L);
                if (stamp == 0) return false;
                return (NowMs() - stamp) < (long)(sec * 1000f);
            }
        }

        /// <summary>
        /// Network time, so stamps written by one owner can be compared on another client; callers
        /// check ZNet.instance first.
        /// </summary>
        private static long NowMs()
        {
            return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        /// <summary>
        /// Linear scan over the loaded players; id 0 stands for no leader and returns null.
        /// </summary>
        internal static Player FindPlayer(long id)
        {
            if (id == 0) return null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        /// <summary>
        /// False when the method was not found or the call throws.
        /// </summary>
        private bool SafeHungry()
        {
            try { return IsHungryMethod != null && (bool)IsHungryMethod.Invoke(Tm, null); }
            catch { return false; }
        }

        /// <summary>
        /// Checks the debug setting itself, so callers may log without testing it first.
        /// </summary>
        private static void Dbg(string msg)
        {
            if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo(msg);
        }

        // m_isDead bei lebendem Tier zuruecknehmen
        internal static void ClearDeadFlag(Character c)
        {
            try { if (IsDeadRef != null && c != null) IsDeadRef(c) = false; }
            catch { }
        }

        private static bool IsDeadFlagSet(Character c)
        {
            try { return IsDeadRef != null && c != null && IsDeadRef(c); }
            catch { return false; }
        }

        // Zustands-Dump fuer Problemberichte - liefert "?" wenn ein Feld nicht lesbar ist
        private string DumpState()
        {
            var sb = new System.Text.StringBuilder();
            Action<string, Func<object>> f = (k, g) =>
            {
                try { sb.Append(k).Append('=').Append(g()).Append(' '); }
                catch { sb.Append(k).Append("=? "); }
            };
            f("owner", () => Nv.IsOwner());
            f("state", () => _state + (Calm ? "(calm)" : ""));
            f("escaping", () => _escaping);
            f("slot", () => _slotOk ? AiAccess.DistanceXZ(transform.position, _slot).ToString("0.0") : "-");
            f("settled", () => _settled ? "1" : "0");
            f("downLeft", () => DownLeft);
            f("isDead", () => IsDeadFlagSet(Ch));
            f("visualDown", () => _visualDown);
            f("hp", () => Ch.GetHealth());
            f("ai.on", () => Ai.enabled);
            f("sleeping", () => SleepingField != null ? SleepingField.GetValue(Ai) : "?");
            f("alerted", () => Ai.IsAlerted());
            f("follow", () => Ai.GetFollowTarget() != null);
            f("target", () => Ai.GetTargetCreature() != null);
            f("moveDir", () => MoveDir);
            f("ground", () => Ch.IsOnGround());
            f("unreach", () => _unreachable);
            f("rb.kin", () => _rb.isKinematic);
            f("rb.constr", () => _rb.constraints);
            f("rb.vel", () => _rb.linearVelocity);
            f("anim.on", () => _anim.enabled);
            f("anim.speed", () => _anim.speed);
            f("se", () =>
            {
                List<string> names = new List<string>();
                foreach (StatusEffect s in Ch.GetSEMan().GetStatusEffects())
                    if (s != null) names.Add(s.name);
                return string.Join(",", names.ToArray());
            });
            return sb.ToString();
        }

        /// <summary>
        /// Claims ownership before writing, so the ZDO changes come from the owner. Both the
        /// numeric leader id and the name key are set or cleared, the id cache is invalidated, and
        /// follow timers restart from the current position.
        /// </summary>
        internal void SetFollow(Player p, bool follow)
        {
            Nv.ClaimOwnership();
            ZDO z = Nv.GetZDO();
            if (follow)
            {
                Ai.ResetPatrolPoint();
                Ai.SetFollowTarget(p.gameObject);
                z.Set(K_Leader, p.GetPlayerID());
                _leaderFrame = -1;
                z.Set(H_VanillaFollow, p.GetPlayerName());
            }
            else
            {
                Ai.SetFollowTarget(null);
                Ai.SetPatrolPoint();
                z.Set(K_Leader, 0L);
                _leaderFrame = -1;
                z.Set(H_VanillaFollow, "");
            }
            _holding = false;
            ResetFollowState(transform.position);
        }

        // Festhaenger zuruecksetzen
        private void ResetStuck()
        {
            _stuckTime = 0f;
            _stuckStage = 0;
        }

        // Folgerueckstand zuruecksetzen - bei Folgebefehl, neuem Leader, Teleport und Erholung
        private void ResetFollowState(Vector3 pos)
        {
            ResetStuck();
            _settled = false;
            _farTime = 0f;
            _unreachable = false;
            _unreachTime = 0f;
            // The next progress measurement starts from here instead of from a stale position.
            _lastPos = pos;
        }

        // Stop-/Weiter-Weite, k = 1 (normal) / 0.6 (Dungeon); der Abstand dazwischen dient als Hysterese
        private float StopDistance(float k)
        {
            // With a follow distance of 2 and a body radius of 0.5 this gives 2.5, or 1.5 in a
            // dungeon.
            return (Formation.FollowDist(LeaderId) + BodyRadius) * k;
        }

        private float ResumeDistance(float k)
        {
            // Stays at least 1.5 beyond the stop distance: a resume setting of 4 with radius 0.5
            // gives max(4.5, 4.0) = 4.5, while in a dungeon max(2.7, 1.5 + 1.5) = 3.0.
            return Mathf.Max((Cfg.FollowResumeDistance.Value + BodyRadius) * k, StopDistance(k) + 1.5f);
        }

        /// <summary>
        /// Follow timers: time spent beyond the teleport distance, reachability state and time,
        /// last distance to the leader, next path check, teleport cooldown, next rescue time and
        /// time spent embedded.
        /// </summary>
        private float _farTime;
        private bool _unreachable;
        private float _unreachTime;
        private float _lastDist;
        private float _nextReachCheck;
        private float _tpBlockUntil;
        private float _nextRescue;
        private float _embeddedTime;

        /// <summary>
        /// Runs once per owner tick. It adopts the leader, handles recall, portals, rescue,
        /// boarding, the far distance, lava-only paths and stuck escalation, and returns as soon as
        /// a teleport succeeds. Each early exit that loses or pauses the leader also resets the
        /// follow timers.
        /// </summary>
        private void FollowAndTeleport(float dt)
        {
            ZDO z = Nv.GetZDO();
            if (z == null) return;
            long leaderId = z.GetLong(K_Leader, 0L);
            GameObject target = Ai.GetFollowTarget();

            Vector3 myPos = transform.position;
            // Cleared before the early exits below; the ship check recomputes it.
            Aboard = false;

            // ohne gespeicherten Leader das Vanilla-Folgeziel uebernehmen
            if (leaderId == 0L)
            {
                Player fp = target != null ? target.GetComponent<Player>() : null;
                if (fp == null) { ResetFollowState(myPos); return; }
                leaderId = fp.GetPlayerID();
                // The adopted leader is stored so the following ticks and other clients see it.
                z.Set(K_Leader, leaderId);
                _leaderFrame = -1;
            }

            Player leader = FindPlayer(leaderId);
            if (leader == null || leader.IsDead()) { ResetFollowState(myPos); return; }

            if (target == null)
            {
                Ai.ResetPatrolPoint();
                Ai.SetFollowTarget(leader.gameObject);
            }

            Vector3 lp = leader.transform.position;
            bool leaderDungeon = lp.y > 3000f;
            // Positions above 3000 are treated as dungeon interiors; following there can be
            // switched off globally or per creature.
            if (leaderDungeon && (!Cfg.FollowDungeons.Value || CompanionManager.IsDungeonExcluded(gameObject)))
            { ResetFollowState(myPos); return; }

            // Recall: kurz warten, bis das Areal am Zielort geladen ist
            if (z.GetBool(K_Snap, false))
            {
                // Waits up to 20 ticks, about 10 s, for the area at the leader, then teleports
                // anyway. The flag is cleared even if no free spot is found.
                if (!CompanionManager.AreaReady(lp) && ++_snapWait <= 20) return;
                _snapWait = 0;
                z.Set(K_Snap, false);
                TeleportBehind(leader, "Recall");
                ResetFollowState(transform.position);
                return;
            }
            // While the portal hold is active, follow timers stay reset so no teleport builds up.
            if (CompanionManager.PortalHold(leader)) { ResetFollowState(myPos); return; }

            // verloren/eingeklemmt - hoechstens alle 3 s retten
            if (Time.time >= _nextRescue)
            {
                string why;
                if (IsLost(dt, leaderDungeon, out why))
                {
                    _nextRescue = Time.time + 3f;
                    if (Cfg.DebugLog.Value) Dbg("Verloren/Eingeklemmt (" + why + "): " + name + " | " + DumpState());
                    // Rescue runs at most every 3 s; if the teleport finds no spot, the normal
                    // follow logic still runs this tick.
                    if (TeleportBehind(leader, why)) return;
                }
            }

            bool fighting = Ai.GetTargetCreature() != null;

            float dist = Vector3.Distance(lp, myPos);

            Ship ship = Cfg.ShipEnabled.Value ? ShipHelper.ShipOf(leader) : null;
            if (ship != null)
            {
                Aboard = ShipHelper.IsAboard(myPos, ship);
                if (Aboard) { ResetFollowState(myPos); return; }
                // Boards only with teleport enabled, every 3 s at most, when not excluded, not in
                // close combat, and when either too far or the ship is moving.
                bool goBoard = Cfg.TeleportEnabled.Value && Time.time >= _nextBoard
                    && !ShipHelper.Excluded(gameObject)
                    && !(fighting && dist < Cfg.CombatTeleportDistance.Value)
                    && (dist > Cfg.ShipBoardDistance.Value || ShipHelper.IsMoving(ship));
                if (goBoard)
                {
                    _nextBoard = Time.time + 3f;
                    if (TeleportBehind(leader, "an Bord")) return;
                }
            }

            // Fortschritt messen: kommt das Tier dem Leader naeher?
            float prog = (myPos - _lastPos).magnitude;
            _lastPos = myPos;
            bool closing = prog >= 0.25f && dist < _lastDist - 0.05f;
            _lastDist = dist;

            bool tpReady = Cfg.TeleportEnabled.Value && Time.time >= _tpBlockUntil;

            // zu weit - aber nicht, waehrend man kaempft
            float tpThreshold = leaderDungeon ? Cfg.DungeonTeleportDistance.Value : Cfg.TeleportDistance.Value;
            // Needs 1 s beyond the threshold, which is two consecutive half-second ticks; within
            // the combat distance while fighting the timer is not reset but stops growing.
            if (dist > tpThreshold && !(fighting && dist < Cfg.CombatTeleportDistance.Value))
            {
                _farTime += dt;
                if (tpReady && _farTime >= 1f && TeleportBehind(leader, "zu weit weg (" + dist.ToString("0") + " m)")) return;
            }
            else _farTime = 0f;

            // Weg fuehrt nur durch Lava
            if (!fighting && Nav != null && Nav.UnsafeFor > 0f)
            {
                ResetStuck();
                _unreachTime = 0f;
                if (tpReady && Nav.UnsafeFor >= Cfg.UnreachableSeconds.Value && dist > 5f)
                {
                    if (TeleportBehind(leader, "Weg nur durch Lava")) return;
                    _tpBlockUntil = Time.time + 2f;
                }
                return;
            }

            float k = leaderDungeon ? 0.6f : 1f;
            bool yDiff = Mathf.Abs(lp.y - myPos.y) > 2.5f;
            // Extra margin over the resume distance: 4.5 + 1.5 = 6, widened to 7.5 when the slot
            // lies 5 m away.
            float resume = ResumeDistance(k) + 1.5f;
            if (_slotOk) resume = Mathf.Max(resume, _slotDist + 2.5f);
            // Near, busy, waiting or escaping counts as not stuck; a height gap over 2.5 m keeps
            // the stuck checks running even when close.
            if (fighting || WaitingByChoice || _escaping || (dist <= resume && !yDiff))
            {
                ResetStuck();
                _unreachTime = 0f;
            }
            else
            {
                // On a ship the path check is skipped and the creature counts as reachable.
                if (ship != null) { _unreachable = false; _unreachTime = 0f; }
                else UpdateReachability(dt, leader, myPos, lp, closing);

                if (prog < 0.25f) _stuckTime += dt;
                else ResetStuck();

                // Escalation runs only while a path exists: soft reset after 2 s, hard reset after
                // 4 s.
                if (!_unreachable)
                {
                    // Festhaenger: Stufe 1 - neu ausrichten
                    if (_stuckStage == 0 && _stuckTime >= 2f)
                    {
                        _stuckStage = 1;
                        if (Cfg.DebugLog.Value) Dbg("Festhaenger (Stufe 1, neu ausrichten): " + name + " | " + DumpState());
                        UnblockNeighbours();
                        if (Nav != null) Nav.ForcePath(4f);
                        SoftReset(leader);
                    }
                    // Stufe 2 - hart zuruecksetzen
                    else if (_stuckStage == 1 && _stuckTime >= 4f)
                    {
                        _stuckStage = 2;
                        if (Cfg.DebugLog.Value) Dbg("Festhaenger (Stufe 2, hart zuruecksetzen): " + name + " | " + DumpState());
                        HardReset(leader);
                    }
                }

                // Without teleports the timers wrap back to zero at their limits, so stuck
                // escalation can run again.
                if (!Cfg.TeleportEnabled.Value)
                {
                    if (_stuckTime >= Cfg.StuckSeconds.Value) ResetStuck();
                    if (_unreachTime >= Cfg.UnreachableSeconds.Value) _unreachTime = 0f;
                }
                else
                {
                    // During the teleport cooldown neither the unreachable nor the stuck teleport
                    // fires.
                    if (!tpReady) return;

                    if (Cfg.UnreachableTeleport.Value && _unreachTime >= Cfg.UnreachableSeconds.Value)
                    {
                        // A leader under a roof restarts the unreachable timer instead of pulling
                        // the creature indoors.
                        if (LeaderIndoors(lp)) _unreachTime = 0f;
                        else
                        {
                            // A failed teleport blocks further ones for 2 s and ends the tick.
                            if (TeleportBehind(leader, "nicht erreichbar")) return;
                            _tpBlockUntil = Time.time + 2f;
                            return;
                        }
                    }

                    // fest haengen - aber nicht dicht neben dem Leader
                    if (_stuckTime >= Cfg.StuckSeconds.Value && dist > Cfg.NoTeleportNear.Value)
                    {
                        if (TeleportBehind(leader, "festgehangen")) return;
                        _tpBlockUntil = Time.time + 2f;
                    }
                }
            }
        }

        // Erreichbarkeit per HavePath alle 1-1,5 s pruefen; die Zeit zaehlt nur, solange das Tier nicht naeher kommt
        private void UpdateReachability(float dt, Player leader, Vector3 p, Vector3 lp, bool closing)
        {
            // When the check is off, there is no pathfinding or the creature flies, it counts as
            // reachable.
            if (!Cfg.UnreachableTeleport.Value || Pathfinding.instance == null || Ch.IsFlying())
            {
                _unreachable = false;
                _unreachTime = 0f;
            }
            else
            {
                bool platform;
                try { platform = !leader.IsAttached() && (leader.IsOnGround() || leader.IsSwimming()); }
                catch { platform = false; }
                // If the leader is attached or in the air, the previous result stays and no
                // unreachable time builds up.
                if (!platform) return;

                if (Time.time >= _nextReachCheck)
                {
                    _nextReachCheck = Time.time + Random.Range(1f, 1.5f);
                    bool have;
                    // A failing path query counts as a path, so errors never cause a teleport.
                    try { have = Pathfinding.instance.HavePath(p, lp, Ai.m_pathAgentType); }
                    catch { have = true; }
                    _unreachable = !have;
                    if (have) _unreachTime = 0f;
                }

                if (_unreachable && !closing) _unreachTime += dt;
            }
        }

        // Leader unter einem Dach: nicht wegen Unerreichbarkeit teleportieren
        private static bool LeaderIndoors(Vector3 lp)
        {
            // Probes 1.2 m above the leader's feet.
            try { return Cover.IsUnderRoof(lp + Vector3.up * 1.2f); }
            catch { return false; }
        }

        // weiches Zuruecksetzen: AI wecken, Bewegung anhalten, Folgeziel neu setzen
        private void SoftReset(Player leader)
        {
            // Stops movement, clears the dead and sleeping marks, re-enables the AI and wakes a
            // stopped rigidbody before setting the follow target again.
            try { Ai.StopMoving(); } catch { }
            ClearDeadFlag(Ch);
            ForceAwake();
            if (!Ai.enabled) Ai.enabled = true;
            _aiOffByUs = false;
            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.WakeUp();
            }
            Ai.ResetPatrolPoint();
            Ai.SetFollowTarget(leader.gameObject);
        }

        // hartes Zuruecksetzen bei wiederholtem Festhaenger: AI/Animator ohne Teleport erneut anstossen
        private void HardReset(Player leader)
        {
            SoftReset(leader);
            // Disables and re-enables the AI component in place, putting it through Unity's
            // disable/enable cycle without moving the creature.
            Ai.enabled = false;
            Ai.enabled = true;
            ResetAnimator();
            ClearStatusEffects();
            try
            {
                if (_rb != null)
                {
                    // Clears only the position freeze bits; rotation constraints are left as they
                    // are.
                    _rb.constraints &= ~RigidbodyConstraints.FreezePosition;
                    _rb.detectCollisions = true;
                }
                if (_anim != null) { _anim.enabled = true; _anim.speed = 1f; }
                ZSyncTransform zt = GetComponent<ZSyncTransform>();
                if (zt != null) zt.enabled = true;
                if (Ch != null) Ch.enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Removes all status effects, with errors ignored.
        /// </summary>
        private void ClearStatusEffects()
        {
            try { var se = Ch.GetSEMan(); if (se != null) se.RemoveAllStatusEffects(true); }
            catch { }
        }

        // nach dem Teleport die Kollision mit nahen Tieren kurz aussetzen
        private void GhostAfterTeleport(Vector3 pos)
        {
            if (Coll == null) return;
            for (int i = 0; i < All.Count; i++)
            {
                CompanionController o = All[i];
                if (o == null || o == this || o.Ch == null) continue;
                if (AiAccess.DistanceXZ(o.transform.position, pos) < BodyRadius + o.BodyRadius + 0.5f) Coll.Ignore(o, 2.5f);
            }
        }

        // Crowd-Pass-Through: Nachbarn fuer 5 s im Kollisionsausschluss halten
        private void UnblockNeighbours()
        {
            if (!Cfg.CrowdPassThrough.Value || Coll == null) return;
            Vector3 p = transform.position;
            for (int i = 0; i < All.Count; i++)
            {
                CompanionController o = All[i];
                if (o == null || o == this || o.Ch == null) continue;
                if (AiAccess.DistanceXZ(o.transform.position, p) < BodyRadius + o.BodyRadius + 0.8f) Coll.Ignore(o, 5f);
            }
        }

        // unter dem Gelaende oder im Bauteil/Fels eingeklemmt
        private bool IsLost(float dt, bool dungeon, out string why)
        {
            why = null;
            Vector3 p = transform.position;

            // unter dem Gelaende (nur ausserhalb von Dungeons)
            try
            {
                if (!dungeon && ZoneSystem.instance != null && p.y < ZoneSystem.instance.GetGroundHeight(p) - 2.5f)
                { why = "unter dem Boden"; return true; }
            }
            catch { }

            // im Bauteil/Fels eingeklemmt (Capsule-Ueberlappung, 3 s)
            bool overlap = false;
            try
            {
                if (_embedMask < 0) _embedMask = LayerMask.GetMask("piece", "static_solid");
                // Radius 0.5 gives r = 0.3 and h = 1, so the capsule runs from 0.55 to 0.7 m above
                // the feet and its lowest point stays 0.25 m above the ground it stands on.
                float r = Mathf.Max(0.25f, BodyRadius * 0.6f);
                float h = Mathf.Clamp(BodyRadius * 2f, 1f, 1.5f);
                Vector3 pb = p + Vector3.up * (r + 0.25f);
                Vector3 pt = p + Vector3.up * Mathf.Max(r + 0.25f, h - r);
                overlap = Physics.CheckCapsule(pb, pt, r, _embedMask, QueryTriggerInteraction.Ignore);
            }
            catch { }

            if (overlap)
            {
                _embeddedTime += dt;
                // The timer resets when it triggers, so a creature that stays embedded triggers
                // again after another 3 s.
                if (_embeddedTime >= 3f) { _embeddedTime = 0f; why = "in Bauteil/Fels eingeklemmt"; return true; }
            }
            else _embeddedTime = 0f;
            return false;
        }

        private static int _embedMask = -1;

        // hinter den Leader setzen: an Bord auf das Deck, sonst auf den Formationsplatz oder hinter den Spieler
        private bool TeleportBehind(Player leader, string why)
        {
            Quaternion rot;
            Vector3 pos;
            Ship ship = Cfg.ShipEnabled.Value ? ShipHelper.ShipOf(leader) : null;
            if (ship != null)
            {
                if (ShipHelper.Excluded(gameObject) || !ShipHelper.TryFindDeck(ship, leader, this, out pos)) return false;
                Vector3 fwd = leader.transform.forward;
                fwd.y = 0f;
                rot = fwd.sqrMagnitude > 0.001f ? Quaternion.LookRotation(fwd) : transform.rotation;
            }
            else
            {
                if (CompanionManager.AreaReady(leader.transform.position)) _areaWait = 0;
                else
                {
                    if (++_areaWait <= 6) return false;
                    _areaWait = 0;
                }
                if (!TryFormationSpot(leader, out pos, out rot)
                    && !CompanionManager.TryFindBehind(leader, Cfg.BehindDistance.Value, BodyRadius, this, out pos, out rot))
                {
                    if (Cfg.DebugLog.Value) Dbg("Teleport (" + why + ") verschoben, kein freier Platz beim Spieler: " + name);
                    return false;
                }
            }

            if (Cfg.DebugLog.Value) Dbg("Teleport (" + why + "): " + name);
            // Transform, rigidbody and ZDO are all set, so physics and network agree on the new
            // position.
            transform.position = pos;
            transform.rotation = rot;
            if (_rb != null)
            {
                _rb.position = pos;
                _rb.rotation = rot;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.WakeUp();
            }
            Nv.GetZDO().SetPosition(pos);
            try { Ai.StopMoving(); } catch { }
            // Resets the tracked highest airborne height to the landing height, so a height from
            // before the jump is not carried over.
            try { if (MaxAirAltitudeRef != null) MaxAirAltitudeRef(Ch) = pos.y; } catch { }
            if (!Ai.enabled) Ai.enabled = true;
            _aiOffByUs = false;
            ForceAwake();
            Ai.ResetPatrolPoint();
            Ai.SetFollowTarget(leader.gameObject);
            // Clears follow, escape and navigation state and forces a slot refresh; teleports then
            // pause for 3 s and the reach check for 2 s.
            ResetFollowState(pos);
            _embeddedTime = 0f;
            _escaping = false;
            _escapeFails = 0;
            _slotAt = -99f;
            if (Nav != null) Nav.Reset();
            _tpBlockUntil = Time.time + 3f;
            _nextReachCheck = Time.time + 2f;
            GhostAfterTeleport(pos);
            return true;
        }

        // Teleportziel auf dem eigenen Formationsplatz, wenn er frei und sicher ist
        private bool TryFormationSpot(Player leader, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;

            Vector3 fwd = leader.transform.forward;
            fwd.y = 0f;
            rot = fwd.sqrMagnitude > 0.001f ? Quaternion.LookRotation(fwd.normalized) : transform.rotation;
            if (!Cfg.FormationEnabled.Value || LeaderId != leader.GetPlayerID()) return false;
            if (!UpdateSlot(leader)) return false;

            // Lifted 0.15 m above the resolved ground.
            Vector3 spot = _slot + Vector3.up * 0.15f;
            if (!CompanionManager.IsFreeSpot(spot, BodyRadius)) return false;
            if (Hazards.IsHazard(spot, BodyRadius * 0.8f + 0.3f, Hazards.IsAshlands(spot))) return false;
            if (CompanionManager.TakenByTame(spot, this, BodyRadius)) return false;
            if (CompanionManager.NearPortal(spot, 2.5f + BodyRadius)) return false;

            pos = spot;
            return true;
        }

        // Folgeschritt zum Formationsplatz; CatchUp = Laufen bei Rueckstand, sonst Gehen.
        internal bool FollowStep(GameObject target, float dt)
        {
            if (target == null || Ch == null || !Ch.IsTamed()) return false;
            float now = Time.time;
            // Refreshes the follow stamp and clears catch-up before deciding anew.
            _followStamp = now;
            _catchUp = false;

            if (Aboard)
            {
                _holdStamp = now;
                try { Ai.StopMoving(); } catch { }
                return true;
            }

            // Resolving the player only on a target change keeps GetComponent out of the per-tick
            // path and forces a slot refresh.
            if (target != _ftGo)
            {
                _ftGo = target;
                _ftPlayer = target.GetComponent<Player>();
                _slotAt = -99f;
            }
            Player p = _ftPlayer;
            if (p == null || !Cfg.FormationEnabled.Value || !AiAccess.CanMoveTo || !Nv.IsOwner() ||
                LeaderId != p.GetPlayerID())
            {
                _slotOk = false;
                _settled = false;
                return HoldFollow(target);
            }

            Formation.Track(this, p);
            Vector3 lp = p.transform.position;
            Vector3 myPos = transform.position;
            Vector3 slot = CurrentSlot(p);
            Vector3 heading = _slotHeading;
            float speed = Formation.LeaderSpeed(LeaderId);
            // A leader faster than 0.8 counts as moving, which turns off the stop-at-slot
            // hysteresis.
            bool leaderMoving = speed > 0.8f;
            float dSlot = AiAccess.DistanceXZ(myPos, slot);
            float dLeader = AiAccess.DistanceXZ(myPos, lp);

            // With radius 0.5 the arrival radius is 0.8 m.
            float arrive = 0.6f + BodyRadius * 0.4f;

            // Settling around a standing leader takes priority over the formation slot.
            if (Settle(lp, myPos, dLeader, dt, now)) return true;

            // Hysterese: festhalten, sobald am Slot - erst bei groesserem Abstand wieder weiter
            if (!leaderMoving)
            {
                // With an arrival radius of 0.8 the hold releases only past 2.4 m from the slot.
                if (_holding)
                { if (dSlot > Mathf.Max(arrive, _arriveDist) + 1.6f) _holding = false; }
                else if (dSlot < arrive)
                { _holding = true; _arriveDist = arrive; }
                if (_holding)
                {
                    _holdStamp = now;
                    _followRun = false;
                    try { Ai.StopMoving(); } catch { }
                    return true;
                }
            }
            else _holding = false;

            Vector3 step = slot;
            // Aims ahead of the slot along the heading: speed 4 adds 1.2 m, capped at 1.5 m from
            // speed 5 up.
            if (leaderMoving)
                step += heading * Mathf.Min(speed * 0.3f, 1.5f);
            float dStep = AiAccess.DistanceXZ(myPos, step);

            float mySpeed = 4f;
            // Falls back to 4 if the speed field cannot be read; never below 1.
            try { mySpeed = Mathf.Max(1f, Ch.m_speed); } catch { }

            // Laufen-Start/Stopp mit Hysterese und mindestens 1 s zwischen den Wechseln
            float catchDist = Cfg.CatchUpDistance.Value + _slotDist * 0.5f;
            if (now - _runSince >= 1f)
            {
                bool wasRun = _followRun;
                if (_followRun) { if (dStep < 1.5f && speed < mySpeed * 0.9f && dLeader < catchDist) _followRun = false; }
                else if (dStep > 3f || speed > mySpeed * 1.05f || dLeader > catchDist) _followRun = true;
                if (wasRun != _followRun) _runSince = now;
            }

            // Marks catch-up when the leader is beyond catchDist or the step more than 6 m away;
            // UpdateState turns this into the CatchUp state.
            _catchUp = _catchUp ? (dLeader > catchDist - 3f || dStep > 4f) : (dLeader > catchDist || dStep > 6f);

            // Near a moving step the creature matches the heading instead of pathing. If the step
            // lies more than 0.8 m behind, it stops and faces the heading rather than turning
            // back, and it runs only when the step is over 0.3 m ahead.
            if (leaderMoving && dStep < 1.3f)
            {
                Vector3 toStep = step - myPos;
                toStep.y = 0f;
                float ahead = Vector3.Dot(toStep, heading);
                if (ahead < -0.8f)
                {
                    _holdStamp = now;
                    try { Ai.StopMoving(); } catch { }
                    Ai.LookTowards(heading);
                    return true;
                }
                Ai.MoveTowards(heading, _followRun && ahead > 0.3f);
                return true;
            }

            // A tight 0.3 m arrival radius while the leader moves, otherwise 60 % of the arrival
            // radius.
            Navigator.Result res = Nav.Steer(step, _followRun, leaderMoving ? 0.3f : arrive * 0.6f, dt);
            if (res == Navigator.Result.Arrived)
            {
                if (leaderMoving) Ai.MoveTowards(heading, false);
                else
                {
                    _holding = true;
                    _arriveDist = dSlot;
                    _holdStamp = now;
                    try { Ai.StopMoving(); } catch { }
                }
            }
            return true;
        }

        // Ring um den stehenden Leader: das Tier bleibt in fester Haltung, statt staendig den Platz zu wechseln
        private bool Settle(Vector3 lp, Vector3 p, float dLeader, float dt, float now)
        {
            float k = lp.y > 3000f ? 0.6f : 1f;
            long lid = LeaderId;
            float minDist = Mathf.Max(Formation.IsClose(lid) ? 0.5f : 1f, (Formation.Space(lid) + BodyRadius * 0.5f) * k);
            float inner = minDist + (Formation.IsClose(lid) ? 0.4f : 0.8f);
            bool close = Formation.IsClose(lid);
            float ring = close ? StopDistance(k) : Mathf.Max(StopDistance(k), Mathf.Sqrt(_slotBack * _slotBack + _slotSide * _slotSide));
            ring = Mathf.Max(ring, inner + (close ? 0.4f : 1f));
            float outer = ring + (close ? 0.4f : 1f);
            float start = Mathf.Max(close ? 1.2f : 2.5f, Formation.StartDist(lid) * k);
            bool away = Formation.LeaderAway(lid);

            if (_settled)
            {
                if (away || dLeader > outer + start || dLeader < minDist) _settled = false;
                else { HoldStill(now); return true; }
            }
            if (away) return false;

            Vector3 dir = p - lp;
            dir.y = 0f;
            // When standing on the leader, a direction is picked from the key's low 10 bits times
            // 2.39996 rad, so different companions spread out in different directions.
            if (dir.sqrMagnitude < 0.0025f)
            {
                float ang = (StableKey & 1023L) * 2.39996f;
                dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            }
            dir.Normalize();

            // Already inside the band: settle where it stands.
            if (dLeader >= inner && dLeader <= outer)
            {
                BeginSettle(lp, now);
                return true;
            }

            bool run = false;
            Vector3 goal;
            if (dLeader < inner)
            {
                // Too close: back off to 1 m beyond the inner edge.
                goal = lp + dir * (inner + 1f);
            }
            else
            {
                if (now >= _settleCheckAt)
                {
                    _settleCheckAt = now + 0.25f;
                    // Rechecked at most every 0.25 s; a settled companion of the same leader in
                    // front stops this one short instead of pushing.
                    _settleBlocked = BlockedBySettled(p, lp, dLeader, dir, close ? 0.25f : 0.6f);
                }
                if (_settleBlocked && (close || dLeader <= outer + 4f))
                {
                    BeginSettle(lp, now);
                    return true;
                }
                goal = lp + dir * ring;
                // Runs only when more than 6 m (close formation 3 m) beyond the outer edge.
                run = dLeader > outer + (close ? 3f : 6f);
            }

            // During the fallback window Settle yields and the formation path drives movement.
            if (now < _settleFallbackUntil) return false;

            // The goal is resolved at most every 0.4 s unless the raw goal moves more than 1 m.
            if (now - _settleGoalAt >= 0.4f || (goal - _settleGoalRaw).sqrMagnitude > 1f)
            {
                _settleGoalAt = now;
                _settleGoalRaw = goal;
                Vector3 spot;
                _settleGoalOk = ResolveSpot(lp, goal, out spot);
                if (!_settleGoalOk)
                {
                    // Tries the same radius at the SettleTurns angles until one resolves.
                    float r = (goal - lp).magnitude;
                    for (int i = 0; i < SettleTurns.Length && !_settleGoalOk; i++)
                        _settleGoalOk = ResolveSpot(lp, lp + Quaternion.AngleAxis(SettleTurns[i], Vector3.up) * dir * r, out spot);
                }
                _settleGoal = spot;
            }

            // With no usable goal, a creature inside the inner edge settles where it stands;
            // otherwise formation takes over for 3 s.
            if (!_settleGoalOk)
            {
                if (dLeader < inner)
                {
                    BeginSettle(lp, now);
                    return true;
                }
                _settleFallbackUntil = now + 3f;
                return false;
            }

            if (Nav.Steer(_settleGoal, run, 0.4f, dt) == Navigator.Result.Arrived) BeginSettle(lp, now);
            return true;
        }

        /// <summary>
        /// Settling clears the slot hold, since the settled flag now keeps the creature still.
        /// </summary>
        private void BeginSettle(Vector3 lp, float now)
        {
            _settled = true;
            _holding = false;
            HoldStill(now);
        }

        private void HoldStill(float now)
        {
            _holdStamp = now;
            _followRun = false;
            try { Ai.StopMoving(); } catch { }
        }

        // steht ein bereits ruhendes Tier desselben Leaders zwischen uns und dem Leader?
        private bool BlockedBySettled(Vector3 p, Vector3 lp, float dLeader, Vector3 away, float contact)
        {
            float r = BodyRadius;
            long lid = LeaderId;
            List<CompanionController> all = All;
            for (int i = 0; i < all.Count; i++)
            {
                CompanionController o = all[i];
                if (o == null || o == this || !o._settled) continue;
                Vector3 op = o.transform.position;
                if (AiAccess.DistanceXZ(p, op) > r + o.BodyRadius + contact) continue;
                if (AiAccess.DistanceXZ(op, lp) >= dLeader) continue;
                if (o.LeaderId != lid) continue;
                Vector3 d = op - p;
                d.y = 0f;
                if (d.sqrMagnitude < 0.0001f) return true;
                if (Vector3.Dot(d.normalized, -away) > 0.4f) return true;
            }
            return false;
        }

        // aktueller Formationsplatz; alle 0,4 s neu bestimmt
        private Vector3 CurrentSlot(Player leader)
        {
            Vector3 lp = leader.transform.position;
            if (Time.time - _slotAt >= 0.4f) UpdateSlot(leader);

            if (_slotOk)
                return Formation.World(lp, _slotHeading, _slotBack, _slotSide) + Vector3.up * _slotDy;
            Vector3 dir = transform.position - lp;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.25f) dir = -_slotHeading;
            return lp + dir.normalized * Mathf.Max(StopDistance(1f), _slotBack > 0f ? _slotBack : StopDistance(1f));
        }

        /// <summary>
        /// Tries the full offset, then without side offset, then centred at half the back offset
        /// but not less than the stop distance. With back 4, side 2 and stop 2.5, the last try uses
        /// back max(2.5, 2) = 2.5.
        /// </summary>
        private bool UpdateSlot(Player leader)
        {
            _slotAt = Time.time;
            Vector3 lp = leader.transform.position;
            _slotLeaderPos = lp;
            _slotOk = false;

            float back, side;
            Vector3 heading;
            bool flip;
            if (!Formation.Offset(this, leader, out back, out side, out heading, out flip))
                return false;
            _slotHeading = heading;
            _slotBack = back;
            _slotSide = side;
            _slotDist = back + Mathf.Abs(side);

            Vector3 pos;
            if (!ResolveSlot(lp, heading, back, side, out pos))
            {
                if (side != 0f && ResolveSlot(lp, heading, back, 0f, out pos)) _slotSide = 0f;
                else if (ResolveSlot(lp, heading, Mathf.Max(StopDistance(1f), back * 0.5f), 0f, out pos))
                {
                    _slotSide = 0f;
                    _slotBack = Mathf.Max(StopDistance(1f), back * 0.5f);
                }
                else return false;
            }
            _slot = pos;
            // Storing the height relative to the leader lets CurrentSlot follow the leader's
            // elevation between refreshes.
            _slotDy = pos.y - lp.y;
            _slotOk = true;
            return true;
        }

        private bool ResolveSlot(Vector3 lp, Vector3 heading, float back, float side, out Vector3 slot)
        {
            return ResolveSpot(lp, Formation.World(lp, heading, back, side), out slot);
        }

        /// <summary>
        /// The spot needs ground near the leader's height, no building piece between the leader's
        /// chest and the spot, and no hazard under the body. The ground point replaces the input
        /// only on success.
        /// </summary>
        private bool ResolveSpot(Vector3 lp, Vector3 spot, out Vector3 slot)
        {
            slot = spot;
            Vector3 ground;
            if (!Hazards.GroundAt(new Vector3(slot.x, lp.y, slot.z), 3f, 10f, out ground)) return false;
            if (_pieceMask < 0) _pieceMask = LayerMask.GetMask("piece");
            if (Physics.Linecast(lp + Vector3.up * 1f, ground + Vector3.up * 0.8f, _pieceMask, QueryTriggerInteraction.Ignore)) return false;
            if (Hazards.IsHazard(ground, BodyRadius * 0.8f + 0.3f, _ashlands)) return false;
            slot = ground;
            return true;
        }

        /// <summary>
        /// The owner reads the AI directly; other clients resolve the id stored under TC_Tgt,
        /// refresh it when it changes or after 2 s, and treat dead targets as none.
        /// </summary>
        internal Character EngagedTarget()
        {
            if (Nv == null || !Nv.IsValid()) return null;
            if (Nv.IsOwner()) return Ai.GetTargetCreature();
            ZDOID z = Nv.GetZDO().GetZDOID(TameCombat.K_Target);
            if (z != _engId || Time.time - _engAt > 2f)
            {
                _engId = z; _engAt = Time.time;
                _engChar = AiAccess.Resolve(z);
            }
            return (_engChar != null && !_engChar.IsDead()) ? _engChar : null;
        }

        /// <summary>
        /// 80 % of the larger horizontal collider extent, clamped to 0.3–2.5, default 0.4 without a
        /// collider, and measured once: extents 1.0 and 0.6 give 0.8.
        /// </summary>
        internal float BodyRadius
        {
            get
            {
                if (_radius < 0f)
                {
                    _radius = 0.4f;
                    try
                    {
                        Collider col = GetComponent<Collider>() ?? GetComponentInChildren<Collider>();
                        if (col != null)
                        {
                            Vector3 ext = col.bounds.extents;
                            _radius = Mathf.Clamp(Mathf.Max(ext.x, ext.z) * 0.8f, 0.3f, 2.5f);
                        }
                    }
                    catch { }
                }
                return _radius;
            }
        }

        // einfaches Folgen ohne Formation: anhalten innerhalb der Stop-Weite, weiter ab der Weiter-Weite
        internal bool HoldFollow(GameObject target)
        {
            if (target == null || Ch == null || !Ch.IsTamed()) return false;
            if (Aboard)
            {
                _holdStamp = Time.time;
                try { Ai.StopMoving(); } catch { }
                return true;
            }
            float dist = Vector3.Distance(target.transform.position, transform.position);
            float k = target.transform.position.y > 3000f ? 0.6f : 1f;
            if (_holding) { if (dist > ResumeDistance(k)) _holding = false; }
            else if (dist < StopDistance(k)) _holding = true;
            if (!_holding) return false;
            _holdStamp = Time.time;
            try { Ai.StopMoving(); } catch { }
            return true;
        }

        /// <summary>
        /// Runs per frame in priority order: an active escape, then a running detour, then combat
        /// positioning and look-ahead, each feeding the state. Downed, untamed or disabled
        /// creatures drop any escape.
        /// </summary>
        internal void AfterAiUpdate()
        {
            if (!_inited || !Cfg.Enabled.Value || !Ch.IsTamed() || IsDowned)
            {
                _escaping = false;
                return;
            }
            if (Tm.HaveRider())
            {
                _escaping = false;
                SetState(TameState.Ridden);
                return;
            }
            if (Aboard)
            {
                _escaping = false;
                SetState(TameState.Aboard);
                return;
            }

            float now = Time.time;
            float dt = Time.deltaTime;
            bool avoid = Cfg.AvoidHazards.Value && !Ch.IsFlying();
            if (avoid)
            {
                // Biome rechecked every 3 s; the lava flags are written once on first entering the
                // ash lands.
                if (now >= _biomeNext)
                {
                    _biomeNext = now + 3f;
                    _ashlands = Hazards.IsAshlands(transform.position);
                    if (_ashlands && !_lavaFlags) SetLavaFlags();
                }
                if (now >= _hazNext)
                {
                    _hazNext = now + 0.25f;
                    CheckHazard();
                }
                if (_escaping)
                {
                    Vector3 to = _escapeTo - transform.position;
                    to.y = 0f;
                    // The escape ends after its 3 s limit or within 0.6 m of the target (0.36
                    // squared).
                    if (now >= _escapeUntil || to.sqrMagnitude < 0.36f) EndEscape();
                    else
                    {
                        Ai.MoveTowards(to.normalized, true);
                        SetState(TameState.Escape);
                        return;
                    }
                }
                // While a detour runs, the creature keeps its direction, or stands if every
                // direction was blocked.
                if (now < _steerUntil)
                {
                    if (_steerBlocked) { try { Ai.StopMoving(); } catch { } }
                    else Ai.MoveTowards(_steerDir, Ch.IsRunning());
                    UpdateState(false);
                    return;
                }
            }
            else _escaping = false;

            bool surround = false;
            try
            {
                if (Combat != null)
                {
                    Combat.FastTick(now);
                    surround = Combat.SurroundStep(dt);
                }
            }
            catch (Exception e)
            {
                if (!_errLogged) { _errLogged = true; TameCompanionsPlugin.Log.LogWarning("Kampfposition: " + e); }
            }
            if (avoid) LookAhead(now);
            UpdateState(surround);
        }

        // vorausschauend um Gefahren herumlenken
        private void LookAhead(float now)
        {
            Vector3 md = MoveDir;
            md.y = 0f;
            if (md.sqrMagnitude < 0.01f || now < _steerNext) return;
            _steerNext = now + 0.2f;
            if (!ComputeSteer(md.normalized)) return;
            if (_steerBlocked)
            {
                bool deadly = _ashlands && Hazards.IsDeadlyAt(transform.position + md.normalized * LookDistance());
                if (!deadly)
                {
                    if (now - _blockWindow > 4f) { _blockWindow = now; _blockCount = 0; }
                    if (++_blockCount > 3)
                    {
                        _steerBlocked = false;
                        _steerUntil = 0f;
                        return;
                    }
                }
            }
            // Detours last 0.75 s, blocked stops 0.5 s.
            _steerUntil = now + (_steerBlocked ? 0.5f : 0.75f);
            if (_steerBlocked) { try { Ai.StopMoving(); } catch { } }
            else Ai.MoveTowards(_steerDir, Ch.IsRunning());
        }

        /// <summary>
        /// A combat target maps to Attack, Reposition or Engage; no leader and no follow target
        /// maps to Stay; otherwise Wait, Hold, CatchUp, Return (4 s after combat) or Follow, in
        /// that order.
        /// </summary>
        private void UpdateState(bool surround)
        {
            Character target = Ai.GetTargetCreature();
            if (target != null)
            {
                bool attacking = false;
                try { attacking = Ch.InAttack(); } catch { }
                SetState(attacking ? TameState.Attack : surround ? TameState.Reposition : TameState.Engage);
            }
            else if (LeaderId == 0L && Ai.GetFollowTarget() == null)
            {
                SetState(TameState.Stay);
            }
            else
            {
                float now = Time.time;
                if (now - _followStamp > 0.6f) SetState(TameState.Wait);
                else if (WaitingByChoice) SetState(TameState.Hold);
                else if (_catchUp) SetState(TameState.CatchUp);
                else if (Combat != null && now - Combat.LastCombatTime < 4f) SetState(TameState.Return);
                else SetState(TameState.Follow);
            }
        }

        /// <summary>
        /// The probe radius is 80 % of the body radius plus 0.3: radius 0.5 probes 0.7 m.
        /// </summary>
        private bool HazardAt(Vector3 feet)
        {
            return Hazards.IsHazard(feet, BodyRadius * 0.8f + 0.3f, _ashlands);
        }

        /// <summary>
        /// Checks in order: a known hazard source under the body, standing in lava in the ash
        /// lands, then burning near a fire area.
        /// </summary>
        private void CheckHazard()
        {
            if (_escaping) return;
            Vector3 p = transform.position;
            float r = BodyRadius;
            Vector3 center;
            float hazRadius;
            string kind;
            bool area;
            if (Hazards.Source(p, r * 0.8f + 0.2f, _ashlands, out center, out hazRadius, out kind, out area))
            {
                PlanEscape(center, hazRadius, area, kind);
            }
            else if (_ashlands && Ch.InLava())
            {
                PlanEscape(p, 2.5f, true, "Lava");
            }
            else if (IsBurning())
            {
                EffectArea fire = Hazards.FireAt(p, r + 0.9f);
                if (fire != null)
                {
                    float fr = 1.5f;
                    // The fire radius is clamped to 0.5–4, default 1.5.
                    try { fr = Mathf.Clamp(fire.GetRadius(), 0.5f, 4f); } catch { }
                    PlanEscape(fire.transform.position, fr, false, "Feuer (brennt)");
                }
            }
        }

        private bool IsBurning()
        {
            try
            {
                SEMan se = Ch.GetSEMan();
                return se != null && se.HaveStatusEffect(SEMan.s_statusEffectBurning);
            }
            catch { return false; }
        }

        /// <summary>
        /// Hits with an attacker only record the time. Environment hits mark the spot in the hazard
        /// memory: burning, poison and smoke at most every 8 s and not shortly after an escape or
        /// creature hit or next to a known source; other types at most every 0.75 s.
        /// </summary>
        internal void OnHit(HitData hit)
        {
            if (!_inited || hit == null || Nv == null || !Nv.IsValid() || !Nv.IsOwner() || !Ch.IsTamed() || IsDowned) return;
            Character attacker = null;
            try { attacker = hit.GetAttacker(); } catch { }
            float now = Time.time;
            if (attacker != null)
            {
                _lastCreatureHit = now;
                return;
            }
            if (!Cfg.Enabled.Value || !Cfg.AvoidHazards.Value || !Cfg.DynamicHazards.Value) return;
            string type = hit.m_hitType.ToString();
            if (!EnvHitTypes.Contains(type)) return;
            // Forces a hazard check on the next AfterAiUpdate.
            _hazNext = 0f;
            Vector3 p = transform.position;
            bool lingering = type == "Burning" || type == "Poisoned" || type == "Smoke";
            if (lingering)
            {
                if (now - _lastEnvMark < 8f || now - _lastEscape < 6f || now - _lastCreatureHit < 3f) return;
                Vector3 c;
                float r;
                string kind;
                bool area;
                if (Hazards.Source(p, BodyRadius + 1f, _ashlands, out c, out r, out kind, out area)) return;
            }
            else if (now - _lastEnvMark < 0.75f) return;
            _lastEnvMark = now;
            Hazards.Remember(p, BodyRadius * 0.8f + 0.8f, Cfg.HazardMemorySeconds.Value);
            if (Cfg.DebugLog.Value) Dbg("Umgebungsschaden (" + type + ") bei " + name + ": Stelle als gefaehrlich gemerkt");
        }

        // Fluchtpunkt auf Ringen um die Gefahr suchen, bevorzugt nah am eigenen Standort und am Leader
        private void PlanEscape(Vector3 center, float hazRadius, bool area, string kind)
        {
            Vector3 p = transform.position;
            float r = BodyRadius;
            // Point hazards search rings around the centre at radius + body + 1.5 (radius 2, body
            // 0.5 gives 4, 5.5, 7); area hazards search around the creature at 3, 4.5 and 6.
            // Sixteen directions start from away, and a candidate's cost is its distance plus half
            // its distance to the leader.
            float clear = hazRadius + r + 1.5f;
            Vector3 away = p - center;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = -transform.forward;
                away.y = 0f;
            }
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            Player leader = FindPlayer(LeaderId);
            Vector3 origin = area ? p : new Vector3(center.x, p.y, center.z);
            float startToCenter = AiAccess.DistanceXZ(p, center);
            Vector3 eye = p + Vector3.up * 0.6f;
            bool found = false;
            float best = float.MaxValue;
            Vector3 goal = p;
            for (int ring = 0; ring < EscapeRings.Length && !found; ring++)
            {
                float radius = (area ? 2.5f + r : clear) + EscapeRings[ring];
                for (int i = 0; i < 16; i++)
                {
                    Vector3 dir = Quaternion.AngleAxis(i * 22.5f, Vector3.up) * away;
                    Vector3 cand = origin + dir * radius;
                    Vector3 ground;
                    if (!Hazards.GroundAt(cand, 2.5f, 5f, out ground)) continue;
                    if (HazardAt(ground)) continue;
                    if (Physics.Linecast(eye, ground + Vector3.up * 0.6f, Hazards.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                    if (!area && PassesCloser(p, ground, center, startToCenter)) continue;
                    if (EscapeBlocked(p, ground, center, hazRadius, area)) continue;
                    float cost = Vector3.Distance(p, ground);
                    if (leader != null) cost += 0.5f * Vector3.Distance(ground, leader.transform.position);
                    if (cost < best)
                    {
                        best = cost;
                        goal = ground;
                        found = true;
                    }
                }
            }
            // With no candidate, the fallback goal lies straight away: 3 m plus body for areas, or
            // just outside the clear distance for point hazards, at least 1.5 m.
            if (!found) goal = p + away * (area ? 3f + r : Mathf.Max(1.5f, clear - startToCenter));
            _escapeTo = goal;
            _escaping = true;
            _escapeUntil = Time.time + 3f;
            _lastEscape = Time.time;
            // Clears any detour so the escape direction is not overridden.
            _steerDir = Vector3.zero;
            _steerBlocked = false;
            _steerUntil = 0f;
            SetState(TameState.Escape);
            if (Cfg.DebugLog.Value) Dbg("Gefahr (" + kind + "): " + name + " weicht aus" + (found ? "" : " (Notausgang)"));
        }

        // fuehrt der Weg naeher an die Gefahrenmitte heran als der Start?
        private static bool PassesCloser(Vector3 p, Vector3 g, Vector3 center, float startToCenter)
        {
            Vector3 a = new Vector3(p.x, 0f, p.z);
            Vector3 b = new Vector3(g.x, 0f, g.z);
            Vector3 c = new Vector3(center.x, 0f, center.z);
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 0.0001f) return false;
            float t = Mathf.Clamp01(Vector3.Dot(c - a, ab) / len2);
            Vector3 closest = a + ab * t;
            return (closest - c).magnitude < startToCenter - 0.3f;
        }

        /// <summary>
        /// Samples the path at one and two thirds. Areas skip the first sample, and samples inside
        /// the escaped point hazard are tolerated, since leaving crosses it.
        /// </summary>
        private bool EscapeBlocked(Vector3 p, Vector3 g, Vector3 center, float hazRadius, bool area)
        {
            float r = BodyRadius * 0.6f + 0.2f;
            for (int i = 1; i <= 2; i++)
            {
                if (area && i == 1) continue;
                Vector3 c = Vector3.Lerp(p, g, i / 3f);
                Vector3 ground;
                if (Hazards.GroundAt(c, 1.5f, 3f, out ground)) c = ground;
                if (!Hazards.IsHazard(c, r, _ashlands)) continue;
                if (!area && AiAccess.DistanceXZ(c, center) < hazRadius + 0.5f) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An escape that ends outside any hazard resets the failure count; the third one ending
        /// inside a hazard teleports to a living leader if teleports are allowed and no portal hold
        /// is active.
        /// </summary>
        private void EndEscape()
        {
            _escaping = false;
            _lastEscape = Time.time;
            Vector3 center;
            float hazRadius;
            string kind;
            bool area;
            if (!Hazards.Source(transform.position, BodyRadius * 0.8f + 0.2f, _ashlands, out center, out hazRadius, out kind, out area))
            {
                _escapeFails = 0;
                return;
            }
            if (++_escapeFails < 3) return;
            _escapeFails = 0;
            Player leader = FindPlayer(LeaderId);
            if (leader != null && !leader.IsDead() && Cfg.TeleportEnabled.Value && !CompanionManager.PortalHold(leader))
                TeleportBehind(leader, "aus Gefahr gerettet (" + kind + ")");
        }

        private void SetLavaFlags()
        {
            _lavaFlags = true;
            try
            {
                Ai.m_avoidLava = true;
                Ai.m_avoidLavaFlee = true;
                Ai.m_skipLavaTargets = true;
                Ai.m_fleeInLava = true;
            }
            catch { }
        }

        private float LookDistance()
        {
            // Body plus 1 m, plus up to 2 m of speed in the ash lands: radius 0.5 at speed 5 gives
            // 1.5 + 1.5 = 3.0.
            float d = BodyRadius + 1f;
            if (_ashlands && _rb != null) d += Mathf.Min(2f, _rb.linearVelocity.magnitude * 0.3f);
            return d;
        }

        /// <summary>
        /// Returns false when the way ahead is clear. Otherwise it tries 40, 80, 120 and 160
        /// degrees, the last-used side first, and keeps the first direction free of hazards and
        /// solids; if none is free it reports blocked.
        /// </summary>
        private bool ComputeSteer(Vector3 md)
        {
            _steerDir = Vector3.zero;
            _steerBlocked = false;
            Vector3 p = transform.position;
            float look = LookDistance();
            if (!HazardAt(p + md * look) && (!_ashlands || !Hazards.IsDeadlyAt(p + md * (BodyRadius + 0.6f)))) return false;
            Vector3 eye = p + Vector3.up * 0.6f;
            float[] angles = new float[] { 40f, 80f, 120f, 160f };
            for (int i = 0; i < angles.Length; i++)
            {
                for (int k = 0; k < 2; k++)
                {
                    int side = k == 0 ? _steerSide : -_steerSide;
                    Vector3 d = Quaternion.AngleAxis(angles[i] * side, Vector3.up) * md;
                    if (HazardAt(p + d * look)) continue;
                    if (Physics.Raycast(eye, d, look, Hazards.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                    _steerDir = d;
                    _steerSide = side;
                    return true;
                }
            }
            _steerBlocked = true;
            return true;
        }

        /// <summary>
        /// Restores a percentage of max health per second: max 200, 2 %, multiplier 1 and dt 0.5
        /// give 2 HP per tick.
        /// </summary>
        private void Regen(float dt, bool inCombat)
        {
            float max = Ch.GetMaxHealth();
            float hp = Ch.GetHealth();
            if (hp >= max) return;
            float pct = inCombat ? Cfg.RegenCombatPct.Value : Cfg.RegenRestPct.Value;
            float mult = SafeHungry() ? Cfg.HungryMult.Value : Cfg.FedMult.Value;
            float gain = max * (pct / 100f) * mult * dt;
            if (gain > 0f) Ch.SetHealth(Mathf.Min(max, hp + gain));
        }

        /// <summary>
        /// A repeat call while already downed only pins health at 1. Otherwise the duration shrinks
        /// per star: 60 s with 0.1 reduction at level 3 (2 stars) gives 48 s, and never below 30 %
        /// of the base.
        /// </summary>
        internal void EnterDowned()
        {
            ClearDeadFlag(Ch);
            ZDO z = Nv.GetZDO();
            if (z.GetFloat(K_DownLeft, 0f) > 0f)
            {
                Ch.SetHealth(1f);
                return;
            }
            if (Cfg.DebugLog.Value)
            {
                long stamp = z.GetLong(K_RecStamp, 0L);
                Dbg("Bewusstlos: " + name + " | " + (stamp == 0L ? "erstmals" : ((NowMs() - stamp) / 1000f).ToString("0.0") + " s nach letzter Erholung") + " | " + DumpState());
            }
            int stars = Mathf.Max(0, Ch.GetLevel() - 1);
            float factor = Mathf.Max(0.3f, 1f - Cfg.DownedStarReduction.Value * stars);
            float seconds = Cfg.DownedSeconds.Value * factor;
            z.Set(K_DownLeft, seconds);
            z.Set(K_DownStamp, NowMs());
            Ch.SetHealth(1f);
            CompanionManager.SetAlerted(Ai, false);
            SetAiActive(false);
            _visualDown = false;
            ApplyDownVisual(true);
            ResetStuck();
            _escaping = false;
            _slotOk = false;
            if (Combat != null) Combat.Reset();
            if (Nav != null) Nav.Reset();
            SetState(TameState.Downed);
            CompanionManager.Say(gameObject, Loc.T("down_say"));
        }

        // endet die Bewusstlosigkeit beim naechsten TickDowned?
        private bool DownedWillEnd()
        {
            // Mirrors the TickDowned formula without writing, so Update can end the knockout
            // between ticks.
            ZDO z = Nv.GetZDO();
            if (z == null || ZNet.instance == null) return false;
            float left = z.GetFloat(K_DownLeft, 0f);
            if (left <= 0f) return false;
            long now = NowMs();
            float elapsed = Mathf.Max(0f, (now - z.GetLong(K_DownStamp, now)) / 1000f);
            float recent = Mathf.Min(elapsed, 1.5f);
            float speed = Player.GetClosestPlayer(transform.position, 15f) != null ? Cfg.LeaderNearSpeed.Value : 1f;
            return left - (elapsed - recent + recent * speed) <= 0f;
        }

        /// <summary>
        /// Only the latest 1.5 s of elapsed time are scaled by the nearby-player speed; older time
        /// counts 1:1. Left 30 and elapsed 0.5 at speed 3 gives 28.5; elapsed 10 gives 30 - (8.5 +
        /// 4.5) = 17. Returns true while downed and on the recovery tick.
        /// </summary>
        private bool TickDowned(float dt)
        {
            ZDO z = Nv.GetZDO();
            float left = z.GetFloat(K_DownLeft, 0f);
            if (left <= 0f)
            {
                if (_aiOffByUs) WakeUp();
                return false;
            }
            // With companion protection off, any knockout ends at once.
            if (!Cfg.TamesProtected())
            {
                Recover();
                return true;
            }
            long now = NowMs();
            long stamp = z.GetLong(K_DownStamp, now);
            float elapsed = Mathf.Max(0f, (now - stamp) / 1000f);
            float recent = Mathf.Min(elapsed, 1.5f);
            float older = elapsed - recent;
            float speed = Player.GetClosestPlayer(transform.position, 15f) != null ? Cfg.LeaderNearSpeed.Value : 1f;
            left -= older + recent * speed;
            // The stamp moves forward, so the next call only subtracts the new span.
            z.Set(K_DownStamp, now);
            if (left <= 0f)
            {
                Recover();
                return true;
            }
            z.Set(K_DownLeft, left);
            SetAiActive(false);
            // Health stays pinned at 1 and horizontal drift is stopped, keeping vertical velocity
            // so the body can still fall.
            if (Ch.GetHealth() < 1f) Ch.SetHealth(1f);
            if (_rb != null) _rb.linearVelocity = new Vector3(0f, _rb.linearVelocity.y, 0f);
            return true;
        }

        /// <summary>
        /// Clears the knockout and stamps recovery for every client, heals to the configured
        /// percentage, wakes the creature, re-attaches the leader, then opens the 20 s residue
        /// check, the 4 s stand window and the action lock.
        /// </summary>
        private void Recover()
        {
            ZDO z = Nv.GetZDO();
            z.Set(K_DownLeft, 0f);
            z.Set(K_RecStamp, NowMs());
            ClearStatusEffects();
            ClearDeadFlag(Ch);
            Ch.SetHealth(Ch.GetMaxHealth() * Cfg.RecoverHealthPct.Value / 100f);
            _lastHp = Ch.GetHealth();
            WakeUp();
            Player leader = FindPlayer(z.GetLong(K_Leader, 0L));
            if (leader != null && !leader.IsDead())
            {
                try
                {
                    Ai.ResetPatrolPoint();
                    Ai.SetFollowTarget(leader.gameObject);
                }
                catch { }
            }
            ResetFollowState(transform.position);
            _recoverCheckUntil = Time.time + 20f;
            _standUntil = Time.time + 4f;
            _recoverAt = Time.time;
            _recoverPos = transform.position;
            _rebindDone = false;
            _lockUntil = Mathf.Max(_lockUntil, Time.time + Mathf.Max(0f, Cfg.RecoverLockSeconds.Value));
            _hazNext = 0f;
            if (Cfg.DebugLog.Value)
            {
                string sleeping = "?";
                try { sleeping = Convert.ToString(SleepingField != null ? SleepingField.GetValue(Ai) : null); } catch { }
                Dbg(string.Format("Recover {0}: ai.enabled={1} m_sleeping={2} follow={3} leader={4}",
                    name, Ai.enabled, sleeping, Ai.GetFollowTarget() != null, leader != null ? leader.GetPlayerName() : "none"));
            }
            CompanionManager.Say(gameObject, Loc.T("up_say"));
        }

        /// <summary>
        /// Passing true to ResetAnimator advances it by 2 s past the get-up motion.
        /// </summary>
        private void WakeUp()
        {
            ClearDeadFlag(Ch);
            SetAiActive(true);
            _visualDown = false;
            ForceAwake();
            ResetAnimator(true);
            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.WakeUp();
            }
        }

        /// <summary>
        /// Records whether this class switched the AI off, so TickDowned knows to wake it later.
        /// </summary>
        private void SetAiActive(bool on)
        {
            if (!on)
            {
                try { Ai.StopMoving(); } catch { }
            }
            Ai.enabled = on;
            _aiOffByUs = !on;
        }

        /// <summary>
        /// Clears sleep through the AI method, the field and the ZDO key, each in its own try.
        /// </summary>
        private void ForceAwake()
        {
            try { if (WakeupMethod != null) WakeupMethod.Invoke(Ai, null); } catch { }
            try { if (SleepingField != null) SleepingField.SetValue(Ai, false); } catch { }
            try { Nv.GetZDO().Set(H_Sleeping, false); } catch { }
        }

        /// <summary>
        /// Lying if the down visual is set, the animator's sleeping flag is on, or the AI's
        /// sleeping field is set.
        /// </summary>
        private bool IsStillLying()
        {
            if (_visualDown) return true;
            if (HasSleepParam() && _anim != null && _anim.GetBool("sleeping")) return true;
            try
            {
                if (SleepingField != null && (bool)SleepingField.GetValue(Ai)) return true;
            }
            catch { }
            return false;
        }

        private void SetSleepAnim(bool on)
        {
            if (_anim == null || !HasSleepParam()) return;
            try
            {
                // The owner sets it through the synced animation so other clients follow; the
                // local animator is set directly as well.
                if (Nv != null && Nv.IsOwner() && _zanim != null) _zanim.SetBool("sleeping", on);
                _anim.SetBool("sleeping", on);
            }
            catch { }
        }

        // nach der Erholung einige Sekunden lang Aufstehen erzwingen und die erste Bewegung protokollieren
        private void LateUpdate()
        {
            // During the 4 s window it keeps the AI on and clears sleep and the dead trigger each
            // frame, logging the first movement over 0.5 m; at the end it logs if no movement
            // happened or the creature still lies.
            if (!_inited || _standUntil <= 0f) return;
            if (Nv == null || !Nv.IsValid() || !Nv.IsOwner() || IsDowned) return;
            if (Time.time >= _standUntil)
            {
                _standUntil = 0f;
                if (Cfg.DebugLog.Value)
                {
                    if (_recoverAt >= 0f) Dbg("Keine Bewegung in 4 s nach Erholung: " + name + " | " + DumpState());
                    try
                    {
                        if (IsStillLying()) TameCompanionsPlugin.Log.LogWarning("Tame liegt nach Erholung noch: " + name + " | " + DumpState());
                    }
                    catch { }
                }
                _recoverAt = -1f;
                return;
            }
            try
            {
                if (_recoverAt >= 0f && (transform.position - _recoverPos).sqrMagnitude > 0.25f)
                {
                    if (Cfg.DebugLog.Value) Dbg("Erste Bewegung " + (Time.time - _recoverAt).ToString("0.00") + " s nach Erholung: " + name);
                    _recoverAt = -1f;
                }
                if (!Ai.enabled) Ai.enabled = true;
                _aiOffByUs = false;
                if (SleepingField != null && (bool)SleepingField.GetValue(Ai)) SleepingField.SetValue(Ai, false);
                if (HasSleepParam() && _anim != null && _anim.GetBool("sleeping")) SetSleepAnim(false);
                if (ParamExists("dead")) _anim.ResetTrigger("dead");
            }
            catch { }
        }

        /// <summary>
        /// Results are cached per name, including misses, so the parameter list is scanned once per
        /// name.
        /// </summary>
        private bool ParamExists(string param)
        {
            bool found;
            if (_paramCache.TryGetValue(param, out found)) return found;
            found = false;
            if (_anim != null)
            {
                try
                {
                    foreach (AnimatorControllerParameter prm in _anim.parameters)
                        if (prm.name == param) { found = true; break; }
                }
                catch { }
            }
            _paramCache[param] = found;
            return found;
        }

        private bool HasSleepParam()
        {
            return ParamExists("sleeping");
        }

        /// <summary>
        /// Acts only on a change. Down uses the sleeping flag, set only by the owner and synced, or
        /// else the dead trigger; up rebinds the animator.
        /// </summary>
        private void ApplyDownVisual(bool down)
        {
            if (_visualDown == down || _anim == null) return;
            _visualDown = down;
            try
            {
                if (down)
                {
                    if (HasSleepParam())
                    {
                        if (Nv.IsOwner())
                        {
                            if (_zanim != null) _zanim.SetBool("sleeping", true);
                            _anim.SetBool("sleeping", true);
                        }
                    }
                    else if (ParamExists("dead"))
                    {
                        _anim.SetTrigger("dead");
                    }
                }
                else
                {
                    ResetAnimator();
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebind followed by Update(0) restores the default pose.
        /// </summary>
        private void ResetAnimator(bool skipGetUp = false)
        {
            try
            {
                if (Nv != null && Nv.IsOwner() && _zanim != null && HasSleepParam()) _zanim.SetBool("sleeping", false);
                if (_anim != null)
                {
                    _anim.Rebind();
                    _anim.Update(0f);
                    if (skipGetUp) _anim.Update(2f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on each client that receives it, opening a 2 s butcher window locally.
        /// </summary>
        private void RPC_Butcher(long sender)
        {
            _butcherUntil = Time.time + 2f;
        }

        internal bool ButcherActive { get { return Time.time < _butcherUntil; } }

        internal void NotifyButcher()
        {
            if (_inited && Nv != null && Nv.IsValid()) Nv.InvokeRPC("TC_Butcher");
        }

        /// <summary>
        /// Only the owner shortens the knockout; at 0.5 s or less left it recovers: 10 left with 12
        /// of help recovers.
        /// </summary>
        private void RPC_Help(long sender, float seconds)
        {
            if (!Nv.IsOwner()) return;
            ZDO z = Nv.GetZDO();
            float left = z.GetFloat(K_DownLeft, 0f);
            if (left <= 0f) return;
            left -= seconds;
            if (left <= 0.5f) Recover();
            else z.Set(K_DownLeft, left);
        }

        internal void Help()
        {
            // The local lock is set before the RPC, so the helper's client is locked at once.
            if (IsDowned) _lockUntil = Time.time + Mathf.Max(0f, Cfg.RecoverLockSeconds.Value);
            Nv.InvokeRPC("TC_Help", Cfg.HelpSeconds.Value);
        }

        internal void GiveXp(float xp)
        {
            if (xp > 0f && _inited && Nv != null && Nv.IsValid()) Nv.InvokeRPC("TC_AddXp", xp);
        }

        /// <summary>
        /// Only the owner applies experience. With thresholds 100 and 300 a total of 250 gives 1
        /// star and level 2. The second threshold is at least the first, stars are capped by
        /// MaxStars, and the level only ever rises, healing fully on each rise.
        /// </summary>
        private void RPC_AddXp(long sender, float xp)
        {
            if (!Nv.IsOwner() || !Ch.IsTamed() || !Cfg.StarsEnabled.Value || xp <= 0f) return;
            ZDO z = Nv.GetZDO();
            float total = z.GetFloat(K_Xp, 0f) + xp;
            z.Set(K_Xp, total);
            float star1 = Cfg.XpStar1.Value;
            float star2 = Mathf.Max(star1, Cfg.XpStar2.Value);
            int stars = total >= star2 ? 2 : total >= star1 ? 1 : 0;
            stars = Mathf.Min(stars, Cfg.MaxStars.Value);
            int current = Ch.GetLevel() - 1;
            if (stars > current)
            {
                Ch.SetLevel(stars + 1);
                z.Set(K_Level, stars + 1);
                Ch.SetHealth(Ch.GetMaxHealth());
                try
                {
                    if (Tm.m_tamedEffect != null) Tm.m_tamedEffect.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
                }
                catch { }
                CompanionManager.Say(gameObject, Loc.T("star_up", stars, Cfg.MaxStars.Value));
            }
        }

        private void SyncLevelVisual()
        {
            ZDO z = Nv.GetZDO();
            if (z == null) return;
            int level = z.GetInt(K_Level, 0);
            // Level 0 means none stored; otherwise the character's level is corrected when it
            // differs.
            if (level > 0 && level != Ch.GetLevel()) Ch.SetLevel(level);
        }

        internal static string Fmt(float sec)
        {
            // Rounds up and clamps at zero: 75.2 gives "1:16", negative input "0:00".
            int s = Mathf.Max(0, Mathf.CeilToInt(sec));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        internal string HudLabel()
        {
            if (Nv == null || !Nv.IsValid() || Ch == null || !Ch.IsTamed()) return "";
            // Shows the knockout countdown, otherwise the leader's name when a stored leader is
            // loaded, and an empty string in every other case.
            if (IsDowned) return "<color=#ff5a5a>" + Loc.T("knocked") + " " + Fmt(DownLeft) + "</color>";
            long lid = LeaderId;
            if (lid == 0L) return "";
            Player leader = FindPlayer(lid);
            if (leader == null) return "";
            return "<color=#ffffff>" + Loc.T("follows", leader.GetPlayerName()) + "</color>";
        }

        internal string ExtraHover()
        {
            if (Nv == null) return "";
            ZDO z = Nv.GetZDO();
            if (z == null) return "";
            if (!Ch.IsTamed())
            {
                if (!Cfg.ShowTimer.Value) return "";
                float total = Tm.m_tamingTime;
                if (total <= 0f) return "";
                // Taming progress shows only once started (over 0.5 s below the total): total 1800
                // with 900 left shows 50 %.
                float left = z.GetFloat("TameTimeLeft", total);
                bool started = left < total - 0.5f;
                if (!started) return "";
                float pct = Mathf.Clamp01(1f - left / total) * 100f;
                string s = "\n" + Loc.T("taming") + ": <color=yellow>" + Fmt(left) + "</color> / " + Fmt(total) + "  (" + pct.ToString("0") + "%)";
                if (SafeHungry()) s = s + "\n<color=orange>" + Loc.T("paused") + "</color>";
                return s;
            }
            string r = "";
            if (IsDowned)
            {
                r = r + "\n<color=red>" + Loc.T("knocked") + ": " + Fmt(DownLeft) + "</color>  " + CompanionManager.WrapHint(CompanionManager.UseKeyHint()) + Loc.T("first_aid");
            }
            else if (Tm.m_commandable && Cfg.ShowGroupKeyHint.Value)
            {
                r += CompanionManager.CommandHints(FollowsLocalPlayer());
            }
            return r;
        }

        /// <summary>
        /// Stored by value in a field, so calling Check on the field updates it in place; it
        /// returns true once 0.05 s have accumulated, for example every third frame at 60 fps.
        /// </summary>
        private struct Throttle
        {
            private float _t;
            public bool Check(float dt)
            {
                _t += dt;
                if (_t < 0.05f) return false;
                _t = 0f;
                return true;
            }
        }
    }
}
