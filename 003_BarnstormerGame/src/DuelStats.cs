using System;

namespace Barnstormer.Game
{
    // What a duel adds up to: its time, and the rounds fired and hit.
    [Serializable]
    public class DuelStats
    {
        public float time;
        public int roundsFired;
        public int roundsHit;

        /// <summary>
        /// With no rounds fired this is 0 and not a division by zero; 30 hits from 120 rounds gives
        /// 25.
        /// </summary>
        public float HitPercent => roundsFired <= 0 ? 0f : 100f * roundsHit / roundsFired;
    }
}
