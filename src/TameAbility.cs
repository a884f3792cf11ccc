/*
 * Estimates a creature's combat traits: the flying flag, the height from AiAccess.Size, and the
 * reach, which is the largest m_aiAttackRange found across a Humanoid's default items, random
 * weapons and current weapon. Any attack type whose name contains "Projectile", or any reach above
 * 12 m, marks it as ranged. Non-humanoids, and anything that throws, keep the 2 m melee default.
 */
using System;
using UnityEngine;

namespace TameCompanions
{
    /// <summary>
    /// Vom Charakter abgeleitete Faehigkeiten: Reichweite, Hoehe, Fernkampf und Flug.
    /// </summary>
    internal sealed class TameAbility
    {
        internal float Reach = 2f;      // aus Waffen/Attacken geschaetzte Reichweite in m
        internal float Height = 1.5f;   // koerperhoehe aus dem Kollisions-Collider
        internal bool Ranged;            // Attacktyp enthaelt Projectile oder Reichweite ueber 12 m
        internal bool CanFly;            // aus Character.m_flying

        /// <summary>
        /// Builds a new object on every call, with no caching.
        /// </summary>
        internal static TameAbility Of(Character ch)
        {
            TameAbility a = new TameAbility();
            if (ch == null) return a;
            try { a.CanFly = ch.m_flying; } catch { }
            a.Height = AiAccess.Size(ch).y;
            float reach = 0f;
            try
            {
                Humanoid hum = ch as Humanoid;
                if (hum != null)
                {
                    Scan(hum.m_defaultItems, ref reach, ref a.Ranged);
                    Scan(hum.m_randomWeapon, ref reach, ref a.Ranged);
                    ItemDrop.ItemData weapon = hum.GetCurrentWeapon();
                    if (weapon != null) Read(weapon.m_shared, ref reach, ref a.Ranged);
                }
            }
            catch { }
            // A reach of 0.1 or less counts as unknown and becomes 2 m. Otherwise it is clamped to
            // 0.5–40 m, so for example 25 stays 25 and then sets Ranged.
            a.Reach = reach > 0.1f ? Mathf.Clamp(reach, 0.5f, 40f) : 2f;
            if (a.Reach > 12f) a.Ranged = true;
            return a;
        }

        private static void Scan(UnityEngine.GameObject[] items, ref float reach, ref bool ranged)
        {
            if (items == null) return;
            foreach (UnityEngine.GameObject go in items)
            {
                // Null entries in the prefab arrays are skipped.
                if (go == null) { continue; }
                ItemDrop d = go.GetComponent<ItemDrop>();
                if (d != null && d.m_itemData != null) Read(d.m_itemData.m_shared, ref reach, ref ranged);
            }
        }

        private static void Read(ItemDrop.ItemData.SharedData s, ref float reach, ref bool ranged)
        {
            if (s == null) return;
            // Keeps the running maximum across every item that is read.
            if (s.m_aiAttackRange > reach) reach = s.m_aiAttackRange;
            try
            {
                if (s.m_attack != null)
                {
                    // Compares the enum name as text, ignoring case.
                    string t = s.m_attack.m_attackType.ToString();
                    if (t.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0) ranged = true;
                }
            }
            catch { }
        }
    }
}
