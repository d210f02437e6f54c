using UnityEngine;

namespace RescueSmoke
{
    /// <summary>
    /// Part module that lights a smoke plume at the part's foot and puts it out again.
    /// </summary>
    public class ModuleRescueSmoke : PartModule
    {
        /// <summary>
        /// Distance from the part back along its up axis to the plume base.
        /// </summary>
        [KSPField]
        public float footOffset = 0.9f;

        private readonly RescueSmokeConfig _config = new RescueSmokeConfig();
        private SmokeVolume _smoke;

        public override void OnLoad(ConfigNode node)
        {
            // The plume's shape and colour sit directly in the MODULE node.
            ConfigNode.LoadObjectFromConfig(_config, node);
        }

        [KSPEvent(guiName = "Light smoke", guiActive = true)]
        public void LightSmoke()
        {
            // One plume at a time.
            if (_smoke != null)
            {
                return;
            }

            GameObject go = new GameObject("RescueSmoke");
            _smoke = go.AddComponent<SmokeVolume>();
            _smoke.Owner = this;
            // Handed to the addon first so that Init counts this plume too.
            if (RescueSmokeAddon.Instance != null)
            {
                RescueSmokeAddon.Instance.Add(_smoke);
            }
            Transform partTransform = part.transform;
            _smoke.Init(partTransform.position - partTransform.up * footOffset, _config, partTransform, footOffset);
        }

        [KSPEvent(guiName = "Put out smoke", guiActive = true)]
        public void PutOutSmoke()
        {
            if (_smoke != null)
            {
                _smoke.BeginShutdown();
                _smoke = null;
            }
        }

        public void OnSmokeEvicted(SmokeVolume smoke)
        {
            if (_smoke == smoke)
            {
                _smoke = null;
            }
        }

        // The part's destruction puts the smoke out.
        private void OnDestroy()
        {
            PutOutSmoke();
        }
    }
}
