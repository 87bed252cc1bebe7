// Stands in for Cinemachine: a camera holding its lens; the main Camera follows the live one each frame.
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        public float NearClipPlane;
        public float FarClipPlane;
    }

    public sealed class CinemachineCamera : Behaviour
    {
        public LensSettings Lens { get; set; } = new LensSettings { FieldOfView = 60f, NearClipPlane = 0.3f, FarClipPlane = 1000f };

        // What Cinemachine's brain does after LateUpdate: the main camera takes the live camera's pose and lens.
        internal static void DriveMainCamera()
        {
            CinemachineCamera live = Object.FindAnyObjectByType<CinemachineCamera>();
            Camera main = Camera.main;
            if (live == null || main == null || !live.enabled) return;
            main.transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
            main.fieldOfView = live.Lens.FieldOfView;
            main.nearClipPlane = live.Lens.NearClipPlane;
            main.farClipPlane = live.Lens.FarClipPlane;
        }
    }
}
