using System;
using UnityEngine;

namespace RescueSmoke
{
    /// <summary>
    /// Volumetric smoke for one module. The cube mesh is scaled to cover the rising
    /// plume; the shader marches the actual plume box defined by the base position
    /// and the (wind-tilted) up axis.
    /// </summary>
    public class SmokeVolume : MonoBehaviour
    {
        /// <summary>
        /// Intensity ramps from 0 to 1 over this time through a smoothstep; at 0.75 s it is 0.5.
        /// </summary>
        private const float FadeInSeconds = 1.5f;

        // The smoke bursts: it expands its radius from zero at ignition
        // toward full size over ~2.5 s instead of appearing at full size.
        private const float GrowSeconds = 2.5f;

        // Damped chase keeping the plume base on the part we burned. Jumps larger
        // than the max follow error snap the base immediately.
        private const float FollowTimeConstant = 0.12f;
        /// <summary>
        /// Compared squared against the anchor error, so any error above 1.5 m (2.25 m²) snaps
        /// instead of easing.
        /// </summary>
        private const float MaxFollowErrorMeters = 1.5f;

        // Wind is sampled every 0.5 seconds and eased between samples.
        private const float WindSampleSeconds = 0.5f;
        /// <summary>
        /// Passed to FollowSmoothing.BlendFactor as the time constant for easing toward each new
        /// wind sample.
        /// </summary>
        private const float WindSmoothSeconds = 1.5f;
        /// <summary>
        /// Rate in 1 - exp(-dt * rate) for slerping the lean axis; at 60 fps about 1.3% of the
        /// remaining angle closes per frame.
        /// </summary>
        private const float LeanSmoothRate = 0.8f;
        private const float DefaultWindLeanDegMax = 45f;
        /// <summary>
        /// Upper bound for both the configured and the runtime lean; 90° lays the plume axis flat.
        /// </summary>
        private const float MaxWindLeanDeg = 90f;

        /// <summary>
        /// Also the fallback shutdown length; fade-out is always clamped to 3..60 s.
        /// </summary>
        private const float DefaultFadeOutSeconds = 15f;
        private const float DefaultDensity = 0.65f;

        // Density controls over the first ~3 m of depth; near geometry is faded separately.
        private const float SoftDistance = 3f;
        /// <summary>
        /// Replaced by 2.2 m while the camera is more than halfway into the inside blend.
        /// </summary>
        private const float NearFadeMeters = 1.5f;

        // Noise scale 0.22 gives ~4.5 m wavelength at base octave; curl warp is light
        // (1.5 m) to keep the lateral billow profile unchanged while threading tendrils.
        private const float NoiseScale = 0.22f;
        private const float WarpMeters = 1.5f;

        // Turbulent flow: noise-space scroll magnitude at full FlowSpeed (0..1). Combined
        // with curl warp this gives lateral motion on top of the global rise.
        private const float FlowSpeed = 0.75f;

        // Directional self-shadow strength, daylight-modulated in the shader.
        private const float SelfShadow = 0.3f;

        // Optically-thick plume interior is a deeper (darker) version of the base
        // smoke color while the rim stays near the base palette with only a mild
        // whitening.
        private const float DeepColorScale = 0.82f;
        private const float RimColorWhiten = 0.35f;

        // Shader property names.
        private const string TintColorProperty = "_TintColor";
        /// <summary>
        /// _Color and _TintColor serve only the fallback material and are checked with HasProperty
        /// first; the rest target the volume shader and are set unconditionally.
        /// </summary>
        private const string ColorProperty = "_Color";
        private const string BaseColorProperty = "_BaseColor";
        private const string DeepColorProperty = "_DeepColor";
        private const string RimColorProperty = "_RimColor";
        private const string AmbientColorProperty = "_AmbientColor";
        private const string DensityProperty = "_Density";
        private const string BasePosProperty = "_BasePos";
        private const string UpProperty = "_Up";
        private const string BoxSizeProperty = "_BoxSize";
        private const string CenterProperty = "_Center";
        private const string StepsProperty = "_Steps";
        private const string OctavesProperty = "_Octaves";
        private const string NoiseScaleProperty = "_NoiseScale";
        private const string WarpMetersProperty = "_WarpMeters";
        private const string FlowSpeedProperty = "_FlowSpeed";
        private const string SoftProperty = "_Soft";
        private const string NearFadeProperty = "_NearFade";
        private const string InsideFadeProperty = "_InsideFade";
        private const string AgeProperty = "_Age";
        private const string AgeSecProperty = "_AgeSec";
        private const string SeedProperty = "_Seed";
        private const string LeanProperty = "_Lean";
        private const string WindOffsetProperty = "_WindOffset";
        private const string BottomRadiusProperty = "_BottomRadius";
        private const string TopRadiusProperty = "_TopRadius";
        private const string GrowProperty = "_Grow";
        private const string SunDirProperty = "_SunDir";
        private const string SunColorProperty = "_SunColor";
        private const string SunIntensityProperty = "_SunIntensity";
        private const string AmbientProperty = "_Ambient";
        private const string DaylightProperty = "_Daylight";
        private const string SelfShadowProperty = "_SelfShadow";
        private const string DepthAvailableProperty = "_DepthAvailable";
        private const string JitterProperty = "_Jitter";

        /// <summary>
        /// 1 mm squared. Used for the "already at the anchor" test and the zero wind-direction
        /// test.
        /// </summary>
        private const float AnchorEpsilonSqr = 1e-06f;
        private const float CoverMargin = 2f;

        /// <summary>
        /// Cached fallback shader shared by all volumes; the bundled shader is cached in
        /// SmokeShaderLoader.
        /// </summary>
        private static Shader _shader;

        private MeshRenderer _renderer;
        /// <summary>
        /// Per-instance material, destroyed in OnDestroy and reused across repeated Init calls.
        /// </summary>
        private Material _material;
        private Color _baseColor = Color.white;
        private float _age;
        private bool _initialized;
        /// <summary>
        /// Selects volume properties or the fallback alpha tint on every material update.
        /// </summary>
        private bool _isVolumeMaterial;

        private Vector3 _basePos;
        private Vector3 _center;
        private Vector3 _boxSize;
        private Vector3 _up = Vector3.up;
        private float _height = 30f;
        private float _bottomRadius = 0.175f;   // half of bottom cone diameter
        private float _topRadius = 4.5f;        // half of top cone diameter
        /// <summary>
        /// Next Time.time to re-read difficulty params; 0 makes the first Update read them at once.
        /// </summary>
        private float _paramRefreshAt;

        // Growth from a point (0..1 progress) and wind-driven cone tilt.
        private float _grow;
        private float _windLeanDegMax = DefaultWindLeanDegMax;
        private Vector3 _leanAxis = Vector3.up;   // smoothed tilted axis
        private Vector3 _leanTarget = Vector3.zero; // sampled wind (world)
        private Vector3 _leanWorld = Vector3.zero;  // sample smoothed over time
        private float _windSpread = 0f;             // 0 calm .. 1 strong wind
        private float _topWidth = 9f;               // cone top width
        private bool _windInitialized;
        private bool _windLogged;
        private float _nextWindSampleTime;

        // Fade-in and faded shutdown when the burn stops.
        private float _shutdownElapsed;
        private float _shutdownDuration = DefaultFadeOutSeconds;
        private bool _shuttingDown;

        // Follow the burned part while its transform moves.
        private Transform _follow;
        /// <summary>
        /// Distance from the follow transform back along its up axis to the plume base.
        /// </summary>
        private float _footOffset;
        private bool _following;

        // Ray-march quality and shading parameters.
        private int _steps = 48;
        private int _octaves = 5;
        private float _density = DefaultDensity;
        private float _soft = SoftDistance;
        private float _nearFade = NearFadeMeters;
        private bool _depthAvailable = true;
        private bool _boxDirty = true;
        /// <summary>
        /// -1 guarantees the first UpdateBox sees a change and rewrites the transform.
        /// </summary>
        private float _coverRadius = -1f;

        // Inside-cloud fade: 0 outside the cone, 1 well inside.
        private float _insideBlend;
        /// <summary>
        /// Random per plume so overlapping plumes do not share the same noise.
        /// </summary>
        private float _seed;

        /// <summary>
        /// Growth progress, not elapsed time; 0 before Init.
        /// </summary>
        public float Age01
        {
            get
            {
                if (!_initialized)
                {
                    return 0f;
                }
                // 0..1 growth progress; shader treats 0 as young/billowing.
                return Mathf.Clamp01(_grow);
            }
        }

        public Vector3 BoxSize
        {
            get { return _boxSize; }
        }

        public bool IsFollowing
        {
            get { return _following; }
        }

        /// <summary>
        /// Notified only when MarkEvicted was called before destruction.
        /// </summary>
        public ModuleRescueSmoke Owner { get; set; }

        // Set when the owner evicts this volume; only evicted volumes notify the
        // owner when they are destroyed.
        private bool _evicted;

        public void MarkEvicted()
        {
            _evicted = true;
        }

        /// <summary>
        /// Static plume: no follow target and a foot offset of 0.
        /// </summary>
        public void Init(Vector3 worldPos, RescueSmokeConfig cfg)
        {
            Init(worldPos, cfg, null, 0f);
        }

        /// <summary>
        /// Can run again on the same component: it resets age, growth, fade-out, wind and follow
        /// state, and reuses an existing material.
        /// </summary>
        public void Init(Vector3 worldPos, RescueSmokeConfig cfg, Transform follow, float footOffset)
        {
            RescueSmokeConfig config = cfg ?? new RescueSmokeConfig();
            // Sanitize rejects zero, negative, NaN and infinity before clamping; topWidth 0
            // becomes 9 m, 100 becomes 40 m.
            float topWidth = Mathf.Clamp(Sanitize(config.topWidth, 9f), 0.5f, 40f);
            // Bottom width is capped at top width, so the cone only widens upward.
            float bottomWidth = Mathf.Clamp(Sanitize(config.bottomWidth, 0.35f), 0.2f, topWidth);
            float height = Mathf.Clamp(Sanitize(config.height, 30f), 4f, 120f);
            float fadeOutSeconds = Mathf.Clamp(Sanitize(config.fadeOut, DefaultFadeOutSeconds), 3f, 60f);
            // SanitizeScale keeps zero, so a configured 0° lean disables tilt.
            float windLeanDegMax = Mathf.Clamp(SanitizeScale(config.windLeanDegMax, DefaultWindLeanDegMax), 0f, MaxWindLeanDeg);

            // Non-finite channels fall back, others clamp to 0..1; defaults give (1, 0.35, 0).
            _baseColor = new Color(
                SanitizeColor(config.r, 1f),
                SanitizeColor(config.g, 0.35f),
                SanitizeColor(config.b, 0f),
                1f);

            _age = 0f;
            _grow = 0f;
            _shuttingDown = false;
            _shutdownElapsed = 0f;
            _shutdownDuration = fadeOutSeconds;
            _initialized = true;
            _basePos = worldPos;
            // Up comes from the main body at the spawn point, not from the part's orientation.
            _up = ResolveUp(worldPos);
            _leanAxis = _up;
            _height = height;
            // Cone lower diameter = configured bottomWidth.
            _bottomRadius = bottomWidth * 0.5f;
            _topRadius = topWidth * 0.5f;            // cone top diameter
            _topWidth = topWidth;
            _windLeanDegMax = windLeanDegMax;

            // Top 9 m gives a 17.5 m box side.
            float side = topWidth * 1.5f + 4f;        // box wider than the cone's top
            _boxSize = new Vector3(side, height, side);
            // Box center is offset up by half its height along the axis so the
            // plume base sits exactly on _basePos.
            _center = _basePos + _leanAxis * (height * 0.5f);

            // Follow target keeping the base on the burned part.
            _follow = follow;
            // Zero is kept; only negative or non-finite values become 0.9 m.
            _footOffset = SanitizeScale(footOffset, 0.9f);
            _following = _follow != null;
            _insideBlend = 0f;
            _boxDirty = true;
            _coverRadius = -1f;
            _seed = UnityEngine.Random.Range(0f, 1000f);
            _leanTarget = Vector3.zero;
            _leanWorld = Vector3.zero;
            _windInitialized = false;
            _windLogged = false;
            _nextWindSampleTime = 0f;

            // Quality depends on how many plumes are active at Init and is not revisited later.
            ResolveQuality(config.steps, out _steps, out _octaves);
            _density = DefaultDensity;
            _soft = SoftDistance;
            _nearFade = NearFadeMeters;

            // World volume covering the box.
            float coverRadius = Mathf.Max(height * 0.5f, side * 0.5f) + CoverMargin;

            transform.position = _center;
            transform.rotation = Quaternion.FromToRotation(Vector3.up, _leanAxis);
            transform.localScale = new Vector3(coverRadius * 2f, coverRadius * 2f, coverRadius * 2f);

            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null)
            {
                filter = gameObject.AddComponent<MeshFilter>();
            }
            // One mesh is shared by every plume.
            filter.sharedMesh = SmokeMesh.Get();

            _renderer = GetComponent<MeshRenderer>();
            if (_renderer == null)
            {
                _renderer = gameObject.AddComponent<MeshRenderer>();
            }
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;

            // Only the first Init creates a material; later Init calls keep the shader path
            // already chosen.
            if (_material == null)
            {
                Shader volumeShader = SmokeShaderLoader.Load();
                if (volumeShader != null)
                {
                    _material = new Material(volumeShader);
                    _material.name = "RescueSmokeVolume";
                    _isVolumeMaterial = true;
                }
                else
                {
                    // Degraded path: the bundled shader is unavailable. Fall back to a
                    // built-in particle shader and keep the intensity-scaled alpha
                    // behaviour so the effect is not lost.
                    Shader fallback = ResolveShader();
                    if (fallback == null)
                    {
                        // Without a shader no material exists; Update still runs, and the material
                        // writes return early on null.
                        return;
                    }
                    _material = new Material(fallback);
                    _material.name = "RescueSmokeVolume";
                    _isVolumeMaterial = false;
                }
                _renderer.sharedMaterial = _material;
            }

            // Pushed now so the first rendered frame shows intensity 0 instead of the material
            // defaults.
            ApplyMaterialState(CurrentIntensity());
            Debug.Log("[RescueSmoke] anchor base=" + _basePos.ToString() + " up=" + _up.ToString());
        }

        /// <summary>
        /// Follow and wind must move the base and axis before UpdateBox recomputes the center, and
        /// the material is written last with the new values.
        /// </summary>
        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            _age += Time.deltaTime;

            RefreshDifficultyParams();

            UpdateFollow();
            UpdateWindLean();

            // At 60 fps this adds 1/150 per frame, reaching 1 after 2.5 s.
            _grow = Mathf.MoveTowards(_grow, 1f, Time.deltaTime / GrowSeconds);

            if (_shuttingDown)
            {
                _shutdownElapsed += Time.deltaTime;
                if (_shutdownElapsed >= _shutdownDuration)
                {
                    // Returning skips the last box and material update; Unity removes the object
                    // at frame end.
                    Destroy(gameObject);
                    return;
                }
            }

            UpdateBox();
            ApplyMaterialState(CurrentIntensity());
        }

        // Plumes pick up difficulty-profile parameters at runtime: height and max
        // wind lean are re-read twice a second.
        private void RefreshDifficultyParams()
        {
            if (Time.time < _paramRefreshAt)
            {
                return;
            }
            // Scheduled before the null check so a missing profile is retried only every 0.5 s.
            _paramRefreshAt = Time.time + 0.5f;

            RescueSmokeParams p = RescueSmokeParams.Current;
            if (p == null)
            {
                return;
            }

            // The runtime range of 10..60 m is narrower than Init's 4..120 m, so the first refresh
            // can override the configured height.
            float height = Mathf.Clamp(p.height, 10f, 60f);
            float windLeanDeg = Mathf.Clamp(p.windLeanDeg, 0f, MaxWindLeanDeg);
            if (float.IsNaN(height) || float.IsInfinity(height) ||
                float.IsNaN(windLeanDeg) || float.IsInfinity(windLeanDeg))
            {
                return;
            }

            // Takes effect in the next wind update; the axis then slerps toward the new cap.
            _windLeanDegMax = windLeanDeg;

            // Only height changes here; box width stays driven by wind spread.
            if (Mathf.Abs(height - _height) > 0.01f)
            {
                _height = height;
                _boxSize = new Vector3(_boxSize.x, _height, _boxSize.z);
                _boxDirty = true;
            }
        }

        // Chase the part base and track its up axis. The recenter is damped; if the
        // part jumps far the plume moves immediately so it never floats.
        private void UpdateFollow()
        {
            if (!_following)
            {
                return;
            }

            if (_follow == null)
            {
                // The burned part is gone; the plume stays where it was.
                _following = false;
                return;
            }

            // The base sits footOffset below the part along the part's own up axis.
            Vector3 anchor = _follow.position - _follow.up * _footOffset;

            float sqrError = (anchor - _basePos).sqrMagnitude;
            if (sqrError > (MaxFollowErrorMeters * MaxFollowErrorMeters))
            {
                // Also reached on the first follow frame if the Init position was far from the
                // anchor.
                _basePos = anchor;
                _up = ResolveUp(_basePos);
                _boxDirty = true;
                return;
            }

            if (sqrError <= AnchorEpsilonSqr)
            {
                // Already at the anchor: keep the current axis.
                return;
            }

            _basePos = Vector3.Lerp(_basePos, anchor, FollowSmoothing.BlendFactor(Time.deltaTime, FollowTimeConstant));
            _up = ResolveUp(_basePos);
            _boxDirty = true;
        }

        // Samples and smooths wind, then maps the tangential component onto a
        // bounded cone tilt axis.
        private void UpdateWindLean()
        {
            if (Time.time >= _nextWindSampleTime)
            {
                _nextWindSampleTime = Time.time + WindSampleSeconds;
                // Sampled at the plume base with universal time.
                _leanTarget = WindSampler.Sample(_basePos, Planetarium.GetUniversalTime());
                // The first sample is taken as is so the plume does not ease in from calm.
                if (!_windInitialized)
                {
                    _leanWorld = _leanTarget;
                    _windInitialized = true;
                }
            }

            // No tilt before the first sample.
            if (!_windInitialized)
            {
                return;
            }

            _leanWorld = Vector3.Lerp(_leanWorld, _leanTarget, FollowSmoothing.BlendFactor(Time.deltaTime, WindSmoothSeconds));

            // Tangential part only: radial wind changes speed, not direction.
            Vector3 tangential = _leanWorld - _up * Vector3.Dot(_leanWorld, _up);
            float windMagnitude = tangential.magnitude;

            // 0 at <= 6 m/s (gentle plumes keep their authored width), ramping to
            // full spread by 60 m/s.
            float rampedSpread = Mathf.Clamp01((windMagnitude - 6f) / 54f);
            // Threshold avoids resizing the box for tiny wind changes every frame.
            if (Mathf.Abs(rampedSpread - _windSpread) > 0.002f)
            {
                _windSpread = rampedSpread;
                UpdateDensityBoxWidth();
            }

            // 1.5 degrees of lean per m/s of tangential wind, capped at this
            // plume's max lean.
            float leanDegrees = Mathf.Clamp(windMagnitude * 1.5f, 0f, _windLeanDegMax);

            // Below 1 mm/s of tangential wind the direction is zero and the axis returns to up.
            Vector3 windDir = windMagnitude > 0.001f ? tangential / windMagnitude : Vector3.zero;
            float leanRadians = leanDegrees * Mathf.Deg2Rad;
            Vector3 target = windDir.sqrMagnitude > AnchorEpsilonSqr
                ? (_up * Mathf.Cos(leanRadians) + windDir * Mathf.Sin(leanRadians)).normalized
                : _up;

            Vector3 smoothed = Vector3.Slerp(_leanAxis, target, 1f - Mathf.Exp(-Time.deltaTime * LeanSmoothRate));
            // Snapping the last bit lets the axis settle exactly and stop marking the box dirty.
            if ((smoothed - target).sqrMagnitude <= 1e-10f)
            {
                smoothed = target;
            }

            if ((smoothed - _leanAxis).sqrMagnitude > 1e-12f)
            {
                _leanAxis = smoothed;
                _boxDirty = true;
            }

            // Logged once per Init.
            if (!_windLogged)
            {
                _windLogged = true;
                Debug.Log("[RescueSmoke] wind lean=" + leanDegrees.ToString("F1") + "° axis=" + _leanAxis.ToString() + " speed=" + windMagnitude.ToString("F2") + " m/s");
            }
        }

        // Widens the shader box as wind spreads the cone top.
        private void UpdateDensityBoxWidth()
        {
            // Same widened top radius as sent to _TopRadius; at full spread the top is 2.8 times
            // wider.
            float spreadTop = _topRadius * (1f + 1.8f * _windSpread);
            // Top radius 4.5 at spread 1 gives 12.6, so max(17.5, 31.2) = 31.2 m.
            float desired = Mathf.Max(_topWidth * 1.5f + 4f, spreadTop * 2f + 6f);
            if (Mathf.Abs(desired - _boxSize.x) > 0.05f)
            {
                _boxSize = new Vector3(desired, _boxSize.y, desired);
                _boxDirty = true;
            }
        }

        // Called when the part stops burning: keep updating until shutdown
        // elapses so the fade can finish before destroy.
        public void BeginShutdown()
        {
            // Repeat calls do not restart the fade.
            if (_shuttingDown)
            {
                return;
            }
            _shuttingDown = true;
            // Stop tracking the part; the plume rests where it is and fades out.
            _following = false;
            _shutdownElapsed = 0f;
            // Keeps the fade within 3..60 s even if Init never ran; the default is 15 s.
            _shutdownDuration = Mathf.Clamp(_shutdownDuration > 0f ? _shutdownDuration : DefaultFadeOutSeconds, 3f, 60f);
        }

        // Keeps the mesh volume (which must enclose the cone) and the shader box in
        // sync with the follow anchor and the wind-driven tilt axis.
        private void UpdateBox()
        {
            bool coneChanged = _boxDirty;
            if (coneChanged)
            {
                _center = _basePos + _leanAxis * (_height * 0.5f);
                _boxDirty = false;
            }

            // Without a flight camera the center stands in for the camera and adds nothing to the
            // cover radius.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            Vector3 camPos = cam != null ? cam.transform.position : _center;

            // Cover what the shader's cone march can touch, and the camera itself so
            // marching can begin while flying through the plume.
            float coverRadius = Mathf.Max(_height * 0.5f + CoverMargin, _boxSize.x * 0.5f + CoverMargin);
            coverRadius = Mathf.Max(coverRadius, Vector3.Distance(camPos, _center) + CoverMargin);
            // The radius tracks camera distance, so the 0.05 m threshold limits transform writes
            // as the camera moves.
            if (coneChanged || Mathf.Abs(coverRadius - _coverRadius) > 0.05f)
            {
                _coverRadius = coverRadius;
                transform.position = _center;
                transform.rotation = Quaternion.FromToRotation(Vector3.up, _leanAxis);
                transform.localScale = new Vector3(coverRadius * 2f, coverRadius * 2f, coverRadius * 2f);
            }

            // Near-camera fade: true while the camera is inside the plume's cone.
            if (cam != null)
            {
                Vector3 rel = camPos - _basePos;
                float along = Vector3.Dot(rel, _leanAxis);
                Vector3 perpVec = rel - _leanAxis * along;
                float conePad = _boxSize.x * 0.5f + 0.25f;
                // The square box half-width is used as a cylinder radius, with 0.25 m of padding
                // at both ends.
                bool insideCone = along >= -0.25f && along <= _height + 0.25f && perpVec.sqrMagnitude <= conePad * conePad;
                // The blend takes 0.5 s to go fully in or out.
                _insideBlend = Mathf.MoveTowards(_insideBlend, insideCone ? 1f : 0f, Time.deltaTime * 2f);
                // The shader is told whether the camera renders a depth texture.
                _depthAvailable = (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
            }
        }

        // Axis used for the vertical march and the cone tilt: the body up axis at
        // the anchor.
        private static Vector3 ResolveUp(Vector3 worldPos)
        {
            // Falls back to world up with no main body or a degenerate axis.
            CelestialBody body = FlightGlobals.currentMainBody;
            if (body != null)
            {
                Vector3d axis = FlightGlobals.getUpAxis(body, worldPos);
                if (axis.sqrMagnitude > 1e-8)
                {
                    return ((Vector3)axis).normalized;
                }
            }
            return Vector3.up;
        }

        private void OnDestroy()
        {
            if (_material != null)
            {
                // Materials created with new Material are not freed with the GameObject.
                Destroy(_material);
                _material = null;
            }

            // Only evicted volumes notify the owner.
            if (_evicted && Owner != null)
            {
                Owner.OnSmokeEvicted(this);
            }
        }

        private float CurrentIntensity()
        {
            float fadeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / FadeInSeconds));

            float shutdownFade = 1f;
            if (_shuttingDown)
            {
                // Guards against division by zero.
                float denom = Mathf.Max(_shutdownDuration, 0.001f);
                // A 15 s fade with 6 s elapsed gives 0.6.
                shutdownFade = 1f - Mathf.Clamp01(_shutdownElapsed / denom);
            }

            return fadeIn * shutdownFade;
        }

        private void ApplyMaterialState(float alpha)
        {
            if (_isVolumeMaterial)
            {
                ApplyVolumeProperties(alpha);
                return;
            }
            // Fallback keeps the particle alpha animation.
            ApplyAlpha(alpha);
        }

        // Pushes the authored look and the growth state to the shader.
        private void ApplyVolumeProperties(float alpha)
        {
            if (_material == null)
            {
                return;
            }

            Vector3 sunDir;
            Color sunColor;
            float sunIntensity;
            float ambient;
            Color ambientColor;
            float daylight;
            ResolveSun(out sunDir, out sunColor, out sunIntensity, out ambient, out ambientColor, out daylight);

            // Base color is unchanged. The interior stays the denser smoke, lightly
            // darkened; the rim is the same color with a slight whitening added.
            Color deepColor = _baseColor * DeepColorScale;
            Color rimColor = Color.Lerp(_baseColor, Color.white, RimColorWhiten);

            _material.SetColor(BaseColorProperty, _baseColor);
            _material.SetColor(DeepColorProperty, deepColor);
            _material.SetColor(RimColorProperty, rimColor);
            _material.SetColor(AmbientColorProperty, ambientColor);
            // Opacity follows the fade and drops a little with wind spread so the
            // widened footprint stays readable instead of filling.
            _material.SetFloat(DensityProperty, _density * Mathf.Clamp01(alpha)
                * (1f - 0.6f * _windSpread));
            _material.SetVector(BasePosProperty, new Vector4(_basePos.x, _basePos.y, _basePos.z, 0f));
            _material.SetVector(UpProperty, new Vector4(_leanAxis.x, _leanAxis.y, _leanAxis.z, 0f));
            _material.SetVector(BoxSizeProperty, new Vector4(_boxSize.x, _boxSize.y, _boxSize.z, 0f));
            _material.SetVector(CenterProperty, new Vector4(_center.x, _center.y, _center.z, 0f));
            _material.SetFloat(StepsProperty, _steps);
            _material.SetFloat(OctavesProperty, _octaves);
            _material.SetFloat(NoiseScaleProperty, NoiseScale);
            _material.SetFloat(WarpMetersProperty, WarpMeters);
            _material.SetFloat(FlowSpeedProperty, FlowSpeed);
            _material.SetFloat(SoftProperty, _soft);
            _material.SetFloat(NearFadeProperty, _insideBlend > 0.5f ? 2.2f : _nearFade);
            _material.SetFloat(InsideFadeProperty, _insideBlend);
            _material.SetFloat(AgeProperty, Age01);
            _material.SetFloat(AgeSecProperty, _age);
            _material.SetFloat(SeedProperty, _seed);

            _material.SetFloat(BottomRadiusProperty, _bottomRadius);
            _material.SetFloat(TopRadiusProperty, _topRadius * (1f + 1.8f * _windSpread));
            _material.SetFloat(GrowProperty, Mathf.Clamp01(_grow));
            // Tilt and drift are carried by _Up/_Center and _BasePos; the shader
            // Lean vector is unused and stays zero.
            _material.SetVector(LeanProperty, Vector4.zero);
            _material.SetVector(WindOffsetProperty, Vector4.zero);

            _material.SetVector(SunDirProperty, new Vector4(sunDir.x, sunDir.y, sunDir.z, 0f));
            _material.SetColor(SunColorProperty, sunColor);
            _material.SetFloat(SunIntensityProperty, sunIntensity);
            _material.SetFloat(AmbientProperty, ambient);
            _material.SetFloat(DaylightProperty, daylight);
            _material.SetFloat(SelfShadowProperty, SelfShadow);
            _material.SetFloat(DepthAvailableProperty, _depthAvailable ? 1f : 0f);
            _material.SetFloat(JitterProperty, 0.5f);
        }

        // Sun direction and day/night lighting at the plume center. The dark side
        // keeps a dim floor and never fully blacks the plume.
        private void ResolveSun(
            out Vector3 sunDir,
            out Color sunColor,
            out float sunIntensity,
            out float ambient,
            out Color ambientColor,
            out float daylight)
        {
            sunDir = Vector3.up;
            sunColor = Color.white;
            sunIntensity = 0.85f;
            ambient = 0.5f;
            ambientColor = new Color(0.55f, 0.65f, 0.82f);
            daylight = 1f;

            Planetarium plan = Planetarium.fetch;
            if (plan == null || plan.Sun == null)
            {
                return;
            }

            Vector3 toSun = plan.Sun.transform.position - _center;
            // Keeps the default straight-up sun if the sun sits at the center.
            if (toSun.sqrMagnitude > 1e-4f)
            {
                sunDir = toSun.normalized;
            }

            CelestialBody body = FlightGlobals.currentMainBody;
            // Local vertical from the body center, unlike ResolveUp, which asks FlightGlobals.
            Vector3 up = body != null ? (_center - body.transform.position).normalized : Vector3.up;
            float sunUp = Vector3.Dot(sunDir, up);
            // Fully dark below a sun dot of -0.08, full day above 0.12, smoothstepped between.
            daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.08f, 0.12f, sunUp));

            // Night keeps 5% sun intensity and a dim blue-black sun color.
            sunColor = Color.Lerp(new Color(0.05f, 0.05f, 0.08f), Color.white, daylight);
            sunIntensity = Mathf.Lerp(0.05f, 0.85f, daylight);
            ambient = Mathf.Lerp(0.12f, 0.5f, daylight);
            ambientColor = Color.Lerp(new Color(0.2f, 0.24f, 0.32f), new Color(0.55f, 0.65f, 0.82f), daylight);
        }

        // Fallback shader path: alpha ramp on the tint colors.
        private void ApplyAlpha(float alpha)
        {
            if (_material == null)
            {
                return;
            }

            Color tint = new Color(_baseColor.r, _baseColor.g, _baseColor.b, alpha);
            if (_material.HasProperty(ColorProperty))
            {
                _material.SetColor(ColorProperty, tint);
            }
            if (_material.HasProperty(TintColorProperty))
            {
                // The tint property gets half the color and half the alpha.
                _material.SetColor(TintColorProperty, new Color(_baseColor.r * 0.5f, _baseColor.g * 0.5f, _baseColor.b * 0.5f, alpha * 0.5f));
            }
        }

        private static Shader ResolveShader()
        {
            if (_shader != null)
            {
                return _shader;
            }

            // Built-in fallbacks that always ship with the game.
            _shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (_shader != null)
            {
                return _shader;
            }

            _shader = Shader.Find("Sprites/Default");
            if (_shader != null)
            {
                Debug.LogWarning("[RescueSmoke] fallback shader in use: Sprites/Default");
                return _shader;
            }

            Debug.LogError("[RescueSmoke] no usable built-in transparent shader (tried Legacy Shaders/Particles/Alpha Blended, Sprites/Default)");
            return null;
        }

        // Caps ray-march steps and noise octaves as more smoke instances are active;
        // octaves step down at lower step counts.
        private static void ResolveQuality(int configuredSteps, out int steps, out int octaves)
        {
            // The addon's Count at this moment drives the caps; 0 without an addon.
            int clients = RescueSmokeAddon.Instance != null ? RescueSmokeAddon.Instance.Count : 0;

            // At least one step; zero or negative config becomes 1.
            steps = Mathf.Max(1, configuredSteps);
            octaves = OctavesForSteps(steps);

            // Config 64 steps with 5 clients gives 32 steps and 4 octaves.
            if (clients >= 7)
            {
                steps = Mathf.Min(steps, 24);
                octaves = 3;
            }
            else if (clients >= 4)
            {
                steps = Mathf.Min(steps, 32);
                octaves = 4;
            }
            else if (clients >= 2)
            {
                steps = Mathf.Min(steps, 40);
                octaves = 4;
            }
        }

        private static int OctavesForSteps(int steps)
        {
            if (steps >= 56)
            {
                return 6;
            }
            if (steps >= 40)
            {
                return 5;
            }
            return 4;
        }

        private static float Sanitize(float value, float fallback)
        {
            // !(value > 0) also catches NaN.
            if (!(value > 0f) || float.IsInfinity(value))
            {
                return fallback;
            }
            return value;
        }

        private static float SanitizeScale(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                return fallback;
            }
            return value;
        }

        private static float SanitizeColor(float value, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }
            return Mathf.Clamp01(value);
        }
    }
}
