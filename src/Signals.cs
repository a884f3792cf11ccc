/*
 * The enemies that the local player has just flagged for its companions: the last creature that
 * hit the player and the last one the player hit. Each kind keeps only its most recent signal,
 * with the player's id and the time, and a dead or destroyed creature is no signal.
 */
using UnityEngine;

namespace TameCompanions
{
    internal static class Signals
    {
        private struct Signal { public long Player; public Character Target; public float At; }

        private static Signal _attacker;
        private static Signal _hit;

        internal static void LocalPlayerAttackedBy(Character attacker) { _attacker = Make(attacker); }

        internal static void LocalPlayerHit(Character victim) { _hit = Make(victim); }

        private static Signal Make(Character c)
        {
            Player p = Player.m_localPlayer;
            return new Signal { Player = p != null ? p.GetPlayerID() : 0L, Target = c, At = Time.time };
        }

        /// <summary>
        /// attackedBy selects the creature that attacked the leader (the more urgent kind),
        /// otherwise the one the leader hit; null when that signal is older than seconds, came from
        /// another player, or its creature is dead or gone.
        /// </summary>
        internal static Character Recent(Player leader, bool attackedBy, float seconds)
        {
            if (leader == null) return null;
            Signal s = attackedBy ? _attacker : _hit;
            if (s.Target == null || s.Target.IsDead() || s.Player != leader.GetPlayerID()) return null;
            return Time.time - s.At <= seconds ? s.Target : null;
        }
    }
}
