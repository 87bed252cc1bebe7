using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// A flyable aeroplane, as data: its prefab, its <see cref="AircraftSpec"/> (the numbers the
    /// flight model flies by), where things attach on the model and in the cockpit, and its engine sound.
    /// </summary>
    [CreateAssetMenu(menuName = "Barnstormer/Aircraft Spec")]
    public class AircraftSpecAsset : ScriptableObject
    {
        public GameObject prefab;
        [Tooltip("A two-seater's second man, in the rear cockpit, facing aft: where his head is.")]
        public bool observer;
        /// <summary>
        /// Created here so a new asset always starts with a spec, never a null one.
        /// </summary>
        public AircraftSpec spec = new AircraftSpec();

        [Header("Attach points in model space (x right, y up, z forward; origin = centre of gravity)")]
        public Vector3 propellerHub = new Vector3(0f, 0f, 1.7f);
        public float propellerRadius = 1.3f;
        public Vector3 pilotSeat = new Vector3(0f, 0.6f, -0.4f);
        /// <summary>
        /// With these defaults the rear seat sits 1.6 units aft of the pilot (z -0.4 to -2.0) and
        /// 0.3 units higher.
        /// </summary>
        public Vector3 observerSeat = new Vector3(0f, 0.9f, -2.0f);
        public Vector3 muzzle = new Vector3(0f, 0.7f, 1.5f);
        /// <summary>
        /// Model-space points, like the others: they follow the aeroplane's position and rotation,
        /// with the centre of gravity at the origin.
        /// </summary>
        public Vector3 engineSmoke = new Vector3(0f, 0.1f, 1.2f);

        [Header("Engine sound")]
        public float idleRpm = 500f;
        public float maxRpm = 1250f;
        public int cylinders = 9;
    }
}
