using System;

namespace RescueSmoke
{
    /// <summary>
    /// Plume shape, fade-out and colour as read from the part's MODULE node. SmokeVolume.Init
    /// sanitizes every value, so these are the defaults it documents.
    /// </summary>
    [Serializable]
    public class RescueSmokeConfig
    {
        [Persistent] public float topWidth = 9f;
        [Persistent] public float bottomWidth = 0.35f;
        [Persistent] public float height = 30f;
        [Persistent] public float fadeOut = 15f;
        [Persistent] public float windLeanDegMax = 45f;

        // Smoke colour channels, 0..1.
        [Persistent] public float r = 1f;
        [Persistent] public float g = 0.35f;
        [Persistent] public float b = 0f;

        /// <summary>
        /// Ray-march steps before the quality caps for many active plumes.
        /// </summary>
        [Persistent] public int steps = 48;
    }
}
