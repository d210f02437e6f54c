using System.Collections.Generic;
using UnityEngine;

namespace RescueSmoke
{
    /// <summary>
    /// Flight-scene addon that keeps the active plumes: SmokeVolume reads its Count to cap
    /// quality, and past MaxPlumes the oldest plume is evicted.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RescueSmokeAddon : MonoBehaviour
    {
        /// <summary>
        /// ResolveQuality's lowest tier already holds at this count.
        /// </summary>
        public const int MaxPlumes = 8;

        private readonly List<SmokeVolume> _plumes = new List<SmokeVolume>();

        public static RescueSmokeAddon Instance { get; private set; }

        /// <summary>
        /// Plumes active now; destroyed ones drop out through Unity's null check.
        /// </summary>
        public int Count
        {
            get
            {
                _plumes.RemoveAll(p => p == null);
                return _plumes.Count;
            }
        }

        public void Add(SmokeVolume smoke)
        {
            _plumes.Add(smoke);
            while (Count > MaxPlumes)
            {
                SmokeVolume oldest = _plumes[0];
                _plumes.RemoveAt(0);
                // Only an evicted plume tells its owner when it is destroyed.
                oldest.MarkEvicted();
                Destroy(oldest.gameObject);
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
