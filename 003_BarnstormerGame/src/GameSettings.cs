/*
 * Holds the player's preferences, records and campaign and career progress as one serializable
 * object, kept in the static Current instance that is read from and written to settings.json under
 * Unity's persistent data path. Load replaces Current with the parsed file, or with fresh defaults
 * when reading fails or Persist is off, and then clamps uiScale and difficulty into range. Save
 * writes Current, notes whether writing failed and raises Changed either way. ResetToDefaults
 * builds a fresh instance that carries over the same record and progress objects, then saves it.
 */
using System;
using System.IO;
using UnityEngine;

namespace Barnstormer.Game
{
    [Serializable]
    public class BestResult
    {
        public bool exists;
        public float totalTime;
        public int roundsFired;
        public int roundsHit;
        public int airframesLost;
        public string decoration = "";
    }

    [Serializable]
    public class CampaignProgress
    {
        public bool inProgress;
        public int sortie;
        public float time;
        public int roundsFired;
        public int roundsHit;
        public int airframesLost;
    }

    [Serializable]
    public class CareerProgress
    {
        public bool inProgress;
        public int mission;
        public float time;
        public int roundsFired;
        public int roundsHit;
        public int airframesLost;
        public int victories;
        public bool ironman;
        public bool sortieUnderway;
        public string fate = "";
        public System.Collections.Generic.List<MapHole> mapHoles = new System.Collections.Generic.List<MapHole>();
    }

    // A place a machine came down.
    [Serializable]
    public class MapHole
    {
        public string sheet;
        public float x, z;
        public string time = "";
    }

    // Preferences and the settings screen's own records. Persist turns off saving to and loading from disk.
    [Serializable]
    public class GameSettings
    {
        public int version = 1;

        // Graphics
        public GraphicsTier graphics = GraphicsTier.Balanced;
        public int resolutionWidth;          // 0 meaning no constraint
        public int resolutionHeight;
        public bool fullscreen = true;

        // Audio
        public float masterVolume = 0.9f;
        public float musicVolume = 0.7f;
        public float effectsVolume = 0.9f;
        public float voiceVolume = 0.9f;

        // Gameplay
        public FlightMode flightMode;
        public int difficulty = 1;
        public bool imperial;
        public bool invertPitch;
        public bool enemyPointer = true;
        public bool throttleLeverReversed;
        public bool toggleFire;
        public float traceSeconds = 2.5f;
        public float cameraMaxDistance = DuelCameraRig.DefaultMaxDistance;
        public bool cockpitWindow = true;
        public int cockpitWindowShape = 1;
        public bool cameraShake = true;
        public bool reducedMotion;
        public float uiScale = 1f;

        // Controls (Unity's saved remapping overrides)
        public string bindingOverrides = "";
        public int bindingsVersion;

        // Records
        public BestResult best = new BestResult();
        public BestResult campaignBest = new BestResult();
        public bool tutorialDone;
        public CampaignProgress campaign = new CampaignProgress();
        public CareerProgress career = new CareerProgress();
        public BestResult careerBest = new BestResult();
        public bool groundSchoolDone;

        /// <summary>
        /// Raised at the end of every Save, whether or not writing succeeded, and by NotifyChanged.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Reflects only the latest Save; it is cleared whenever Save completes without an
        /// exception, including when Persist is false and nothing is written.
        /// </summary>
        public static bool SaveFailed { get; private set; }

        public static GameSettings Current { get; private set; } = new GameSettings();

        /// <summary>
        /// When false, Load always yields defaults and Save skips the write but still clears
        /// SaveFailed and raises Changed.
        /// </summary>
        public static bool Persist = true;

        static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

        public static void Load()
        {
            // Returns before the clamping below, which the defaults (uiScale 1, difficulty 1) do
            // not need.
            if (!Persist) { Current = new GameSettings(); return; }
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonUtility.FromJson<GameSettings>(File.ReadAllText(FilePath));
                    // A missing file, or a parse that gives null, leaves Current as it was, so on
                    // a first launch it stays the default instance.
                    if (loaded != null) Current = loaded;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Settings could not be read, using defaults: " + e.Message);
                Current = new GameSettings();
            }
            // Clamping applies to whatever Current ended up as, so a hand-edited uiScale of 3
            // becomes 1.5 and a difficulty of -1 becomes 0.
            Current.uiScale = Mathf.Clamp(Current.uiScale, 0.8f, 1.5f);
            Current.difficulty = Mathf.Clamp(Current.difficulty, 0, 2);
        }

        public static void Save()
        {
            try
            {
                // The second argument to ToJson asks for indented output.
                if (Persist) File.WriteAllText(FilePath, JsonUtility.ToJson(Current, true));
                SaveFailed = false;
            }
            catch (Exception e)
            {
                SaveFailed = true;
                Debug.LogWarning("Settings could not be saved: " + e.Message);
            }
            // Outside the try, so listeners hear about the change even after a failed write.
            Changed?.Invoke();
        }

        public static void ResetToDefaults()
        {
            var keepBestRecords = Current;
            // Graphics, audio, gameplay and bindings return to their initial values; the records
            // and progress are the same objects as before, not copies.
            Current = new GameSettings
            {
                best = keepBestRecords.best,
                campaignBest = keepBestRecords.campaignBest,
                campaign = keepBestRecords.campaign,
                tutorialDone = keepBestRecords.tutorialDone,
                career = keepBestRecords.career,
                careerBest = keepBestRecords.careerBest,
                groundSchoolDone = keepBestRecords.groundSchoolDone,
            };
            // Saving here writes the reset to disk and raises Changed.
            Save();
        }

        /// <summary>
        /// Raises Changed without writing to disk.
        /// </summary>
        public static void NotifyChanged() => Changed?.Invoke();
    }
}
