/*
 * Editor-created asset that describes one duel: the opponent and their aircraft, an optional
 * second opponent, the sortie title, scenery and weather keys, the sun's elevation and exposure,
 * and the merge separation and time limit.
 */
using UnityEngine;

namespace Barnstormer.Game
{
    [CreateAssetMenu(menuName = "Barnstormer/Duel Definition")]
    public class DuelDefinition : ScriptableObject
    {
        public AceProfileAsset ace;
        public AircraftSpecAsset aircraft;
        [Header("A second opponent, for a fight against a pair (may be empty)")]
        public AceProfileAsset ace2;
        public AircraftSpecAsset aircraft2;
        /// <summary>
        /// Both second-slot fields must be set: an ace2 without aircraft2, or the reverse, still
        /// leaves a single-opponent duel.
        /// </summary>
        public bool Pair => ace2 != null && aircraft2 != null;
        public string title = "SORTIE I";
        [Tooltip("What the pair is called, as in: The Lenz brothers. Empty for a pair made up in the free duel.")]
        public string pairName = "";

        [Header("Where and in what weather")]
        public string scenery = "front";
        public string weather = "clear";

        [Header("Light")]
        public float sunElevationStart = 10f;
        public float sunElevationEnd = 8.5f;
        public float exposure = 13.2f;

        [Header("Merge")]
        public float separation = 1700f;
        public float timeLimit = 240f;
    }
}
