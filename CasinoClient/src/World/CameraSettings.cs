/*
 * Holds the camera mode for the session, reading it from PlayerPrefs on first access and writing
 * it back, then raising Changed, only when a different value is set; CameraRig listens to Changed
 * to show or hide the body.
 */
using System;
using UnityEngine;

namespace Casino.Client.World
{
    /// <summary>
    /// How the camera follows the local player; shared by every scene and saved on the machine.
    /// </summary>
    public static class CameraSettings
    {
        public const string PrefKey = "Casino.CameraMode";

        /// <summary>
        /// Null until first read, so PlayerPrefs is consulted only once.
        /// </summary>
        private static CameraMode? mode;

        public static event Action<CameraMode> Changed;

        public static CameraMode Mode
        {
            get
            {
                if (mode == null)
                {
                    int stored = PlayerPrefs.GetInt(PrefKey, (int)CameraMode.ThirdPerson);
                    // A missing or unknown stored number reads as ThirdPerson.
                    mode = Enum.IsDefined(typeof(CameraMode), stored)
                        ? (CameraMode)stored
                        : CameraMode.ThirdPerson;
                }

                return mode.Value;
            }
            set
            {
                // Setting the same mode neither saves nor raises Changed.
                if (Mode == value)
                {
                    return;
                }

                mode = value;
                PlayerPrefs.SetInt(PrefKey, (int)value);
                PlayerPrefs.Save();
                Changed?.Invoke(value);
            }
        }

        public static void Toggle() =>
            Mode = Mode == CameraMode.FirstPerson ? CameraMode.ThirdPerson : CameraMode.FirstPerson;
    }
}
