/*
 * Which companions are fighting a given creature, read from the companions themselves
 * (CompanionController.All and the target each one engages), so there is no second registry.
 */
using System.Collections.Generic;

namespace TameCompanions
{
    internal static class Engagements
    {
        /// <summary>
        /// A scratch list shared by every caller and refilled at each call.
        /// </summary>
        private static readonly List<CompanionController> Tmp = new List<CompanionController>();

        internal static List<CompanionController> Of(Character target)
        {
            Tmp.Clear();
            if (target == null) return Tmp;
            List<CompanionController> all = CompanionController.All;
            for (int i = 0; i < all.Count; i++)
            {
                CompanionController c = all[i];
                if (c != null && c.Ch != null && !c.IsDowned && c.EngagedTarget() == target) Tmp.Add(c);
            }
            return Tmp;
        }
    }
}
