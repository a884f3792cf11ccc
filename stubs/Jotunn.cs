/*
 * Stand-in for Jotunn, the modding library, which is not served here. Only what the plug-in uses:
 * button registration (handed on to the game's ZInput), the gamepad button names and the network
 * compatibility attribute.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name;
        public KeyCode Key;
        public ConfigEntry<InputManager.GamepadButton> GamepadConfig;
        public bool ActiveInGUI = true;
        public bool ActiveInCustomGUI;
    }
}

namespace Jotunn.Entities
{
    /// <summary>Holds the namespace that the plug-in imports; nothing of it is used.</summary>
    public static class EntitiesNamespace { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Managers
{
    public class InputManager
    {
        public enum GamepadButton
        {
            None, DPadLeft, DPadRight, DPadUp, DPadDown, ButtonNorth, ButtonSouth, ButtonWest, ButtonEast,
            LeftShoulder, RightShoulder, LeftTrigger, RightTrigger, StartButton, SelectButton,
            LeftStickButton, RightStickButton
        }

        public static InputManager Instance { get; } = new InputManager();
        /// <summary>Registered buttons by name, with the plug-in that added each.</summary>
        public readonly Dictionary<string, (string mod, ButtonConfig button)> Buttons = new Dictionary<string, (string, ButtonConfig)>();

        public void AddButton(string modGuid, ButtonConfig button)
        {
            if (string.IsNullOrEmpty(button.Name)) throw new ArgumentException("A button needs a name");
            if (Buttons.ContainsKey(button.Name)) throw new ArgumentException("Button " + button.Name + " is already registered");
            Buttons[button.Name] = (modGuid, button);
            ZInput.AddButton(button.Name, button.Key);
        }
    }
}
