/*
 * Stand-in for the game's own assembly, which is not served here. Only the members the plug-in
 * uses. It plays the game's part plainly within one process: characters have health, levels and
 * tame state; hits go Damage -> RPC_Damage, and the owner's CheckDeath -> OnDeath runs each frame;
 * the AI walks straight to its follow target or its enemy and hits it when close; ZDOs store
 * values; RPCs are delivered at once.
 * Methods the plug-in patches keep the game's names and signatures and are not inlined, so the
 * patches run wherever the stand-in calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // FNV-1a in this stub. The game's own GetStableHashCode mixes characters by a
            // different scheme, so the numbers keyed by it here, such as ZDO keys and prefab
            // hashes, do not match the game's.
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class ZInput
{
    static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>();
    static KeyCode _down = KeyCode.None;
    static int _downFrame = -1;
    public static bool GamepadActive;
    public static void AddButton(string name, KeyCode key) { Buttons[name] = key; }
    /// <summary>Host side: the key goes down in the coming frame.</summary>
    public static void PressKey(KeyCode key) { _down = key; _downFrame = Time.frameCount + 1; }
    public static bool GetButtonDown(string name) =>
        Buttons.TryGetValue(name, out KeyCode k) && k != KeyCode.None && k == _down && _downFrame == Time.frameCount;
    public static bool IsGamepadActive() => GamepadActive;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    Vector3 _pos;
    long _owner;
    int _prefab;
    internal ZDO(ZDOID id, int prefab, long owner) { m_uid = id; _prefab = prefab; _owner = owner; }
    T Get<T>(int key, T def) => _values.TryGetValue(key, out object v) && v is T t ? t : def;
    public void Set(string key, long v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, float v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, int v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, bool v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Vector3 v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, ZDOID v) => Set(key.GetStableHashCode(), v);
    public void Set(int key, long v) => _values[key] = v;
    public void Set(int key, float v) => _values[key] = v;
    public void Set(int key, int v) => _values[key] = v;
    public void Set(int key, bool v) => _values[key] = v;
    public void Set(int key, string v) => _values[key] = v;
    public void Set(int key, Vector3 v) => _values[key] = v;
    public void Set(int key, ZDOID v) => _values[key] = v;
    public long GetLong(string key, long def = 0L) => GetLong(key.GetStableHashCode(), def);
    public long GetLong(int key, long def = 0L) => Get(key, def);
    public float GetFloat(string key, float def = 0f) => GetFloat(key.GetStableHashCode(), def);
    public float GetFloat(int key, float def = 0f) => Get(key, def);
    public int GetInt(string key, int def = 0) => GetInt(key.GetStableHashCode(), def);
    public int GetInt(int key, int def = 0) => Get(key, def);
    public bool GetBool(string key, bool def = false) => GetBool(key.GetStableHashCode(), def);
    public bool GetBool(int key, bool def = false) => Get(key, def);
    public string GetString(string key, string def = "") => Get(key.GetStableHashCode(), def);
    public string GetString(int key, string def = "") => Get(key, def);
    public Vector3 GetVec3(string key, Vector3 def) => Get(key.GetStableHashCode(), def);
    public Vector3 GetVec3(int key, Vector3 def) => Get(key, def);
    public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), ZDOID.None);
    public ZDOID GetZDOID(int key) => Get(key, ZDOID.None);
    public Vector3 GetPosition() => _pos;
    public void SetPosition(Vector3 p) { _pos = p; }
    public int GetPrefab() => _prefab;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) { _owner = uid; }
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long _session = 1;
    uint _next = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public static long GetSessionID() => _session;
    public ZDO CreateNewZDO(Vector3 pos, int prefab)
    {
        ZDO z = new ZDO(new ZDOID(_session, _next++), prefab, _session);
        z.SetPosition(pos);
        m_objectsByID[z.m_uid] = z;
        return z;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    /// <summary>A ZDO left without an owner is taken by the peer near it, which is this one.</summary>
    internal void ReleaseNearbyZDOS()
    {
        foreach (ZDO z in m_objectsByID.Values) if (z.GetOwner() == 0L) z.SetOwner(_session);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public double TimeSeconds;
    public double GetTimeSeconds() => TimeSeconds;
    /// <summary>
    /// Fixed true in this stub, so every peer acts as the server. In the game only the peer hosting
    /// the world returns true.
    /// </summary>
    public bool IsServer() => true;
    void Awake() { instance = this; if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan(); }
    void Update() { TimeSeconds += Time.deltaTime; ZDOMan.instance.ReleaseNearbyZDOS(); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<int, GameObject> Prefabs = new Dictionary<int, GameObject>();
    void Awake() { instance = this; }
    public GameObject GetPrefab(int hash) => Prefabs.TryGetValue(hash, out GameObject g) ? g : null;
    public GameObject FindInstance(ZDOID id)
    {
        foreach (ZNetView nv in ZNetView.Views) if (nv != null && nv.IsValid() && nv.GetZDO().m_uid == id) return nv.gameObject;
        return null;
    }
    /// <summary>
    /// Always true in this stub. The game reports whether the zones around the point are loaded
    /// yet.
    /// </summary>
    public bool IsAreaReady(Vector3 p) => true;
}

public class ZPackage { }

public class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> Views = new List<ZNetView>();
    ZDO _zdo;
    readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();
    void Awake()
    {
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
        _zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
        Views.Add(this);
    }
    void OnDestroy() { Views.Remove(this); _zdo = null; }
    /// <summary>The owner keeps its object's position in the ZDO, as the game's sync does.</summary>
    void LateUpdate() { if (IsOwner()) _zdo.SetPosition(transform.position); }
    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => _zdo != null && _zdo.IsOwner();
    public void ClaimOwnership() { _zdo?.SetOwner(ZDOMan.GetSessionID()); }
    public void Register(string name, Action<long> f) => _rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => _rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _rpcs[name] = f;
    /// <summary>Delivered at once: this process is every peer.</summary>
    public void InvokeRPC(string name, params object[] args)
    {
        if (!_rpcs.TryGetValue(name, out Delegate d)) return;
        object[] all = new object[args.Length + 1];
        all[0] = ZDOMan.GetSessionID();
        Array.Copy(args, 0, all, 1, args.Length);
        // Runs the handler directly in this process, with this session as sender. The game sends
        // the call over the network to the object's owner.
        d.DynamicInvoke(all);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();
    public void Register<T>(string name, Action<long, T> f) => _rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _rpcs[name] = f;
    public bool IsRegistered(string name) => _rpcs.ContainsKey(name);
    /// <summary>Every peer is this process, so the handler runs at once, with this session as sender.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        // The target argument is ignored in this stub, and the handler runs once, here. In the
        // game only the addressed peer runs the handler, or every peer when the target is
        // Everybody.
        if (!_rpcs.TryGetValue(name, out Delegate d)) return;
        object[] all = new object[args.Length + 1];
        all[0] = ZDOMan.GetSessionID();
        Array.Copy(args, 0, all, 1, args.Length);
        d.DynamicInvoke(all);
    }
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(Everybody, name, args);
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, Boat, Structural, Turret, Tar, Impact, Self, CinderFire, AshlandsOcean }
    public class DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage = new DamageTypes();
    public HitType m_hitType;
    public Vector3 m_point;
    public ZDOID m_attacker;
    public Character AttackerCharacter;
    public Character GetAttacker() => AttackerCharacter;
    public void SetAttacker(Character c) { AttackerCharacter = c; m_attacker = c != null && c.GetComponent<ZNetView>() != null && c.GetComponent<ZNetView>().IsValid() ? c.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None; }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public int NameHash() => m_name.GetStableHashCode();
}
public class SE_Stats : StatusEffect { public float m_healthPerTick, m_healthOverTime, m_healthUpFront; }
public class SE_Burning : SE_Stats { }
public class SE_Poison : SE_Stats { }

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    readonly List<StatusEffect> _effects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => _effects;
    public void AddStatusEffect(StatusEffect se) { _effects.Add(se); }
    public bool HaveStatusEffect(int hash) => _effects.Any(e => e.NameHash() == hash);
    public void RemoveAllStatusEffects(bool quiet = false) { _effects.Clear(); }
}

public class Character : MonoBehaviour
{
    internal static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_flying;
    public bool m_boss;
    public float m_speed = 2f, m_runSpeed = 6f;
    public float m_health = 10f;
    public Character.Faction m_faction = Faction.ForestMonsters;
    Vector3 m_moveDir;
    bool m_isDead;
    float m_maxAirAltitude;
    internal bool m_tamed;
    internal int m_level = 1;
    internal bool m_run;
    readonly SEMan m_seman = new SEMan();
    internal float m_lastAttack = -99f;

    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    protected virtual void Awake() { s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;
    ZDO Zdo => GetComponent<ZNetView>()?.GetZDO();
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => Zdo != null ? Zdo.GetBool("tamed", m_tamed) : m_tamed;
    public void SetTamed(bool on) { m_tamed = on; Zdo?.Set("tamed", on); }
    public float GetMaxHealth() => Zdo != null ? Zdo.GetFloat("max_health", m_health * m_level) : m_health * m_level;
    public float GetHealth() => Zdo != null ? Zdo.GetFloat("health", GetMaxHealth()) : m_health;
    public void SetHealth(float h) { Zdo?.Set("health", Mathf.Max(0f, h)); }
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = Mathf.Max(1, level); }
    public bool IsDead() => m_isDead;
    public bool IsFlying() => m_flying;
    public bool IsBoss() => m_boss;
    public bool IsSwimming() => transform.position.y < -1f;
    public bool IsOnGround() => transform.position.y < 0.1f;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0f;
    /// <summary>
    /// InLava and IsStaggering are fixed false in this stub. The game checks for lava under the
    /// character and reports a stagger in progress.
    /// </summary>
    public bool InLava() => false;
    public bool IsStaggering() => false;
    public bool InAttack() => Time.time - m_lastAttack < 0.5f;
    public float GetRadius() => AttachedRadius();
    float AttachedRadius() { Collider c = GetComponent<Collider>(); return c != null ? Mathf.Max(c.size.x, c.size.z) * 0.5f : 0.5f; }
    public string GetHoverName() => m_name;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetMoveDir() => m_moveDir;

    /// <summary>Walks for one frame along dir (flat, at m_speed or m_runSpeed).</summary>
    internal void Walk(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_moveDir = dir.normalized;
        m_run = run;
        transform.position += m_moveDir * (run ? m_runSpeed : m_speed) * Time.deltaTime;
        if (m_moveDir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_moveDir);
    }
    internal void StopWalking() { m_moveDir = Vector3.zero; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (GetComponent<ZNetView>() == null || !GetComponent<ZNetView>().IsValid()) return;
        GetComponent<ZNetView>().InvokeRPC("Damage", hit);
    }

    protected virtual void Start()
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.Register<HitData>("Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    /// <summary>The owner checks for death once a frame, as the game does, not inside the hit.</summary>
    protected virtual void FixedUpdate()
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsOwner()) CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        m_isDead = true;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        // Removes the object at once, with no death effects. The game's version creates the
        // character's death effects before removing it.
        Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Only starts the 0.5 s swing timer, and target and secondaryAttack are ignored. No blow
        // lands from this call, while in the game the weapon's attack deals the hit. Here
        // MonsterAI.UpdateAI builds and applies the HitData itself after this returns true.
        if (InAttack()) return false;
        m_lastAttack = Time.time;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "Player";
    public long m_playerID = 1;
    public GameObject m_hovering;
    public Ship m_standingOnShip;
    bool m_teleporting;
    string m_emote = "";
    float m_emoteUntil;
    /// <summary>Every message shown, newest last, for the host to read back.</summary>
    public readonly List<string> Messages = new List<string>();

    protected override void Awake() { base.Awake(); s_players.Add(this); m_faction = Faction.Players; }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }
    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetClosestPlayer(Vector3 p, float maxRange)
    {
        Player best = null; float bd = maxRange;
        foreach (Player pl in s_players) { float d = Vector3.Distance(pl.transform.position, p); if (d < bd) { bd = d; best = pl; } }
        return best;
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// Fixed false in this stub. The game returns true while the player is attached to something
    /// such as a chair, a bed or a ship's controls.
    /// </summary>
    public bool IsAttached() => false;
    public new bool IsSwimming() => base.IsSwimming();
    public GameObject GetHoverObject() => m_hovering;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public bool InEmote() => Time.time < m_emoteUntil;
    public string LastEmote => m_emote;
    /// <summary>
    /// oneshot is ignored, and every emote lasts a fixed 2 s in this stub. The game plays the emote
    /// animation and, for looping ones, keeps it until the player moves.
    /// </summary>
    public void StartEmote(string emote, bool oneshot = true) { m_emote = emote; m_emoteUntil = Time.time + 2f; }
    /// <summary>
    /// Only records the text. type, amount and icon are ignored and nothing is shown, unlike the
    /// game, which puts the message on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { Messages.Add(msg); }
    bool TakeInput() => !InventoryGui.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Moves the player at once, and distantTeleport is ignored. In the game a distant teleport
        // waits for the target area to load before placing the player.
        if (IsTeleporting()) return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        // Only sets health to 0, and the player object stays. The game's player death also leaves
        // a tombstone holding the inventory.
        SetHealth(0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie = false)
    {
        // spawnValkyrie is ignored in this stub. In the game it lets a new character arrive with
        // the valkyrie.
        SetHealth(GetMaxHealth());
    }
}

public class Sprite { }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public readonly List<string> NpcTexts = new List<string>();
    void Awake() { instance = this; }
    /// <summary>
    /// Only records the text. talker, offset, cullDistance, ttl, topic and large are ignored,
    /// unlike the game, which shows the text floating over the talker.
    /// </summary>
    void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) { NpcTexts.Add(text); }
}

public class StaticTarget : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 30f;
    protected Character m_character;
    protected GameObject m_follow;
    protected Vector3 m_patrolPoint;
    protected bool m_patrol;
    protected bool m_alerted;
    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    /// <summary>Enemies are the characters of another side; tamed creatures side with the players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayers = a.IsPlayer() || a.IsTamed(), bPlayers = b.IsPlayer() || b.IsTamed();
        if (aPlayers && bPlayers) return false;
        if (aPlayers || bPlayers) return true;
        return a.m_faction != b.m_faction;
    }

    public bool IsAlerted() => m_alerted;
    void SetAlerted(bool on) { m_alerted = on; }
    public virtual bool HaveTarget() => false;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() => m_follow;
    public void SetPatrolPoint() { m_patrolPoint = transform.position; m_patrol = true; }
    public void ResetPatrolPoint() { m_patrol = false; }
    public void StopMoving() { m_character?.StopWalking(); }
    public void MoveTowards(Vector3 dir, bool run) { m_character?.Walk(dir, run); }
    public void LookTowards(Vector3 dir) { if (dir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(dir); }

    /// <summary>Walks straight to the point; true once within dist.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 d = point - transform.position; d.y = 0f;
        if (d.magnitude <= dist) { StopMoving(); return true; }
        MoveTowards(d, run);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt)
    {
        float d = Vector3.Distance(go.transform.position, transform.position);
        if (d > 3f) MoveTo(dt, go.transform.position, 0f, d > 10f); else StopMoving();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null; float bd = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        if (Vector3.Distance(point, transform.position) > distance) MoveTo(dt, point, 0f, run);
        else StopMoving();
    }

    void FixedUpdate()
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && nv.IsOwner() && enabled) UpdateAI(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => true;
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_avoidLava, m_avoidLavaFlee, m_skipLavaTargets, m_fleeInLava;
    Character m_targetCreature;
    StaticTarget m_targetStatic;
    float m_updateTargetTimer;
    Vector3 m_lastKnownTargetPos;
    bool m_beenAtLastPos;
    bool m_sleeping;
    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    public override bool HaveTarget() => m_targetCreature != null || m_targetStatic != null;
    void Wakeup() { m_sleeping = false; }

    /// <summary>
    /// Retargets every 2 s (FindEnemy), walks to the target and strikes it when in reach, else
    /// follows its follow target, else keeps to its patrol point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (m_sleeping) return true;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character e = FindEnemy();
            if (e != null) { m_targetCreature = e; m_alerted = true; }
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature != null)
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            Humanoid h = m_character as Humanoid;
            float reach = h != null && h.GetCurrentWeapon() != null && h.GetCurrentWeapon().m_shared.m_aiAttackRange > 0f
                ? h.GetCurrentWeapon().m_shared.m_aiAttackRange : 2f;
            if (MoveTo(dt, m_targetCreature.transform.position, reach + m_targetCreature.GetRadius(), true))
            {
                LookTowards(m_targetCreature.transform.position - transform.position);
                // A creature strikes at most every 1.5 s; the swing itself lasts 0.5 s.
                if (h != null && Time.time - h.m_lastAttack >= 1.5f && h.StartAttack(m_targetCreature, false))
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_slash = 5f * m_character.GetLevel();
                    hit.SetAttacker(m_character);
                    hit.m_hitType = HitData.HitType.EnemyHit;
                    m_targetCreature.Damage(hit);
                }
            }
            return true;
        }
        if (m_follow != null) { Follow(m_follow, dt); return true; }
        if (m_patrol) RandomMovementArroundPoint(dt, m_patrolPoint, 2f, false);
        return true;
    }
}

public class EffectList
{
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>Places a copy of each enabled prefab there.</summary>
    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f, int variant = -1, ZDOID source = default(ZDOID))
    {
        List<GameObject> r = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null) r.Add(UnityEngine.Object.Instantiate(e.m_prefab, pos, rot));
        return r.ToArray();
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable = true;
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    public EffectList m_petEffect = new EffectList();
    public EffectList m_tamedEffect = new EffectList();
    Character m_character;
    MonsterAI m_monsterAI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    /// <summary>
    /// Fixed false in this stub. The game reports whether someone is riding the creature.
    /// </summary>
    public bool HaveRider() => false;
    ZDO Zdo => GetComponent<ZNetView>()?.GetZDO();
    /// <summary>Hungry once m_fedDuration has passed since the last meal; one never fed is hungry.</summary>
    bool IsHungry() => Zdo != null && ZNet.instance.GetTimeSeconds() - Zdo.GetFloat("TameLastFeeding", float.NegativeInfinity) > m_fedDuration;
    /// <summary>Taming counts as a meal.</summary>
    public void Tame() { m_character.SetTamed(true); Zdo?.Set("TameLastFeeding", (float)ZNet.instance.GetTimeSeconds()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string s = m_character.GetHoverName();
        if (m_character.IsTamed()) s += " ( $hud_tame )";
        return s;
    }

    /// <summary>The game's own command: follow the user, or stay when already following.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_character.IsTamed() || !m_commandable) return false;
        if (m_monsterAI.GetFollowTarget() == user.gameObject) m_monsterAI.SetFollowTarget(null);
        else m_monsterAI.SetFollowTarget(user.gameObject);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public class SharedData { public string m_name = ""; public float m_aiAttackRange; public Attack m_attack; }
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
}

public class ZSyncAnimation : MonoBehaviour
{
    readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
    public void SetBool(string name, bool v) { _bools[name] = v; }
}
public class ZSyncTransform : MonoBehaviour { }

public class Aoe : MonoBehaviour
{
    Character m_owner;
    bool m_hitFriendly = true, m_hitEnemy = true;
    float m_ttl = 4f, m_hitInterval = 1f, m_radius = 4f;
    HitData.DamageTypes m_damage = new HitData.DamageTypes();
    string m_statusEffect = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }
}

public class Piece : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= hit.GetTotalDamage(); }
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    static readonly List<EffectArea> s_all = new List<EffectArea>();
    public Type m_type;
    public string m_statusEffect = "";
    Collider m_collider;
    void Awake() { s_all.Add(this); m_collider = GetComponent<Collider>(); }
    void OnDestroy() { s_all.Remove(this); }
    public static List<EffectArea> GetAllAreas() => s_all;
    public float GetRadius() => m_collider != null ? m_collider.bounds.extents.x : 1f;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>
    /// Meadows everywhere in this stub. The game reads the biome from the world generator for the
    /// point.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 p) => Heightmap.Biome.Meadows;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -30f;
    void Awake() { instance = this; }
    /// <summary>
    /// A flat ground at height 0 in this stub. The game samples the terrain at the point, and
    /// IsLava checks the ground's lava there.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => 0f;
    public bool IsLava(Vector3 p, bool defaultTrue = false) => false;
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }
    public static Pathfinding instance;
    void Awake() { instance = this; }
    /// <summary>The open plain: every straight line is a path.</summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType type) => true;
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType type, bool requireFullPath = false, bool cleanup = true, bool havePathCheck = false)
    {
        path.Clear(); path.Add(from); path.Add(to);
        return true;
    }
}

public static class Cover
{
    /// <summary>
    /// Fixed false in this stub. The game tests for cover over the point.
    /// </summary>
    public static bool IsUnderRoof(Vector3 p) => false;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    void Awake() { instance = this; }
    public StatusEffect GetStatusEffect(int hash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == hash);
}

public class Ship : MonoBehaviour
{
    static Ship GetLocalShip() => Player.m_localPlayer != null ? Player.m_localPlayer.GetStandingOnShip() : null;
}

public class Teleport : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }

public class Localization
{
    public static Localization instance = new Localization();
    public string Language = "English";
    public readonly Dictionary<string, string> Words = new Dictionary<string, string>();
    public string GetSelectedLanguage() => Language;
    /// <summary>Replaces each $token with its word; unknown tokens become [token].</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => Words.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
    }
}

public class InventoryGui : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    GameObject m_rootObject;
    void Awake() { instance = this; m_rootObject = new GameObject("hudroot"); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        instance = this;
        if (ZRoutedRpc.instance == null) ZRoutedRpc.instance = new ZRoutedRpc();
    }
}

/// <summary>
/// Health bars over the characters near the local player. Each frame UpdateHuds asks TestShow for
/// every character, makes a hud for each one shown (bars with an Image child and a name Text under
/// one root) and drops the rest.
/// </summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public Component m_healthFast, m_healthSlow, m_healthFastFriendly, m_healthSlowFriendly;
        public Component m_name;
    }
    Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    public HudData GetHud(Character c) => m_huds.TryGetValue(c, out HudData h) ? h : null;
    void Awake() { instance = this; }
    void LateUpdate() { UpdateHuds(Player.m_localPlayer, Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TestShow(Character c, bool isVisible)
    {
        Player p = Player.m_localPlayer;
        return p != null && c != p && !c.IsDead() && isVisible
            && Vector3.Distance(c.transform.position, p.transform.position) <= m_maxShowDistance;
    }

    static Component Bar(Transform parent, string name, float y)
    {
        GameObject bar = new GameObject(name, typeof(RectTransform));
        bar.transform.SetParent(parent);
        bar.transform.position = parent.position + new Vector3(0f, y, 0f);
        GameObject img = new GameObject("bar", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        img.transform.SetParent(bar.transform);
        img.transform.position = bar.transform.position;
        return bar.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null) continue;
            bool show = TestShow(c, true);
            if (!show) { if (m_huds.TryGetValue(c, out HudData old)) { Destroy(old.m_gui); m_huds.Remove(c); } continue; }
            if (!m_huds.TryGetValue(c, out HudData h))
            {
                h = new HudData { m_character = c, m_gui = new GameObject("hud", typeof(RectTransform)) };
                h.m_gui.transform.SetParent(transform);
                bool friendly = c.IsTamed();
                h.m_healthFast = Bar(h.m_gui.transform, "Health/health_fast", 0f);
                h.m_healthSlow = Bar(h.m_gui.transform, "Health/health_slow", 0f);
                if (friendly)
                {
                    h.m_healthFastFriendly = Bar(h.m_gui.transform, "Health/health_fast_friendly", 0f);
                    h.m_healthSlowFriendly = Bar(h.m_gui.transform, "Health/health_slow_friendly", 0f);
                    h.m_healthFast.gameObject.SetActive(false);
                    h.m_healthSlow.gameObject.SetActive(false);
                }
                GameObject name = new GameObject("Name", typeof(RectTransform), typeof(UnityEngine.UI.Text));
                name.transform.SetParent(h.m_gui.transform);
                name.transform.position = h.m_gui.transform.position + new Vector3(0f, 20f, 0f);
                h.m_name = name.GetComponent<UnityEngine.UI.Text>();
                m_huds[c] = h;
            }
            ((UnityEngine.UI.Text)h.m_name).text = c.GetHoverName();
        }
        foreach (Character c in m_huds.Keys.ToArray())
            if (c == null) { Destroy(m_huds[c].m_gui); m_huds.Remove(c); }
    }
}
