/*
 * Registers keyboard commands and gamepad hint bindings, then polls input every frame and sends a
 * toggle-all or call command through the companion helpers. It also draws an on-screen follower
 * count with IMGUI. Awake must load the config before it builds the buttons, because their keys
 * are copied from the config, and it applies the Harmony patches last. Update publishes the
 * player's own bar colour, clears state when Enabled turns off, and then routes input. OnGUI
 * reuses a cached style, text and size, and recomputes them at most every quarter second.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TameCompanions
{
    /// <summary>
    /// Jotunn's network check requires every connected peer to run this plugin, and it compares
    /// versions down to the minor part.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TameCompanionsPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velveren.MuchBetterTames";
        public const string ModName = "MuchBetterTames";
        public const string Version = "4.3.0";

        internal static TameCompanionsPlugin Instance;
        /// <summary>
        /// Assigned in Awake; PadInput and WarnOnce log through it without a null check, so they
        /// rely on Awake having run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Update polls these through ZInput by their Name, so the Name has to match the registered
        /// string exactly.
        /// </summary>
        internal static ButtonConfig CommandAllButton;
        internal static ButtonConfig CallButton;

        // nur zur Anzeige in der Tastenbelegung
        internal const string HintMainName = "TC_HintMain";
        internal const string HintModName = "TC_HintMod";
        internal const string HintCallMainName = "TC_HintCallMain";
        internal const string HintCallModName = "TC_HintCallMod";

        void Awake()
        {
            Instance = this;
            Log = Logger;
            useGUILayout = false;
            // Must come first: the Key fields below copy the config values once here, so later
            // config edits do not reach these ButtonConfig objects.
            Cfg.Init(Config);

            CommandAllButton = new ButtonConfig
            {
                Name = "TC_CommandAll",
                Key = Cfg.CommandAllKey.Value,
                ActiveInGUI = false,
                ActiveInCustomGUI = false
            };
            InputManager.Instance.AddButton(Guid, CommandAllButton);

            CallButton = new ButtonConfig
            {
                Name = "TC_Call",
                Key = Cfg.CallKey.Value,
                ActiveInGUI = false,
                ActiveInCustomGUI = false
            };
            InputManager.Instance.AddButton(Guid, CallButton);

            // Controller-Kombinationen werden NICHT ueber diese Buttons ausgeloest:
            // geprueft wird der Zustand direkt an UnityEngine.InputSystem.Gamepad.current.
            // Hier bleiben sie nur fuer die Tastenbelegungs-Anzeige registriert.
            try
            {
                // GamepadConfig gets the ConfigEntry itself, so the shown binding tracks the
                // setting; any failure here is only logged, and Awake goes on to patch.
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = HintMainName,
                    GamepadConfig = Cfg.CommandAllPad,
                    ActiveInGUI = false,
                    ActiveInCustomGUI = false
                });
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = HintModName,
                    GamepadConfig = Cfg.CommandAllPadModifier,
                    ActiveInGUI = false,
                    ActiveInCustomGUI = false
                });

                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = HintCallMainName,
                    GamepadConfig = Cfg.CallPad,
                    ActiveInGUI = false,
                    ActiveInCustomGUI = false
                });
                InputManager.Instance.AddButton(Guid, new ButtonConfig
                {
                    Name = HintCallModName,
                    GamepadConfig = Cfg.CallPadModifier,
                    ActiveInGUI = false,
                    ActiveInCustomGUI = false
                });
            }
            catch (Exception e)
            {
                Log.LogWarning("Hint-Buttons: " + e.Message);
            }

            new Harmony(Guid).PatchAll();
            Log.LogInfo("MuchBetterTames " + Version + " geladen.");
        }

        /// <summary>
        /// Keys already warned about. The set is never cleared, so each key logs at most once per
        /// session; HashSet.Add returning false suppresses the repeats.
        /// </summary>
        static readonly HashSet<string> Warned = new HashSet<string>();
        internal static void WarnOnce(string key, string msg)
        {
            if (Warned.Add(key)) Log.LogWarning(msg + " (further warnings of this kind are suppressed)");
        }

        void Update()
        {
            // Runs before the Enabled check, so it keeps running while the feature is off; its
            // exceptions are swallowed every frame.
            try { BarColors.PublishOwn(); } catch { }

            bool on = Cfg.Enabled.Value;
            // Clears only on the frame Enabled turns from true to false; since _wasEnabled starts
            // true, starting disabled clears once on the first frame.
            if (!on && _wasEnabled)
            {
                Hazards.Clear();
                Formation.Clear();
            }
            _wasEnabled = on;
            if (!on) return;

            Whistle.EnsureRpc();

            Player p = Player.m_localPlayer;
            if (p == null) return;

            try
            {
                // Command-all fires on its key or its gamepad combo; call needs its key plus the
                // keyboard modifier, or its own combo. When both are triggered and CanTakeInput is
                // true, only ToggleAll runs.
                if ((ZInput.GetButtonDown(CommandAllButton.Name) || PadInput.ComboPressed(Cfg.CommandAllPad.Value, Cfg.CommandAllPadModifier.Value)) && CompanionManager.CanTakeInput(p))
                    CompanionManager.ToggleAll(p);
                else if (((ZInput.GetButtonDown(CallButton.Name) && PadInput.KeyModifierHeld(Cfg.CallKeyModifier.Value))
                          || PadInput.ComboPressed(Cfg.CallPad.Value, Cfg.CallPadModifier.Value)) && CompanionManager.CanTakeInput(p))
                    CallCommand.Call(p);
            }
            catch (Exception e) { WarnOnce("Input", "Input-Fehler: " + e.Message); }
        }

        bool _wasEnabled = true;
        float _cntAt = -99f;
        string _cntText = "";
        private UnityEngine.GUIStyle _style, _shadow;
        private int _styleSize;

        /// <summary>
        /// Private HUD root; if the field is not found this is null, and IsHudHidden then treats
        /// the HUD as visible.
        /// </summary>
        static readonly FieldInfo HudRoot = AccessTools.Field(typeof(Hud), "m_rootObject");
        private int _cntN;
        private bool _cntHidden;
        private UnityEngine.Vector2 _cntSize;
        void OnGUI()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (!Cfg.Enabled.Value || !Cfg.ShowFollowerCount.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Hides the counter while the inventory is open; if the check throws, drawing
            // continues.
            try { if (InventoryGui.IsVisible()) return; } catch { }

            // Scale relative to a 1080-pixel-high screen: at 1440 rows k is 1.333, so a size of 18
            // becomes 24; the size never drops below 8.
            float k = Screen.height / 1080f;
            int sz = Mathf.Max(8, Mathf.RoundToInt(Cfg.FollowerCountSize.Value * k));
            bool changed = false;
            // Styles are built lazily here because GUI.skin is only usable inside OnGUI, and they
            // are rebuilt only when the scaled size changes.
            if (_style == null || _styleSize != sz)
            {
                _styleSize = sz;
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = sz,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false
                };
                _style.normal.textColor = new Color(1f, 1f, 1f, 1f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                changed = true;
            }

            float now = Time.unscaledTime;
            // Recomputes at most every 0.25 s of unscaled time, or at once after a style rebuild
            // so the measured size matches the new font.
            if (changed || now - _cntAt > 0.25f)
            {
                _cntAt = now;
                _cntN = CompanionManager.CountFollowers(p);
                _cntHidden = _cntN > 0 && IsHudHidden();
                string t = _cntN > 0 ? Loc.T("follow_n", _cntN) : "";
                if (changed || t != _cntText)
                {
                    _cntText = t;
                    // Measures only when the text changed; empty text keeps the old size, which
                    // goes unused because the count is zero.
                    if (t.Length > 0) _cntSize = _style.CalcSize(new GUIContent(t));
                }
            }
            if (_cntN <= 0 || _cntHidden) return;
            string text = _cntText;
            Vector2 msz = _cntSize;
            float w = msz.x + 4f, h = msz.y + 2f;
            float ox = Cfg.FollowerCountX.Value * k;
            float oy = Cfg.FollowerCountY.Value * k;
            string anchor = Cfg.FollowerCountAnchor.Value;
            float fx = ox, fy = oy;
            // Anchor is matched by substring: Right measures ox from the right edge, Center
            // centres and shifts by ox, and anything else measures from the left; a Bottom prefix
            // measures oy from the bottom. Example at 1920 wide with Right, ox 20 and w 104: fx =
            // 1796.
            if (anchor.Contains("Right")) fx = Screen.width - ox - w;
            else if (anchor.Contains("Center")) fx = Screen.width * 0.5f - w * 0.5f + ox;
            if (anchor.StartsWith("Bottom")) fy = Screen.height - oy - h;
            Rect r = new Rect(fx, fy, w, h);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, _shadow);
            GUI.Label(r, text, _style);
        }

        /// <summary>
        /// A missing Hud instance counts as hidden; a missing field, a missing root or a reflection
        /// failure counts as visible.
        /// </summary>
        static bool IsHudHidden()
        {
            try
            {
                if (Hud.instance == null) return true;
                GameObject root = HudRoot != null ? HudRoot.GetValue(Hud.instance) as GameObject : null;
                return root != null && !root.activeInHierarchy;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Reads Unity's Input System directly. The NoInlining helpers keep Input System types out of
    /// the callers, so a load failure is thrown inside the callers' try blocks.
    /// </summary>
    internal static class PadInput
    {
        /// <summary>
        /// The first exception in ComboPressed sets this, and from then on both ComboPressed and
        /// Held return false; _kbBroken does the same for KeyModifierHeld.
        /// </summary>
        static bool _broken;
        static bool _kbBroken;

        internal static bool ComboPressed(InputManager.GamepadButton button, InputManager.GamepadButton modifier)
        {
            if (_broken) return false;
            try { return Query(button, modifier); }
            catch (Exception e)
            {
                _broken = true;
                TameCompanionsPlugin.Log.LogWarning(
                    "Controller-Abfrage nicht verfuegbar, Befehle nur per Tastatur: " + e.Message);
                return false;
            }
        }

        internal static bool Held(InputManager.GamepadButton button)
        {
            if (_broken || button == InputManager.GamepadButton.None) return false;
            try { return QueryHeld(button); }
            catch { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool QueryHeld(InputManager.GamepadButton button)
        {
            Gamepad pad = Gamepad.current;
            if (pad == null) return false;
            UnityEngine.InputSystem.Controls.ButtonControl bc = Control(pad, button);
            return bc != null && bc.isPressed;
        }

        internal static bool KeyModifierHeld(string modifier)
        {
            // Empty or None means no modifier, so the call key fires alone; this is checked before
            // _kbBroken, so that setup keeps working after a keyboard failure.
            if (string.IsNullOrEmpty(modifier) || modifier == "None") return true;
            if (_kbBroken) return false;
            try { return QueryKey(modifier); }
            catch (Exception e)
            {
                _kbBroken = true;
                TameCompanionsPlugin.Log.LogWarning(
                    "Tastatur-Abfrage fuer die Zusatztaste nicht verfuegbar (CallKeyModifier = None verwenden): " + e.Message);
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool QueryKey(string modifier)
        {
            Keyboard kb = Keyboard.current;
            // With no keyboard the modifier counts as not held; any string other than Alt, Ctrl or
            // Shift falls through to true, like None.
            if (kb == null) return false;
            switch (modifier)
            {
                case "Alt": return kb.altKey.isPressed;
                case "Ctrl": return kb.ctrlKey.isPressed;
                case "Shift": return kb.shiftKey.isPressed;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Query(InputManager.GamepadButton button, InputManager.GamepadButton modifier)
        {
            Gamepad pad = Gamepad.current;
            if (pad == null) return false;
            UnityEngine.InputSystem.Controls.ButtonControl btn = Control(pad, button);
            // The main button must go down this frame, while the modifier only has to be held.
            // Holding LeftShoulder and then pressing DPadUp fires once; holding DPadUp and then
            // pressing LeftShoulder fires nothing.
            if (btn == null || !btn.wasPressedThisFrame) return false;
            if (modifier == InputManager.GamepadButton.None) return true;
            UnityEngine.InputSystem.Controls.ButtonControl mod = Control(pad, modifier);
            return mod != null && mod.isPressed;
        }

        /// <summary>
        /// Triggers count as pressed past the Input System's press point; unmapped values, None
        /// included, give null, which callers read as not pressed.
        /// </summary>
        static UnityEngine.InputSystem.Controls.ButtonControl Control(Gamepad pad, InputManager.GamepadButton b)
        {
            switch (b)
            {
                case InputManager.GamepadButton.DPadUp: return pad.dpad.up;
                case InputManager.GamepadButton.DPadDown: return pad.dpad.down;
                case InputManager.GamepadButton.DPadLeft: return pad.dpad.left;
                case InputManager.GamepadButton.DPadRight: return pad.dpad.right;
                case InputManager.GamepadButton.ButtonSouth: return pad.buttonSouth; // A
                case InputManager.GamepadButton.ButtonEast: return pad.buttonEast; // B
                case InputManager.GamepadButton.ButtonWest: return pad.buttonWest; // X
                case InputManager.GamepadButton.ButtonNorth: return pad.buttonNorth; // Y
                case InputManager.GamepadButton.LeftShoulder: return pad.leftShoulder;
                case InputManager.GamepadButton.RightShoulder: return pad.rightShoulder;
                case InputManager.GamepadButton.LeftTrigger: return pad.leftTrigger;
                case InputManager.GamepadButton.RightTrigger: return pad.rightTrigger;
                case InputManager.GamepadButton.LeftStickButton: return pad.leftStickButton;
                case InputManager.GamepadButton.RightStickButton: return pad.rightStickButton;
                case InputManager.GamepadButton.SelectButton: return pad.selectButton;
                case InputManager.GamepadButton.StartButton: return pad.startButton;
                default: return null;
            }
        }
    }
}
