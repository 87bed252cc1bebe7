// Stands in for Unity's player loop: the driver the console player and the tests call (not Unity API).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        static string _persistentDataPath;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Folders Resources.Load searches, in order.</summary>
        public static List<string> ResourceRoots { get; } = new List<string> { Path.Combine(AppContext.BaseDirectory, "Resources") };

        /// <summary>Application.persistentDataPath; created on first use.</summary>
        public static string PersistentDataPath
        {
            // Unity derives this path from the company and product names; here it comes from
            // UNITY_PERSISTENT_DATA_PATH or the local application data folder, and the folder is
            // created on every read.
            get
            {
                if (_persistentDataPath == null)
                {
                    string env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    _persistentDataPath = !string.IsNullOrEmpty(env) ? env
                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Barnstormer");
                }
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            set => _persistentDataPath = value;
        }

        /// <summary>A scene builder, called by SceneManager.LoadScene(Async) for that name.</summary>
        public static void RegisterScene(string name, Action build) => SceneManager.builders[name] = build;

        /// <summary>One frame of dt seconds: Start, FixedUpdate as due, Update, coroutines, LateUpdate.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.realDelta = dt;
            Time.realTime += dt;
            Time.frameDelta = dt * Time.timeScale;
            Time.gameTime += Time.frameDelta;

            SceneManager.RunPending();
            InputDevices.Update();
            RunStarts();

            // Unity limits the fixed steps of one frame through Time.maximumDeltaTime, but this
            // loop runs every FixedUpdate the game clock has passed, so a long dt runs many steps.
            while (Time.fixedClock + Time.fixedDeltaTime <= Time.gameTime + 1e-7)
            {
                Time.fixedClock += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try { World.Broadcast("FixedUpdate", true); }
                finally { Time.inFixedStep = false; }
            }

            World.Broadcast("Update", true);
            Coroutines.Step();
            World.Broadcast("LateUpdate", true);
            Unity.Cinemachine.CinemachineCamera.DriveMainCamera();
        }

        static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var mb in World.Behaviours())
                {
                    if (mb.started || !mb.awoken || mb.destroyed || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    any = true;
                    World.Send(mb, "Start");
                }
            }
        }

        /// <summary>OnApplicationFocus(focus) to every active behaviour.</summary>
        public static void Focus(bool focus) => World.Broadcast("OnApplicationFocus", false, focus);

        /// <summary>OnApplicationQuit to every active behaviour.</summary>
        public static void Quit() => World.Broadcast("OnApplicationQuit", false);

        /// <summary>Destroys every object; clears scenes, time, input and the Resources cache.</summary>
        public static void Reset()
        {
            World.Reset();
            Coroutines.Clear();
            SceneManager.Reset();
            Time.Reset();
            InputDevices.Reset();
            Resources.Clear();
            QuitRequested = false;
        }

        public static void Press(string control) => InputDevices.Drive(control, 1f, true);
        public static void Release(string control) => InputDevices.Drive(control, 0f, false);
        public static void SetValue(string control, float value) => InputDevices.Drive(control, value, null);
        public static void SetValue(string control, Vector2 value) => InputDevices.Drive(control, value);
    }
}
