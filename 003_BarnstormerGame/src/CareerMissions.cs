/*
 * Plain data records for the career campaign: each mission's number, kind, lighting values, texts
 * and a builder for its spec, and each letter home's texts. Neither class has logic beyond the
 * kind's display name.
 */
using System;
using Barnstormer.Flight;
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>One mission of the career campaign.</summary>
    public sealed class CareerMission
    {
        public int number;
        public string title;
        public MissionKind kind;
        public float mistDepth;
        public float sunStart;
        public float sunEnd;
        public float exposure;
        public string briefing;
        public string objective;
        public string hud;
        public string done;
        public TargetLook targetLook;
        /// <summary>
        /// The spec is produced only when this delegate is invoked, not when the mission is
        /// declared.
        /// </summary>
        public Func<MissionSpec> build;
        /// <summary>The display name for this mission kind.</summary>
        public string KindName => kind switch
        {
            MissionKind.Reconnaissance => "Reconnaissance",
            MissionKind.Bombing => "Bombing",
            MissionKind.Escort => "Escort",
            MissionKind.Intercept => "Interception",
            _ => "Dogfight",
        };

        /// <summary>
        /// Missions that set none of these keep a clear, front scenery with wind 3 and no twists.
        /// </summary>
        public string scenery = "front";
        public string weather = "clear";
        /// <summary>
        /// Nothing links this display text to weather, so changing one means updating the other.
        /// </summary>
        public string weatherName = "Clear";
        public float windSpeed = 3f;
        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public Twist[] twists =new Twist[0];
    }
    /// <summary>One letter home of the career campaign.</summary>
    public sealed class CareerLetter
    {
        public string picture;
        public string dateline;
        public string greeting;
        public string body;
        public string bodyIfLoss;
        public string closing;
    }
}
