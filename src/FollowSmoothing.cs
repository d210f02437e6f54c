using UnityEngine;

namespace RescueSmoke
{
    public static class FollowSmoothing
    {
        /// <summary>
        /// Share of the remaining distance to close this frame for an exponential ease with the
        /// given time constant, independent of the frame rate.
        /// </summary>
        public static float BlendFactor(float deltaTime, float timeConstant)
        {
            return 1f - Mathf.Exp(-deltaTime / timeConstant);
        }
    }
}
