/*
 * Holds the campaign: thirteen missions and fifteen letters built once into static arrays, and the
 * rules that turn a mission into a playable MissionSpec. Each mission's build delegate makes a
 * fresh spec on every call. ApplyTwist edits such a spec, so it has to run after build has filled
 * in kind, enemies, bombers and raiders. DrawTwist picks a surprise from the mission's own list,
 * ApplyTwist returns the twist actually in force, and TwistNotice and TwistAfterwards give its two
 * texts. WeatherFor and Spec turn the scenery's enemy bearing into a direction the same way, and
 * LetterAfter links missions to letters.
 */
using UnityEngine;
using Barnstormer.Flight;

namespace Barnstormer.Game
{
    /// <summary>
    /// The pilot in the campaign, continuity shared by every mission and every
    /// letter.
    /// </summary>
    public static class Career
    {
        public const string PilotName = "Second Lieutenant Edward “Ned” Ashcombe";
        public const string Squadron = "No. 86 Squadron";

        // Prologue is the first narrative screen; Epilogue is the last one.
        public const int Prologue = 0;
        /// <summary>
        /// Letters has 15 entries, so 0 and 14 are also its first and last indices, and the
        /// thirteen missions' letters fill 1 to 13 between them through LetterAfter.
        /// </summary>
        public const int Epilogue = 14;
        /// <summary>
        /// -1 lies below Prologue, so it cannot match any of the screen numbers 0 to 14.
        /// </summary>
        public const int Dossier = -1;

        /// <summary>
        /// Paragraphs are separated by a blank line, written as two newlines inside the
        /// concatenated string.
        /// </summary>
        public const string Backstory =
            "July 1916. A young soldier of the Dorsets lies in the chalk of the Somme with a bullet through his leg. " +
            "High above the wire an aeroplane turns in the evening sun, small and clean and free. He watches it until the stretcher-bearers come.\n\n" +

            "The leg ends his war in the trenches. It does not end his war.\n\n" +

            "September 1917. A tender sets him down beside a row of canvas hangars in France. Ned Ashcombe, twenty-two, " +
            "a country doctor’s son from Wimborne in Dorset: a limp, new wings on his tunic and thirty-one hours solo. " +
            "The mess gives a new pilot three weeks.\n\n" +

            "In Bournemouth a nurse called Meg Linton wears his ring and waits for the post. He has promised her two things: " +
            "to write after every flight, and to come home.\n\n" +

            "This is his story.";

        /// <summary>
        /// The chance that a mission flies as briefed, with none of its twists.
        /// </summary>
        public const float AsPlanned = 0.2f;

        /// <summary>The height the escorted bombers fly their route at.</summary>
        public const float BomberHeight = 920f;

        /// <summary>The height the raiders fly their route at.</summary>
        public const float RaidHeight = 900f;

        /// <summary>
        /// Static initializers run in the order they are written, so BuildMissions runs while
        /// FrontGuns, VosgesGuns, FrontPatrol and the other placement fields below still hold their
        /// default values. This works only because every use of them sits inside a build delegate,
        /// which runs later. Reading one of them directly in BuildMissions would give null or a
        /// zero vector.
        /// </summary>
        public static readonly CareerMission[] Missions = BuildMissions();
        /// <summary>
        /// Index 0 is the letter before the first mission, indices 1 to 13 follow missions 0 to 12,
        /// and index 14 is the closing letter.
        /// </summary>
        public static readonly CareerLetter[] Letters = BuildLetters();

        /// <summary>The letter the pilot writes after a mission.</summary>
        public static int LetterAfter(int missionIndex)
        {
            // Letter 0 comes before the first mission, so each mission's letter sits one place
            // later. Index 0 (First Patrol) gives 1, index 11 (The Raid) gives 12, and index 12
            // gives 13. BuildMissions numbers missions from 1, so the result also equals the
            // mission's number. No range check is made, so callers keep missionIndex within 0 to
            // 12.
            return missionIndex + 1;
        }

        public static Weather WeatherFor(CareerMission mission, Scenery scenery)
        {
            // Starts from the library weather named by the mission, passed through Raised with the
            // scenery's datum. It then overwrites that weather's wind and, for misty missions, its
            // mist top.
            Weather w = WeatherLibrary.ById(mission.weather).Raised(scenery.datum);
            float bearing = scenery.enemyBearingDeg * Mathf.Deg2Rad;
            // The wind is a horizontal vector along the enemy bearing, measured from +z towards
            // +x. A bearing of 0° gives (0, 0, 1) and 90° gives (1, 0, 0), each scaled by
            // windSpeed. It is always assigned, so a mission with windSpeed 0 gets no wind,
            // whatever the library weather held.
            w.wind = new Vec3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * mission.windSpeed;
            if (mission.mistDepth > 0f)
            {
                // The mist top is measured from the home field's centre height. Brothers'
                // mistDepth of 70 puts it 70 above the field. When mistDepth is 0 or less, the
                // library weather's own mistTop is kept.
                w.mistTop = scenery.home.centre.y + mission.mistDepth;
            }
            return w;
        }

        // One time in five a mission flies as briefed; otherwise one of its
        // twists comes up.
        public static Twist DrawTwist(CareerMission mission, System.Random dice)
        {
            // A null or empty twist list returns None before any roll, so the random stream is not
            // advanced. Otherwise one NextDouble is always drawn, and values below AsPlanned (0.2)
            // give None. A second draw then picks the twist, so a mission that passes the first
            // check uses two numbers from dice.
            if (mission.twists == null || mission.twists.Length == 0 || dice.NextDouble() < AsPlanned)
            {
                return Twist.None;
            }
            // Next(length) gives every entry an equal chance, and a list may contain Twist.None
            // itself. With First Patrol's three entries, the chance of no twist is 0.2 + 0.8 ×
            // 1/3, about 0.47.
            return mission.twists[dice.Next(mission.twists.Length)];
        }

        // Applies a twist to the mission; a twist that does not fit the
        // mission is dropped and None comes back.
        public static Twist ApplyTwist(Twist twist, MissionSpec spec)
        {
            // Cleared first so that every early return of None leaves the spec recording no twist.
            // Only a twist that passes its checks is written back at the end.
            spec.twist = Twist.None;
            switch (twist)
            {
                case Twist.Company:
                {
                    // Company is refused on Intercept missions and once six or more enemies are
                    // listed, so this twist never takes the count past six.
                    if (spec.kind == MissionKind.Intercept || spec.enemies.Count >= 6)
                    {
                        return Twist.None;
                    }
                    // The added enemy sets surprise true and mustFall false, which Ace-built
                    // enemies leave at MissionEnemy's defaults.
                    MissionEnemy extra = new MissionEnemy
                    {
                        ace = AceLibrary.Novice(), aircraft = AircraftLibrary.AlbatrosDV(), mustFall = false, surprise = true
                    };
                    // In a Dogfight the extra enemy keeps MissionEnemy's default arrival. On any
                    // other accepted kind it arrives once progress reaches 0.7 on an escort or
                    // 0.55 otherwise, and only an escort's extra goes after the bombers. On
                    // Shepherd, whose own hunters come at 0.30 and 0.50, this one comes after
                    // both.
                    if (spec.kind != MissionKind.Dogfight)
                    {
                        extra.arrive = Arrive.AfterProgress;
                        extra.progress = spec.kind == MissionKind.Escort ? 0.7f : 0.55f;
                        extra.huntsBombers = spec.kind == MissionKind.Escort;
                    }
                    spec.enemies.Add(extra);
                    break;
                }
                case Twist.Ambush:
                    // Uses the same limits as Company, but this enemy always starts over the
                    // home field, whatever the mission kind.
                    if (spec.kind == MissionKind.Intercept || spec.enemies.Count >= 6)
                    {
                        return Twist.None;
                    }
                    // The ambusher has the same novice profile and machine as Company's extra, but
                    // no progress value is set, because it uses Arrive.OnTheWayHome instead.
                    spec.enemies.Add(new MissionEnemy
                    {
                        ace = AceLibrary.Novice(), aircraft = AircraftLibrary.AlbatrosDV(), arrive = Arrive.OnTheWayHome,
                        mustFall = false, surprise = true
                    });
                    break;
                case Twist.BetterMount:
                    // Only the first listed enemy of a Dogfight is touched, and the twist is
                    // refused when that enemy already flies the aircraft with id "d7".
                    if (spec.kind != MissionKind.Dogfight || spec.enemies.Count == 0 || spec.enemies[0].aircraft.id == "d7")
                    {
                        return Twist.None;
                    }
                    // An "albatros" gets AircraftLibrary.FokkerDrI(), and any other id that
                    // reached here gets AircraftLibrary.FokkerDVII(). The change is made on the
                    // enemy object already in the list, which build created fresh for this spec.
                    spec.enemies[0].aircraft = spec.enemies[0].aircraft.id == "albatros"
                        ? AircraftLibrary.FokkerDrI() : AircraftLibrary.FokkerDVII();
                    break;
                case Twist.UnmarkedGuns:
                {
                    // Crossing with the up vector gives a horizontal direction at right angles to
                    // enemySide, used to spread the two new batteries sideways.
                    Vec3 across = Vec3.Cross(Vec3.Up, spec.enemySide);
                    // Records the index where the added guns begin, so code reading the spec can
                    // tell unmarked batteries from briefed ones. The value -1 means none were
                    // added.
                    spec.unmarkedGunsFrom = spec.guns.Count;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Each site lies 450 back from the objective towards our own side and 520
                        // to one side. If enemySide were (0, 0, 1) and the objective LesOrmes at
                        // (-1500, 0, 5450), both sites would sit at z 5000, 520 to either side of
                        // x -1500.
                        Vec3 site = spec.objective - spec.enemySide * 450f + across * (side * 520f);
                        site = new Vec3(site.x, 0f, site.z);
                        // A site that the home field contains, with a margin of 400 passed to
                        // Contains, is dropped rather than moved. A mission can therefore gain two
                        // batteries, one, or none.
                        if (spec.home.Contains(site, 400f))
                        {
                            continue;
                        }
                        bool onField = false;
                        // The loop does not stop at the first match. Any listed field that
                        // contains the site with a 60 margin marks it as on a field.
                        foreach (Airfield field in spec.otherFields)
                        {
                            if (field.Contains(site, 60f))
                            {
                                onField = true;
                            }
                        }
                        if (!onField)
                        {
                            spec.guns.Add(site);
                        }
                    }
                    // If both sites were dropped, the index is reset and the twist refused, so the
                    // spec is left as it was.
                    if (spec.guns.Count == spec.unmarkedGunsFrom)
                    {
                        spec.unmarkedGunsFrom = -1;
                        return Twist.None;
                    }
                    break;
                }
                case Twist.BomberTurnsBack:
                    // Nothing in the spec changes for this twist. It only needs an escort with at
                    // least two bombers, so one remains if another turns back. Shepherd (2) and
                    // Flight Commander (3) both qualify.
                    if (spec.kind != MissionKind.Escort || spec.bombers < 2)
                    {
                        return Twist.None;
                    }
                    break;
                case Twist.MoreRaiders:
                    if (spec.kind != MissionKind.Intercept)
                    {
                        return Twist.None;
                    }
                    // On The Raid this takes the raiders from 3 to 4 and the escorts from 3 to 2,
                    // which matches the notice "FOUR OF THEM, NOT THREE".
                    spec.raiders++;
                    // Walks the list from the end and stops after the first escort it removes, so
                    // only the last-added escort goes. On The Raid that is the second novice
                    // escort. With no escorts listed, only the raider count rises.
                    for (int i = spec.enemies.Count - 1; i >= 0; i--)
                    {
                        if (spec.enemies[i].escort)
                        {
                            spec.enemies.RemoveAt(i);
                            break;
                        }
                    }
                    break;
                // WindShift and EngineTrouble change nothing in the spec. They are only recorded in
                // spec.twist.
                case Twist.WindShift:
                case Twist.EngineTrouble:
                    break;
                // Twist.None and any value not listed land here, leaving spec.twist at None.
                default:
                    return Twist.None;
            }
            // Reached only by an accepted twist, so spec.twist and the return value always agree.
            spec.twist = twist;
            return twist;
        }

        public static string TwistNotice(Twist twist)
        {
            // Gives the short capitals line for a twist. None and any unlisted value give an empty
            // string. The MoreRaiders line assumes three raiders, the count The Raid builds.
            switch (twist)
            {
                case Twist.Company: return "ANOTHER MACHINE — NOBODY MENTIONED HIM";
                case Twist.Ambush: return "ENEMY OVER THE AERODROME";
                case Twist.BetterMount: return "THAT IS NOT THE MACHINE YOU WERE TOLD OF";
                case Twist.WindShift: return "THE WIND HAS GONE ROUND — READ THE SLEEVE";
                case Twist.EngineTrouble: return "ENGINE RUNNING ROUGH — NURSE HER HOME";
                case Twist.UnmarkedGuns: return "A BATTERY THAT IS ON NO MAP";
                case Twist.BomberTurnsBack: return "ONE BOMBER HAS TURNED BACK — ENGINE";
                case Twist.MoreRaiders: return "FOUR OF THEM, NOT THREE";
                default: return "";
            }
        }

        public static string TwistAfterwards(Twist twist)
        {
            // Gives the past-tense sentence for the same twists as TwistNotice, again empty for
            // None or an unlisted value. A new Twist needs a case here, in TwistNotice and in
            // ApplyTwist, or it gets no text and is refused.
            switch (twist)
            {
                case Twist.Company: return "Not in the orders: a second machine.";
                case Twist.Ambush: return "Not in the orders: an enemy waiting over the aerodrome.";
                case Twist.BetterMount: return "Not in the orders: he had a new machine.";
                case Twist.WindShift: return "Not in the orders: the wind went round.";
                case Twist.EngineTrouble: return "Not in the orders: the engine went sick on the way home.";
                case Twist.UnmarkedGuns: return "Not in the orders: a battery on no map.";
                case Twist.BomberTurnsBack: return "Not in the orders: one bomber turned back with engine trouble.";
                case Twist.MoreRaiders: return "Not in the orders: there were four bombers.";
                default: return "";
            }
        }

        // A mission's twists list the surprises that may come up on it.
        static CareerMission[] BuildMissions()
        {
            // The four sceneries are fetched once and captured by the build delegates below, which
            // read them each time a spec is built.
            Scenery front = Sceneries.WesternFront;
            Scenery frontWinter = Sceneries.WesternFrontWinter;
            Scenery vosges = Sceneries.Vosges;
            Scenery vosgesWinter = Sceneries.VosgesWinter;

            // The order of adds is the campaign order. The numbering loop at the end and
            // LetterAfter both rely on a mission's position in this list.
            var all = new System.Collections.Generic.List<CareerMission>();

            // 1. CONTACT. A new Albatros working the line at evening; you fly
            // out along it and take him, on a clear bright day.
            all.Add(new CareerMission
            {
                title = "First Patrol",
                twists = new[] { Twist.WindShift, Twist.UnmarkedGuns, Twist.None },
                kind = MissionKind.Dogfight, scenery = front.id,
                weather = "clear", weatherName = "Clear evening",
                sunStart = 10f, sunEnd = 7.5f, exposure = 12f,
                briefing = "Ashcombe. Your first patrol over the lines. A Hun scout has been working this stretch at evening: an Albatros, " +
                    "Leutnant Brandt. He is fast in the dive and clumsy in the turn, so make him turn. Climb out to the north, meet him " +
                    "over the wire and bring him down. Then come home and land. A patrol is not finished until the machine is back on this field.",
                objective = "Shoot down Brandt’s Albatros over the lines.",
                hud = "SHOOT DOWN BRANDT",
                done = "Brandt’s Albatros is down behind our wire.",
                build = () =>
                {
                    // The gun indices pick from FrontGuns: 0, 9 and 12 place batteries at (300, 0,
                    // 4850), (-500, 0, 5100) and (150, 0, 5350). A dogfight's objective is the
                    // patrol point, which carries a height of 1200.
                    MissionSpec spec = Spec(front, MissionKind.Dogfight, FrontPatrol, FrontGuns, 0, 9, 12);
                    spec.enemies.Add(Ace(AceLibrary.Brandt(), AircraftLibrary.AlbatrosDV()));
                    return spec;
                }
            });

            // 2. Overcast and wind, so the aces swoop silently out of cloud.
            all.Add(new CareerMission
            {
                title = "The Careful One",
                twists = new[] { Twist.Company, Twist.BetterMount, Twist.WindShift, Twist.EngineTrouble },
                kind = MissionKind.Dogfight, scenery = front.id,
                weather = "overcast", weatherName = "Overcast and wind", windSpeed = 6f,
                briefing = "Vizefeldwebel Kehl. He sits in the cloud and comes down on anything that is looking the other way. Do not follow " +
                    "him up into the grey: wait beneath it and take him as he comes down. There is a battery opposite and there are balloons to " +
                    "east and west. Leave the balloons alone unless you like being shot at.",
                objective = "Shoot down Kehl’s Albatros.",
                hud = "SHOOT DOWN KEHL",
                done = "Kehl is down. He will not be using that cloud again.",
                build = () =>
                {
                    // P takes x, then z, then height. P(0f, 3700f, 1300f) is therefore over the
                    // same ground point as FrontPatrol, 100 higher.
                    MissionSpec spec = Spec(front, MissionKind.Dogfight, P(0f, 3700f, 1300f), FrontGuns, 1, 0, 9, 16);
                    spec.enemies.Add(Ace(AceLibrary.Kehl(), AircraftLibrary.AlbatrosDV()));
                    return spec;
                }
            });

            // 3. CAMERA.
            all.Add(new CareerMission
            {
                title = "Eyes for the Guns",
                twists = new[] { Twist.Company, Twist.UnmarkedGuns, Twist.EngineTrouble, Twist.WindShift },
                kind = MissionKind.Reconnaissance, scenery = front.id,
                weather = "clear", weatherName = "Clear afternoon",
                sunStart = 22f, sunEnd = 18f, exposure = 13f,
                targetLook = TargetLook.Battery,
                briefing = "The gunners want the battery at Les Ormes on a plate before they shell it. You have a camera under the seat. Fly " +
                    "over the battery below 3,000 feet and within 700 metres of it, wings level, and hold her steady: the camera exposes a plate " +
                    "every few seconds. Six plates. Archie will find your height, so change it between runs.",
                objective = "Photograph the battery at Les Ormes: six plates.",
                hud = "PHOTOGRAPH THE BATTERY AT LES ORMES",
                done = "Six sharp plates of Les Ormes. The guns have them already.",
                build = () =>
                {
                    // The objective here is a ground point at height 0. Index 1 puts a battery at
                    // (-1500, 0, 4900), 550 short of the target in z.
                    MissionSpec spec = Spec(front, MissionKind.Reconnaissance, LesOrmes, FrontGuns, 1, 6, 9, 3, 16);
                    spec.target = Target("the battery at Les Ormes", LesOrmes, 55f);
                    return spec;
                }
            });

            // 4. THE TRIPLANE.
            all.Add(new CareerMission
            {
                title = "The Triplane",
                twists = new[] { Twist.Company, Twist.Ambush, Twist.WindShift, Twist.BetterMount },
                kind = MissionKind.Dogfight, scenery = front.id,
                weather = "rain", weatherName = "Rain squalls", windSpeed = 6f,
                briefing = "Oberleutnant Wolff, in a Fokker triplane. Twenty-seven victories. He has been knocking down our Corps machines " +
                    "between the squalls. Listen to me: do not turn with him. Nothing turns with a triplane. Dive, shoot, climb away and come " +
                    "again. It is raining and you will not see far. Neither will he.",
                objective = "Shoot down Wolff’s triplane.",
                hud = "SHOOT DOWN WOLFF",
                done = "Wolff’s triplane is down.",
                build = () =>
                {
                    // This patrol point sits at height 1000, 200 below FrontPatrol.
                    MissionSpec spec = Spec(front, MissionKind.Dogfight, P(0f, 3700f, 1000f), FrontGuns, 0, 2, 10, 12, 9);
                    spec.enemies.Add(Ace(AceLibrary.Wolff(), AircraftLibrary.FokkerDrI()));
                    return spec;
                }
            });

            // 5. THE WORKS. Winter, snow over the western front.
            all.Add(new CareerMission
            {
                title = "Snow on the Wire",
                twists = new[] { Twist.UnmarkedGuns, Twist.Ambush, Twist.EngineTrouble },
                kind = MissionKind.Reconnaissance, scenery = frontWinter.id,
                weather = "rain", weatherName = "Snow", windSpeed = 5f,
                targetLook = TargetLook.Works,
                briefing = "They have been digging at the Vaux crossroads under cover of this weather, and Army wants photographs. It is " +
                    "snowing: you will see perhaps half a mile, which is in your favour, for so will their guns. Six plates, below 3,000 feet. " +
                    "If one of theirs comes looking for you, you need not stay to fight him. Bring the plates home.",
                objective = "Photograph the new works at the Vaux crossroads: six plates.",
                hud = "PHOTOGRAPH THE WORKS AT VAUX",
                done = "Six plates of the works at Vaux, taken in a snowstorm.",
                build = () =>
                {
                    MissionSpec spec = Spec(frontWinter, MissionKind.Reconnaissance, VauxCrossroads, FrontGuns, 0, 5, 8, 12, 13, 15);
                    spec.target = Target("the works at the Vaux crossroads", VauxCrossroads, 55f);
                    // Later gives this scout a novice profile with mustFall false, and it joins
                    // once progress reaches 0.30.
                    spec.enemies.Add(Later(AircraftLibrary.AlbatrosDV(), 0.30f));
                    return spec;
                }
            });

            // 6. ORDNANCE.
            all.Add(new CareerMission
            {
                title = "The Dump",
                twists = new[] { Twist.UnmarkedGuns, Twist.Company, Twist.WindShift, Twist.Ambush },
                kind = MissionKind.Bombing, scenery = frontWinter.id,
                weather = "clear", weatherName = "Clear and cold",
                sunStart = 9f, sunEnd = 6.5f, exposure = 12f,
                targetLook = TargetLook.Dump,
                briefing = "The ammunition dump at Vaux-le-Petit. You carry four twenty-pound bombs. Go in low, put the ring on the ground over " +
                    "the dump and let go; one bomb will not do it. If you use all four and it still stands, land here, bomb up and go again. " +
                    "There are three batteries round it and a scout on call. This one is for Carrow.",
                objective = "Destroy the ammunition dump at Vaux-le-Petit.",
                hud = "DESTROY THE DUMP AT VAUX-LE-PETIT",
                done = "The dump at Vaux-le-Petit burned all night.",
                build = () =>
                {
                    // Spec adds the seven listed batteries in the order given. That order only
                    // matters for the index an UnmarkedGuns twist records.
                    MissionSpec spec = Spec(frontWinter, MissionKind.Bombing, VauxDump, FrontGuns, 1, 3, 7, 6, 11, 13, 9);
                    spec.target = Target("the ammunition dump", VauxDump, 55f);
                    spec.enemies.Add(Later(AircraftLibrary.AlbatrosDV(), 0.25f));
                    return spec;
                }
            });

            // 7. BROTHERS.
            all.Add(new CareerMission
            {
                title = "Brothers",
                twists = new[] { Twist.Ambush, Twist.EngineTrouble, Twist.WindShift },
                kind = MissionKind.Dogfight, scenery = frontWinter.id,
                weather = "mist", weatherName = "Ground mist",
                mistDepth = 70f, windSpeed = 2f,
                briefing = "The Lenz brothers. Franz in the Albatros dives through and climbs away; Georg in the triplane stays and turns. They " +
                    "hunt as a pair, one holding off while the other attacks. Do not let the one you are not looking at get behind you. There is " +
                    "mist lying on the field: mind your landing. Both of them, Ashcombe.",
                objective = "Shoot down both of the Lenz brothers.",
                hud = "SHOOT DOWN THE LENZ BROTHERS",
                done = "Both of the Lenz brothers are down.",
                build = () =>
                {
                    // Both brothers are made with Ace, which sets no arrival, so both follow
                    // MissionEnemy's default rather than joining on progress like Later's enemies.
                    // Company, which could add a third, is not in this mission's twist list.
                    MissionSpec spec = Spec(frontWinter, MissionKind.Dogfight, FrontPatrol, FrontGuns, 0, 2, 9, 10, 12, 14, 16);
                    spec.enemies.Add(Ace(AceLibrary.LenzFranz(), AircraftLibrary.AlbatrosDV()));
                    spec.enemies.Add(Ace(AceLibrary.LenzGeorg(), AircraftLibrary.FokkerDrI()));
                    return spec;
                }
            });
            // The eighth mission and the first in the Vosges. Its positions come from Val and
            // VosgesLayout instead of P.
            all.Add(new CareerMission
            {
                title = "The Quiet Sector",
                twists = new[] { Twist.Company, Twist.UnmarkedGuns, Twist.Ambush },
                kind = MissionKind.Bombing, scenery = vosgesWinter.id,
                weather = "clear", weatherName = "Clear and cold",
                sunStart = 12f, sunEnd = 9f, exposure = 12.2f,
                targetLook = TargetLook.Depot,
                briefing = "Welcome to the Vosges. The enemy feeds this valley from a depot at the sawmill, in the clearing on the south-east " +
                    "slope beyond the village. Four bombs; land and bomb up again if you must. The guns here sit on the hillsides and can shoot " +
                    "down at you. Mind the ridges, mind the balloons, and mind the far end of our own field: it is a mountain.",
                objective = "Destroy the supply depot at the sawmill.",
                hud = "DESTROY THE DEPOT AT THE SAWMILL",
                done = "The depot at the sawmill is gone.",
                build = () =>
                {
                    // VosgesGuns index 2 is the battery offset 190 and 70 back from the sawmill,
                    // so the depot always has a gun beside it.
                    MissionSpec spec = Spec(vosgesWinter, MissionKind.Bombing, SawmillDepot, VosgesGuns, 0, 2, 3, 9, 10, 11);
                    spec.target = Target("the supply depot", SawmillDepot, 55f);
                    // At 0.2 this scout joins earlier than any other enemy made with Later in the
                    // table.
                    spec.enemies.Add(Later(AircraftLibrary.AlbatrosDV(), 0.2f));
                    return spec;
                }
            });

            // 9. SHEPHERD. Escorting the bombers.
            all.Add(new CareerMission
            {
                title = "Shepherd",
                twists = new[] { Twist.BomberTurnsBack, Twist.Company, Twist.WindShift },
                kind = MissionKind.Escort, scenery = vosgesWinter.id,
                weather = "overcast", weatherName = "Overcast", windSpeed = 4f,
                targetLook = TargetLook.RailYard,
                briefing = "Two D.H.4s are going to bomb the rail yard at Thannweiler. You will take them there and bring them back. They come " +
                    "up the valley as you climb out: join them over the valley mouth. Stay with them. The Hun will go for the bombers, not for " +
                    "you, so be in his way. If one bomber reaches the end of the route we have done our work. If neither does, we have not.",
                objective = "Escort the D.H.4s to the rail yard at Thannweiler and back to the valley mouth.",
                hud = "ESCORT THE D.H.4s TO THANNWEILER AND BACK",
                done = "The rail yard at Thannweiler is bombed, and the bombers are home.",
                build = () =>
                {
                    // The objective is the same point as the second route waypoint, at
                    // BomberHeight above the ground point RailYard.
                    MissionSpec spec = Spec(vosgesWinter, MissionKind.Escort, Val(1500f, 215f, BomberHeight), VosgesGuns,
                        0, 6, 5, 7, 8, 9, 10);
                    spec.bomber = AircraftLibrary.DH4();
                    spec.bombers = 2;
                    // bombAt is 1, the index of that waypoint in route. Route index 0, at along
                    // -3300, is where the route starts.
                    spec.bombAt = 1;
                    spec.route.Add(Val(-3300f, 0f, BomberHeight));
                    spec.route.Add(Val(1500f, 215f, BomberHeight));
                    spec.route.Add(Val(2350f, 150f, BomberHeight));
                    spec.route.Add(Val(2500f, -420f, BomberHeight));
                    spec.route.Add(Val(1700f, -520f, BomberHeight));
                    spec.route.Add(Val(-3000f, -150f, BomberHeight));
                    spec.target = Target("the rail yard", RailYard, 55f);
                    // Both hunters join on progress and go after the bombers. A Company twist
                    // would add a third at 0.7.
                    spec.enemies.Add(Later(AircraftLibrary.AlbatrosDV(), 0.30f, huntsBombers: true));
                    spec.enemies.Add(Later(AircraftLibrary.AlbatrosDV(), 0.50f, huntsBombers: true));
                    return spec;
                }
            });

            // 10. THE CASTLE, in thunderstorms.
            all.Add(new CareerMission
            {
                title = "The Castle",
                twists = new[] { Twist.Company, Twist.UnmarkedGuns, Twist.EngineTrouble },
                kind = MissionKind.Reconnaissance, scenery = vosges.id,
                weather = "storm", weatherName = "Thunderstorm", windSpeed = 5f,
                briefing = "The German staff have moved into the castle above Thannweiler. Six plates of it, below 3,000 feet. There are " +
                    "thunderstorms in the valley. Fly under a storm cell or round it; fly into one and it will break the machine up in four " +
                    "seconds. Four batteries, and a new Fokker about. I would not send you today if Army had left me a choice.",
                objective = "Photograph the castle above Thannweiler: six plates.",
                hud = "PHOTOGRAPH THE CASTLE",
                done = "Six plates of the castle, with the staff cars in the courtyard.",
                build = () =>
                {
                    // The castle is taken at ground level. VosgesGuns index 1 is the battery
                    // offset 150 and 160 from it, so a gun always stands by this target.
                    Vec3 castle = new Vec3(VosgesLayout.Castle.x, 0f, VosgesLayout.Castle.z);
                    MissionSpec spec = Spec(vosges, MissionKind.Reconnaissance, castle, VosgesGuns, 1, 0, 3, 5, 9, 10, 14);
                    // The castle's radius of 70 is larger than the 55 used for the other
                    // reconnaissance targets.
                    spec.target = Target("the castle", castle, 70f);
                    spec.enemies.Add(Later(AircraftLibrary.FokkerDVII(), 0.30f));
                    return spec;
                }
            });

            // 11. FLIGHT COMMANDER.
            all.Add(new CareerMission
            {
                title = "Flight Commander",
                twists = new[] { Twist.BomberTurnsBack, Twist.Company, Twist.Ambush },
                kind = MissionKind.Escort, scenery = vosges.id,
                weather = "clear", weatherName = "Clear",
                sunStart = 20f, sunEnd = 15f, exposure = 12.9f,
                briefing = "Your first show as a flight commander, Captain. Three D.H.4s for the German strip above Thannweiler. Hauptmann " +
                    "Rauh will come up for them in a Fokker D.VII, with two more behind him. He climbs better than you and he dives better " +
                    "than you. He does not turn better than you. Bring the bombers home; that is the whole of the order.",
                objective = "Escort the D.H.4s to the enemy aerodrome and back to the valley mouth.",
                hud = "ESCORT THE D.H.4s TO THE ENEMY STRIP AND BACK",
                done = "The German strip is bombed, and the bombers are home.",
                build = () =>
                {
                    Vec3 strip = new Vec3(VosgesLayout.EnemyField.centre.x, 0f, VosgesLayout.EnemyField.centre.z);
                    // The objective is the enemy field's centre lifted to BomberHeight rather than
                    // a route waypoint. The ground target keeps height 0 and takes a radius of 80.
                    MissionSpec spec = Spec(vosges, MissionKind.Escort, new Vec3(strip.x, BomberHeight, strip.z), VosgesGuns,
                        4, 3, 0, 2, 6, 11, 12, 13);
                    spec.bomber = AircraftLibrary.DH4();
                    // Three bombers, one more than Shepherd. BomberTurnsBack accepts either count.
                    spec.bombers = 3;
                    spec.bombAt = 1;
                    spec.route.Add(Val(-3300f, 0f, BomberHeight));
                    spec.route.Add(Val(3700f, -330f, BomberHeight));
                    spec.route.Add(Val(4600f, 0f, BomberHeight));
                    spec.route.Add(Val(4500f, 650f, BomberHeight));
                    spec.route.Add(Val(3500f, 600f, BomberHeight));
                    spec.route.Add(Val(-3000f, 150f, BomberHeight));
                    spec.target = Target("the enemy strip", strip, 80f);
                    // Later's optional ace replaces the novice for this first hunter only. The
                    // other two keep the default novice profile.
                    spec.enemies.Add(Later(AircraftLibrary.FokkerDVII(), 0.28f, huntsBombers: true, ace: AceLibrary.Rauh()));
                    spec.enemies.Add(Later(AircraftLibrary.AlbatrosDV(), 0.42f, huntsBombers: true));
                    spec.enemies.Add(Later(AircraftLibrary.AlbatrosDV(), 0.56f, huntsBombers: true));
                    return spec;
                }
            });

            // 12. THE RAID on our own aerodrome.
            CareerMission raid = new CareerMission
            {
                title = "The Raid",
                twists = new[] { Twist.MoreRaiders, Twist.WindShift, Twist.EngineTrouble },
                kind = MissionKind.Intercept, scenery = vosges.id,
                weather = "clear", weatherName = "Clear, early morning",
                sunStart = 9f, sunEnd = 13f, exposure = 12f,
                targetLook = TargetLook.Hangars,
                briefing = "Up, all of you. The balloon line has telephoned: three L.V.G. two-seaters are coming down the valley for this " +
                    "aerodrome, with scouts over them. You have two of your flight; the third machine will not start. Let your boys keep the " +
                    "scouts busy and go for the bombers yourself. An L.V.G. has a gunner behind the pilot, so do not sit on its tail: come at " +
                    "it from underneath, where he cannot see you. Shoot one about and it will drop its bombs in a field and turn for home, and " +
                    "that is as good as a kill. Two of the three must not reach us. Then come down and land, if we have left you anything to " +
                    "land on.",
                objective = "Stop the bombers before they reach La Chaume. The hangars must be standing when you land.",
                hud = "BREAK UP THE RAID ON LA CHAUME",
                done = "The raid is broken, and the hangars are standing.",
                build = () =>
                {
                    // The objective sits at RaidHeight, 900, which is 20 below the 920 the
                    // escorted bombers fly. Five batteries come from VosgesGuns.
                    MissionSpec spec = Spec(vosges, MissionKind.Intercept, Val(-2300f, 0f, RaidHeight), VosgesGuns,
                        6, 1, 7, 8, 14);
                    spec.target = Target("the hangars", HomeHangars, 60f);
                    // The chained assignment sets health to 200 and then fullHealth to the same
                    // value, so the hangars start whole.
                    spec.target.fullHealth = spec.target.health = 200f;
                    spec.route.Add(Val(1500f, 0f, RaidHeight));
                    // This second route point lies over the hangars at RaidHeight, and bombAt 1
                    // below names its index.
                    spec.route.Add(new Vec3(HomeHangars.x, RaidHeight, HomeHangars.z));
                    spec.route.Add(Val(-3600f, 700f, RaidHeight));
                    spec.route.Add(Val(1500f, 400f, RaidHeight));
                    spec.bombAt = 1;
                    spec.raider = AircraftLibrary.LVG();
                    // Three is the base count that a MoreRaiders twist raises to four.
                    spec.raiders = 3;
                    spec.wingmen = 2;
                    // The flight's profile copies what AceLibrary.Brandt() returns and then
                    // renames it. usesClouds is switched off on it and on the escort leader's
                    // copy.
                    AceProfile wingAce = AceLibrary.Brandt();
                    wingAce.id = "flight";
                    wingAce.name = "Your flight";
                    wingAce.usesClouds = false;
                    spec.wingAce = wingAce;
                    AceProfile escort = AceLibrary.Kehl();
                    escort.id = "escort";
                    escort.name = "The escort’s leader";
                    escort.usesClouds = false;
                    // The three escorts are marked escort, which lets a MoreRaiders twist remove
                    // one. mustFall is false, so none of them has to be brought down.
                    spec.enemies.Add(new MissionEnemy
                    {
                        ace = escort, aircraft = AircraftLibrary.FokkerDVII(), escort = true, mustFall = false
                    });
                    spec.enemies.Add(new MissionEnemy
                    {
                        ace = AceLibrary.Novice(), aircraft = AircraftLibrary.AlbatrosDV(), escort = true, mustFall = false
                    });
                    spec.enemies.Add(new MissionEnemy
                    {
                        ace = AceLibrary.Novice(), aircraft = AircraftLibrary.AlbatrosDV(), escort = true, mustFall = false
                    });
                    return spec;
                }
            };
            // This mission is held in a local before it is added. The add order still places it
            // twelfth.
            all.Add(raid);

            // 13. LAST LIGHT.
            all.Add(new CareerMission
            {
                title = "Last Light",
                twists = new[] { Twist.Ambush, Twist.WindShift, Twist.EngineTrouble },
                kind = MissionKind.Dogfight, scenery = vosges.id,
                weather = "clear", weatherName = "Clear, last light",
                sunStart = 3.4f, sunEnd = 1.6f, exposure = 10.8f,
                briefing = "Rittmeister von Adlerhorst. Sixty-one victories. He flies at the end of the day, out of the sun, with a wing man to " +
                    "watch his tail. They are coming up the valley now. I have nobody better to send, and I would not send anybody else. Bring " +
                    "them both down, Ned. Then come home and land, and I will sign your leave.",
                objective = "Shoot down von Adlerhorst and his wing man.",
                hud = "SHOOT DOWN VON ADLERHORST AND HIS WING MAN",
                done = "Von Adlerhorst is down. So is his wing man.",
                build = () =>
                {
                    // Nine batteries, the most of any mission, around VosgesPatrol at height 1500.
                    MissionSpec spec = Spec(vosges, MissionKind.Dogfight, VosgesPatrol, VosgesGuns, 5, 0, 1, 2, 6, 7, 8, 9, 14);
                    spec.enemies.Add(Ace(AceLibrary.Adlerhorst(), AircraftLibrary.FokkerDVII()));
                    AceProfile wing = AceLibrary.Kehl();
                    wing.id = "wingman";
                    wing.name = "Von Adlerhorst’s wing man";
                    wing.usesClouds = false;
                    // The wing man reuses AceLibrary.Kehl()'s profile under a new id and name.
                    // Like the leader, he is made with Ace, so neither joins on progress.
                    spec.enemies.Add(Ace(wing, AircraftLibrary.FokkerDVII()));
                    return spec;
                }
            });

            for (int i = 0; i < all.Count; i++)
            {
                // Numbers run from 1, so Missions[i].number is i + 1 and equals LetterAfter(i).
                all[i].number = i + 1;
            }
            return all.ToArray();
        }

        // Placements: objectives, gun sites and patrol points.
        static Vec3 P(float x, float z, float y = 0f)
        {
            // Arguments come as x, z, then an optional height, and are reordered into Vec3's x, y,
            // z. P(-1500f, 5450f) is (-1500, 0, 5450).
            return new Vec3(x, y, z);
        }

        // A point measured along the Vosges field’s own axis: metres along it
        // (plus towards the German strip) and metres to one side.
        static Vec3 Val(float along, float offAxis, float y = 0f)
        {
            // offAxis is added to whatever Axis returns for this distance, so side offsets are
            // taken from the axis at that point. Only x and z of the result are kept, and y
            // becomes the given height, 0 by default.
            float axis = VosgesLayout.Axis(along);
            Vector3 at = VosgesLayout.At(along, axis + offAxis);
            return new Vec3(at.x, y, at.z);
        }

        static Vec3 Off(Vector3 p, float dx, float dz)
        {
            // Converts a Unity Vector3 to a flight Vec3, shifting x and z and always setting
            // height 0, whatever p.y was.
            return new Vec3(p.x + dx, 0f, p.z + dz);
        }

        /// <summary>
        /// Eighteen ground sites, indices 0 to 17, shared by every Western Front mission. Missions
        /// pick from them by index through Spec.
        /// </summary>
        static readonly Vec3[] FrontGuns = new[]
        {
            P(300f, 4850f), P(-1500f, 4900f), P(1900f, 4950f), P(-2350f, 5400f), P(2900f, 6000f), P(750f, 6350f),
            P(-1250f, 5650f), P(-1750f, 6150f), P(1150f, 5750f), P(-500f, 5100f), P(2500f, 5200f), P(-3000f, 5800f),
            P(150f, 5350f), P(-900f, 6300f), P(3400f, 5500f), P(1700f, 6700f), P(-2700f, 4900f), P(-200f, 7000f)
        };

        /// <summary>
        /// Fifteen sites, indices 0 to 14. Index 1 sits beside the castle and index 2 beside the
        /// sawmill. The rest are Val points measured along the field axis.
        /// </summary>
        static readonly Vec3[] VosgesGuns = new[]
        {
            Val(900f, 120f), Off(VosgesLayout.Castle, -150f, -160f), Off(VosgesLayout.Sawmill, -190f, -70f), Val(2500f, -120f),
            Val(3700f, -150f), Val(300f, -250f), Val(1800f, 250f), Val(-500f, 220f), Val(-200f, -300f), Val(600f, -180f), Val(1200f, 330f),
            Val(2100f, -300f), Val(3200f, 260f), Val(4300f, -200f), Val(0f, 380f)
        };

        /// <summary>
        /// P's third argument makes this a point at height 1200, used directly as a dogfight
        /// objective.
        /// </summary>
        public static readonly Vec3 FrontPatrol = P(0f, 3700f, 1200f);
        public static readonly Vec3 LesOrmes = P(-1500f, 5450f);
        public static readonly Vec3 VauxCrossroads = P(700f, 6050f);
        public static readonly Vec3 VauxDump = P(-1900f, 5900f);
        /// <summary>
        /// SawmillStore is used as a flat offset: its x shifts x and its y shifts z.
        /// </summary>
        public static readonly Vec3 SawmillDepot = Off(VosgesLayout.Sawmill, VosgesLayout.SawmillStore.x, VosgesLayout.SawmillStore.y);
        /// <summary>
        /// This is the same ground point as Shepherd's second route waypoint, which that mission
        /// repeats at BomberHeight.
        /// </summary>
        public static readonly Vec3 RailYard = Val(1500f, 215f);
        public static readonly Vec3 VosgesPatrol = Val(-300f, 0f, 1500f);
        public static readonly Vec3 HomeHangars = HangarRow(VosgesLayout.Home);

        // The hangar row stands beside the field, 26 metres beyond its edge.
        static Vec3 HangarRow(Airfield f)
        {
            // Steps from the centre along negative Across by half the width plus 26, then drops
            // the height to 0. With a halfWidth of 30, the row would lie 56 from the centre.
            Vec3 p = f.centre - f.Across * (f.halfWidth + 26f);
            return new Vec3(p.x, 0f, p.z);
        }

        static MissionSpec Spec(Scenery scenery, MissionKind kind, Vec3 objective, Vec3[] sites, params int[] guns)
        {
            MissionSpec spec = new MissionSpec
            {
                kind = kind, home = scenery.home, objective = objective, ourSide = scenery.ourSide
            };
            // Only the scenery's one other field is listed, and UnmarkedGuns checks each entry of
            // this list.
            spec.otherFields.Add(scenery.other);
            // Take-off faces away from the enemy; on a narrow field, along
            // its length.
            float take = Mathf.Repeat(scenery.enemyBearingDeg + 180f, 360f);
            // A field counts as narrow when its halfWidth is under 0.8 times its halfLength. A
            // wider field keeps the reversed bearing.
            if (scenery.home.halfWidth < 0.8f * scenery.home.halfLength)
            {
                float along = scenery.home.headingDeg;
                // Picks whichever end of the strip is within 90° of the reversed bearing, and
                // exactly 90 goes to headingDeg. For a bearing of 10 and a headingDeg of 20,
                // DeltaAngle(190, 20) is -170, so take becomes 200.
                take = Mathf.Abs(Mathf.DeltaAngle(take, along)) <= 90f ? along : Mathf.Repeat(along + 180f, 360f);
            }
            spec.takeoffHeadingDeg = take;
            float enemyBearing = scenery.enemyBearingDeg * Mathf.Deg2Rad;
            // enemySide uses the same bearing convention as the wind in WeatherFor, so 0° is +z
            // and 90° is +x.
            spec.enemySide = new Vec3(Mathf.Sin(enemyBearing), 0f, Mathf.Cos(enemyBearing));
            foreach (Vector3 b in scenery.balloons)
            {
                // Balloons are copied point by point from Vector3 into Vec3, keeping their height.
                spec.balloons.Add(new Vec3(b.x, b.y, b.z));
            }
            // Each int picks a site by index. The same index given twice adds the site twice, and
            // an index past the array's end throws IndexOutOfRangeException.
            foreach (int g in guns)
            {
                spec.guns.Add(sites[g]);
            }
            return spec;
        }

        static MissionEnemy Ace(AceProfile ace, AircraftSpec aircraft)
        {
            // Sets no arrival, progress or mustFall, so those keep MissionEnemy's defaults.
            return new MissionEnemy { ace = ace, aircraft = aircraft };
        }

        static MissionEnemy Later(AircraftSpec aircraft, float progress, bool huntsBombers = false, AceProfile ace = null)
        {
            // A null ace becomes a fresh AceLibrary.Novice() call. Arrival always waits on
            // progress, and mustFall is set false.
            return new MissionEnemy { ace = ace ?? AceLibrary.Novice(), aircraft = aircraft, arrive = Arrive.AfterProgress, progress = progress,
                huntsBombers = huntsBombers, mustFall = false };
        }

        static GroundTarget Target(string name, Vec3 at, float radius = 55f)
        {
            // radius defaults to 55. The castle (70), the hangars (60) and the enemy strip (80)
            // pass their own values, and health is left unset here.
            return new GroundTarget { name = name, pos = at, radius = radius };
        }

        public static float Bearing(Vec3 from, Vec3 to)
        {
            // Atan2 of the x difference over the z difference gives degrees from +z towards +x,
            // matching WeatherFor and Spec. From the origin, a point on +x gives 90, one on -z
            // gives 180, and one on -x gives -90, lifted to 270.
            float angle = Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
            return angle < 0f ? angle + 360f : angle;
        }

        static CareerLetter[] BuildLetters()
        {
            // Letters are indexed by position, and picture names do not follow that index after
            // the raid. Index 12 uses "letter_raid", 13 uses "letter_12" and 14 "letter_13". Only
            // the letters at 9, 11 and 12, which follow the two escort missions and the raid,
            // carry a bodyIfLoss.
            return new CareerLetter[]
            {
                new CareerLetter { picture = "letter_00", greeting = "My dearest Meg,", dateline = "Sainte-Aurélie, 14th September 1917",
                    body = "I am here at last. Eighty-six Squadron lives in a row of canvas hangars and a farm, and the guns are a low mutter to the north that never quite stops. Major Hallam looked at my log-book, thirty-one hours solo, and said only, “Then we shall have to keep you alive until you know something.”\n\nThey have given me a Camel. She is a little brute on the ground and a marvel off it; my leg does not trouble me in the least up there, which is more than I can say for the mess stairs. I share a tent with a boy called Pip Carrow, who is nineteen and laughs at everything.\n\nI fly my first patrol tomorrow evening. Do not worry. I mean to be careful, and I mean to come home.",
                    closing = "Ever your own,\nNed" },
                new CareerLetter { picture = "letter_01", greeting = "Meg, my dear,", dateline = "Sainte-Aurélie, 18th September 1917",
                    body = "I have shot down an aeroplane. I write it plainly because I do not yet know how else to write it. He was an Albatros, and he dived on me exactly as the Major said he would, and overshot, and for four or five seconds he sat in front of my guns.\n\nThe infantry found the machine in a beet field. The pilot’s name is Brandt; he is a prisoner and unhurt, and I am gladder of that than I expected to be. The others stood me a drink and Pip made a speech.\n\nI thought I should feel like a hero. Chiefly I feel that I should like to have landed better: I bounced her twice in front of everybody.",
                    closing = "Your Ned" },
                new CareerLetter { picture = "letter_02", greeting = "Dearest Meg,", dateline = "Sainte-Aurélie, 2nd October 1917",
                    body = "Grey skies all this week, a lid of cloud at six thousand feet and a wind that pushes one steadily over to the German side. There is a Hun here who lives in that cloud. He comes down, fires, and is gone back up into it before one has turned round. Today I waited underneath, as one waits for a trout, and when he came down the third time I was where he did not expect me.\n\nSo that is two. I take no pleasure in the counting, but the Major keeps the tally on a blackboard and I confess I look at it.\n\nYour parcel came. The socks are perfect and Pip has eaten most of the cake.",
                    closing = "All my love,\nNed" },
                new CareerLetter { picture = "letter_03", greeting = "My dear Meg,", dateline = "Sainte-Aurélie, 11th October 1917",
                    body = "A different sort of day’s work. The gunners wanted photographs of a battery at Les Ormes, and since the two-seaters were all away I was sent with a camera bolted under the seat. One must fly dead level over the place, low and slowly, while every gun the enemy owns has a turn at one. Six plates. I have never counted to six so slowly in my life.\n\nArchie makes a noise like a great dog coughing. One flies through the black puffs afterwards and smells them.\n\nThe plates were sharp, the Major says, and our guns shot the battery up before dark. I enclose a print of one. It is the first thing I have done out here that I could see the use of.",
                    closing = "Ever yours,\nNed" },
                new CareerLetter { picture = "letter_04", greeting = "Dearest Meg,", dateline = "Sainte-Aurélie, 24th October 1917",
                    body = "Rain, and more rain; the field is a pudding. Pip and I sit in the mess tent with the gramophone and one hurricane lamp, and I write to you while he tells me I am doing it wrong.\n\nThey sent me up between squalls after a triplane that has been troubling the Corps machines. The Major’s advice was short: “Do not turn with him.” A triplane can turn inside its own shadow. So I did not turn. I dived and climbed and dived again, like a man working a pump, until he made his one mistake.\n\nThree. Pip says that at five they must call me an ace, and that he means to be insufferable on my behalf.\n\nI miss you most on wet evenings.",
                    closing = "Your Ned" },
                new CareerLetter { picture = "letter_05", greeting = "My dear Meg,", dateline = "Sainte-Aurélie, 9th December 1917",
                    body = "Snow. The whole front has gone white and quiet, and from the air the trenches look as if someone had drawn them on a sheet with a soft pencil. I was sent to photograph the new works at the Vaux crossroads, with snow falling and not half a mile to be seen in any direction. One of theirs came nosing after me. I got my plates and came home.\n\nI enclose a photograph of Pip, taken this morning outside our tent. He has built a snowman of the Major, with a real pipe. The Major has seen it and has said nothing, which Pip finds more alarming than a wigging.\n\nKeep warm, my darling. I think of your cold hands.",
                    closing = "Ned" },
                new CareerLetter { picture = "letter_06", greeting = "Meg,", dateline = "Sainte-Aurélie, 19th December 1917",
                    body = "Pip is dead.\n\nHe went down on Thursday, over Vaux, on an ordinary patrol. Nobody saw it properly. We have made him a cross out of a propeller, as is done here. I have written to his mother. It was the hardest page I have ever filled, and I told her that he laughed at everything, because it was true.\n\nToday they gave me four bombs and sent me to the ammunition dump at Vaux-le-Petit. I went in low and I did not miss. It went up like the end of the world, and I felt nothing at all, and that frightened me more than the guns did.\n\nWrite to me. Write about anything. Tell me about the ward, and the garden, and the rain on the Stour.",
                    closing = "Ned" },
                new CareerLetter { picture = "letter_07", greeting = "Dearest Meg,", dateline = "Sainte-Aurélie, 8th January 1918",
                    body = "Thank you for your letter. I have read it until it is soft at the folds.\n\nA cold, still week, with mist lying in the hollows every morning, so that the mechanics swing the propellers by feel. There were two brothers opposite us, the Lenz boys, who always flew as a pair: the elder dived, the younger turned. This morning they came for me together, and I had to fight them one at a time and both at once. I do not quite know how I am here.\n\nBoth are down, and one at least is alive. I am glad. I find I am tired of there being one fewer of anybody.\n\nThe Major says we are to move, somewhere quieter. I should like to believe in quieter.",
                    closing = "Your own\nNed" },
                new CareerLetter { picture = "letter_08", greeting = "My dear Meg,", dateline = "La Chaume, 30th January 1918",
                    body = "We have come south, lent to the French, to the far end of the line where it climbs into the Vosges. Imagine the Purbecks grown up to three thousand feet, covered in black firs and deep in snow, with a castle on a crag. The valley is so narrow that one takes off towards a mountain and lands away from one.\n\n“A quiet sector,” they said. It was quiet until we arrived. Today I bombed a supply depot at a sawmill up the valley. The guns on those slopes fire down at one as well as up, which I call unsporting.\n\nBut the air here is clean, and at evening the snow goes the colour of the inside of a shell. You would love it. One day I shall show you, from the ground.",
                    closing = "Ever your\nNed" },
                new CareerLetter { picture = "letter_09", greeting = "Dearest Meg,", dateline = "La Chaume, 17th February 1918",
                    body = "A new trade this week: shepherd. Two D.H.4s, great solemn two-seaters, were sent to bomb the rail yard at Thannweiler, and I was sent to see them there and back. It is the oddest thing. One cannot go haring after the Hun; one must stay with the flock and let him come, and then be in his way.\n\nBoth came home. Their crews walked over afterwards to shake hands, very formal, like men thanking a policeman. I enclose them: the tall one is called Greaves and grows roses in Kent.\n\nI find I liked it better than anything I have done out here. Nobody had to be shot down for it to count. Only brought back.",
                    bodyIfLoss = "A new trade this week: shepherd. Two D.H.4s, great solemn two-seaters, were sent to bomb the rail yard at Thannweiler, and I was sent to see them there and back. It is the oddest thing. One cannot go haring after the Hun; one must stay with the flock and let him come, and then be in his way.\n\nOne came home. I was not in the way soon enough for the other, and I shall see it going down for a long time. The crew that landed walked over afterwards to shake hands, very formal, like men thanking a policeman. I enclose them: the tall one is called Greaves and grows roses in Kent.\n\nIt is a harder trade than shooting. Nothing counts but who is brought back.",
                    closing = "My love always,\nNed" },
                new CareerLetter { picture = "letter_10", greeting = "My dear Meg,", dateline = "La Chaume, 21st April 1918",
                    body = "The snow has gone and the storms have come instead. The German staff have moved into the castle above Thannweiler, and Army wanted it photographed today of all days, with thunder walking up and down the valley.\n\nI have learned a new rule. One may fly under a thundercloud, and round it, but never into it: there is a lift inside that would pull the wings off a machine. So I went in beneath, with the lightning showing me the castle like a magnesium flare, and took my six plates, and came out the far side wetter than I have ever been.\n\nWe are the Royal Air Force now, they tell us. Nobody has yet told the mess sergeant.\n\nFifty-three days to my leave. I am counting.",
                    closing = "Ned" },
                new CareerLetter { picture = "letter_11", greeting = "Dearest Meg,", dateline = "La Chaume, 6th May 1918",
                    body = "You must address me as Captain, at any rate on envelopes. They have given me a flight: three boys, the eldest twenty, who look at me as I must once have looked at the Major. I enclose us all. I am the old one.\n\nToday I led for the first time: three D.H.4s to the German aerodrome up the valley and home again. Their best man came up to stop us, a fellow called Rauh in one of the new Fokkers. He did not stop us.\n\nI used to count my victories. Now I count who lands. Three bombers out and three back; that is the only tally I shall keep. Pip would say I have grown dull. I think he would be pleased, all the same.",
                    bodyIfLoss = "You must address me as Captain, at any rate on envelopes. They have given me a flight: three boys, the eldest twenty, who look at me as I must once have looked at the Major. I enclose us all. I am the old one.\n\nToday I led for the first time: three D.H.4s to the German aerodrome up the valley and home again. Their best man came up to stop us, a fellow called Rauh in one of the new Fokkers. He did not stop us, but not all of us came back.\n\nI used to count my victories. Now I count who lands, and today the count was short. Pip would say I have grown dull. I think he would understand, all the same.",
                    closing = "Your Ned" },
                new CareerLetter { picture = "letter_raid", greeting = "Meg, my darling,", dateline = "La Chaume, 12th May 1918",
                    body = "This morning they came to us instead of our going to them. I was shaving. Then the telephone from the balloon line, the klaxon, and all of us running for the machines with our boots unlaced: three of their big two-seaters coming down the valley to bomb the aerodrome, and scouts over them.\n\nI have never seen so many aeroplanes in one piece of sky. Mine and my two boys’, theirs above and theirs below, everybody turning and nobody able to watch more than one of the others. A two-seater has a man in the back with a gun of his own, and one learns quickly to come at it from underneath, where he cannot see.\n\nWe stopped them, Meg. The hangars are standing, and both my boys landed after me, very loud and very pleased with themselves. I enclose what is left of one of the visitors, which came down in a farmer’s hay. The farmer has sent in a bill.\n\nThirty-two days to my leave. I have stopped pretending not to count.",
                    bodyIfLoss = "This morning they came to us instead of our going to them. I was shaving. Then the telephone from the balloon line, the klaxon, and all of us running for the machines with our boots unlaced: three of their big two-seaters coming down the valley to bomb the aerodrome, and scouts over them.\n\nI have never seen so many aeroplanes in one piece of sky. Mine and my two boys’, theirs above and theirs below, everybody turning and nobody able to watch more than one of the others. A two-seater has a man in the back with a gun of his own, and one learns quickly to come at it from underneath, where he cannot see.\n\nWe stopped them, Meg. The hangars are standing. But not all of my flight landed after me, and there is an empty chair in the mess tonight. I have written to his mother. It does not get easier, and I do not think it ought to.\n\nThirty-two days to my leave. I have stopped pretending not to count.",
                    closing = "Your Ned" },
                new CareerLetter { picture = "letter_12", greeting = "My dear Meg,", dateline = "La Chaume, 19th May 1918",
                    body = "It is over, or my part of it is.\n\nThere was one of theirs whom everybody knew: von Adlerhorst, in a black machine, sixty-one victories, who flew only at the very end of the day with the sun behind him. This evening he and his wing man came up the valley at last light, and the Major looked round the mess and then at me.\n\nI shall not describe it. It lasted a long while and I was frightened for all of it. At the end his machine was on the hillside and mine was not, and I flew home down the valley with the first stars out and put her down quite gently. I did not bounce her.\n\nThe Major has signed my leave. I am coming home, Meg. Put the kettle on.",
                    closing = "Ned" },
                new CareerLetter { picture = "letter_13", greeting = "My dearest wife,", dateline = "Wimborne, 15th June 1918",
                    body = "I write that word for the first time, from the next room, because you are asleep and I cannot keep still.\n\nYou asked me yesterday, under the yew, what I should remember. Not the fighting. I shall remember Pip’s snowman, and the smell of dope and cut grass at evening, and two solemn men in leather coats shaking my hand. I shall remember that every time, whatever else had happened, I brought the machine home and put her down on her own field. It seemed the least one could do. It turns out to have been everything.\n\nThey want me at a flying school in Wiltshire, to teach boys to land. I think I should be good at that.\n\nCome and wake up. It is a fine morning, and there is nothing in the sky but larks.",
                    closing = "Your husband,\nNed" },
            };
        }
    }
}
