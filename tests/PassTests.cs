/*
 * Checks that the player and tames pass through each other while moving and collide again once
 * settled. A Host spawns, tames and moves creatures and advances time. Each test samples
 * Physics.GetIgnoreCollision on one collider pair at chosen moments.
 */
using Example;
using UnityEngine;
using Xunit;

namespace TameCompanions.Tests
{
    public class PassTests
    {
        [Fact]
        public void PlayerPassesThroughAMovingTameUntilItSettles()
        {
            using (var host = new Host())
            {
                int w = host.Spawn("Wolf", 3f, 3f);
                // Interact sets the tamed wolf at (3,3) to follow, and one second lets it settle
                // so the baseline assertion sees collisions still enabled.
                host.Tame(w); host.Interact(w);
                host.Wait(1f);
                Collider pc = host.Player.GetComponent<Collider>(), wc = host.At(w).GetComponent<Collider>();
                Assert.False(Physics.GetIgnoreCollision(pc, wc));
                bool passed = false;
                // The player steps along x from 1 to 12, and passed collects with |= so that one
                // ignored step anywhere counts, since the exact moment is not pinned down.
                for (int x = 1; x <= 12; x++)
                {
                    host.Move(x, 0f);
                    passed |= Physics.GetIgnoreCollision(pc, wc);
                }
                Assert.True(passed);
                // After five idle seconds the pair must collide again.
                host.Wait(5f);
                Assert.False(Physics.GetIgnoreCollision(pc, wc));
                // With PassThroughMode at Always the pair stays ignored even while settled; the
                // 0.6 s wait gives the setting time to apply.
                host.Set("11 Passages", "PassThroughMode", "Always");
                host.Wait(0.6f);
                Assert.True(Physics.GetIgnoreCollision(pc, wc));
            }
        }

        [Fact]
        public void TameTeleportedBesideAnotherIgnoresItUntilTheyPart()
        {
            using (var host = new Host())
            {
                // The wolf starts 80 m away and the lox near the origin; only the wolf is given
                // Interact.
                int w = host.Spawn("Wolf", 80f, 0f), lox = host.Spawn("Lox", -1.5f, 4f);
                host.Tame(w); host.Tame(lox);
                host.Set("0 Quick Settings", "Formation", "false");
                host.Move(0f, 8f);
                host.Interact(w);
                Collider lc = host.At(lox).GetComponent<Collider>(), wc = host.At(w).GetComponent<Collider>();
                host.Wait(3f);
                // Host.Status() is passed as the failure message so a miss shows the scene state.
                Assert.True(Vector3.Distance(host.At(w).transform.position, host.At(lox).transform.position) < 2.5f, host.Status());
                Assert.True(Physics.GetIgnoreCollision(lc, wc));
                // Moving the player 20 m further on must separate the two, and the ignore must
                // then be lifted.
                host.Move(0f, 28f);
                host.Wait(3f);
                Assert.False(Physics.GetIgnoreCollision(lc, wc), host.Status());
            }
        }
    }
}
