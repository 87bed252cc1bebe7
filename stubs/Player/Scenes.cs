// Stands in for the game's Unity scenes: builds the objects and links the scene files would hold.
using Barnstormer.Game;
using Barnstormer.UI;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace Barnstormer.Player
{
    /// <summary>
    /// Builds the main scene in code: it registers builders for two world scenes, then creates the
    /// camera, the Cinemachine rig, the sky and its volume profile, the directors, the aircraft
    /// views and the UI, and hands the shared rig and effects director to the objects that take
    /// them.
    /// </summary>
    public static class Scenes
    {
        /// <summary>The main scene: the flow, the aircraft, the camera rig, the presentation and the screen.</summary>
        public static void BuildMain()
        {
            Engine.RegisterScene("Scenery_WesternFront", () => World("front"));
            Engine.RegisterScene("Scenery_Vosges", () =>
            {
                World("vosges");
                new GameObject(MissionWorld.HomeHangars);
            });

            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();

            var vcam = new GameObject("CinemachineCamera");
            var rig = vcam.AddComponent<DuelCameraRig>();
            rig.vcam = vcam.AddComponent<CinemachineCamera>();

            var sun = new GameObject("Sun").AddComponent<Light>();
            var sky = new GameObject("SkyDirector").AddComponent<SkyDirector>();
            sky.sun = sun;
            sky.lightning = new GameObject("Lightning").AddComponent<Light>();
            sky.volume = new GameObject("Sky and Fog Volume").AddComponent<Volume>();
            VolumeProfile profile = sky.volume.profile;
            profile.Add<Exposure>();
            profile.Add<VolumetricClouds>();
            profile.Add<Fog>();
            profile.Add<MotionBlur>();
            profile.Add<ScreenSpaceAmbientOcclusion>();
            profile.Add<HDShadowSettings>();
            profile.Add<ColorAdjustments>();
            profile.Add<PhysicallyBasedSky>();

            // The flow wakes last, once everything it finds is in place.
            var flowObject = new GameObject("GameFlow");
            flowObject.SetActive(false);
            var flow = flowObject.AddComponent<GameFlow>();
            flow.data = Resources.Load<GameData>("GameData");
            flow.playerView = View("PlayerAircraft");
            flow.enemyView = View("EnemyAircraft");
            flow.enemy2View = View("Enemy2Aircraft");

            var effects = new GameObject("EffectsDirector").AddComponent<EffectsDirector>();
            effects.rig = rig;
            var audio = new GameObject("AudioDirector").AddComponent<AudioDirector>();
            audio.rig = rig;
            audio.effects = effects;
            new GameObject("MissionWorld").AddComponent<MissionWorld>().effects = effects;
            new GameObject("FlightTraces").AddComponent<FlightTraces>().rig = rig;
            new GameObject("EnemyPointer").AddComponent<EnemyPointer>().rig = rig;
            new GameObject("TracerSystem").AddComponent<TracerSystem>().rig = rig;
            new GameObject("WeatherEffects").AddComponent<WeatherEffects>().rig = rig;
            new GameObject("CockpitView").AddComponent<CockpitView>();

            var ui = new GameObject("GameUI");
            var panel = ScriptableObject.CreateInstance<PanelSettings>();
            ui.AddComponent<UIDocument>().panelSettings = panel;
            var gameUI = ui.AddComponent<GameUI>();
            gameUI.rig = rig;
            gameUI.panelSettings = panel;

            flowObject.SetActive(true);
        }

        static AircraftView View(string name)
        {
            var view = new GameObject(name).AddComponent<AircraftView>();
            view.engineAnchor = new GameObject("EngineAnchor").transform;
            view.engineAnchor.SetParent(view.transform, false);
            view.muzzleAnchor = new GameObject("MuzzleAnchor").transform;
            view.muzzleAnchor.SetParent(view.transform, false);
            return view;
        }

        /// <summary>A world scene: its terrain, the season's switch and the field's windsock.</summary>
        static void World(string sceneryId)
        {
            new GameObject("ArenaTerrain").AddComponent<ArenaTerrain>().sceneryId = sceneryId;
            new GameObject("SeasonSwitch").AddComponent<SeasonSwitch>();
            new GameObject("Windsock").AddComponent<Windsock>();
        }
    }
}
