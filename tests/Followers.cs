using Example;

namespace TameCompanions.Tests
{
    /// <summary>Creatures the player tames and then tells to follow, one a second; returns their numbers.</summary>
    static class Followers
    {
        internal static int[] Spawn(Host host, params (string prefab, float x, float z)[] at)
        {
            int[] n = new int[at.Length];
            for (int i = 0; i < at.Length; i++) n[i] = host.Spawn(at[i].prefab, at[i].x, at[i].z);
            foreach (int c in n) host.Tame(c);
            foreach (int c in n) { host.Interact(c); host.Wait(1f); }
            return n;
        }
    }
}
