/*
 * Coordinates tamed companions for the local player and the server. It gathers nearby commandable
 * companions and switches them between following and staying, with emote, heart effects and HUD
 * text as feedback. It builds key-hint text for keyboard or gamepad, preferring localized glyphs
 * and caching the result. It searches for standing spots behind a leader through ground rays and
 * line-of-sight, free-capsule, hazard, crowding and portal checks. After a teleport or respawn, a
 * coroutine sends recall RPCs; the server answers them by moving that leader's companion objects
 * around the player, while PortalHold reports a hold window that the coroutine keeps renewing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// All members are static, so the caches, buffers and timestamps below are shared by every
    /// call.
    /// </summary>
    internal static class CompanionManager
    {
        private static int _mask = -1;
        /// <summary>
        /// The mask is built lazily: -1 marks it as not yet built, and the first read combines the
        /// five named layers into one bit mask that is reused afterwards.
        /// </summary>
        private static int Mask
        {
            get
            {
                if (_mask < 0) _mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain");
                return _mask;
            }
        }
        /// <summary>
        /// These three reflected methods are looked up once at class initialization and are null if
        /// not found; each wrapper below checks for null before invoking.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetNpcTextMethod =
            AccessTools.Method(typeof(Chat), "SetNpcText");
        private static readonly System.Reflection.MethodInfo TakeInputMethod =
            AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly System.Reflection.MethodInfo SetAlertedMethod =
            AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// This one shared NameList is what IsExcludedName checks against the configured exclusion
        /// text.
        /// </summary>
        private static readonly NameList DungeonList = new NameList();

        internal static void Say(GameObject go, string text)
        {
            try
            {
                // Does nothing when chat, the object or the reflected method is missing, and any
                // exception from the invoke is swallowed, so speech never interrupts the caller.
                if (Chat.instance != null && go != null && SetNpcTextMethod != null)
                    SetNpcTextMethod.Invoke(Chat.instance,
                        new object[] { go, Vector3.up * 2f, 25f, 4f, "", text, false });
            }
            catch { }
        }

        internal static bool CanTakeInput(Player p)
        {
            // Defaults to true: a missing method or a failed invoke is treated as the player being
            // able to take input.
            try { return TakeInputMethod == null || (bool)TakeInputMethod.Invoke(p, null); }
            catch { return true; }
        }

        internal static void SetAlerted(MonsterAI ai, bool alerted)
        {
            // A missing method or a thrown exception leaves the AI's alert state untouched.
            try { if (SetAlertedMethod != null) SetAlertedMethod.Invoke(ai, new object[] { alerted }); }
            catch { }
        }

        // Schlachter-Dolch = Metzg-Item
        internal static bool IsButcherKnife(ItemDrop.ItemData w)
        {
            // Matches on either the shared item name token or the drop prefab name; a null item or
            // null shared data counts as not a knife.
            if (w == null || w.m_shared == null) return false;
            if (w.m_shared.m_name == "$item_knife_butcher") return true;
            return w.m_dropPrefab != null && w.m_dropPrefab.name == "KnifeButcher";
        }

        /// <summary>
        /// Null becomes an empty string, every '(Clone)' is removed and whitespace is trimmed, e.g.
        /// ' Boar(Clone) ' gives 'Boar'.
        /// </summary>
        internal static string CleanName(string n) => (n ?? "").Replace("(Clone)", "").Trim();

        /// <summary>
        /// Cleaning the name first lets instantiated copies match the same configured entry as
        /// their prefab.
        /// </summary>
        internal static bool IsExcludedName(string prefabName)
            => DungeonList.Contains(Cfg.DungeonExcluded.Value, CleanName(prefabName));

        // Dungeon-Exclude basiert auf Prefab-Namen (nicht localized).
        internal static bool IsDungeonExcluded(GameObject go)
            => IsExcludedName(go.name);

        // Wiederverwendete Buffers (keine Allokation pro Rufung).
        private static readonly List<CompanionController> NearbyTmp =
            new List<CompanionController>();

        /// <summary>
        /// Returns the shared NearbyTmp buffer itself, so its contents are replaced on the next
        /// call and callers must finish with the list before calling again. A companion qualifies
        /// only if it is valid, tamed, commandable, not downed, not action-locked and within
        /// CommandRadius.
        /// </summary>
        private static List<CompanionController> Nearby(Player p)
        {
            NearbyTmp.Clear();
            Vector3 here = p.transform.position;
            float r = Cfg.CommandRadius.Value;
            // Squared distances avoid a square root: with CommandRadius 10, rsq is 100, so a
            // companion 11 m away (121) is skipped.
            float rsq = r * r;
            var snapshot = CompanionController.All;
            for (int i = 0; i < snapshot.Count; i++)
            {
                var c = snapshot[i];
                if (c == null || c.Nv == null || !c.Nv.IsValid() || c.Ch == null || !c.Ch.IsTamed()
                    || c.Tm == null || !c.Tm.m_commandable) continue;
                if (c.IsDowned || c.ActionLocked) continue;
                if ((c.transform.position - here).sqrMagnitude > rsq) continue;
                NearbyTmp.Add(c);
            }
            // Liegt der Fokus des Spielers direkt auf einem Companion, wird genau
            // diese Kreatur mitgerufen (bis zum doppelten Radius).
            try
            {
                // The hovered companion must pass the same checks, but its limit r*r*4 is the
                // square of twice the radius, e.g. 20 m for r = 10; the Contains check keeps it
                // from being added twice.
                var hover = p.GetHoverObject();
                var hc = hover != null ? hover.GetComponentInParent<CompanionController>() : null;
                if (hc != null && !NearbyTmp.Contains(hc) && hc.Nv != null && hc.Nv.IsValid()
                    && hc.Ch != null && hc.Ch.IsTamed() && hc.Tm != null && hc.Tm.m_commandable
                    && !hc.IsDowned && !hc.ActionLocked
                    && (hc.transform.position - here).sqrMagnitude <= r * r * 4f)
                    NearbyTmp.Add(hc);
            }
            catch { }
            return NearbyTmp;
        }

        /// <summary>
        /// Sets every listed companion to follow or stay, calls CallCommand.Clear for the player,
        /// plays group feedback with the matching emote and shows the count, e.g. three companions
        /// give the follow_n text with 3.
        /// </summary>
        private static void ApplyAll(Player p, List<CompanionController> list, bool follow)
        {
            for (int i = 0; i < list.Count; i++) list[i].SetFollow(p, follow);
            CallCommand.Clear(p);
            GroupFeedback(p, list, follow ? "comehere" : "point");
            p.Message(MessageHud.MessageType.Center,
                follow ? Loc.T("follow_n", list.Count) : Loc.T("stay_n", list.Count));
        }

        // Ruf-Anim nur beim Rufenden; die Begleiter zeigen Herzen.
        internal static void GroupFeedback(Player p, List<CompanionController> list, string emote)
        {
            // The caller's emote plays only when gestures are enabled and no emote is running, and
            // it plays even when the list is empty.
            if (Cfg.CommandGesture.Value)
            {
                try { if (!p.InEmote()) p.StartEmote(emote, true); } catch { }
            }

            if (list == null || list.Count == 0) return;

            // Nominierung: der Begleiter, der dem Caller am nächsten ist, spielt Ton +
            // sichtbaren EffectList (PlayPet). Alle anderen spielen NUR den sichtbaren Teil —
            // ohne Audio. Nächster Ruf wählt wieder frisch.
            CompanionController nominated = null;
            // The nominee is the companion nearest the caller by squared distance, and on equal
            // distance the earlier one in the list keeps the nomination. Null entries are skipped;
            // if all are null, PlayPet receives null and does nothing.
            float bestSq = float.MaxValue;
            Vector3 personPos = p.transform.position;
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (c == null) continue;
                float sq = (c.transform.position - personPos).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; nominated = c; }
            }
            PlayPet(nominated);

            // The other companions get the audio-free hearts, at most MaxHearts of them in list
            // order; the nominee is skipped so it doesn't show the effect twice.
            int cap = 0;
            for (int i = 0; i < list.Count && cap < MaxHearts; i++)
            {
                var c = list[i];
                if (c == null || c == nominated) continue;
                PlayPetVisual(c);
                cap++;
            }
        }

        // Zusaetzliche Hearts: sichtbarer Teil der EffectList ohne Audio-Komponenten.
        // Null-Audio-Pruefung (siehe Whistle.HasAudio): Filter-Liste statt Clone.
        private static readonly System.Collections.Generic.Dictionary<EffectList, EffectList> VisualOnly =
            new System.Collections.Generic.Dictionary<EffectList, EffectList>();
        /// <summary>
        /// Builds, once per source EffectList, a filtered copy holding only the prefabs for which
        /// Whistle.HasAudio is false, and caches it in VisualOnly keyed by the source. Later calls
        /// reuse that copy, so it reflects the prefabs as they were at first use.
        /// </summary>
        internal static void PlayPetVisual(CompanionController c)
        {
            try
            {
                if (c == null || c.Tm == null || c.Tm.m_petEffect == null
                    || c.Tm.m_petEffect.m_effectPrefabs == null) return;
                var src = c.Tm.m_petEffect;
                EffectList vis;
                if (!VisualOnly.TryGetValue(src, out vis))
                {
                    var keep = new System.Collections.Generic.List<EffectList.EffectData>();
                    foreach (var ed in src.m_effectPrefabs)
                    {
                        if (ed == null || ed.m_prefab == null) continue;
                        if (Whistle.HasAudio(ed.m_prefab)) continue; // Audio raus
                        keep.Add(ed);
                    }
                    vis = new EffectList();
                    vis.m_effectPrefabs = keep.ToArray();
                    VisualOnly[src] = vis;
                }
                // If every prefab carried audio, the cached list is empty and nothing is shown.
                if (vis.m_effectPrefabs.Length == 0) return;
                vis.Create(c.transform.position, c.transform.rotation, null, 1f, -1, default(ZDOID));
            }
            catch { }
        }

        internal static void PlayPet(CompanionController c)
        {
            try
            {
                // Plays the full pet effect, audio included, at the companion's position and
                // rotation; missing parts or exceptions make it a no-op.
                if (c == null || c.Tm == null || c.Tm.m_petEffect == null) return;
                c.Tm.m_petEffect.Create(c.transform.position, c.transform.rotation,
                    null, 1f, -1, default(ZDOID));
            }
            catch { }
        }

        // Herzschwarm: bis zu 40 Hearts OHNE Audio = sichtbare Zuneigung, kein Gehör-Spam.
        private const int MaxHearts = 40;

        internal static void ToggleAll(Player p)
        {
            // Group commands within 0.6 s of the previous one are ignored. The timestamp is set
            // before the search, so even a command that finds nobody starts the cooldown.
            if (Time.time - LastGroupCommand < 0.6f) return;
            LastGroupCommand = Time.time;
            var list = Nearby(p);
            if (list.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("none"));
                return;
            }

            // Umschalter statt Fest-STAY. Folgt mindestens einer → alle
            // STAY; niemand folgt → alle FOLLOW.
            bool anyFollowing = false;
            // The loop stops at the first companion following this player. One follower is enough
            // to send the whole group to stay, e.g. two staying and one following gives stay for
            // all three; otherwise all follow.
            for (int i = 0; i < list.Count && !anyFollowing; i++) anyFollowing = list[i].FollowsPlayer(p);
            ApplyAll(p, list, !anyFollowing);
        }

        // Begleiter, die „mir" folgen.
        internal static int CountFollowers(Player p)
        {
            // Counts over all known companions, not only nearby ones, by matching LeaderId to the
            // player's ID; downed or non-commandable companions still count.
            long pid = p.GetPlayerID();
            int n = 0;
            foreach (var c in CompanionController.All)
            {
                if (c == null || c.Nv == null || !c.Nv.IsValid() || c.Ch == null || !c.Ch.IsTamed()) continue;
                if (c.LeaderId == pid) n++;
            }
            return n;
        }

        internal static void ToggleSingle(CompanionController c, Player p)
        {
            // Downed or action-locked companions ignore the toggle.
            if (c.IsDowned || c.ActionLocked) return;
            // 1 s Toggle-Cooldown gegen Taste halten = Follow-Flackern.
            if (Time.time - c.LastToggle < 1.0f) return;
            // The cooldown uses the companion's own LastToggle, so a second toggle on the same
            // companion after 0.5 s does nothing while other companions are unaffected.
            c.LastToggle = Time.time;
            // Modellunabhaengig: "folgt" = hat Leader ODER haengt am Follow-Target.
            bool isFollowing = c.LeaderId != 0L
                || (c.Nv.IsOwner() && c.Ai.GetFollowTarget() != null);
            // A non-zero LeaderId alone counts as following. The follow target is consulted only
            // when Nv.IsOwner() is true, and the state is then flipped.
            c.SetFollow(p, !isFollowing);
            PlayPet(c);

            p.Message(MessageHud.MessageType.Center, SingleMessage(c, !isFollowing));
            if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo($"ToggleSingle {c.name}: follow={!isFollowing}");
        }

        /// <summary>
        /// Prefers the localized hover name and the game's own follow or stay text. If that text is
        /// empty, starts with '[' or still holds '$', or localization throws, the mod's Loc text is
        /// used while the name keeps whatever was set before the failure.
        /// </summary>
        private static string SingleMessage(CompanionController c, bool follow)
        {
            string name = c.Ch.m_name;
            string txt = null;
            try
            {
                if (Localization.instance != null)
                {
                    string hv = c.Ch.GetHoverName();
                    name = Localization.instance.Localize(string.IsNullOrEmpty(hv) ? c.Ch.m_name : hv);
                    txt = Localization.instance.Localize(follow ? "$hud_tamefollow" : "$hud_tamestay");
                    // Leere oder [..]-Display-Strings oder unaufgeloeste $-Keys
                    // fallen auf den eigenen Text zurueck.
                    if (string.IsNullOrEmpty(txt) || txt.StartsWith("[") || txt.Contains("$"))
                        txt = null;
                }
            }
            catch { txt = null; }
            if (txt == null) txt = Loc.T(follow ? "tame_follow" : "tame_stay");
            return $"{name} {txt}";
        }

        // Expliziter Aufloeser fuer Gamepad-Tastennamen.
        private static string PadName(InputManager.GamepadButton b)
        {
            // Maps the button's enum name to a short label covering both common controller
            // layouts; any unlisted button falls back to its enum name.
            switch (b.ToString())
            {
                case "RightStickButton": return "R3";
                case "LeftStickButton": return "L3";
                case "LeftTrigger": return "L2/LT";
                case "RightTrigger": return "R2/RT";
                case "LeftShoulder": return "L1/LB";
                case "RightShoulder": return "R1/RB";
                case "ButtonSouth": return "✕/A";
                case "ButtonEast": return "○/B";
                case "ButtonWest": return "□/X";
                case "ButtonNorth": return "△/Y";
                case "DPadUp": return "D-Pad ↑";
                case "DPadDown": return "D-Pad ↓";
                case "DPadLeft": return "D-Pad ←";
                case "DPadRight": return "D-Pad →";
                case "StartButton": return "Start";
                case "SelectButton": return "Select";
                default: return b.ToString();
            }
        }

        /// <summary>
        /// The localized $KEY_Use text is tried first whether or not a gamepad is active. Only when
        /// it is rejected does the device choose between the north face button label and 'E'.
        /// </summary>
        internal static string UseKeyHint()
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }

            // Quelle 1: Spracheigener Eintrag (deutsch "Benutzen", englisch "Use").
            // IsValidKeyText filtert Fehlschlaege (MISSING-Marker, nicht aufgeloeste $-Keys).
            try
            {
                if (Localization.instance != null)
                {
                    string k = Localization.instance.Localize("$KEY_Use");
                    if (IsValidKeyText(k)) return k;
                }
            }
            catch { }
            // Fallback: ShortName-Tabelle bzw. „E“.
            return pad ? PadName(InputManager.GamepadButton.ButtonNorth) : "E";
        }

        /// <summary>
        /// Rejects null or empty text, text containing '$' or starting with '[', text containing
        /// 'MISSING' or 'BUTTON DEF' in any letter case, and text containing the exact string
        /// 'TC_Hint'.
        /// </summary>
        private static bool IsValidKeyText(string k)
            => !string.IsNullOrEmpty(k) && !k.Contains("$") && !k.StartsWith("[")
               && k.IndexOf("MISSING", System.StringComparison.OrdinalIgnoreCase) < 0
               && k.IndexOf("BUTTON DEF", System.StringComparison.OrdinalIgnoreCase) < 0
               && !k.Contains("TC_Hint");

        // Keybinder-Glyphen: erst der eigene Hint-Eintrag, dann die
        // Vanilla-$KEY_Joy*-Eintraege pro konfiguriertem Button.
        // Kein <sprite>-Glyph -> Rueckfall auf den ShortName.
        private static string[] VanillaPadNames(string b)
        {
            // Translates the button's enum name into $KEY_ suffixes to try; unknown names give an
            // empty array, so TryPadGlyph goes straight to null.
            switch (b)
            {
                case "ButtonSouth": return new[] { "JoyButtonA" };
                case "ButtonEast": return new[] { "JoyButtonB" };
                case "ButtonWest": return new[] { "JoyButtonX" };
                case "ButtonNorth": return new[] { "JoyButtonY" };
                case "LeftShoulder": return new[] { "JoyLBumper" };
                case "RightShoulder": return new[] { "JoyRBumper" };
                case "LeftTrigger": return new[] { "JoyLTrigger" };
                case "RightTrigger": return new[] { "JoyRTrigger" };
                case "LeftStickButton": return new[] { "JoyLStick" };
                case "RightStickButton": return new[] { "JoyRStick" };
                case "StartButton": return new[] { "JoyStart" };
                case "SelectButton": return new[] { "JoyBack" };
                case "DPadUp": return new[] { "JoyDPadUp" };
                case "DPadDown": return new[] { "JoyDPadDown" };
                case "DPadLeft": return new[] { "JoyDPadLeft" };
                case "DPadRight": return new[] { "JoyDPadRight" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// A glyph is valid key text that also contains a '&lt;sprite' tag in any case; plain text
        /// such as 'Y' fails, so callers fall back to PadName.
        /// </summary>
        private static bool IsGlyph(string g)
            => IsValidKeyText(g) && g.IndexOf("<sprite", System.StringComparison.OrdinalIgnoreCase) >= 0;

        private static string LocalizeKey(string name)
        {
            // Returns null when localization is unavailable or throws, and IsGlyph treats null as
            // not a glyph.
            try { if (Localization.instance != null) return Localization.instance.Localize("$KEY_" + name); }
            catch { }
            return null;
        }

        private static string TryPadGlyph(string hintName, InputManager.GamepadButton btn)
        {
            // The mod's own hint key is tried first, then each vanilla name for the button, and
            // the first result that is a glyph is returned; if none is, the result is null.
            string g = LocalizeKey(hintName);
            if (IsGlyph(g)) return g;
            foreach (var vn in VanillaPadNames(btn.ToString()))
            {
                g = LocalizeKey(vn);
                // With debug logging on, each distinct name and result pair is logged once,
                // because GlyphLogged.Add returns false for repeats.
                if (Cfg.DebugLog.Value && GlyphLogged.Add(vn + "|" + g))
                    TameCompanionsPlugin.Log.LogInfo($"Glyph-Test $KEY_{vn} -> '{g}' (Symbol={IsGlyph(g)})");
                if (IsGlyph(g)) return g;
            }
            return null;
        }

        private static readonly System.Collections.Generic.HashSet<string> GlyphLogged =
            new System.Collections.Generic.HashSet<string>();

        internal static string GroupKeyHint()
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }
            // A keyboard shows the configured key's name. A gamepad goes through PadCombo with the
            // configured button and optional modifier.
            if (!pad)
            {
                return Cfg.CommandAllKey.Value.ToString();
            }
            return PadCombo(TameCompanionsPlugin.HintMainName, Cfg.CommandAllPad.Value,
                TameCompanionsPlugin.HintModName, Cfg.CommandAllPadModifier.Value);
        }

        internal static string CallKeyHint()
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }
            if (!pad)
            {
                string mod = Cfg.CallKeyModifier.Value;
                string key = Cfg.CallKey.Value.ToString();
                // An empty modifier or the text 'None' shows only the key; otherwise, e.g.,
                // modifier 'LeftShift' and key 'G' give 'LeftShift + G'.
                return string.IsNullOrEmpty(mod) || mod == "None" ? key : mod + " + " + key;
            }
            return PadCombo(TameCompanionsPlugin.HintCallMainName, Cfg.CallPad.Value,
                TameCompanionsPlugin.HintCallModName, Cfg.CallPadModifier.Value);
        }

        // Gamepad-Kombination: Modifier-Glyphe + Main-Glyphe.
        // Fehlt der Modifier, reicht die Main-Glyphe allein.
        private static string PadCombo(string hintMain, InputManager.GamepadButton btn,
                                       string hintMod, InputManager.GamepadButton mod)
        {
            // Glyphs are used only when the main glyph and, if a modifier is set, the modifier
            // glyph are both found; otherwise both fall back to PadName text, so glyphs and text
            // are never mixed. E.g. a LeftShoulder modifier without a glyph and main ButtonNorth
            // give 'L1/LB + △/Y'.
            bool hasMod = mod != InputManager.GamepadButton.None;
            string mainG = TryPadGlyph(hintMain, btn);
            string modG = hasMod ? TryPadGlyph(hintMod, mod) : null;
            if (mainG != null && (!hasMod || modG != null))
                return hasMod ? (modG + " + " + mainG) : mainG;
            string name = PadName(btn);
            return hasMod ? (PadName(mod) + " + " + name) : name;
        }

        // Ergebnis cachen (0.5 s bzw. bis Eingabegeraet wechselt).
        private static float _hintAt = -99f; private static bool _hintPad = false;
        /// <summary>
        /// Starting _hintAt at -99 makes the first CommandHints call build the hint text. The two
        /// strings hold the last built lines.
        /// </summary>
        private static string _hintGroup = ""; private static string _hintCall = "";

        internal static string CommandHints(bool followsYou)
        {
            bool pad = false;
            try { pad = ZInput.IsGamepadActive(); } catch { }
            float now = Time.unscaledTime;
            // Rebuilds when more than 0.5 s of unscaled time has passed or the input device
            // changed; calls in between reuse the stored strings.
            if (now - _hintAt > 0.5f || pad != _hintPad)
            {
                _hintAt = now; _hintPad = pad;
                _hintGroup = "\n" + WrapHint(GroupKeyHint()) + Loc.T("all_cmd");
                _hintCall = "\n" + WrapHint(CallKeyHint()) + Loc.T("call_cmd");
            }
            // Each line begins with a newline, and the call line is appended only when followsYou
            // is true.
            return followsYou ? (_hintGroup + _hintCall) : _hintGroup;
        }

        // Tastenkürzel GELB kolorieren.
        internal static string WrapHint(string hint)
        {
            // Text containing a sprite glyph is returned bare with a trailing space. Anything
            // else, null included, is bracketed in yellow bold markup, e.g. 'G' becomes
            // '[<color=yellow><b>G</b></color>] '.
            if (hint != null && hint.Contains("<sprite")) // Glyphe einzeln
                return hint + " ";                    // nackt
            return "[<color=yellow><b>" + hint + "</b></color>] "; // Klammern nur hier fürs Tastenkürzel
        }

        // Freier Stand (Kapsel frei von soliden Collidern).
        internal static bool IsFreeSpot(Vector3 feet, float radius)
        {
            try
            {
                // The capsule radius is 80% of the given radius, kept within 0.25–1.5 m, and its
                // height is twice the radius, kept within 1–1.8 m; its lowest point sits 0.2 m
                // above the feet. E.g. radius 0.3 gives rr 0.25 with centers at 0.45 and 0.75 m,
                // while radius 1 gives rr 0.8 with both centers at 1.0 m, a sphere. Any exception
                // reports the spot as free.
                float rr = Mathf.Clamp(radius * 0.8f, 0.25f, 1.5f);
                float height = Mathf.Clamp(radius * 2f, 1f, 1.8f);
                Vector3 cb = feet + Vector3.up * (rr + 0.2f);
                Vector3 ct = feet + Vector3.up * Mathf.Max(rr + 0.2f, height - rr);
                return !Physics.CheckCapsule(cb, ct, rr, Mask, QueryTriggerInteraction.Ignore);
            }
            catch { return true; }
        }

        // Zugriff für CompanionController: ist die Stelle schon von einem anderen Begleiter belegt?
        internal static bool TakenByTame(Vector3 pos, CompanionController self, float radius)
            => Taken(pos, self, radius);

        // Nur explizite TeleportWorld/Teleport-Komponenten blockieren das Abstellen.
        private static readonly Collider[] PortalHits = new Collider[16];
        /// <summary>
        /// Starts at -1 and is built on the first NearPortal call.
        /// </summary>
        private static int _pieceMask = -1;
        internal static bool NearPortal(Vector3 pos, float range)
        {
            try
            {
                if (_pieceMask < 0) _pieceMask = LayerMask.GetMask(
                    "piece", "piece_nonsolid", "Default", "static_solid");
                // Trigger colliders are included because of QueryTriggerInteraction.Collide. The
                // shared 16-slot buffer holds at most 16 overlaps per call.
                int n = Physics.OverlapSphereNonAlloc(pos, range, PortalHits, _pieceMask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < n; i++)
                {
                    var col = PortalHits[i];
                    if (col == null) continue;
                    // A hit counts when a TeleportWorld or Teleport component is on the collider
                    // or one of its parents; any exception yields false.
                    if (col.GetComponentInParent<TeleportWorld>() != null
                        || col.GetComponentInParent<Teleport>() != null)
                        return true;
                }
            }
            catch { }
            return false;
        }

        private static bool Taken(Vector3 pos, CompanionController self, float radius)
        {
            // Every other companion in All counts, whatever its leader or state. The clearance is
            // 1.5 times the radius but never under 1.1 m, e.g. radius 0.5 gives 1.1 m and radius 1
            // gives 1.5 m.
            float minDist = Mathf.Max(1.1f, radius * 1.5f);
            float min2 = minDist * minDist;
            foreach (var c in CompanionController.All)
            {
                if (c == null || c == self) continue;
                if ((c.transform.position - pos).sqrMagnitude < min2) return true;
            }
            return false;
        }

        internal static bool TryFindBehind(Player leader, float dist, float radius, CompanionController self,
                                           out Vector3 pos, out Quaternion rot)
        {
            Vector3 lp = leader.transform.position;
            Vector3 fwd = leader.transform.forward;
            // Forward is flattened onto the ground plane; if the leader looks nearly straight up
            // or down, world forward is used, and rot faces the resulting direction.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            fwd.Normalize();
            rot = Quaternion.LookRotation(fwd);

            // The first pass keeps clear of other companions, and only if it finds nothing does
            // the second pass accept crowded spots. Both passes use the lava flag taken at the
            // leader's position.
            bool lava = Hazards.IsAshlands(lp);
            if (SearchBehind(lp, fwd, dist, radius, self, avoidTames: true, lava, out pos)) return true;
            if (SearchBehind(lp, fwd, dist, radius, self, avoidTames: false, lava, out pos)) return true;
            return false;
        }

        // Suche hinter dem Leader: Winkel-Cone, direkt dahinter, radiale Fallback-Ringe.
        // Gates: Boden/Neigung, Sichtlinie, freie Kapsel, Gefahren, Taken, Portal.
        private static bool SearchBehind(Vector3 lp, Vector3 fwd, float dist, float radius,
                                         CompanionController self, bool avoidTames, bool lava,
                                         out Vector3 result)
        {
            result = Vector3.zero;
            // Tries four distance scales, each across seven angles from straight behind outwards.
            // With dist 3 the probes lie 3, 2.1, 4.5 and 6.6 m away, 28 in all, and the first
            // passing probe wins.
            float[] dScale = { 1f, 0.7f, 1.5f, 2.2f };
            float[] angles = { 0f, 25f, -25f, 50f, -50f, 75f, -75f };
            Vector3 linkOrigin = lp + Vector3.up * 1.2f;
            float hazardR = Mathf.Max(0.5f, radius * 0.8f + 0.3f);

            foreach (float s in dScale)
            {
                foreach (float ang in angles)
                {
                    Vector3 back = Quaternion.AngleAxis(ang, Vector3.up) * (-fwd);
                    // back·fwd equals -cos(angle), so every listed angle up to 75° gives at most
                    // about -0.26 and none is skipped; the check drops only directions more than
                    // about 78° off straight back.
                    if (Vector3.Dot(back, fwd) > -0.2f) continue;

                    Vector3 probe = lp + back * (dist * s);
                    var start = new Vector3(probe.x, lp.y + 1.5f, probe.z);
                    RaycastHit hit;
                    // The ray starts 1.5 m above the leader's height and reaches 6 m down, so
                    // ground from 1.5 m above to 4.5 m below the leader is accepted.
                    if (!Physics.Raycast(start, Vector3.down, out hit, 6f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    // A normal.y below 0.6 means a slope steeper than about 53°.
                    if (hit.normal.y < 0.6f) continue;
                    Vector3 pos = hit.point + Vector3.up * 0.15f;
                    // The line from 1.2 m above the leader to 1 m above the spot must be
                    // unobstructed, so spots behind walls are skipped.
                    if (Physics.Linecast(linkOrigin, pos + Vector3.up * 1f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    if (!IsFreeSpot(pos, radius)) continue;
                    if (Hazards.IsHazard(pos, hazardR, lava)) continue;
                    if (avoidTames && Taken(pos, self, radius)) continue;
                    if (NearPortal(pos, 2.5f + radius)) continue;
                    result = pos;
                    return true;
                }
            }

            {
                // The second phase tests a single spot 1.5 m straight behind, casting from 1 m
                // above it down 2.5 m. It has no line-of-sight check and a smaller portal
                // clearance of 2 m plus radius.
                Vector3 directBack = lp - fwd * 1.5f;
                RaycastHit hit;
                if (Physics.Raycast(directBack + Vector3.up * 1f, Vector3.down, out hit, 2.5f, Mask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.normal.y >= 0.6f)
                    {
                        Vector3 pos = hit.point + Vector3.up * 0.15f;
                        if (IsFreeSpot(pos, radius) && !Hazards.IsHazard(pos, hazardR, lava)
                            && (!avoidTames || !Taken(pos, self, radius))
                            && !NearPortal(pos, 2f + radius))
                        { result = pos; return true; }
                    }
                }
            }

            // The last phase uses rings of 1.2, 2.0 and 2.8 m with eight directions 45° apart,
            // starting straight behind, so k = 4 probes in front of the leader. Rays reach 4 m and
            // there is no portal check.
            float[] sideDists = { 1.2f, 2.0f, 2.8f };
            for (int di = 0; di < sideDists.Length; di++)
            {
                for (int k = 0; k < 8; k++)
                {
                    Vector3 dir = Quaternion.AngleAxis(k * 45f, Vector3.up) * (-fwd);
                    Vector3 probe = lp + dir * sideDists[di];
                    var start = new Vector3(probe.x, lp.y + 1.5f, probe.z);
                    RaycastHit hit;
                    if (!Physics.Raycast(start, Vector3.down, out hit, 4f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    if (hit.normal.y < 0.6f) continue;
                    Vector3 pos = hit.point + Vector3.up * 0.15f;
                    if (Physics.Linecast(linkOrigin, pos + Vector3.up * 1f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    if (!IsFreeSpot(pos, radius)) continue;
                    if (Hazards.IsHazard(pos, hazardR, lava)) continue;
                    if (avoidTames && Taken(pos, self, radius)) continue;
                    result = pos;
                    return true;
                }
            }
            // Reached only when all three phases fail, leaving result at zero.
            return false;
        }

        // Guard: ist der Bereich (Zonen) schon geladen? ZNetScene.IsAreaReady per Reflection.
        private static readonly System.Reflection.MethodInfo IsAreaReadyMethod =
            AccessTools.Method(typeof(ZNetScene), "IsAreaReady", new Type[] { typeof(Vector3) });
        /// <summary>
        /// _arX starts at int.MinValue so the first call can never match a cached cell.
        /// </summary>
        private static int _arX = int.MinValue, _arZ;
        private static float _arTime = -99f;
        private static bool _arValue = true;

        internal static bool AreaReady(Vector3 pos)
        {
            try
            {
                // Without the reflected method or a scene the area counts as ready, and so does
                // any exception.
                if (IsAreaReadyMethod == null || ZNetScene.instance == null) return true;
                // Ergebnis (0.4 s/64 m) cachen — sonst Reflection pro Aufruf.
                int qx = Mathf.FloorToInt((pos.x + 32f) / 64f);
                // Cells are 64 m wide and centered on multiples of 64 by the +32 shift: x from -32
                // up to 32 is cell 0, and x = 100 gives floor(132/64) = 2. A repeat query in the
                // same cell within 0.4 s returns the cached value.
                int qz = Mathf.FloorToInt((pos.z + 32f) / 64f);
                if (qx == _arX && qz == _arZ
                    && Time.time - _arTime < 0.4f) return _arValue;
                _arValue = (bool)IsAreaReadyMethod.Invoke(ZNetScene.instance, new object[] { pos });
                _arX = qx; _arZ = qz; _arTime = Time.time;
                return _arValue;
            }
            catch { return true; }
        }

        // Recall-Timing: Sweeps nach Ankunft bei 0/4.5/8 s,
        // nach Respawn bei 3/4/8 s.
        internal const string RecallRpc = "TC_Recall";
        /// <summary>
        /// These are the route names for the first sweep and for the later sweeps, handled by
        /// RPC_Recall and RPC_RecallRetry.
        /// </summary>
        internal const string RecallRetryRpc = "TC_RecallRetry";
        internal static bool PlayerDied = false;
        internal static float LastGroupCommand;
        internal static float LastHelp;
        /// <summary>
        /// Holds the single running recall coroutine so that a new StartRecall can stop it.
        /// </summary>
        private static Coroutine _recallRoutine;
        /// <summary>
        /// The game time until which PortalHold stays true for the local player; RecallRoutine
        /// keeps pushing it forward.
        /// </summary>
        private static float _holdUntil;

        // Portal-Haltung NUR fuer den lokalen Spieler.
        // Nur Choreografie-Zuege halten, keine zweite
        // Bewegungsquelle mehr daneben.
        internal static bool PortalHold(Player leader)
        {
            if (leader == null) return false;
            // A teleporting leader always holds. Otherwise only the local player holds, and only
            // until _holdUntil; a failed IsTeleporting call falls through to that timer.
            try { if (leader.IsTeleporting()) return true; }
            catch { }
            return leader == Player.m_localPlayer && Time.time < _holdUntil;
        }

        internal static void StartRecall(Player p, bool respawn)
        {
            try
            {
                // Does nothing without the plugin instance that hosts the coroutine or without a
                // player; failures are warned once under the StartRecall key.
                var mono = TameCompanionsPlugin.Instance;
                if (mono == null || p == null) return;
                // Genau eine Timing-Choreografie — neuer Zug bricht den
                // alten ab.
                if (_recallRoutine != null) mono.StopCoroutine(_recallRoutine);
                _recallRoutine = mono.StartCoroutine(RecallRoutine(p, respawn));
            }
            catch (Exception ex)
            { TameCompanionsPlugin.WarnOnce("StartRecall", "StartRecall: " + ex.Message); }
        }

        private static System.Collections.IEnumerator RecallRoutine(Player p, bool respawn)
        {
            float[] waits;
            if (respawn)
            {
                // The waits run one after another, so after a respawn the sweeps happen about 3, 7
                // and 15 s after start.
                waits = new[] { 3f, 4f, 8f };
            }
            else
            {
                // Zwei Frames warten, bis der Teleport wirklich laeuft.
                yield return null;
                yield return null;

                // Auf Ende des Teleports warten (maximal 60 s).
                float t = 0f;
                // Teleport time is summed from frame deltas and capped at 60 s, and a destroyed
                // player ends the routine.
                while (p != null && p.IsTeleporting() && t < 60f)
                { t += Time.deltaTime; yield return null; }
                if (p == null) yield break;

                Vector3 arrival = p.transform.position;
                float waited = 0f;
                // Runs in 0.1 s steps, at most 80 of them, with waited counting steps rather than
                // measured time. Each step extends the hold by 1 s. The loop ends early once the
                // player is 3 m or more from arrival horizontally (9 is 3 squared) and the area is
                // loaded, and it aborts if the player teleports again or dies.
                while (p != null && waited < 8f)
                {
                    // Laufend Haltung erneuern.
                    _holdUntil = Time.time + 1.0f;
                    var d = p.transform.position - arrival;
                    d.y = 0f;
                    // > 3 m bewegt und Welt drunter bereit -> weiter
                    if (d.sqrMagnitude >= 9f && AreaReady(p.transform.position)) break;
                    bool tp = false;
                    try { tp = p.IsTeleporting(); } catch { }
                    if (tp || p.IsDead()) yield break;
                    waited += 0.1f;
                    yield return new WaitForSeconds(0.1f);
                }
                // A final 2.5 s hold covers the first sweep. After arrival, waits of 0, 4.5 and 8
                // s place the sweeps at about 0, 4.5 and 12.5 s.
                _holdUntil = Time.time + 2.5f;
                waits = new[] { 0f, 4.5f, 8f };
            }
            for (int i = 0; i < waits.Length; i++)
            {
                yield return new WaitForSeconds(waits[i]);
                // Before each sweep the player must still exist, still be the local player and be
                // alive.
                if (p == null || p != Player.m_localPlayer || p.IsDead()) yield break;
                bool tp = false; try { tp = p.IsTeleporting(); } catch { }
                if (tp) yield break; // neuer Teleport aktiv — dessen Routine uebernimmt
                // Only the first sweep is the plain recall; for i > 0 the retry route is sent,
                // which uses the larger distance.
                SendRecall(p, i > 0); // ab dem Nachzuegler strenger Radius
            }
        }

        internal static void SendRecall(Player p, bool retry = false)
        {
            try
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null) return;
                // The payload is the player's ID and current position; the retry flag only chooses
                // the route name.
                rpc.InvokeRoutedRPC(retry ? RecallRetryRpc : RecallRpc,
                    new object[] { p.GetPlayerID(), p.transform.position });
            }
            catch (System.Exception ex) { TameCompanionsPlugin.WarnOnce("Recall-Fehler", "Recall-Fehler: " + ex.Message); }
        }

        // Server: alle Tames dieses Spielers, die weiter entfernt stehen,
        // an die Spielerposition versetzen.
        internal static void RPC_Recall(long sender, long leaderId, Vector3 pos)
        {
            // sender is not used; the leader ID comes from the payload.
            Sweep(leaderId, pos, retry: false);
        }
        internal static void RPC_RecallRetry(long sender, long leaderId, Vector3 pos)
        {
            Sweep(leaderId, pos, retry: true);
        }

        // Alle ZDOs des Servers (ZDOMan.m_objectsByID, per Reflection).
        private static readonly System.Reflection.FieldInfo ObjectsById =
            AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly Dictionary<long, float> LastSweep =
            new Dictionary<long, float>();

        private static void Sweep(long leaderId, Vector3 pos, bool retry)
        {
            try
            {
                // Runs only on the server, and only while the mod is enabled.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                // Schalter-Off = kein Recall.
                if (!Cfg.Enabled.Value) return;
                float now = Time.realtimeSinceStartup;
                // The per-leader throttle runs on real time: a second sweep for the same leader
                // within 0.75 s is dropped, and plain and retry sweeps share one timestamp.
                if (LastSweep.TryGetValue(leaderId, out float last) && now - last < 0.75f) return;
                LastSweep[leaderId] = now;
                // Reads the ZDO manager's private ID dictionary through reflection; if the field
                // isn't found, the sweep does nothing.
                var dict = ObjectsById?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                if (dict == null) return;
                // Ziel im Dungeon per Y erkennen (Dungeon-Y > 3000 m),
                // dort den eigenen Radius nehmen.
                bool inDungeon = pos.y > 3000f;
                // Companions closer than minDist are left in place. Plain sweeps use
                // NoTeleportNear, while retries raise it to at least TeleportDistance, or
                // DungeonTeleportDistance in a dungeon; e.g. NoTeleportNear 5 with
                // TeleportDistance 12 gives 12.
                float minDist = Cfg.NoTeleportNear.Value;
                if (retry) minDist = Mathf.Max(minDist, inDungeon
                    ? Cfg.DungeonTeleportDistance.Value
                    : Cfg.TeleportDistance.Value);
                var targets = new System.Collections.Generic.List<ZDO>();
                foreach (var obj in dict.Values)
                {
                    // Anordnungsrecall: exakt Begleiter DIESES Spielers
                    // (Leader-ID). Begleiter anderer Spieler werden nicht angefasst.
                    if (obj is ZDO zdo)
                    {
                        // H_Leader must equal leaderId exactly, and a missing value reads as 0.
                        if (zdo.GetLong(CompanionController.H_Leader, 0L) != leaderId) continue;
                        if (Vector3.Distance(zdo.GetPosition(), pos) < minDist) continue;
                        if (inDungeon)
                        {
                            if (!Cfg.FollowDungeons.Value) continue;
                            // The prefab is looked up only for dungeon targets, and a companion
                            // whose prefab can't be found is still moved.
                            GameObject peek = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                            if (peek != null && IsExcludedName(peek.name)) continue; // ausgeschlossene Kreaturen nicht in den Dungeon ziehen
                        }
                        targets.Add(zdo);
                    }
                }

                // Jeder Tame bekommt einen eigenen Platz (golden-angle Ring).
                for (int i = 0; i < targets.Count; i++)
                {
                    var z = targets[i];
                    // Spreads the targets in 137.5° steps around the player, with a ring growing
                    // 0.25 m per companion from 3 m up to a 6 m cap. For example, i = 0 lands at 3
                    // m, i = 4 at 550° (190°) and 4 m, and i = 12 onward at 6 m, each spot raised
                    // 0.5 m.
                    float ang = i * 137.5f;
                    float dist = Mathf.Min(3f + 0.25f * i, 6f);
                    Vector3 dest = pos + Quaternion.AngleAxis(ang, Vector3.up) * Vector3.forward * dist + Vector3.up * 0.5f;
                    // Takes ownership for this session, sets K_Snap and the new position, then
                    // sets the owner to 0.
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.Set(CompanionController.K_Snap, true); // Begleiter setzt am Boden unter sich neu auf
                    z.SetPosition(dest);
                    z.SetOwner(0L);
                }

                // Logs only when something was moved and debug logging is on.
                if (targets.Count > 0 && Cfg.DebugLog.Value)
                    TameCompanionsPlugin.Log.LogInfo($"Recall{(retry ? " (Nachzuegler)" : "")}: {targets.Count} Tame(s) zu Spieler {leaderId} verschoben.");
            }
            catch (Exception ex) { TameCompanionsPlugin.WarnOnce("Recall", "Recall: " + ex); }
        }

        internal static void AwardKill(Character victim, Character attacker)
        {
            // Nothing is awarded when stars are off or MaxStars is at most 0. Tamed or player
            // victims are ignored, and so are victims whose max health is under MinVictimHp.
            if (!Cfg.StarsEnabled.Value || Cfg.MaxStars.Value <= 0) return;
            if (victim == null || attacker == null) return;
            if (victim.IsTamed() || victim.IsPlayer()) return;
            float maxHp = victim.GetMaxHealth();
            if (maxHp < Cfg.MinVictimHp.Value) return;

            // XP grows 30% per level above 1 and doubles for bosses: max health 100 at level 3
            // gives 100 × 1.6 = 160, or 320 for a boss, before XpMult.
            float xp = maxHp * (1f + 0.3f * (victim.GetLevel() - 1)) * (victim.IsBoss() ? 2f : 1f) * Cfg.XpMult.Value;

            CompanionController killer = null;
            long owner = 0;
            // A tamed killer counts only if it is registered in ByCharacter; it then takes the
            // full XP and its LeaderId becomes the owner. A player killer only sets the owner and
            // receives nothing here.
            if (attacker.IsTamed() && CompanionController.ByCharacter.TryGetValue(attacker, out killer))
            {
                killer.GiveXp(xp);
                owner = killer.LeaderId;
            }
            else if (attacker is Player ap)
            {
                // Toetet der Spieler selbst, teilen seine Begleiter in der Naehe.
                owner = ap.GetPlayerID();
            }
            // With no owner, as for an unregistered tame, a leaderless one or a wild creature,
            // nothing is shared.
            if (owner == 0) return;

            Vector3 deadPos = victim.transform.position;
            // Iterates a copy of All, so changes to the collection during GiveXp don't affect the
            // loop.
            foreach (var c in System.Linq.Enumerable.ToList(CompanionController.All))
            {
                if (c == null || c == killer || !c.Ch.IsTamed()) continue;
                if (c.LeaderId != owner) continue;
                if (Vector3.Distance(c.transform.position, deadPos) > Cfg.XpShareRadius.Value) continue;
                // Every other companion of the same leader within XpShareRadius of the corpse gets
                // xp × XpShare, e.g. 160 × 0.5 = 80 with XpShare 0.5. When the player made the
                // kill, all such companions share and none gets full XP.
                c.GiveXp(xp * Cfg.XpShare.Value);
            }
        }
    }
}
