/*
 * The example host: it plays the parts of BepInEx and of the game for the plug-in, on the
 * stand-ins from stubs/. It creates the plug-in's GameObject (Unity then runs its Awake), builds
 * the game's singletons, spawns the local player and creatures with the components the game gives
 * them, and runs frames of the engine's loop, in which the game ticks its AI and huds and Unity
 * calls Update and OnGUI of every live behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TameCompanions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    public sealed class Host : IDisposable
    {
        public const float FrameTime = 0.05f;
        public const float WalkSpeed = 5f;

        /// <summary>What the game gives each kind of creature: its name, health, walk and run speed, side, body width, and whether it can be commanded.</summary>
        public static readonly Dictionary<string, (string name, float health, float walk, float run, Character.Faction side, float width, bool commandable)> Prefabs =
            new Dictionary<string, (string, float, float, float, Character.Faction, float, bool)>(StringComparer.OrdinalIgnoreCase)
            {
                ["Wolf"] = ("$enemy_wolf", 80f, 2.5f, 7f, Character.Faction.MountainMonsters, 1f, true),
                ["Lox"] = ("$enemy_lox", 1000f, 2f, 6f, Character.Faction.PlainsMonsters, 3f, true),
                ["Boar"] = ("$enemy_boar", 20f, 2f, 5f, Character.Faction.AnimalsVeg, 0.8f, false),
                ["Greydwarf"] = ("$enemy_greydwarf", 40f, 2f, 5f, Character.Faction.ForestMonsters, 0.8f, false),
            };

        static TameCompanionsPlugin _plugin;
        static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "TameCompanionsExample");

        public TameCompanionsPlugin Plugin => _plugin;
        public Player Player { get; private set; }
        public readonly List<Character> Creatures = new List<Character>();
        readonly List<GameObject> _spawned = new List<GameObject>();

        /// <summary>
        /// The plug-in is loaded once per process, as BepInEx does; each host gets a fresh world
        /// and player and the settings' defaults.
        /// </summary>
        public Host()
        {
            if (_plugin == null)
            {
                if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
                BepInEx.Paths.ConfigPath = ConfigDir;
                Localization.instance.Words["enemy_wolf"] = "Wolf";
                Localization.instance.Words["enemy_lox"] = "Lox";
                Localization.instance.Words["enemy_boar"] = "Boar";
                Localization.instance.Words["enemy_greydwarf"] = "Greydwarf";
                Localization.instance.Words["hud_tame"] = "Tame";
                _plugin = new GameObject("TameCompanions").AddComponent<TameCompanionsPlugin>();
                foreach (Type t in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(Pathfinding), typeof(ObjectDB), typeof(Chat), typeof(Hud), typeof(EnemyHud), typeof(Game) })
                    new GameObject(t.Name).AddComponent(t);
                Gamepad.current = new Gamepad();
            }
            ConfigFile cfg = _plugin.Config;
            foreach (ConfigDefinition d in cfg.Keys) cfg[d].BoxedValue = cfg[d].DefaultValue;
            InventoryGui.Visible = false;
            SpawnPlayer(Vector3.zero);
            Wait(2f);
        }

        public void SpawnPlayer(Vector3 pos)
        {
            GameObject go = Track(new GameObject("Player"));
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = pos;
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<Rigidbody>();
            Player p = go.AddComponent<Player>();
            p.m_playerName = "Host";
            p.m_playerID = 1001L;
            p.m_health = 100f;
            Player = p;
            Player.m_localPlayer = p;
            p.OnSpawned();
        }

        /// <summary>Spawns a creature of that prefab, as the game builds it; returns its number (from 1).</summary>
        public int Spawn(string prefab, float x, float z)
        {
            var k = Prefabs[prefab];
            GameObject go = Track(new GameObject(prefab));
            // The scene knows each prefab by its name's hash; a bare inactive object of that name stands for it.
            int hash = prefab.GetStableHashCode();
            if (ZNetScene.instance.GetPrefab(hash) == null)
            {
                GameObject template = new GameObject(prefab);
                template.SetActive(false);
                ZNetScene.instance.Prefabs[hash] = template;
            }
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = new Vector3(x, 0f, z);
            go.AddComponent<ZNetView>();
            CapsuleCollider col = go.AddComponent<CapsuleCollider>();
            col.size = new Vector3(k.width, k.width * 1.5f, k.width);
            go.AddComponent<Rigidbody>();
            go.AddComponent<ZSyncAnimation>();
            Humanoid h = go.AddComponent<Humanoid>();
            h.m_name = k.name;
            h.m_health = k.health;
            h.m_speed = k.walk;
            h.m_runSpeed = k.run;
            h.m_faction = k.side;
            go.AddComponent<MonsterAI>();
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform);
            Animator anim = visual.AddComponent<Animator>();
            anim.parameters = new[] { new AnimatorControllerParameter { name = "sleeping", type = AnimatorControllerParameterType.Bool } };
            go.AddComponent<Tameable>().m_commandable = k.commandable;
            Creatures.Add(h);
            return Creatures.Count;
        }

        GameObject Track(GameObject go) { _spawned.Add(go); return go; }

        /// <summary>Creature n (from 1), or the player for 0.</summary>
        public Character At(int n)
        {
            Character c = n == 0 ? Player : Creatures[n - 1];
            if (c == null) throw new ArgumentException("#" + n + " is gone");
            return c;
        }

        public void Tame(int n) => At(n).GetComponent<Tameable>().Tame();

        /// <summary>The use key on creature n, with the player looking at it.</summary>
        public bool Interact(int n, bool hold = false, bool alt = false)
        {
            Player.m_hovering = At(n).gameObject;
            bool r = At(n).GetComponent<Tameable>().Interact(Player, hold, alt);
            Step(1);
            return r;
        }

        public string Hover(int n) => Localization.instance.Localize(At(n).GetComponent<Tameable>().GetHoverText());

        /// <summary>A key down for one frame, with modifiers (Alt, Ctrl, Shift) held.</summary>
        public void Key(KeyCode key, params string[] modifiers)
        {
            ZInput.PressKey(key);
            Hold(modifiers, true);
            Step(1);
            Hold(modifiers, false);
        }

        static void Hold(string[] modifiers, bool on)
        {
            foreach (string m in modifiers)
            {
                if (m == "Alt") Keyboard.current.altKey.Set(on);
                else if (m == "Ctrl") Keyboard.current.ctrlKey.Set(on);
                else if (m == "Shift") Keyboard.current.shiftKey.Set(on);
            }
        }

        /// <summary>Gamepad buttons held together for one frame (the last one goes down in it).</summary>
        public void Pad(params string[] buttons)
        {
            var controls = buttons.Select(b => Control(Gamepad.current, b)).ToArray();
            foreach (var c in controls) c.Set(true);
            Step(1);
            foreach (var c in controls) c.Set(false);
        }

        static UnityEngine.InputSystem.Controls.ButtonControl Control(Gamepad pad, string name)
        {
            switch (name)
            {
                case "DPadUp": return pad.dpad.up;
                case "DPadDown": return pad.dpad.down;
                case "DPadLeft": return pad.dpad.left;
                case "DPadRight": return pad.dpad.right;
            }
            var f = typeof(Gamepad).GetField(char.ToLowerInvariant(name[0]) + name.Substring(1).Replace("Bumper", "Shoulder"));
            if (f == null) throw new ArgumentException("no gamepad button " + name);
            return (UnityEngine.InputSystem.Controls.ButtonControl)f.GetValue(pad);
        }

        /// <summary>The player walks there; frames run until it arrives.</summary>
        public void Move(float x, float z)
        {
            Vector3 to = new Vector3(x, Player.transform.position.y, z);
            for (int i = 0; i < 20000 && Vector3.Distance(Player.transform.position, to) > 0.01f; i++)
            {
                Vector3 d = to - Player.transform.position;
                Player.transform.rotation = Quaternion.LookRotation(d);
                Player.transform.position = Vector3.MoveTowards(Player.transform.position, to, WalkSpeed * FrameTime);
                Step(1);
            }
        }

        /// <summary>A portal takes the player there, as the game's portal calls TeleportTo; false when refused.</summary>
        public bool Teleport(float x, float z)
        {
            bool r = Player.TeleportTo(new Vector3(x, Player.transform.position.y, z), Player.transform.rotation, true);
            Step(1);
            return r;
        }

        /// <summary>After a death the game drops the dead player and spawns a new one there.</summary>
        public void Respawn(float x, float z)
        {
            _spawned.Remove(Player.gameObject);
            UnityEngine.Object.Destroy(Player.gameObject);
            SpawnPlayer(new Vector3(x, 0f, z));
            Step(1);
        }

        /// <summary>The attacker (0 = the player) strikes the victim, as the game's attack would.</summary>
        public void Hit(int attacker, int victim, float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.m_hitType = attacker == 0 ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(At(attacker));
            hit.m_point = At(victim).transform.position;
            At(victim).Damage(hit);
            Step(1);
        }

        public void Wait(float seconds) => Step(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime)));

        public void Step(int frames)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Step(FrameTime);
        }

        /// <summary>Sets one setting from its text, as an edit of the config file would.</summary>
        public void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);

        /// <summary>The colour of the creature's health bar, or null when it shows none.</summary>
        public Color? BarColor(int n)
        {
            EnemyHud.HudData h = EnemyHud.instance.GetHud(At(n));
            Component bar = h == null ? null : h.m_healthFastFriendly ?? h.m_healthFast;
            UnityEngine.UI.Image img = bar?.GetComponentInChildren<UnityEngine.UI.Image>();
            return img != null ? img.color : (Color?)null;
        }

        /// <summary>One line a creature, then what the plug-in drew on screen and said.</summary>
        public string Status()
        {
            var lines = new List<string>();
            for (int n = 1; n <= Creatures.Count; n++)
            {
                Character c = Creatures[n - 1];
                if (c == null) { lines.Add($"#{n} gone"); continue; }
                MonsterAI ai = c.GetComponent<MonsterAI>();
                GameObject follow = ai.GetFollowTarget();
                Character target = ai.GetTargetCreature();
                Vector3 p = c.transform.position;
                string tgt = target == null ? "-" : target == Player ? "player" : "#" + (Creatures.IndexOf(target) + 1);
                lines.Add($"#{n} {Localization.instance.Localize(c.GetHoverName())} at ({p.x:F1}, {p.z:F1}) tamed={(c.IsTamed() ? "yes" : "no")} " +
                          $"follows={(follow == null ? "-" : follow.name)} target={tgt} health={c.GetHealth():F0}/{c.GetMaxHealth():F0} bar={(BarColor(n)?.ToString() ?? "-")}");
            }
            Vector3 pp = Player.transform.position;
            lines.Add($"player at ({pp.x:F1}, {pp.z:F1}) health={Player.GetHealth():F0}");
            foreach (var d in GUI.drawn.Where(d => d.style.normal.textColor.r > 0.5f))
                lines.Add($"screen ({d.rect.x:F0}, {d.rect.y:F0}): {d.text}");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>Takes the world down again; the plug-in stays loaded.</summary>
        public void Dispose()
        {
            foreach (GameObject go in _spawned) UnityEngine.Object.Destroy(go);
            Player.m_localPlayer = null;
            Step(1);
        }
    }
}
