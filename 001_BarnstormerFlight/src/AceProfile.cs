/*
 * Holds a named enemy pilot's identity, aircraft id and the numbers for its skill and temperament,
 * and builds each known pilot from them. AceProfile's public fields carry defaults, and
 * AceLibrary's factories start from those defaults and override only the fields they name in an
 * object initializer, so any field a factory leaves out keeps its default value. Every factory
 * call returns a new instance, so a caller can change one profile without touching another. ById
 * turns an id string into a profile by calling the matching factory.
 */
using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// A named enemy ace: who they are, the aircraft they fly, and how they fight.
    /// </summary>
    [Serializable]
    public class AceProfile
    {
        /// <summary>
        /// Each default here is Brandt's value, because Brandt() returns a bare new AceProfile. A
        /// factory that leaves a field out inherits Brandt's number for it.
        /// </summary>
        public string id = "brandt";
        public string rank = "Leutnant";
        public string name = "Emil Brandt";
        public string unit = "Jasta 93";
        public string aircraftId = "albatros";
        public int victories = 9;
        public string tagline = "Fast in the dive. Clumsy in the turn.";
        /// <summary>
        /// Defaults to false. Only Kehl and Adlerhorst set it to true.
        /// </summary>
        public bool usesClouds;

        // Skill
        public float reactionTime = 0.45f;
        public float aimErrorDeg = 1.7f;
        public float fireConeDeg = 2.4f;
        public float maxFireRange = 230f;

        // Temperament
        public float burstHeatLimit = 0.9f;   // gun heat he will pull off at
        public float alphaUse = 0.78f;        // willingness to commit
        public float energyBias = 0.7f;       // dive & turn > climb when aggressive
        public float overspeedCare = 0.98f;   // the Albatros pulls its wings off
        public float evadeAlertness = 0.6f;   // spots being followed
        /// <summary>
        /// Most factories do not set this, so they keep 0.3. Rauh sets it to 0.10 and Autopilot
        /// sets it to 0.0.
        /// </summary>
        public float roughAir = 0.3f;
        public float jamClearDelay = 1.4f;
        /// <summary>
        /// Autopilot does not set this, so it keeps 1.35.
        /// </summary>
        public float groundMargin = 1.35f;

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every field is a value type or an immutable
        /// string, so the copy shares nothing that can change under the original.
        /// </summary>
        public AceProfile Clone()
        {
            return (AceProfile)MemberwiseClone();
        }
    }

    /// <summary>
    /// The roll of Jasta 93. Also presents the player with a named foe rather
    /// than an anonymous cube.
    /// </summary>
    public static class AceLibrary
    {
        /// <summary>
        /// Seven ids, each matched by a case in ById or by its fallback to Brandt. ById also
        /// accepts "novice", which is not listed here. The "auto" profile is reached only through
        /// Autopilot().
        /// </summary>
        public static readonly string[] Ids =
            { "brandt", "kehl", "wolff", "lenz_f", "lenz_g", "rauh", "adlerhorst" };

        // ---------------------------------------------------------------

        public static AceProfile Brandt()
        {
            // Brandt's numbers are just the field defaults.
            return new AceProfile();
        }

        public static AceProfile Wolff()
        {
            return new AceProfile
            {
                id = "wolff", rank = "Oberleutnant", name = "Kaspar Wolff",
                aircraftId = "dr1", victories = 27,
                tagline = "Do not turn with him.",
                reactionTime = 0.30f, aimErrorDeg = 1.2f, fireConeDeg = 1.8f,
                maxFireRange = 190f,
                burstHeatLimit = 0.78f, alphaUse = 0.88f, energyBias = 0.10f,
                overspeedCare = 0.90f, evadeAlertness = 0.85f, jamClearDelay = 0.8f,
                groundMargin = 1.3f
            };
        }

        public static AceProfile Adlerhorst()
        {
            return new AceProfile
            {
                id = "adlerhorst", rank = "Rittmeister", name = "Konrad von Adlerhorst",
                aircraftId = "d7", victories = 61,
                tagline = "The best of them. The light is going.",
                reactionTime = 0.20f, aimErrorDeg = 0.7f, fireConeDeg = 1.4f,
                maxFireRange = 200f,
                burstHeatLimit = 0.66f, alphaUse = 0.94f, energyBias = 0.45f,
                overspeedCare = 0.90f, evadeAlertness = 1.00f, usesClouds = true,
                jamClearDelay = 0.4f, groundMargin = 1.25f
            };
        }

        public static AceProfile Kehl()
        {
            return new AceProfile
            {
                id = "kehl", rank = "Vizefeldwebel", name = "Otto Kehl",
                aircraftId = "albatros", victories = 5,
                tagline = "He hides in the grey. Wait for him to come down.",
                reactionTime = 0.50f, aimErrorDeg = 2.1f, fireConeDeg = 2.6f,
                maxFireRange = 210f,
                burstHeatLimit = 0.85f, alphaUse = 0.76f, energyBias = 0.55f,
                overspeedCare = 0.90f, evadeAlertness = 0.90f, usesClouds = true,
                jamClearDelay = 1.5f, groundMargin = 1.5f
            };
        }

        public static AceProfile LenzFranz()
        {
            return new AceProfile
            {
                id = "lenz_f", rank = "Leutnant", name = "Franz Lenz",
                aircraftId = "albatros", victories = 11,
                tagline = "Never one without the other.",
                reactionTime = 0.40f, aimErrorDeg = 1.5f, fireConeDeg = 2.2f,
                maxFireRange = 220f,
                burstHeatLimit = 0.85f, alphaUse = 0.78f, energyBias = 0.95f,
                overspeedCare = 0.93f, evadeAlertness = 0.6f,
                jamClearDelay = 1.2f, groundMargin = 1.4f
            };
        }

        public static AceProfile LenzGeorg()
        {
            return new AceProfile
            {
                id = "lenz_g", rank = "Leutnant", name = "Georg Lenz",
                aircraftId = "dr1", victories = 14,
                tagline = "Never one without the other.",
                reactionTime = 0.40f, aimErrorDeg = 1.7f, fireConeDeg = 2.2f,
                maxFireRange = 170f,
                burstHeatLimit = 0.65f, alphaUse = 0.84f, energyBias = 0.4f,
                overspeedCare = 0.90f, evadeAlertness = 0.95f,
                jamClearDelay = 0.9f, groundMargin = 1.35f
            };
        }

        public static AceProfile Rauh()
        {
            return new AceProfile
            {
                id = "rauh", rank = "Hauptmann", name = "Ernst Rauh",
                aircraftId = "d7", victories = 38,
                tagline = "He likes the weather. You will not.",
                reactionTime = 0.24f, aimErrorDeg = 0.8f, fireConeDeg = 1.6f,
                maxFireRange = 150f,
                burstHeatLimit = 0.80f, alphaUse = 0.90f, energyBias = 0.25f,
                overspeedCare = 0.90f, evadeAlertness = 0.7f, roughAir = 0.10f,
                jamClearDelay = 0.6f, groundMargin = 1.3f
            };
        }

        /// <summary>
        /// Rank and tagline are set to empty strings. Unit is not set, so it keeps "Jasta 93".
        /// </summary>
        public static AceProfile Novice()
        {
            return new AceProfile
            {
                id = "novice", rank = "", name = "A pilot of Jasta 93",
                aircraftId = "albatros", victories = 0, tagline = "",
                reactionTime = 0.65f, aimErrorDeg = 2.7f, fireConeDeg = 3.0f,
                maxFireRange = 200f,
                burstHeatLimit = 0.90f, alphaUse = 0.70f, energyBias = 0.5f,
                overspeedCare = 0.98f, evadeAlertness = 0.45f, jamClearDelay = 2.0f,
                groundMargin = 1.5f
            };
        }

        public static AceProfile ById(string id)
        {
            // A switch on a string sends null to the default branch. Any unknown id, including
            // null and "auto", therefore yields Brandt rather than throwing.
            switch (id)
            {
                case "novice": return Novice();
                case "kehl": return Kehl();
                case "wolff": return Wolff();
                case "lenz_f": return LenzFranz();
                case "lenz_g": return LenzGeorg();
                case "rauh": return Rauh();
                case "adlerhorst": return Adlerhorst();
                default: return Brandt();
            }
        }

        /// <summary>
        /// The autopilot reuses the brain with a cautious set of numbers.
        /// </summary>
        public static AceProfile Autopilot()
        {
            // Unit and tagline are emptied, and roughAir is set to 0.0. Fields it leaves out, such
            // as usesClouds (false) and groundMargin (1.35), keep their defaults.
            return new AceProfile
            {
                id = "auto", rank = "Captain", name = "Autopilot", unit = "",
                aircraftId = "camel", victories = 0, tagline = "",
                reactionTime = 0.30f, aimErrorDeg = 0.9f, fireConeDeg = 1.8f,
                maxFireRange = 190f,
                burstHeatLimit = 0.75f, alphaUse = 0.85f, energyBias = 0.30f,
                overspeedCare = 0.90f, evadeAlertness = 0.85f, roughAir = 0.0f,
                jamClearDelay = 0.8f
            };
        }
    }
}
