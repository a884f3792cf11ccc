/*
 * Implements a call-to-heel command whose state lives on the player's own ZDO. Call plays a
 * gesture and a whistle and then, if followers exist, stores the server time in milliseconds and
 * the position under hashed keys. IsClose and RecentlyCalled read these values back, and Clear
 * resets the time. IsClose holds while the call is under 120 s old and the player stays within 15
 * m, measured horizontally, of where it was made. Followers are the valid, tamed, not-downed
 * entries of CompanionController.All whose LeaderId equals the player's id.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameCompanions
{
    internal static class CallCommand
    {
        internal const string K_CallAt = "TC_CallT";    // long: Serverzeit des letzten Rufs in ms
        internal const string K_CallPos = "TC_CallP";   // Vector3: Ort des letzten Rufs
        internal const float CloseFollow = 0.7f;
        internal const float CloseSpace = 0.3f;
        internal const float CloseStart = 1.5f;
        internal const float CloseGap = 0.25f;
        internal const float GatherRadius = 15f;
        internal const float GatherSeconds = 120f;  // 2 min
        internal const float DisengageSeconds = 4f;

        /// <summary>
        /// Needs ZNet.instance, which every caller checks first.
        /// </summary>
        private static long NowMs()
        {
            return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        private static ZDO Zdo(Player p)
        {
            if (p == null) return null;
            ZNetView nv = p.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        internal static bool IsClose(Player p)
        {
            if (ZNet.instance == null) return false;
            ZDO z = Zdo(p);
            if (z == null) return false;
            long at = z.GetLong(H_CallAt, 0L);
            // A time of 0 means never called or cleared. Example: a call at 10000 ms checked at
            // 131000 ms is 121000 ms old, which exceeds 120000, so the result is false.
            if (at == 0L || NowMs() - at > (long)(GatherSeconds * 1000f)) return false;
            // A missing position defaults to the player's current position, which gives a distance
            // of 0.
            Vector3 pos = z.GetVec3(H_CallPos, p.transform.position);
            Vector3 d = p.transform.position - pos;
            d.y = 0f;
            return d.sqrMagnitude <= GatherRadius * GatherRadius;   // nur horizontal
        }

        internal static bool RecentlyCalled(Player p, float window)
        {
            if (ZNet.instance == null) return false;
            ZDO z = Zdo(p);
            if (z == null) return false;
            long at = z.GetLong(H_CallAt, 0L);
            // The window is in seconds and the comparison is strict.
            return at != 0L && NowMs() - at < (long)(window * 1000f);
        }

        // Ruft die eigenen Folger dicht heran: Geste, Pfiff, Zeitpunkt und Ort im ZDO des Spielers.
        internal static void Call(Player p)
        {
            if (p == null || ZNet.instance == null) return;
            // A static 0.6 s debounce shared by every player. The timestamp is updated even when a
            // later check returns early.
            if (Time.time - _last < 0.6f) return;
            _last = Time.time;
            ZNetView nv = p.GetComponent<ZNetView>();
            // Only the owner of the player's network object writes its ZDO.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            List<CompanionController> followers = Followers(p);
            if (Cfg.CommandGesture.Value)
            {
                try { if (!p.InEmote()) p.StartEmote("comehere", true); }
                catch { }
            }
            // The whistle is sent even with no followers, but in that case no call time or
            // position is recorded.
            Whistle.Send(p.transform.position);
            if (followers.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("none_following"));
                return;
            }
            ZDO z = nv.GetZDO();
            z.Set(H_CallAt, NowMs());
            z.Set(H_CallPos, p.transform.position);
            p.Message(MessageHud.MessageType.Center, Loc.T("close_on", followers.Count));
            if (Cfg.DebugLog.Value) TameCompanionsPlugin.Log.LogInfo("Rufen: " + followers.Count + " Tames kommen dicht heran");
        }

        internal static void Clear(Player p)
        {
            ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            // Writes only when the value is nonzero, which avoids a needless ZDO change.
            if (z.GetLong(H_CallAt, 0L) != 0L) z.Set(H_CallAt, 0L);
        }

        private static List<CompanionController> Followers(Player p)
        {
            List<CompanionController> r = new List<CompanionController>();
            // Followers are matched by comparing this player id with each companion's LeaderId.
            long owner = p.GetPlayerID();
            List<CompanionController> all = CompanionController.All;
            for (int i = 0; i < all.Count; i++)
            {
                CompanionController c = all[i];
                if (c != null && c.Nv != null && c.Nv.IsValid() && c.Ch != null && c.Ch.IsTamed() && !c.IsDowned
                    && c.LeaderId == owner) r.Add(c);
            }
            return r;
        }

        /// <summary>
        /// A stable hash is used so that every client derives the same ZDO keys.
        /// </summary>
        private static readonly int H_CallAt = K_CallAt.GetStableHashCode();
        private static readonly int H_CallPos = K_CallPos.GetStableHashCode();
        /// <summary>
        /// Starts at -99 so the first call is never debounced.
        /// </summary>
        private static float _last = -99f;
    }
}
