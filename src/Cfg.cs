/*
 * Declares the add-on's settings as static BepInEx config entries and binds them to one
 * ConfigFile, which the rest of the add-on reads through each entry's Value. Init must run once
 * before any entry is read. It stores the file, then binds every entry through the helper B. B
 * marks each entry as server-synced (admin-only) or local and adds that scope to its description.
 * Init also moves values saved under older keys out of the file's orphaned entries into the new
 * Quick Settings entries, and saves the file only when such a key was found. A pair of
 * index-aligned name and color tables backs the follower bar color dropdown and its lookup
 * helpers.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace TameCompanions
{
    internal static class Cfg
    {
        /// <summary>
        /// Set by Init and then used by B, Migrate and the final save. If any of them ran before
        /// Init stored it, they would dereference null.
        /// </summary>
        private static ConfigFile _c;

        /// <summary>
        /// This and every other entry field stays null until Init binds it, so reading Value
        /// earlier throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> TeleportEnabled;
        public static ConfigEntry<bool> FollowPortals;
        public static ConfigEntry<bool> FollowDungeons;
        public static ConfigEntry<bool> RecallOnDeath;
        public static ConfigEntry<bool> Immortal;
        public static ConfigEntry<bool> OnlyButcherKnifeKills;
        public static ConfigEntry<bool> DownedIgnoredByEnemies;
        public static ConfigEntry<bool> RegenEnabled;
        public static ConfigEntry<bool> ShowTimer;
        public static ConfigEntry<bool> StarsEnabled;
        public static ConfigEntry<bool> DefenseEnabled;
        public static ConfigEntry<bool> DefenseNonFollowers;
        public static ConfigEntry<bool> TamesIgnoreStructures;
        public static ConfigEntry<bool> PassiveUntilProvoked;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> FollowerBarEnabled;
        public static ConfigEntry<bool> UnreachableTeleport;
        public static ConfigEntry<bool> AvoidHazards;

        public static ConfigEntry<float> TeleportDistance;
        public static ConfigEntry<float> DungeonTeleportDistance;
        public static ConfigEntry<float> StuckSeconds;
        public static ConfigEntry<float> UnreachableSeconds;
        public static ConfigEntry<float> CombatTeleportDistance;
        public static ConfigEntry<float> BehindDistance;
        public static ConfigEntry<float> CommandRadius;
        public static ConfigEntry<float> DownedSeconds;
        public static ConfigEntry<float> DownedStarReduction;
        public static ConfigEntry<float> LeaderNearSpeed;
        public static ConfigEntry<float> RecoverHealthPct;
        public static ConfigEntry<float> HelpSeconds;
        public static ConfigEntry<float> RecoverLockSeconds;
        public static ConfigEntry<float> RecoverProtectSeconds;
        public static ConfigEntry<float> RegenRestPct;
        public static ConfigEntry<float> RegenCombatPct;
        public static ConfigEntry<float> FedMult;
        public static ConfigEntry<float> HungryMult;
        public static ConfigEntry<float> CombatCooldown;
        public static ConfigEntry<float> XpStar1;
        public static ConfigEntry<float> XpStar2;
        public static ConfigEntry<float> XpMult;
        public static ConfigEntry<float> XpShare;
        public static ConfigEntry<float> XpShareRadius;
        public static ConfigEntry<float> MinVictimHp;
        public static ConfigEntry<float> NoTeleportNear;
        public static ConfigEntry<float> FollowStopDistance;
        public static ConfigEntry<float> FollowResumeDistance;
        public static ConfigEntry<float> ShipBoardDistance;
        public static ConfigEntry<bool> ShipEnabled;
        /// <summary>
        /// Kept as one comma-separated string of prefab names; it is not split or checked here.
        /// </summary>
        public static ConfigEntry<string> ShipExcluded;
        /// <summary>
        /// An int entry: the range set in Init limits it to 0, 1 or 2.
        /// </summary>
        public static ConfigEntry<int> MaxStars;
        public static ConfigEntry<string> DungeonExcluded;

        public static ConfigEntry<string> Language;
        public static ConfigEntry<KeyCode> CommandAllKey;
        /// <summary>
        /// The gamepad entries use Jotunn's InputManager.GamepadButton enum, so the configuration
        /// manager shows them as a choice of buttons.
        /// </summary>
        public static ConfigEntry<InputManager.GamepadButton> CommandAllPad;
        public static ConfigEntry<InputManager.GamepadButton> CommandAllPadModifier;
        public static ConfigEntry<bool> ShowFollowerCount;
        public static ConfigEntry<bool> ShowGroupKeyHint;
        public static ConfigEntry<bool> ShowHudLabel;
        public static ConfigEntry<float> FollowerCountX;
        public static ConfigEntry<float> FollowerCountY;
        public static ConfigEntry<float> FollowerCountSize;
        public static ConfigEntry<float> HudLabelSize;
        public static ConfigEntry<float> HudLabelOffset;
        public static ConfigEntry<string> FollowerCountAnchor;

        public static ConfigEntry<string> FollowerBarColorName;

        public static ConfigEntry<string> PassThroughMode;
        public static ConfigEntry<float> NarrowWidth;
        public static ConfigEntry<bool> NoPushWhileMoving;

        public static ConfigEntry<int> MaxTameHuds;
        public static ConfigEntry<float> TameHudDistance;
        public static ConfigEntry<float> HudUpdateInterval;

        public static ConfigEntry<bool> FormationEnabled;
        public static ConfigEntry<bool> DynamicHazards;
        public static ConfigEntry<bool> CombatAI;

        public static ConfigEntry<bool> TargetStickiness;
        public static ConfigEntry<bool> AssistOwner;
        public static ConfigEntry<bool> SurroundEnabled;
        public static ConfigEntry<bool> CrowdPassThrough;
        public static ConfigEntry<bool> DebugStates;
        public static ConfigEntry<bool> StayInFight;

        public static ConfigEntry<float> FormationGap;
        public static ConfigEntry<float> CatchUpDistance;
        public static ConfigEntry<float> HazardMemorySeconds;
        public static ConfigEntry<float> CombatLeash;
        public static ConfigEntry<float> FollowStartDistance;
        public static ConfigEntry<float> PersonalSpace;
        public static ConfigEntry<bool> ShowAllDownedTimers;

        public static ConfigEntry<bool> CommandGesture;
        public static ConfigEntry<bool> CallWhistle;
        public static ConfigEntry<float> WhistleVolume;
        public static ConfigEntry<KeyCode> CallKey;

        /// <summary>
        /// Stored as text limited to Alt, Ctrl, Shift or None rather than as a KeyCode. Each option
        /// stands for a group of keys, and None drops the modifier.
        /// </summary>
        public static ConfigEntry<string> CallKeyModifier;
        public static ConfigEntry<InputManager.GamepadButton> CallPad;
        public static ConfigEntry<InputManager.GamepadButton> CallPadModifier;

        /// <summary>
        /// Set by Migrate as soon as an old key is found and removed, even when no value is carried
        /// over. Init saves the file only when this is true.
        /// </summary>
        private static bool _migrated;

        /// <summary>
        /// True when either protection rule is on. Both default to true, so a tame counts as
        /// protected unless both are switched off. It reads Value directly and needs Init to have
        /// run.
        /// </summary>
        public static bool TamesProtected() => Immortal.Value || OnlyButcherKnifeKills.Value;

        /// <summary>
        /// Length of ColorValues, which has 24 entries kept index-aligned with the 24 names in
        /// ColorNames.
        /// </summary>
        public static int ColorCount => ColorValues.Length;
        /// <summary>
        /// Clamps the index into the table instead of throwing. For example, -1 gives entry 0
        /// (Blue) and 30 gives entry 23 (Black).
        /// </summary>
        public static Color ColorAt(int i) => ColorValues[Mathf.Clamp(i, 0, ColorValues.Length - 1)];
        /// <summary>
        /// Chains the two lookups: the chosen name becomes an index, and the index becomes a Color.
        /// An unknown name therefore ends up as the first color.
        /// </summary>
        public static Color GetBarColor() => ColorAt(GetBarColorIndex());

        /// <summary>
        /// Returns the chosen name's position in ColorNames, which is also its position in
        /// ColorValues. For example, "Cyan" gives 3.
        /// </summary>
        public static int GetBarColorIndex()
        {
            // Before Init has bound the entry, the first name is used instead of throwing.
            string name = FollowerBarColorName != null ? FollowerBarColorName.Value : ColorNames[0];
            // Array.IndexOf compares exactly, so "cyan" gives -1. The next line turns that into 0,
            // the same as any other name that is not in the list.
            int idx = Array.IndexOf(ColorNames, name);
            return idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Binds one entry. The admin flag decides both the suffix added to the description and
        /// IsAdminOnly on the configuration-manager attributes; Jotunn syncs entries marked
        /// IsAdminOnly from the server. Admin defaults to true, so every call in Init that omits it
        /// creates a server-synced entry. A range, if given, is enforced by BepInEx, which clamps
        /// values that fall outside it.
        /// </summary>
        private static ConfigEntry<T> B<T>(string section, string key, T def, string desc,
            bool admin = true, AcceptableValueBase range = null, int order = 0)
        {
            // For example, "Tames follow you into dungeons." is saved as "Tames follow you into
            // dungeons. (Server-synced)".
            string scope = admin ? " (Server-synced)" : " (Local only, not synced)";
            var attrs = new ConfigurationManagerAttributes { IsAdminOnly = admin };
            // Order is written by name through SetAttr and only when it is non-zero. If that
            // fails, the entry keeps the configuration manager's default position.
            if (order != 0) SetAttr(attrs, "Order", order);
            // Bind returns the value already saved in the file when the key exists; the default is
            // used only for a missing key.
            return _c.Bind(section, key, def, new ConfigDescription(desc + scope, range, attrs));
        }

        /// <summary>
        /// Writes a public instance field with that name if there is one, otherwise a writable
        /// public property. If neither exists nothing happens, and any exception (such as a value
        /// of the wrong type) is swallowed.
        /// </summary>
        private static void SetAttr(object attrs, string name, object value)
        {
            try
            {
                FieldInfo f = attrs.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (f != null) { f.SetValue(attrs, value); return; }
                PropertyInfo p = attrs.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.CanWrite) p.SetValue(attrs, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Carries a value from a key that the file still holds but no bound entry claims (a
        /// BepInEx orphaned entry) over to newEntry. The old key is removed from the orphans and
        /// its raw text is applied with SetSerializedValue. This overrides whatever the new entry
        /// loaded or defaulted to. If newEntry is null, the old key is only dropped.
        /// </summary>
        private static void Migrate(string oldSection, string oldKey, object newEntry)
        {
            try
            {
                // The property is searched among public and non-public members. If it is missing
                // or is not an IDictionary, the method returns without changing anything.
                PropertyInfo pi = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var orph = pi != null ? pi.GetValue(_c, null) as System.Collections.IDictionary : null;
                if (orph == null) return;
                object match = null;
                string val = null;
                // Scans every orphan and stops at the first key whose section and key both match.
                foreach (System.Collections.DictionaryEntry de in orph)
                {
                    object k = de.Key;
                    // Null keys, and keys without readable Section and Key properties, are skipped
                    // rather than aborting the scan.
                    if (k == null) continue;
                    Type kt = k.GetType();
                    PropertyInfo pS = kt.GetProperty("Section"), pK = kt.GetProperty("Key");
                    if (pS == null || pK == null) continue;
                    // Plain string equality, so section and key must match in case and spacing,
                    // e.g. "7 Defense" and "AssistOwner".
                    if ((pS.GetValue(k, null) as string) == oldSection && (pK.GetValue(k, null) as string) == oldKey)
                    {
                        match = k;
                        // Orphan values are the raw text from the file. Anything that is not a
                        // string leaves val null; the old key is still removed but nothing is
                        // applied.
                        val = de.Value as string;
                        break;
                    }
                }
                // No old key means the flag is left alone, so a file that is already up to date is
                // not rewritten.
                if (match == null) return;
                // Removing the key first means a repeat call for the same key finds nothing.
                // Setting the flag before the value is applied makes Init save even when there is
                // nothing to apply.
                orph.Remove(match);
                _migrated = true;
                if (newEntry != null && val != null)
                {
                    // Found by name with a single string parameter because newEntry arrives as
                    // object. The entry parses the text for its own type, and exceptions from the
                    // call are caught below.
                    MethodInfo m = newEntry.GetType().GetMethod("SetSerializedValue",
                        new Type[] { typeof(string) });
                    if (m != null) m.Invoke(newEntry, new object[] { val });
                }
            }
            catch { }
        }

        /// <summary>
        /// Binds all entries section by section and must run before any of them is read. The Quick
        /// Settings entries are bound first because the Migrate calls right after them take those
        /// entries as targets. For example, the old "7 Defense"/"AssistOwner" value moves into "0
        /// Quick Settings"/"HelpInFights".
        /// </summary>
        public static void Init(ConfigFile c)
        {
            // Stored before anything else because B, Migrate and the final save all read _c.
            _c = c;

            // === 0 Quick Settings (das Wichtigste zuerst) ===
            FollowStopDistance = B("0 Quick Settings", "FollowDistance", 6f,
                "How far from you your tames walk and wait (meters, measured from you to the first row; " +
                "big animals keep a bit more). Bigger = more room for you while mining, building or fighting.", true,
                new AcceptableValueRange<float>(3f, 15f), order: 100);
            // The key names match the fields here, but several other fields do not:
            // FollowStopDistance is saved as "FollowDistance", AssistOwner as "HelpInFights" and
            // CombatLeash as "MaxChaseDistance". Code reads the field, while the file and dropdown
            // show the key.
            FollowStartDistance = B("0 Quick Settings", "FollowStartDistance", 8f,
                "When you stop, your tames rest where they are. This is how far you can walk around " +
                "(mining, building, looting) before they get up and follow you again (meters). Bigger = calmer tames.", true,
                new AcceptableValueRange<float>(2f, 30f), order: 90);
            PersonalSpace = B("0 Quick Settings", "PersonalSpace", 3f,
                "Tames never stand closer to you than this (meters). If you walk up to a resting tame, it steps aside so it is not in your way.", true,
                new AcceptableValueRange<float>(1f, 8f), order: 80);
            FormationEnabled = B("0 Quick Settings", "Formation", true,
                "Tames walk in tidy rows behind you and keep your pace (single file in narrow places). Off = simple vanilla-style following.",
                true, order: 70);
            // Key "HelpInFights" backs the field AssistOwner; its old "7 Defense"/"AssistOwner"
            // value is carried over below.
            AssistOwner = B("0 Quick Settings", "HelpInFights", true,
                "Tames join your fights right away: they attack whatever attacks you, whatever you attack, and whatever their pack is fighting.", true, order: 60);
            CombatLeash = B("0 Quick Settings", "MaxChaseDistance", 40f,
                "Tames do not chase enemies that are farther away from you than this (meters). They come back to you instead. 0 = no extra limit.",
                true, new AcceptableValueRange<float>(0f, 150f), order: 50);
            PassiveUntilProvoked = B("0 Quick Settings", "OnlyAttackAlertedEnemies", true,
                "Tames only attack monsters that are alerted (red exclamation mark) or that someone has already attacked. They do not start fights with monsters that have not noticed you.", true, order: 40);
            AvoidHazards = B("0 Quick Settings", "AvoidHazards", true,
                "Tames stay out of fire, lava, poison clouds and the hot Ashlands sea, and leave them right away if they end up inside.", true, order: 30);
            Immortal = B("0 Quick Settings", "Immortal", true,
                "Tames do not die. Deadly damage only knocks them out, and they wake up again after a while. Details in section 3 Survival.", true, order: 20);
            // This is the only local entry in Quick Settings. Its order of 15 places it between
            // Immortal (20) and TeleportToYou (10), and the order values fall from 100 to 10 down
            // this section.
            ShowAllDownedTimers = B("0 Quick Settings", "ShowAllKnockedOutTimers", true,
                "Always show the health bar and wake-up timer of every knocked-out tame nearby (up to 60 m), even beyond the health bar limit and distance in section 12 Performance. Local setting.", false, order: 15);
            TeleportEnabled = B("0 Quick Settings", "TeleportToYou", true,
                "If a tame cannot keep up or cannot reach you, it is teleported behind you as a last resort. Details in section 2 Follow.", true, order: 10);

            // Passing null drops the old "2 Follow" value instead of copying it. "FollowDistance"
            // keeps whatever it loaded or its default of 6.
            Migrate("2 Follow", "FollowStopDistance", null);
            // The remaining calls copy the old value across. They must come after the B calls
            // above, because they receive the entries those calls bound.
            Migrate("2 Follow", "Formation", FormationEnabled);
            Migrate("2 Follow", "TeleportEnabled", TeleportEnabled);
            Migrate("7 Defense", "AssistOwner", AssistOwner);
            Migrate("7 Defense", "CombatLeash", CombatLeash);
            Migrate("7 Defense", "PassiveUntilProvoked", PassiveUntilProvoked);
            Migrate("3 Survival", "AvoidHazards", AvoidHazards);
            Migrate("3 Survival", "Immortal", Immortal);

            // === 1 General ===
            Enabled = B("1 General", "Enabled", true, "Enable/disable the whole mod (server-synced).");
            // Passes false, so this entry is local and not synced; the same holds for every B call
            // given false.
            DebugLog = B("1 General", "DebugLog", false,
                "Write interaction details (follow/stay toggles) to the BepInEx log. Useful for bug reports. Local setting.", false);
            // Choices come from Loc.Options. BepInEx replaces a saved value that is not in the
            // list with the list's first value.
            Language = B("1 General", "Language", "English", "Language of in-game mod texts (hover text, messages). 'Auto' follows the Valheim language. Local setting.",
                false, new AcceptableValueList<string>(Loc.Options));
            DebugStates = B("1 General", "DebugStates", false,
                "Together with DebugLog: also log every AI state change of every tame (very verbose, only for bug reports). Local setting.", false);

            // === 2 Follow (long distances and specialties) ===
            TeleportDistance = B("2 Follow", "TeleportDistance", 60f,
                "Tames farther away than this (meters) are teleported. Keep it below ~90 m: beyond that, tames may leave the loaded area.", true,
                new AcceptableValueRange<float>(10f, 150f));
            // Separate from TeleportDistance, with its own 6 to 80 m range.
            DungeonTeleportDistance = B("2 Follow", "DungeonTeleportDistance", 20f,
                "Same as above, but inside dungeons (tighter spaces).", true, new AcceptableValueRange<float>(6f, 80f));
            UnreachableTeleport = B("2 Follow", "UnreachableTeleport", true,
                "Teleport a tame to you when it cannot reach you on foot, e.g. you stand on a roof, a rock, a tower or an island (checked with the game's own path finding). Not used while you are under a roof, so animals are never teleported into your house.", true);
            // Range is 2 to 30 seconds; BepInEx clamps values outside it.
            UnreachableSeconds = B("2 Follow", "UnreachableSeconds", 5f,
                "How long (seconds) you must be unreachable before a tame is teleported to you.", true, new AcceptableValueRange<float>(2f, 30f));
            StuckSeconds = B("2 Follow", "StuckSeconds", 10f,
                "A following tame that does not move although a path to you exists is first re-aligned and reset; if it is still stuck after this many seconds (and farther away than NoTeleportNear) it is teleported.", true, new AcceptableValueRange<float>(5f, 60f));
            CombatTeleportDistance = B("2 Follow", "CombatTeleportDistance", 90f,
                "Tames that are fighting are only teleported beyond this distance.", true, new AcceptableValueRange<float>(20f, 300f));
            BehindDistance = B("2 Follow", "BehindDistance", 4f,
                "Distance behind you where tames appear (meters).", true, new AcceptableValueRange<float>(1.5f, 8f));
            CommandRadius = B("2 Follow", "CommandRadius", 10f,
                "Only tames within this distance (meters) of you react to the group commands (all follow / all stay).", true, new AcceptableValueRange<float>(3f, 100f));
            NoTeleportNear = B("2 Follow", "NoTeleportNear", 25f,
                "Tames within this distance (meters) of you are not moved by the portal/respawn recall and not teleported when merely stuck - they simply walk. (Tames that cannot reach you at all are handled by UnreachableTeleport.)", true, new AcceptableValueRange<float>(5f, 100f));
            FollowResumeDistance = B("2 Follow", "FollowResumeDistance", 7.5f,
                "Only used when Formation (Quick Settings) is off: a waiting tame starts walking after you again once you are farther away than this (meters, plus half its body size). Always kept at least 1.5 m above FollowDistance.", true,
                new AcceptableValueRange<float>(4f, 25f));
            ShipEnabled = B("2 Follow", "ShipSupport", true,
                "While you are on a boat (passenger or helmsman), tames are placed on the deck ONCE and stay there. They are no longer teleported behind you over and over (which damages the boat or drops them into the water).", true);
            ShipBoardDistance = B("2 Follow", "ShipBoardDistance", 12f,
                "Tames that are not on your boat and farther away than this (or any time the boat is moving) are placed on the deck.", true, new AcceptableValueRange<float>(4f, 60f));
            // Default "Lox" is a single name; more names are added comma-separated in the same
            // string.
            ShipExcluded = B("2 Follow", "ShipExcluded", "Lox",
                "Prefab names (comma separated) that are never placed on boats (too big).");
            FollowPortals = B("2 Follow", "FollowPortals", true, "Tames follow you through portals / teleporters.");
            FollowDungeons = B("2 Follow", "FollowDungeons", true, "Tames follow you into dungeons.");
            // Same single-string format as ShipExcluded, with the same default.
            DungeonExcluded = B("2 Follow", "DungeonExcluded", "Lox",
                "Prefab names (comma separated) that do NOT follow into dungeons (large animals).");
            RecallOnDeath = B("2 Follow", "RecallOnDeath", true, "After you die and respawn, following tames are teleported to you.");
            FormationGap = B("2 Follow", "FormationGap", 1f,
                "Free space (meters) between tames in the formation, on top of their body size.", true,
                new AcceptableValueRange<float>(0.3f, 4f));
            CatchUpDistance = B("2 Follow", "CatchUpDistance", 14f,
                "A tame farther away than this (meters) from you - measured from its formation spot for the rear rows - runs to catch up. (Teleporting is still only the last resort, see TeleportDistance.)", true,
                new AcceptableValueRange<float>(6f, 60f));

            // === 3 Survival ===
            OnlyButcherKnifeKills = B("3 Survival", "OnlyButcherKnifeKills", true,
                "Tames can only be killed with the Butcher Knife. Everything else (monsters, other weapons, fall damage...) only knocks them out.");
            DownedIgnoredByEnemies = B("3 Survival", "DownedIgnoredByEnemies", true,
                "Knocked-out tames are ignored by monsters: they are no longer targeted or attacked until they recover.");
            DownedSeconds = B("3 Survival", "DownedSeconds", 45f, "Base duration (seconds) of being knocked out.",
                true, new AcceptableValueRange<float>(5f, 600f));
            // The range is 0 to 0.4. This entry stores only the per-star fraction, not the
            // resulting time.
            DownedStarReduction = B("3 Survival", "DownedStarReduction", 0.15f, "Each star shortens the knock-out time by this fraction.",
                true, new AcceptableValueRange<float>(0f, 0.4f));
            LeaderNearSpeed = B("3 Survival", "LeaderNearSpeed", 2f, "Recovery speed multiplier while a player is within 15 m.",
                true, new AcceptableValueRange<float>(1f, 5f));
            HelpSeconds = B("3 Survival", "HelpSeconds", 5f, "First aid (interact with a knocked-out tame) reduces the timer by this many seconds.",
                true, new AcceptableValueRange<float>(0f, 60f));
            RecoverLockSeconds = B("3 Survival", "RecoverLockSeconds", 2f,
                "After first aid / recovery, follow/stay commands (single and group) are blocked for this many seconds, so you do not trigger them by accident. 0 = off.", true,
                new AcceptableValueRange<float>(0f, 10f));
            RecoverProtectSeconds = B("3 Survival", "RecoverProtectSeconds", 4f,
                "After waking up a tame is invulnerable for this many seconds, so it cannot be knocked out again immediately. 0 = off.", true,
                new AcceptableValueRange<float>(0f, 30f));
            RecoverHealthPct = B("3 Survival", "RecoverHealthPct", 30f, "Health (%) after waking up.",
                true, new AcceptableValueRange<float>(5f, 100f));
            DynamicHazards = B("3 Survival", "DynamicHazards", true,
                "Also learn hazards dynamically: lingering damage areas of any kind (poison clouds, burning ground, spells, traps - also from other mods) and any spot where a tame takes environmental damage (no attacker) are avoided by ALL your tames for a while. Normal combat damage never triggers this.", true);
            HazardMemorySeconds = B("3 Survival", "HazardMemorySeconds", 10f,
                "How long (seconds) a spot where a tame took environmental damage is remembered and avoided.", true, new AcceptableValueRange<float>(2f, 60f));

            // === 4 Regeneration ===
            RegenEnabled = B("4 Regeneration", "RegenEnabled", true, "Automatic health regeneration for tames.");
            // Stored as a percent of max health per second, so the default 0.8 stands for 0.8 %,
            // not 80 %.
            RegenRestPct = B("4 Regeneration", "RegenRestPct", 0.8f, "% of max health per second while out of combat.",
                true, new AcceptableValueRange<float>(0f, 10f));
            RegenCombatPct = B("4 Regeneration", "RegenCombatPct", 0.1f, "% of max health per second while in combat.",
                true, new AcceptableValueRange<float>(0f, 10f));
            FedMult = B("4 Regeneration", "FedMult", 1.5f, "Regeneration multiplier while the tame is fed.",
                true, new AcceptableValueRange<float>(0.5f, 5f));
            HungryMult = B("4 Regeneration", "HungryMult", 0.5f, "Regeneration multiplier while the tame is hungry.",
                true, new AcceptableValueRange<float>(0f, 2f));
            CombatCooldown = B("4 Regeneration", "CombatCooldown", 8f, "Seconds after taking damage during which the tame counts as 'in combat'.",
                true, new AcceptableValueRange<float>(1f, 60f));

            // === 5 Taming ===
            ShowTimer = B("5 Taming", "ShowTimer", true, "Show the remaining taming time in the hover text (local setting).", false);

            // === 6 Stars ===
            StarsEnabled = B("6 Stars", "StarsEnabled", true, "Tames gain experience from kills and earn stars.");
            // An int range: values above 2 in the file are clamped to 2.
            MaxStars = B("6 Stars", "MaxStars", 2, "Maximum stars earned through experience (0-2).",
                true, new AcceptableValueRange<int>(0, 2));
            XpStar1 = B("6 Stars", "XpStar1", 15000f, "Experience needed for star 1.",
                true, new AcceptableValueRange<float>(10f, 1000000f));
            // A total rather than an amount on top of XpStar1. Both defaults, 15000 and 35000, lie
            // inside the shared 10 to 1,000,000 range.
            XpStar2 = B("6 Stars", "XpStar2", 35000f, "Total experience needed for star 2.",
                true, new AcceptableValueRange<float>(10f, 1000000f));
            XpMult = B("6 Stars", "XpMult", 1f, "Global XP multiplier.",
                true, new AcceptableValueRange<float>(0.1f, 20f));
            // A fraction from 0 to 1, so the default 0.25 means a quarter of the XP.
            XpShare = B("6 Stars", "XpShare", 0.25f, "Fraction of the XP that other tames of the same owner nearby receive.",
                true, new AcceptableValueRange<float>(0f, 1f));
            XpShareRadius = B("6 Stars", "XpShareRadius", 30f, "Radius for XP sharing (meters).",
                true, new AcceptableValueRange<float>(5f, 100f));
            MinVictimHp = B("6 Stars", "MinVictimHp", 20f, "Enemies with less max health than this give no XP.",
                true, new AcceptableValueRange<float>(0f, 500f));

            // === 7 Defense ===
            DefenseEnabled = B("7 Defense", "DefenseEnabled", true,
                "Tames defend themselves/their owner against wild creatures (incl. same species, e.g. wolves) that are attacking.");
            DefenseNonFollowers = B("7 Defense", "DefenseNonFollowers", false,
                "Also apply the defense above to tames that can NOT follow you in vanilla (boar, etc.). Default false = vanilla behaviour, so they never attack wild animals of their own species and taming keeps working. Tames that can follow (wolf, lox, ...) always use the setting above.");
            CombatAI = B("7 Defense", "SmartCombat", true,
                "Smarter combat decisions (attacks, animations and ranges stay vanilla): tames only pick targets they can actually reach (no flying enemies out of reach, nothing behind walls), drop targets they cannot reach, react immediately when a target dies, and return to you after the fight. Off = vanilla target selection.");
            TargetStickiness = B("7 Defense", "TargetStickiness", true,
                "A tame keeps fighting its current target as long as it is valid instead of switching to whatever is closest every few seconds (only a much closer threat makes it switch).");
            StayInFight = B("7 Defense", "StayInFight", true,
                "Between two attacks (weapon cooldown) tames stay at the enemy, facing it, instead of running a few meters away and circling around it like wild wolves do. Attack speed is unchanged - they just strike right away when ready.");
            SurroundEnabled = B("7 Defense", "SurroundEnemies", true,
                "When several tames fight the same enemy they spread around it (each on its own side, more room for big enemies) instead of queueing up behind each other. Adapts to the enemy's movement.");
            CrowdPassThrough = B("7 Defense", "CrowdPassThrough", true,
                "Last resort when tames block each other (crowd around a big enemy, narrow spots while following): the collision between exactly those tames is turned off for a few seconds. Collision with the ground, buildings, enemies and players always stays on; it is restored as soon as they no longer overlap.");
            TamesIgnoreStructures = B("7 Defense", "TamesIgnoreStructures", true,
                "Tames never target or damage player structures (gates, walls, ...). Prevents wolves from smashing your gate during a raid when the enemies stand behind it. Set to false for vanilla behaviour.");

            // === 8 Keyboard ===
            CommandAllKey = B("8 Keyboard", "CommandAllKey", KeyCode.H,
                "Key: nearby tames follow / stay (keyboard only, restart required).", false);
            CallKey = B("8 Keyboard", "CallKey", KeyCode.J,
                "Key (together with CallKeyModifier): whistle for your tames. All tames that follow you come running and gather closely around you, e.g. to lead them into a pen. They stay close while you stay within 15 m of that spot (up to 2 minutes). Default: Alt + J (restart required).", false);
            // A fixed list: a hand-edited value outside it, such as "Alt+Shift", is replaced by
            // "Alt", the first item.
            CallKeyModifier = B("8 Keyboard", "CallKeyModifier", "Alt",
                "Hold this key together with CallKey. None = CallKey alone.", false,
                new AcceptableValueList<string>("Alt", "Ctrl", "Shift", "None"));

            // === 9 Controller ===
            CommandAllPadModifier = B("9 Controller", "GroupModifier", InputManager.GamepadButton.LeftTrigger,
                "Hold this button together with GroupButton for 'all follow / stay' (controller only). Default: LeftTrigger (L2 / LT). Set to None to use GroupButton alone.", false);
            CommandAllPad = B("9 Controller", "GroupButton", InputManager.GamepadButton.ButtonSouth,
                "Button pressed while holding GroupModifier: nearby tames follow / stay (controller only). Default: ButtonSouth (X on PlayStation, A on Xbox). Default combo: L2 + X.", false);
            CallPadModifier = B("9 Controller", "CallModifier", InputManager.GamepadButton.LeftTrigger,
                "Hold this button together with CallButton to whistle for your tames (controller only). Default: LeftTrigger (L2 / LT).", false);
            CallPad = B("9 Controller", "CallButton", InputManager.GamepadButton.LeftShoulder,
                "Button pressed while holding CallModifier: whistle for your tames, they gather closely around you. Default: LeftShoulder (L1 / LB). Default combo: LT + LB.", false);

            // === 10 Visual ===
            CommandGesture = B("10 Visual", "CommandGesture", true,
                "Your character makes a short gesture when you give a group command or call your tames (others see it too). Local setting.", false);
            CallWhistle = B("10 Visual", "CallWhistle", true,
                "Hear the whistle when you or a player nearby calls their tames. Local setting.", false);
            WhistleVolume = B("10 Visual", "WhistleVolume", 0.8f, "Volume of the whistle (0 = silent, 1 = full). It also follows the game's sound effect volume. Local setting.", false,
                new AcceptableValueRange<float>(0f, 1f));
            FollowerBarEnabled = B("10 Visual", "FollowerBarEnabled", true,
                "Tint the health bars of tames that follow a player, in that player's chosen color. Local setting: only decides whether YOU see the colors.", false);
            // ColorNames is declared further down but is static readonly, so it is filled when the
            // type initializes, before Init reads ColorNames[0] ("Blue"). The dropdown offers
            // exactly the 24 names, and an unknown saved name is replaced by "Blue".
            FollowerBarColorName = B("10 Visual", "FollowerBarColorName", ColorNames[0],
                "Your color (dropdown). Other players see your tames in this color too. If two players pick the same color, one of them (chosen pseudo-randomly, same on every client) is automatically assigned a free random color.",
                false, new AcceptableValueList<string>(ColorNames));
            ShowFollowerCount = B("10 Visual", "ShowFollowerCount", true,
                "Show how many tames follow you below the standard hotbar (top left).", false);
            // Six fixed anchors; a value not in the list falls back to "Top Left".
            FollowerCountAnchor = B("10 Visual", "FollowerCountAnchor", "Top Left",
                "Screen corner/edge the follower counter is placed relative to. X/Y below are the distance from it. Local setting.",
                false, new AcceptableValueList<string>("Top Left", "Top Center", "Top Right", "Bottom Left", "Bottom Center", "Bottom Right"));
            // X may be negative (down to -1500) for the Center anchors, while Y below only goes
            // from 0 to 1000.
            FollowerCountX = B("10 Visual", "FollowerCountX", 15f,
                "Horizontal distance from the chosen anchor (pixels at 1080p; scales with resolution). With a Center anchor: offset from the middle (negative = left).", false, new AcceptableValueRange<float>(-1500f, 1500f));
            FollowerCountY = B("10 Visual", "FollowerCountY", 108f,
                "Vertical distance from the chosen anchor (pixels at 1080p; scales with resolution).", false, new AcceptableValueRange<float>(0f, 1000f));
            FollowerCountSize = B("10 Visual", "FollowerCountSize", 16f, "Font size of the follower counter (at 1080p; scales with resolution).", false,
                new AcceptableValueRange<float>(8f, 60f));
            ShowHudLabel = B("10 Visual", "ShowHudLabel", true,
                "Show a tiny line above the name in the health bar HUD: 'Knocked out' (with time) or which player the tame follows. Nothing is shown if it follows nobody. Local setting.", false);
            HudLabelSize = B("10 Visual", "LabelFontSize", 10f,
                "Font size of the small line directly below the health bar (who the tame follows). Local setting.", false, new AcceptableValueRange<float>(3f, 30f));
            // The range allows negative gaps down to -20.
            HudLabelOffset = B("10 Visual", "LabelGapBelowBar", 2f,
                "Gap between the health bar and that line (HUD units). Local setting.", false, new AcceptableValueRange<float>(-20f, 40f));
            ShowGroupKeyHint = B("10 Visual", "ShowGroupKeyHint", true,
                "Show the keys/buttons for 'all follow / stay' and 'call your tames' in the hover text of your tames (the call key only on tames that follow you). Local setting.", false);

            // === 11 Passages ===
            PassThroughMode = B("11 Passages", "PassThroughMode", "Narrow & Dungeons",
                "Stops tames from blocking you. 'Narrow & Dungeons' = you and tames walk through each other in dungeons, doorways and tight corridors (and over knocked-out tames) but stay solid outdoors. 'Always' = no collision between you and tames. 'Off' = vanilla collision. Local setting: only changes what YOU experience.",
                false, new AcceptableValueList<string>("Narrow & Dungeons", "Always", "Off"));
            // Range is 2 to 8 m.
            NarrowWidth = B("11 Passages", "NarrowWidth", 3.5f,
                "A place counts as 'narrow' when the free width around you or a tame is smaller than this (meters). Only used in mode 'Narrow & Dungeons'. Local setting.",
                false, new AcceptableValueRange<float>(2f, 8f));
            NoPushWhileMoving = B("11 Passages", "NoPushWhileMoving", true,
                "Tames that are moving (running to an enemy, catching up, just teleported) never push you or other players. Standing tames stay solid. Off = vanilla collision while moving. Local setting.", false);

            // === 12 Performance ===
            MaxTameHuds = B("12 Performance", "MaxTameHealthBars", 8,
                "Maximum number of tame health bars/names shown at once (the nearest ones). Knocked-out tames do not count against this limit while ShowAllKnockedOutTimers (Quick Settings) is on. 0 = no limit (vanilla behaviour). Lower = more FPS with big herds. Local setting.", false,
                new AcceptableValueRange<int>(0, 50));
            TameHudDistance = B("12 Performance", "TameHealthBarDistance", 25f,
                "Tames farther away than this (meters) show no health bar/name. 0 = vanilla distance. Local setting.", false, new AcceptableValueRange<float>(0f, 60f));
            // The minimum of 0.05 s caps refreshes at 20 per second per tame.
            HudUpdateInterval = B("12 Performance", "HudUpdateInterval", 0.2f,
                "How often (seconds) the extra HUD line and bar color of each tame are refreshed. Higher = less CPU use. Local setting.", false, new AcceptableValueRange<float>(0.05f, 1f));

            // Only a found old key triggers a save, so a file that needs no migration is not
            // rewritten. Save is looked up by reflection with no parameters and any failure is
            // ignored; the migrated values still apply in memory for this session.
            if (_migrated)
            {
                try
                {
                    MethodInfo save = _c.GetType().GetMethod("Save", Type.EmptyTypes);
                    if (save != null) save.Invoke(_c, null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Names offered in the color dropdown. Position i names ColorValues[i], so both arrays
        /// must keep the same length and order; GetBarColorIndex and ColorAt depend on that.
        /// </summary>
        private static readonly string[] ColorNames =
        {
            "Blue", "Light Blue", "Sky Blue", "Cyan", "Turquoise", "Teal", "Mint", "Lime",
            "Green", "Yellow", "Gold", "Orange", "Red", "Crimson", "Pink", "Hot Pink",
            "Magenta", "Purple", "Violet", "Lavender", "Brown", "White", "Silver", "Black"
        };

        /// <summary>
        /// RGBA values in the same order as ColorNames, all fully opaque (alpha 1). For example,
        /// index 3 is (0, 1, 1) for "Cyan".
        /// </summary>
        private static readonly Color[] ColorValues =
        {
            new Color(0.25f,0.55f,1f,1f), new Color(0.50f,0.75f,1f,1f), new Color(0.35f,0.80f,1f,1f), new Color(0f,1f,1f,1f),
            new Color(0.25f,0.88f,0.82f,1f), new Color(0f,0.6f,0.6f,1f), new Color(0.6f,1f,0.8f,1f), new Color(0.7f,1f,0.2f,1f),
            new Color(0.2f,0.8f,0.2f,1f), new Color(1f,0.95f,0.2f,1f), new Color(1f,0.8f,0.1f,1f), new Color(1f,0.55f,0.1f,1f),
            new Color(1f,0.2f,0.2f,1f), new Color(0.75f,0.1f,0.25f,1f), new Color(1f,0.6f,0.8f,1f), new Color(1f,0.25f,0.6f,1f),
            new Color(1f,0.1f,1f,1f), new Color(0.6f,0.2f,0.9f,1f), new Color(0.5f,0.4f,1f,1f), new Color(0.78f,0.68f,1f,1f),
            new Color(0.55f,0.35f,0.15f,1f), new Color(1f,1f,1f,1f), new Color(0.75f,0.75f,0.78f,1f), new Color(0.12f,0.12f,0.12f,1f)
        };
    }
}
