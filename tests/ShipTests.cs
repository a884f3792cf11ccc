/*
 * Puts a ship under the player and checks which followers board it. The wolf must end up aboard at
 * deck height and the lox must stay below, and boarding must end once the leader dies.
 */
using Example;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class ShipTests
    {
        [Fact]
        public void FollowerBoardsTheLeadersShipButALoxStaysAshore()
        {
            using (var host = new Host())
            {
                // The returned indices follow the argument order, so n[0] is the wolf and n[1] the
                // lox.
                int[] n = Followers.Spawn(host, ("Wolf", 3f, 3f), ("Lox", -4f, 3f));
                int wolf = n[0], lox = n[1];
                // The hull sits on the vehicle layer with a 16×1×16 collider centred at x = 40, so
                // its deck lies under the player placed at (40,1,0).
                var hull = new GameObject("ship") { layer = LayerMask.NameToLayer("vehicle") };
                hull.transform.position = new Vector3(40f, 0f, 0f);
                hull.AddComponent<Collider>().size = new Vector3(16f, 1f, 16f);
                Ship ship = hull.AddComponent<Ship>();
                host.Player.transform.position = new Vector3(40f, 1f, 0f);
                host.Player.m_standingOnShip = ship;
                host.Wait(4f);
                // Positions and Aboard are read before the kill, so the player's death cannot
                // change them.
                Vector3 w = host.At(wolf).transform.position, l = host.At(lox).transform.position;
                CompanionController c = host.At(wolf).GetComponent<CompanionController>();
                bool aboard = c.Aboard;
                // The 500 damage kills the player, and the ship is torn down before any assertion
                // runs so a failure still removes it.
                host.Hit(0, 0, 500f);
                host.Wait(1f);
                host.Player.m_standingOnShip = null;
                Object.Destroy(hull);
                Assert.True(aboard, host.Status());
                Assert.False(c.Aboard, "still aboard after the leader died");
                // A wolf y between 1 and 1.5 means it is on the deck, while the lox below 0.5 is
                // still on the ground.
                Assert.InRange(w.y, 1f, 1.5f);
                Assert.True(l.y < 0.5f, host.Status());
            }
        }
    }
}
