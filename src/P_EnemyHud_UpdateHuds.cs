/*
 * Harmony postfix on EnemyHud.UpdateHuds that puts a status line under each registered companion's
 * health bar and tints that bar in its leader's colour. A HudState per character keeps the cloned
 * label, its last text and size, and the bar images with their original colours. This lets work be
 * redone only when a value changes or the HUD object is replaced. Refreshes per character are
 * spaced by HudUpdateInterval with random jitter. Private fields and text properties are reached
 * through cached reflection.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TameCompanions
{
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class P_EnemyHud_UpdateHuds
    {
        /// <summary>
        /// Next is the unscaled time of the next allowed refresh; a Text of null or a Size of -1
        /// forces that value to be written again.
        /// </summary>
        sealed class HudState
        {
            public object Hud;
            public Component Lab;
            public string Text = "";
            public int Size = -1;
            public List<Tint> Tints;
            public bool Tinted;
            public float Next;
        }
        class Tint { public Component Img; public Color Orig; }

        /// <summary>
        /// Keyed by Character; entries whose character was destroyed are pruned every 30 seconds at
        /// the end of Postfix.
        /// </summary>
        static readonly Dictionary<Character, HudState> States =
            new Dictionary<Character, HudState>();
        static readonly FieldInfo FHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");

        static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> PropCache =
            new Dictionary<Type, Dictionary<string, PropertyInfo>>();
        static PropertyInfo _colorProp;
        static float _cleanup;
        static FieldInfo _fName;
        static bool _nameResolved;
        static bool _warned;
        static readonly Vector3[] Corners = new Vector3[4];
        static FieldInfo Fld(Type t, string name)
        {
            return t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        /// <summary>
        /// Walks from the type up through its bases and takes the first public writable instance
        /// property of that name; DeclaredOnly per level makes the most derived declaration win.
        /// </summary>
        static PropertyInfo FindProp(Type t, string name)
        {
            Dictionary<string, PropertyInfo> d;
            if (!PropCache.TryGetValue(t, out d)) { d = new Dictionary<string, PropertyInfo>(); PropCache[t] = d; }
            PropertyInfo r;
            // Miss auch cachen - sonst Reflection je HUD-Update
            if (d.TryGetValue(name, out r)) return r;
            r = null;
            for (Type b = t; b != null && r == null; b = b.BaseType)
                foreach (PropertyInfo p in b.GetProperties(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (p.Name == name && p.CanWrite) { r = p; break; }
            d[name] = r;
            return r;
        }
        /// <summary>
        /// A missing property is skipped. Enum properties get the value parsed by name, so the
        /// string Overflow picks the member called Overflow. Other type mismatches go through
        /// Convert.ChangeType, so int 18 becomes 18f. A failed parse or conversion throws to the
        /// caller.
        /// </summary>
        static void SetProp(Component c, string name, object value)
        {
            PropertyInfo pr = FindProp(c.GetType(), name);
            if (pr == null) return;
            object v = value;
            if (pr.PropertyType.IsEnum) v = Enum.Parse(pr.PropertyType, value.ToString());
            else if (value != null && pr.PropertyType != value.GetType())
                v = Convert.ChangeType(value, pr.PropertyType);
            pr.SetValue(c, v, null);
        }
        static readonly string[] BarFieldNames =
            { "m_healthFastFriendly", "m_healthFast", "m_healthSlow", "m_healthSlowFriendly" };
        static FieldInfo[] _barFields;

        static void PositionBelowBar(object hud, Component lab, Component nameC)
        {
            // Resolved once from the first HUD's type and reused for all later HUDs; names that
            // are not found are dropped.
            if (_barFields == null)
            {
                var l = new List<FieldInfo>();
                foreach (var fn in BarFieldNames)
                {
                    FieldInfo f = Fld(hud.GetType(), fn);
                    if (f != null) l.Add(f);
                }
                _barFields = l.ToArray();
            }

            bool any = false;
            float minY = float.MaxValue, minX = float.MaxValue, maxX = float.MinValue, z = 0f;
            Vector3[] corners = Corners;
            foreach (FieldInfo fld in _barFields)
            {
                Component b = fld.GetValue(hud) as Component;
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                RectTransform rt = b.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(corners);
                if ((corners[3] - corners[0]).sqrMagnitude < 1e-8f) continue; // Container ohne Breite
                any = true;
                z = corners[0].z;
                for (int i = 0; i < 4; i++)
                {
                    if (corners[i].y < minY) minY = corners[i].y;
                    if (corners[i].x < minX) minX = corners[i].x;
                    if (corners[i].x > maxX) maxX = corners[i].x;
                }
            }

            // Lossy scale turns the configured size and offset into world units; a near-zero scale
            // falls back to 1.
            float lossy = Mathf.Abs(lab.transform.lossyScale.y);
            if (lossy < 0.0001f) lossy = 1f;
            // Centres the label across the bars, half its size plus the gap below the lowest
            // corner. Example: bars from x 100 to 300 with bottom y 50, size 14, offset 2 and
            // scale 1 give (200, 41). Without a visible bar, the label goes below the name.
            if (any)
            {
                float half = Cfg.HudLabelSize.Value * 0.5f * lossy;
                float gap = Cfg.HudLabelOffset.Value * lossy;
                lab.transform.position = new Vector3((minX + maxX) * 0.5f, minY - half - gap, z);
            }
            else
            {
                lab.transform.localPosition = nameC.transform.localPosition
                    + Vector3.down * (Cfg.HudLabelSize.Value + Cfg.HudLabelOffset.Value + 10f);
            }
        }

        /// <summary>
        /// Uses the friendly fast bar, else the plain fast bar, and records every component beneath
        /// it whose type is named Image, inactive ones included, with its current colour; only this
        /// bar is tinted.
        /// </summary>
        static List<Tint> Collect(object hud)
        {
            var list = new List<Tint>();
            FieldInfo fb = Fld(hud.GetType(), "m_healthFastFriendly") ?? Fld(hud.GetType(), "m_healthFast");
            Component bar = fb != null ? fb.GetValue(hud) as Component : null;
            if (bar == null) return list;
            foreach (Component c in bar.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c.GetType().Name != "Image") continue; // Unity-UI-Graphic
                if (_colorProp == null) _colorProp = c.GetType().GetProperty("color");
                if (_colorProp == null) continue;
                list.Add(new Tint { Img = c, Orig = (Color)_colorProp.GetValue(c, null) });
            }
            return list;
        }

        static void RefreshLabel(HudState st, object hud, bool tamed, CompanionController c)
        {
            // m_name is looked up once from the first HUD; if it is missing, no label is ever
            // shown and one warning is logged.
            if (!_nameResolved) { _nameResolved = true; _fName = Fld(hud.GetType(), "m_name");
                if (_fName == null)
                    TameCompanionsPlugin.Log.LogWarning("HUD-Label: Feld m_name nicht gefunden - Zeile wird nicht angezeigt.");
            }
            if (_fName == null) return;
            Component nameC = _fName.GetValue(hud) as Component;
            if (nameC == null) return;

            // Empty text hides the label but keeps the clone for reuse.
            string want = Cfg.Enabled.Value && Cfg.ShowHudLabel.Value && tamed ? c.HudLabel() : "";
            Component lab = st.Lab;
            if (want.Length == 0)
            {
                if (lab != null && lab.gameObject.activeSelf) lab.gameObject.SetActive(false);
                st.Text = "";
                return;
            }

            if (lab == null)
            {
                // Cloning the name text under the same parent keeps its font and style; if the
                // clone lacks that component type it is destroyed, and the next refresh tries
                // again.
                GameObject go = UnityEngine.Object.Instantiate(nameC.gameObject, nameC.transform.parent);
                if (go == null) return;
                go.name = "TC_Label";
                lab = go.GetComponent(nameC.GetType());
                if (lab == null) { UnityEngine.Object.Destroy(go); return; }
                st.Lab = lab; st.Text = null; st.Size = -1;
                // Each setter is tried on its own, so a property that one text type lacks or
                // rejects does not skip the others.
                try { SetProp(lab, "horizontalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "verticalOverflow", "Overflow"); } catch { }
                try { SetProp(lab, "overflowMode", "Overflow"); } catch { }
                try { SetProp(lab, "resizeTextForBestFit", false); } catch { }
                try { SetProp(lab, "enableAutoSizing", false); } catch { }
                try { SetProp(lab, "color", Color.white); } catch { }
            }
            if (!lab.gameObject.activeSelf) lab.gameObject.SetActive(true);

            if (st.Text != want)
            {
                SetProp(lab, "text", want);
                st.Text = want;
            }

            // Auto sizing is switched off again before each size change so that the fixed fontSize
            // takes effect.
            int size = Mathf.RoundToInt(Cfg.HudLabelSize.Value);
            if (st.Size != size)
            {
                try
                {
                    SetProp(lab, "resizeTextForBestFit", false);
                    SetProp(lab, "enableAutoSizing", false);
                }
                catch { }
                SetProp(lab, "fontSize", size);
                st.Size = size;
            }

            PositionBelowBar(hud, lab, nameC);
        }

        /// <summary>
        /// Images are collected only once a tint is first wanted. Tinting writes target to every
        /// image on each refresh; removing the tint writes the recorded originals back once,
        /// tracked by Tinted.
        /// </summary>
        static void RefreshTint(HudState st, object hud, bool want, Color target)
        {
            if (st.Tints == null)
            {
                if (!want) return;
                st.Tints = Collect(hud);
            }
            if (_colorProp == null) return;
            if (want)
            {
                foreach (Tint t in st.Tints) if (t.Img != null) _colorProp.SetValue(t.Img, target, null);
                st.Tinted = true;
            }
            else if (st.Tinted)
            {
                foreach (Tint t in st.Tints) if (t.Img != null) _colorProp.SetValue(t.Img, t.Orig, null);
                st.Tinted = false;
            }
        }

        static void Postfix(EnemyHud __instance)
        {
            try
            {
                IDictionary huds = FHuds != null ? FHuds.GetValue(__instance) as IDictionary : null;
                Player local = Player.m_localPlayer;
                if (huds == null || local == null || huds.Count == 0) return;

                float now = Time.unscaledTime;
                float interval = Cfg.HudUpdateInterval.Value;

                IDictionaryEnumerator e = huds.GetEnumerator();
                while (e.MoveNext())
                {
                    Character ch = e.Key as Character;
                    object hud = e.Value;
                    if (ch == null || hud == null) continue;

                    CompanionController c;
                    if (!CompanionController.ByCharacter.TryGetValue(ch, out c) || c == null) continue;
                    HudState st;
                    if (!States.TryGetValue(ch, out st)) { st = new HudState(); States[ch] = st; }

                    bool sameHud = st.Hud == hud;
                    if (sameHud && now < st.Next) continue;
                    // A replaced HUD object resets the state, so a new label is cloned and the
                    // images are collected again.
                    if (!sameHud)
                    {
                        // neues HUD-Objekt fuer diesen Character: Label und Farben neu aufbauen
                        st.Hud = hud; st.Lab = null; st.Text = null; st.Size = -1;
                        st.Tints = null; st.Tinted = false;
                    }
                    // The next refresh comes after 0.8 to 1.2 times the interval, which spreads
                    // many HUDs across frames; with an interval of 0.5 that is 0.4 to 0.6 s.
                    st.Next = now + interval * (0.8f + 0.4f * UnityEngine.Random.value);

                    bool tamed = ch.IsTamed();

                    // _warned is shared with the tint path, so only the first exception of either
                    // kind is logged.
                    try { RefreshLabel(st, hud, tamed, c); }
                    catch (Exception ex) { if (!_warned) { _warned = true; TameCompanionsPlugin.Log.LogWarning("HUD-Label: " + ex); } }

                    bool want = false;
                    Color target = Color.white;
                    if (Cfg.Enabled.Value && Cfg.FollowerBarEnabled.Value && tamed && c.Nv != null && c.Nv.IsValid())
                    {
                        long lid = c.LeaderId;
                        // Folgt dem lokalen Spieler: dann dessen ID verwenden
                        if (lid == 0 && local != null && c.FollowsPlayer(local)) lid = local.GetPlayerID();
                        // Tints only when BarColors has a colour for the leader; otherwise want
                        // stays false and an earlier tint is undone.
                        if (lid != 0) want = BarColors.TryGet(lid, out target);
                    }
                    try { RefreshTint(st, hud, want, target); }
                    catch (Exception ex) { if (!_warned) { _warned = true; TameCompanionsPlugin.Log.LogWarning("HUD-Farbe: " + ex); } }
                }

                // Aufraeumen, wenn Characters zerstoert wurden
                if (now - _cleanup > 30f)
                {
                    _cleanup = now;
                    // Destroyed characters compare equal to null through Unity's operator, while
                    // the dictionary still finds them by reference; they are gathered first and
                    // removed after the loop, since changing the dictionary during enumeration
                    // throws.
                    List<Character> dead = null;
                    foreach (KeyValuePair<Character, HudState> kv in States)
                        if (kv.Key == null) { if (dead == null) dead = new List<Character>(); dead.Add(kv.Key); }
                    if (dead != null) foreach (Character ch in dead) States.Remove(ch);
                }
            }
            catch { }
        }
    }
}
