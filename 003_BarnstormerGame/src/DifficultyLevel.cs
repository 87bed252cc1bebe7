using System;
using UnityEngine;

namespace Barnstormer.Game
{
    // One difficulty setting; the three of them are listed in GameData.difficulties.
    //
    //  * Aim error. Scaled by aimErrorScale - Cadet 1.7, Ace 0.75.
    //
    //  * Reaction. Scaled by reactionScale.
    //
    //  * Player damage. A hit on the player is scaled by playerDamageScale.
    //
    //  * Stall assist (Cadet only).
    //
    [Serializable]
    public class DifficultyLevel
    {
        /// <summary>
        /// Used as the display name of the level.
        /// </summary>
        public string name = "Pilot";
        public float aimErrorScale = 1f;
        public float reactionScale = 1f;
        public float playerDamageScale = 1f;
        /// <summary>
        /// Only Cadet turns this on in GameData's list.
        /// </summary>
        public bool stallAssist;
    }
}
