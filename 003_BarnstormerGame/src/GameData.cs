/*
 * Holds the game's top-level data as one asset: the player's aircraft, the campaign duels in
 * order, the aces and aircraft, the difficulty levels and the arena and decoration limits. Each
 * lookup scans its array for a matching id and skips null entries. When nothing matches it returns
 * the first entry, or null if the array is empty.
 */
using UnityEngine;

namespace Barnstormer.Game
{
    // At the top of the game's data: the player's aircraft, the campaign, the aces and
    // their aircraft, the difficulties and the limits of the decorations.
    [CreateAssetMenu(menuName = "Barnstormer/Game Data")]
    public class GameData : ScriptableObject
    {
        public AircraftSpecAsset playerAircraft;

        [Tooltip("The campaign, in order.")]
        public DuelDefinition[] duels;

        [Tooltip("Every ace and every aircraft, for the free duel.")]
        public AceProfileAsset[] aces;

        public AircraftSpecAsset[] aircraft;

        public AceProfileAsset Ace(string id)
        {
            // An unknown id also returns aces[0], so callers cannot tell a miss from a real match
            // on the first ace.
            foreach (var a in aces)
                if (a != null && a.profile.id == id) return a;
            return aces.Length > 0 ? aces[0] : null;
        }

        public AircraftSpecAsset AircraftById(string id)
        {
            foreach (var a in aircraft)
                if (a != null && a.spec.id == id) return a;
            return aircraft.Length > 0 ? aircraft[0] : null;
        }

        // The aircraft of a match: its ace's own mount.
        public AircraftSpecAsset AircraftFor(AceProfileAsset ace)
        {
            // Matches on the ace's aircraftId, with the same first-entry fallback, and reads
            // ace.profile, so ace must not be null.
            foreach (var a in aircraft)
                if (a != null && a.spec.id == ace.profile.aircraftId) return a;
            return aircraft.Length > 0 ? aircraft[0] : null;
        }

        /// <summary>
        /// These are only defaults; an asset saved with its own difficulties array loads that array
        /// instead.
        /// </summary>
        public DifficultyLevel[] difficulties = new[]
        {
            new DifficultyLevel
            {
                name = "Cadet", aimErrorScale = 1.7f, reactionScale = 1.5f, playerDamageScale = 0.6f,
                stallAssist = true,
            },
            new DifficultyLevel { name = "Pilot", aimErrorScale = 1f, reactionScale = 1f, playerDamageScale = 1f },
            new DifficultyLevel { name = "Ace", aimErrorScale = 0.75f, reactionScale = 0.8f, playerDamageScale = 1.3f },
        };

        [Tooltip("Distance from the middle of the arena beyond which the flak opens up.")]
        public float arenaRadius = 3500f;

        [Header("Decorations")]
        [Tooltip("Flying Cross: no airframes lost and less than this long in the air, seconds.")]
        public float dfcTimeLimit = 12f * 60f;

        [Tooltip("Military Cross: no more than this many airframes lost.")]
        public int mcAirframes = 3;

        /// <summary>
        /// 5 × 60 = 300 seconds.
        /// </summary>
        [Tooltip("Time limit for a fight against a pair, seconds.")]
        public float pairTimeLimit = 5f * 60f;
    }
}
