/*
 * Produces one world-space wind vector for a position by reflecting into optional weather
 * assemblies at runtime instead of referencing them at compile time. Sample serves a cached result
 * when the call is recent and nearby. Otherwise it runs a fixed chain of samplers and takes the
 * first usable vector, or the default. A Nature's Fury reading can then replace that result if it
 * is stronger, and the winner is sanitized, logged on source change and cached. Reflection handles
 * are resolved once, lazily, into static fields, and a null handle means that source is skipped.
 */
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace RescueSmoke
{
    // Samples local atmospheric wind without hard-binding mod assemblies.
    public static class WindSampler
    {
        /// <summary>
        /// Fallback returned when no sampler yields a usable vector, when the chain throws, or when
        /// the final vector is non-finite.
        /// </summary>
        public static readonly Vector3 DefaultWind = new Vector3(0.4f, 0f, 0.25f);

        /// <summary>
        /// Cache lifetime in real (unscaled) seconds; Sample compares it against
        /// Time.realtimeSinceStartup.
        /// </summary>
        private const float CacheSeconds = 0.5f;
        /// <summary>
        /// Reuse radius for the cache; Sample compares squared distance against this value squared,
        /// so no square root is taken.
        /// </summary>
        private const float CachePositionMeters = 50f;

        /// <summary>
        /// Full type names are looked up through FindType, so an absent assembly just leaves the
        /// matching handles null rather than failing to load.
        /// </summary>
        private const string KeystoneTypeName    = "Keystone.Weather";
        private const string FarTypeName         = "FerramAerospaceResearch.FARAtmosphere";
        private const string KwpClimateTypeName  = "KerbalWeatherProject.climate_api";
        private const string KwpWeatherTypeName  = "KerbalWeatherProject.weather_api";
        private const string NwBridgeTypeName    = "NaturalWeather.Bridge";
        private const string NfBridgeTypeName    = "OceanWaves.TornadoBridge";
        /// <summary>
        /// Tried only when the namespaced bridge type is not found.
        /// </summary>
        private const string NfBridgeLegacyTypeName = "TornadoBridge";
        private const string NfWeatherTypeName   = "KSPTornadoWeather";
        /// <summary>
        /// Scene object name looked up with GameObject.Find to locate the vortex centre.
        /// </summary>
        private const string NfVortexRootName    = "Nature's Fury - storm";
        private const string VefxSourcesTypeName = "VolumetricExplosions.Sources";
        private const string VefxWindFieldName   = "Wind";
        private const string BreezeWindFieldName = "wind";
        /// <summary>
        /// Set before the resolve steps run, so a failed resolution is never retried during the
        /// session.
        /// </summary>
        private static bool _resolved;

        /// <summary>
        /// Reflection handles filled by the Resolve* methods; each stays null when its type or
        /// member is missing, and every sampler checks for null first.
        /// </summary>
        private static MethodInfo _keystoneWind;
        private static PropertyInfo _keystoneThere;
        private static MethodInfo _farGetWind;
        /// <summary>
        /// Two alternative KWP method sets: the four-argument set takes (lat, lon, alt, time) and
        /// the two-argument set takes (alt, time); a set is stored only when all three of its
        /// methods resolve.
        /// </summary>
        private static MethodInfo _kwpU4, _kwpV4, _kwpW4;
        private static MethodInfo _kwpU2, _kwpV2, _kwpW2;
        private static MethodInfo _nwBridgeWind;
        private static PropertyInfo _nfFresh;
        private static MethodInfo _nfActive;
        private static FieldInfo _nfWindNow;
        private static PropertyInfo _nfDirWorld;
        private static FieldInfo _nfVortexProx;
        /// <summary>
        /// Cached vortex object plus the real time before which a missing object is not searched
        /// for again.
        /// </summary>
        private static GameObject _nfVortexRoot;
        private static float _nfVortexRootAt;
        private static FieldInfo _vefxWindField;
        private static FieldInfo _breezeWindField;
        /// <summary>
        /// Delegate read from the VEFX field on first successful use and reused afterwards, so a
        /// later reassignment of that field is not picked up.
        /// </summary>
        private static Delegate _vefxDelegate;

        /// <summary>
        /// One flag per source so each logs at most one warning; the resolve and sample paths of a
        /// source share the same flag.
        /// </summary>
        private static bool _keystoneWarned, _farWarned, _kwpWarned,
                            _nwWarned, _nfWarned, _vefxWarned, _chainWarned;
        /// <summary>
        /// Single-entry cache holding the last sanitized result, the position it was taken at and
        /// when.
        /// </summary>
        private static bool _hasCache;
        private static Vector3 _cachePosition;
        private static float _cacheRealtime;
        private static Vector3 _cacheWind;
        /// <summary>
        /// Remembers the last logged source so LogSource prints only when the winning source
        /// changes.
        /// </summary>
        private static bool _hasLoggedSource;
        private static string _lastSource;

        // ---- Wind Unifier (preferred when installed) -------------------------
        // Optional: if the assembly is absent every sample falls back unchanged.
        private const string WindUnifierTypeName      = "WindUnifier.WindCore";
        private const string WindUnifierMethodName    = "UnifiedWind";
        private const string WindUnifierVisualMethodName = "VisualWind";
        /// <summary>
        /// Wind Unifier lookup is separate from Resolve and happens on its first sample call; the
        /// flag stops it from being repeated.
        /// </summary>
        private static bool _wuScanned;
        private static MethodInfo _wuUnifiedWind;
        private static MethodInfo _wuVisualWind;
        private static FieldInfo  _wuActive;
        private static bool _wuWarned;

        /// <summary>
        /// The cache key is position and real time only: universalTime is ignored, and a hit is
        /// returned even if the sources have changed. For example, a call 0.3 s after the last one
        /// and 30 m away gives 900 &lt;= 2500, so the cached vector is returned.
        /// </summary>
        public static Vector3 Sample(Vector3 worldPos, double universalTime)
        {
            if (_hasCache && Time.realtimeSinceStartup - _cacheRealtime < CacheSeconds)
            {
                if ((worldPos - _cachePosition).sqrMagnitude <= CachePositionMeters * CachePositionMeters)
                    return _cacheWind;
            }
            // Ensures the reflection handles exist before any direct sampler reads them; after the
            // first call this returns at once.
            Resolve();

            // Order sets priority: the first sampler that returns true wins, and later ones are
            // not called.
            Vector3 wind;
            string source;
            try
            {
                // Preferred: Wind Unifier. If the assembly is absent, or its vector is
                // zero, we fall through to the direct samplers below.
                if (TrySampleWindUnifier(worldPos, out wind)) source = "windunifier";
                else if (TrySampleKeystone(worldPos, universalTime, out wind)) source = "keystone";
                else if (TrySampleFar(worldPos, out wind)) source = "far-slot";
                else if (TrySampleKwp(worldPos, universalTime, out wind)) source = "kwp";
                else if (TrySampleNwBridge(out wind)) source = "nw-bridge";
                else if (TrySampleVefx(worldPos, universalTime, out wind)) source = "vefx";
                else
                {
                    wind = DefaultWind;
                    source = "default";
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown outside a sampler's own try block, such as reading
                // FlightGlobals or scanning assemblies.
                WarnOnce(ref _chainWarned, "wind chain", ex);
                wind = DefaultWind;
                source = "default";
            }

            // Nature's Fury wind replaces the base wind sampled above when it is stronger.
            try
            {
                Vector3 nfWind;
                // Compared by squared magnitude, so a stronger storm reading overrides even a good
                // base source or the default.
                if (TrySampleNaturesFury(worldPos, out nfWind) && nfWind.sqrMagnitude > wind.sqrMagnitude)
                {
                    wind = nfWind;
                    source = "nf";
                }
            }
            catch (Exception ex)
            {
                // Shares the chain's warning flag, so only the first of the chain and Nature's
                // Fury failures is logged.
                WarnOnce(ref _chainWarned, "naturesfury", ex);
            }

            // Sanitizing runs before caching, so cached hits are already sanitized.
            wind = Sanitize(wind);
            LogSource(source, wind);

            _hasCache = true;
            _cachePosition = worldPos;
            _cacheRealtime = Time.realtimeSinceStartup;
            _cacheWind = wind;
            return wind;
        }

        /// <summary>
        /// Returns true only for a finite-looking vector whose squared length exceeds 1e-6 (length
        /// above 0.001); otherwise the chain moves on.
        /// </summary>
        private static bool TrySampleWindUnifier(Vector3 worldPos, out Vector3 wind)
        {
            wind = Vector3.zero;
            if (!_wuScanned)
            {
                _wuScanned = true;
                Type t = FindType(WindUnifierTypeName);
                if (t != null)
                {
                    _wuUnifiedWind = t.GetMethod(WindUnifierMethodName,
                        BindingFlags.Public | BindingFlags.Static);
                    _wuVisualWind = t.GetMethod(WindUnifierVisualMethodName,
                        BindingFlags.Public | BindingFlags.Static);
                    _wuActive = t.GetField("Active", BindingFlags.Public | BindingFlags.Static);
                }
            }
            // VisualWind is preferred whenever both methods exist; UnifiedWind is used only if
            // VisualWind is missing.
            MethodInfo m = _wuVisualWind ?? _wuUnifiedWind;
            if (m == null) return false;
            try
            {
                // An optional static Active flag gates the source; if that field is present and
                // false, the sample is skipped.
                if (_wuActive != null && !(bool)_wuActive.GetValue(null)) return false;
                CelestialBody body = FlightGlobals.currentMainBody;
                // Body and root part may be null here and are passed through unchecked to the
                // invoked method.
                Part rootPart = (FlightGlobals.ActiveVessel != null) ? FlightGlobals.ActiveVessel.rootPart : null;
                object result = m.Invoke(null, new object[] { body, rootPart, worldPos });
                if (result is Vector3)
                {
                    Vector3 v = (Vector3)result;
                    if (v.sqrMagnitude > 1e-6f) { wind = v; return true; }
                }
            }
            catch (Exception ex) { WarnOnce(ref _wuWarned, "windunifier", ex); }
            return false;
        }

        /// <summary>
        /// Requires a resolved Wind method and a current main body; the result must be a Vector3d
        /// that is finite and not zero within a 0.0001 tolerance.
        /// </summary>
        private static bool TrySampleKeystone(Vector3 worldPos, double universalTime, out Vector3 wind)
        {
            wind = Vector3.zero;
            if (_keystoneWind == null) return false;

            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return false;

            try
            {
                // When the optional There property exists and reads false, the source is treated
                // as unavailable.
                if (_keystoneThere != null && !(bool)_keystoneThere.GetValue(null, null))
                    return false;

                object result = _keystoneWind.Invoke(
                    null,
                    new object[] { body, new Vector3d(worldPos.x, worldPos.y, worldPos.z), universalTime });
                if (!(result is Vector3d)) return false;
                Vector3d vector = (Vector3d)result;
                if (!WindMath.IsFiniteWind(vector.x, vector.y, vector.z)
                    || WindMath.IsZeroWind(vector.x, vector.y, vector.z, 0.0001))
                    return false;
                wind = new Vector3((float)vector.x, (float)vector.y, (float)vector.z);
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _keystoneWarned, "Keystone", ex);
                return false;
            }
        }

        /// <summary>
        /// The FAR slot takes body, the active vessel's root part (null when there is no vessel)
        /// and the Unity position, and must return a finite, non-zero Vector3.
        /// </summary>
        private static bool TrySampleFar(Vector3 worldPos, out Vector3 wind)
        {
            wind = Vector3.zero;
            if (_farGetWind == null) return false;

            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return false;

            try
            {
                Vessel active = FlightGlobals.ActiveVessel;
                Part rootPart = active != null ? active.rootPart : null;
                object result = _farGetWind.Invoke(null, new object[] { body, rootPart, worldPos });
                if (!(result is Vector3)) return false;
                Vector3 vector = (Vector3)result;
                if (!WindMath.IsFiniteWind(vector.x, vector.y, vector.z)
                    || WindMath.IsZeroWind(vector.x, vector.y, vector.z, 0.0001))
                    return false;
                wind = vector;
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _farWarned, "FAR", ex);
                return false;
            }
        }

        /// <summary>
        /// KWP returns east, north and up components, which are rotated into world space using a
        /// local basis built at the sample point.
        /// </summary>
        private static bool TrySampleKwp(Vector3 worldPos, double universalTime, out Vector3 wind)
        {
            wind = Vector3.zero;

            bool has4 = _kwpU4 != null && _kwpV4 != null && _kwpW4 != null;
            bool has2 = _kwpU2 != null && _kwpV2 != null && _kwpW2 != null;
            if (!has4 && !has2) return false;

            CelestialBody body = FlightGlobals.currentMainBody;
            // Only Kerbin is sampled; the ordinal comparison matches the body name exactly,
            // including case.
            if (body == null || !string.Equals(body.bodyName, "Kerbin", StringComparison.Ordinal))
                return false;

            double lat = 0.0, lon = 0.0, alt = 0.0;
            try
            {
                // Latitude and longitude come back from GetLatLonAlt; its outputs feed both the
                // KWP arguments and the basis construction.
                body.GetLatLonAlt(new Vector3d(worldPos.x, worldPos.y, worldPos.z), out lat, out lon, out alt);
                if (!WindMath.IsFiniteWind(lat, lon, alt)) return false;

                MethodInfo mu;
                MethodInfo mv;
                MethodInfo mw;
                object[] args;
                // The four-argument set wins when resolved; ResolveKwp only looks for the
                // two-argument set if the four-argument set is missing.
                if (has4)
                {
                    mu = _kwpU4; mv = _kwpV4; mw = _kwpW4;
                    args = new object[] { lat, lon, alt, universalTime };
                }
                else
                {
                    mu = _kwpU2; mv = _kwpV2; mw = _kwpW2;
                    args = new object[] { alt, universalTime };
                }

                // The same args array is reused for all three calls, and the invariant culture
                // keeps the conversion independent of locale.
                double east = Convert.ToDouble(mu.Invoke(null, args), CultureInfo.InvariantCulture);
                double north = Convert.ToDouble(mv.Invoke(null, args), CultureInfo.InvariantCulture);
                double up = Convert.ToDouble(mw.Invoke(null, args), CultureInfo.InvariantCulture);

                if (!WindMath.IsFiniteWind(east, north, up)
                    || WindMath.IsZeroWind(east, north, up, 0.0001))
                    return false;

                // Up is the surface normal, while east and north are finite differences from
                // nudging longitude or latitude by 0.0001 at the same altitude and normalizing the
                // offset.
                Vector3d zenith = body.GetSurfaceNVector(lat, lon).normalized;
                Vector3d center = body.GetWorldSurfacePosition(lat, lon, alt);
                Vector3d eastAxis = (body.GetWorldSurfacePosition(
                    lat, lon + 0.0001, alt) - center).normalized;
                Vector3d northAxis = (body.GetWorldSurfacePosition(
                    lat + 0.0001, lon, alt) - center).normalized;
                // Rejects degenerate axes, for example a zero-length offset near a pole, before
                // they reach the rotation.
                if (!IsUsableBasis(zenith) || !IsUsableBasis(northAxis) || !IsUsableBasis(eastAxis))
                    return false;

                WindMath.Vec3 worldWind = WindMath.EnuToWorld(
                    east,
                    north,
                    up,
                    new WindMath.Vec3(eastAxis.x, eastAxis.y, eastAxis.z),
                    new WindMath.Vec3(northAxis.x, northAxis.y, northAxis.z),
                    new WindMath.Vec3(zenith.x, zenith.y, zenith.z));
                // A second zero check on the rotated vector uses the sum of absolute components,
                // so (0.00005, 0.00003, 0) is rejected.
                if (!WindMath.IsFiniteWind(worldWind.x, worldWind.y, worldWind.z)
                    || Math.Abs(worldWind.x) + Math.Abs(worldWind.y) + Math.Abs(worldWind.z) <= 0.0001)
                    return false;

                wind = new Vector3((float)worldWind.x, (float)worldWind.y, (float)worldWind.z);
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _kwpWarned, "KWP", ex);
                return false;
            }
        }

        /// <summary>
        /// Uses only the active vessel and ignores the sample position, so every position gets the
        /// same vector for that vessel.
        /// </summary>
        private static bool TrySampleNwBridge(out Vector3 wind)
        {
            wind = Vector3.zero;
            if (_nwBridgeWind == null) return false;

            Vessel active = FlightGlobals.ActiveVessel;
            if (active == null) return false;

            try
            {
                object result = _nwBridgeWind.Invoke(null, new object[] { active });
                if (!(result is Vector3d)) return false;
                Vector3d vector = (Vector3d)result;
                if (!WindMath.IsFiniteWind(vector.x, vector.y, vector.z)
                    || WindMath.IsZeroWind(vector.x, vector.y, vector.z, 0.0001))
                    return false;
                wind = new Vector3((float)vector.x, (float)vector.y, (float)vector.z);
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _nwWarned, "NaturalWeather", ex);
                return false;
            }
        }

        /// <summary>
        /// Needs the Active method, WindNow field and DirWorld property; Fresh is optional. A valid
        /// vortex wind takes precedence over the uniform storm direction.
        /// </summary>
        private static bool TrySampleNaturesFury(Vector3 worldPos, out Vector3 wind)
        {
            wind = Vector3.zero;
            if (_nfActive == null || _nfWindNow == null || _nfDirWorld == null) return false;

            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return false;

            try
            {
                // When Fresh exists and reads false, the storm data counts as stale and no wind is
                // returned.
                if (_nfFresh != null && !(bool)_nfFresh.GetValue(null, null))
                    return false;

                object activeObj = _nfActive.Invoke(null, new object[] { body });
                // The result must be a boxed bool equal to true; any other return type counts as
                // inactive.
                if (!(activeObj is bool) || !(bool)activeObj) return false;

                object windNowObj = _nfWindNow.GetValue(null);
                object dirObj = _nfDirWorld.GetValue(null, null);
                if (!(windNowObj is float) || !(dirObj is Vector3)) return false;

                float windNow = (float)windNowObj;
                Vector3 dir = (Vector3)dirObj;
                // A storm speed of 0.01 or less, or a non-finite one, disables this source.
                if (!WindMath.IsFiniteWind(windNow, 0.0, 0.0) || windNow <= 0.01f) return false;

                Vector3 vortexWind;
                if (TryGetVortexWind(worldPos, body, windNow, out vortexWind))
                {
                    // If a vortex wind was produced but fails validation, the method returns false
                    // rather than falling back to the directional wind.
                    if (!WindMath.IsFiniteWind(vortexWind.x, vortexWind.y, vortexWind.z)
                        || WindMath.IsZeroWind(vortexWind.x, vortexWind.y, vortexWind.z, 0.0001))
                        return false;
                    wind = vortexWind;
                    return true;
                }

                // Direction vectors with squared length under 0.1 are treated as unset and are not
                // normalized.
                if (dir.sqrMagnitude < 0.1f) return false;

                // The speed comes from WindNow and the heading from DirWorld, so DirWorld's own
                // length does not affect the result.
                Vector3 candidate = dir.normalized * windNow;
                if (!WindMath.IsFiniteWind(candidate.x, candidate.y, candidate.z)
                    || WindMath.IsZeroWind(candidate.x, candidate.y, candidate.z, 0.0001))
                    return false;

                wind = candidate;
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _nfWarned, "Nature's Fury", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns a horizontal swirl around the vortex object, scaled by proximity, for points
        /// between 1 and 8000 units from its axis.
        /// </summary>
        private static bool TryGetVortexWind(Vector3 worldPos, CelestialBody body, float windNow, out Vector3 wind)
        {
            wind = Vector3.zero;
            if (_nfVortexProx == null) return false;

            float prox;
            // Any failure reading VortexProx, including an unboxing mismatch, silently disables
            // the vortex path.
            try { prox = (float)_nfVortexProx.GetValue(null); }
            catch { return false; }
            if (prox < 0.05f) return false;

            // While the object is missing, GameObject.Find runs at most once every 2 real seconds;
            // once found, it is reused until Unity reports it destroyed, which makes the null
            // check true again.
            if (_nfVortexRoot == null && Time.realtimeSinceStartup >= _nfVortexRootAt)
            {
                _nfVortexRootAt = Time.realtimeSinceStartup + 2f;
                _nfVortexRoot = GameObject.Find(NfVortexRootName);
            }
            if (_nfVortexRoot == null) return false;

            Vector3 bodyCenter = body.position;
            Vector3 radiusOut = (worldPos - bodyCenter).normalized;
            Vector3 toVortex = _nfVortexRoot.transform.position - worldPos;
            // Removes the radial part, so distance and direction are measured along the local
            // horizontal plane rather than through altitude.
            toVortex -= radiusOut * Vector3.Dot(toVortex, radiusOut);

            float dist = toVortex.magnitude;
            if (dist < 1f || dist > 8000f) return false;

            // Points from the vortex toward the sample point; crossing it with local up gives a
            // horizontal vector at right angles.
            Vector3 fromVortexDir = -(toVortex / dist);
            Vector3 swirl = Vector3.Cross(radiusOut, fromVortexDir);
            if (swirl.sqrMagnitude < 1e-4f) return false;
            swirl = swirl.normalized;

            // Mixes the swirl with an outward component. Both are perpendicular unit vectors, so
            // the blend sits about 36 degrees outward of pure rotation before normalization.
            Vector3 tangent = (swirl * 0.75f + fromVortexDir * 0.55f).normalized;
            // Proximity is scaled by 1.5 and clamped to 1, and the speed is capped at 90. For
            // example, windNow 40 and prox 0.5 give 40 * 0.75 = 30, while prox 0.8 gives the full
            // 40.
            float tangentialWind = Mathf.Clamp(windNow * Mathf.Clamp01(prox * 1.5f), 0f, 90f);
            if (tangentialWind < 0.5f) return false;

            wind = tangent * tangentialWind;
            return true;
        }

        /// <summary>
        /// VEFX exposes a delegate taking (Vector3d position, double time); its returned object
        /// carries a Vector3d instance field read through _breezeWindField.
        /// </summary>
        private static bool TrySampleVefx(Vector3 worldPos, double universalTime, out Vector3 wind)
        {
            wind = Vector3.zero;
            if (_vefxWindField == null || _breezeWindField == null) return false;

            try
            {
                Delegate evaluator = _vefxDelegate;
                if (evaluator == null)
                {
                    evaluator = _vefxWindField.GetValue(null) as Delegate;
                    if (evaluator == null) return false;
                    _vefxDelegate = evaluator;
                }

                // DynamicInvoke is used because the delegate type is known only at runtime;
                // argument mismatches throw and are caught below.
                object breeze = evaluator.DynamicInvoke(new object[]
                {
                    new Vector3d(worldPos.x, worldPos.y, worldPos.z),
                    universalTime
                });
                if (breeze == null) return false;

                object value = _breezeWindField.GetValue(breeze);
                if (!(value is Vector3d)) return false;
                Vector3d vector = (Vector3d)value;
                if (!WindMath.IsFiniteWind(vector.x, vector.y, vector.z)
                    || WindMath.IsZeroWind(vector.x, vector.y, vector.z, 0.0001))
                    return false;

                wind = new Vector3((float)vector.x, (float)vector.y, (float)vector.z);
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _vefxWarned, "VEFX", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs every Resolve* step once per session; each step catches its own exceptions, so one
        /// failing source does not stop the others.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;

            ResolveKeystone();
            ResolveFar();
            ResolveKwp();
            ResolveNwBridge();
            ResolveNaturesFury();
            ResolveVefx();
        }

        private static void ResolveKeystone()
        {
            try
            {
                Type type = FindType(KeystoneTypeName);
                if (type == null) return;

                _keystoneWind = type.GetMethod(
                    "Wind",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CelestialBody), typeof(Vector3d), typeof(double) },
                    null);
                // Optional gate property: when it is absent, only the Wind method is required.
                _keystoneThere = type.GetProperty(
                    "There",
                    BindingFlags.Public | BindingFlags.Static);
            }
            catch (Exception ex)
            {
                WarnOnce(ref _keystoneWarned, "Keystone", ex);
            }
        }

        private static void ResolveFar()
        {
            try
            {
                Type type = FindType(FarTypeName);
                if (type == null) return;

                _farGetWind = type.GetMethod(
                    "GetWind",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CelestialBody), typeof(Part), typeof(Vector3) },
                    null);
            }
            catch (Exception ex)
            {
                WarnOnce(ref _farWarned, "FAR", ex);
            }
        }

        private static void ResolveKwp()
        {
            try
            {
                // The climate type's four-argument methods are tried first; the weather type is
                // consulted only if they were not all found.
                Type type = FindType(KwpClimateTypeName);
                if (type != null)
                {
                    Type[] fourSig = new Type[] { typeof(double), typeof(double), typeof(double), typeof(double) };
                    MethodInfo u = type.GetMethod("uwind", BindingFlags.Public | BindingFlags.Static, null, fourSig, null);
                    MethodInfo v = type.GetMethod("vwind", BindingFlags.Public | BindingFlags.Static, null, fourSig, null);
                    MethodInfo w = type.GetMethod("zwind", BindingFlags.Public | BindingFlags.Static, null, fourSig, null);
                    if (u != null && v != null && w != null)
                    {
                        _kwpU4 = u;
                        _kwpV4 = v;
                        _kwpW4 = w;
                    }
                }

                if (_kwpU4 == null)
                {
                    Type weatherType = FindType(KwpWeatherTypeName);
                    if (weatherType != null)
                    {
                        Type[] twoSig = new Type[] { typeof(double), typeof(double) };
                        MethodInfo u = weatherType.GetMethod("uwind", BindingFlags.Public | BindingFlags.Static, null, twoSig, null);
                        MethodInfo v = weatherType.GetMethod("vwind", BindingFlags.Public | BindingFlags.Static, null, twoSig, null);
                        MethodInfo w = weatherType.GetMethod("zwind", BindingFlags.Public | BindingFlags.Static, null, twoSig, null);
                        if (u != null && v != null && w != null)
                        {
                            _kwpU2 = u;
                            _kwpV2 = v;
                            _kwpW2 = w;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WarnOnce(ref _kwpWarned, "KWP", ex);
            }
        }

        private static void ResolveNwBridge()
        {
            try
            {
                Type type = FindType(NwBridgeTypeName);
                if (type == null) return;

                _nwBridgeWind = type.GetMethod(
                    "Wind",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(Vessel) },
                    null);
            }
            catch (Exception ex)
            {
                WarnOnce(ref _nwWarned, "NaturalWeather", ex);
            }
        }

        private static void ResolveNaturesFury()
        {
            try
            {
                // The namespaced bridge is preferred and the legacy top-level name is the
                // fallback; the weather type is looked up independently of which bridge was found.
                Type bridgeType = FindType(NfBridgeTypeName);
                if (bridgeType == null)
                    bridgeType = FindType(NfBridgeLegacyTypeName);
                if (bridgeType != null)
                {
                    _nfActive = bridgeType.GetMethod(
                        "Active",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type[] { typeof(CelestialBody) },
                        null);
                    _nfDirWorld = bridgeType.GetProperty(
                        "DirWorld",
                        BindingFlags.Public | BindingFlags.Static);
                }

                Type weatherType = FindType(NfWeatherTypeName);
                if (weatherType != null)
                {
                    _nfWindNow = weatherType.GetField("WindNow", BindingFlags.Public | BindingFlags.Static);
                    _nfFresh = weatherType.GetProperty("Fresh", BindingFlags.Public | BindingFlags.Static);
                    _nfVortexProx = weatherType.GetField("VortexProx", BindingFlags.Public | BindingFlags.Static);
                }
            }
            catch (Exception ex)
            {
                WarnOnce(ref _nfWarned, "Nature's Fury", ex);
            }
        }

        private static void ResolveVefx()
        {
            try
            {
                Type sourcesType = FindType(VefxSourcesTypeName);
                if (sourcesType == null) return;

                FieldInfo windField = sourcesType.GetField(
                    VefxWindFieldName,
                    BindingFlags.Public | BindingFlags.Static);
                if (windField == null) return;

                Type breezeType = null;
                // The last generic argument of the field's type, which for a Func-style delegate
                // is its return type, is taken as the result type; the nested Breeze type is the
                // fallback.
                Type[] typeArgs = windField.FieldType.GetGenericArguments();
                if (typeArgs.Length > 0)
                    breezeType = typeArgs[typeArgs.Length - 1];
                if (breezeType == null)
                    breezeType = sourcesType.GetNestedType("Breeze", BindingFlags.Public);
                if (breezeType == null) return;

                FieldInfo breezeWind = breezeType.GetField(
                    BreezeWindFieldName,
                    BindingFlags.Public | BindingFlags.Instance);
                if (breezeWind == null) return;

                // Both handles are stored together only after every lookup succeeds, so
                // TrySampleVefx sees either both or neither.
                _vefxWindField = windField;
                _breezeWindField = breezeWind;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _vefxWarned, "VEFX", ex);
            }
        }

        /// <summary>
        /// Searches the game's loaded-assembly list first and then every assembly in the AppDomain,
        /// returning the first match; errors in the first pass are swallowed, and null means not
        /// found.
        /// </summary>
        private static Type FindType(string fullName)
        {
            try
            {
                foreach (AssemblyLoader.LoadedAssembly assembly in AssemblyLoader.loadedAssemblies)
                {
                    if (assembly == null || assembly.assembly == null) continue;
                    Type type = assembly.assembly.GetType(fullName, false);
                    if (type != null) return type;
                }
            }
            catch (Exception)
            {
            }

            Assembly[] domainAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < domainAssemblies.Length; i++)
            {
                Type type = domainAssemblies[i].GetType(fullName, false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Accepts only finite vectors whose squared length exceeds 1e-12, which filters out zero
        /// axes from the finite-difference basis.
        /// </summary>
        private static bool IsUsableBasis(Vector3d vector)
        {
            return WindMath.IsFiniteWind(vector.x, vector.y, vector.z)
                && vector.sqrMagnitude > 1e-12;
        }

        /// <summary>
        /// Non-finite input becomes DefaultWind; finite input goes to WindMath.Sanitize with 80.0
        /// as its last argument and is converted back to float.
        /// </summary>
        private static Vector3 Sanitize(Vector3 wind)
        {
            if (!WindMath.IsFiniteWind(wind.x, wind.y, wind.z))
                return DefaultWind;

            WindMath.Vec3 safeWind = WindMath.Sanitize(wind.x, wind.y, wind.z, 80.0);
            return new Vector3((float)safeWind.x, (float)safeWind.y, (float)safeWind.z);
        }

        /// <summary>
        /// Logs the winning source and its vector only when the source name differs from the last
        /// one logged, so a steady source logs once.
        /// </summary>
        private static void LogSource(string source, Vector3 wind)
        {
            if (_hasLoggedSource && string.Equals(_lastSource, source, StringComparison.Ordinal))
                return;
            _hasLoggedSource = true;
            _lastSource = source;
            Debug.Log("[RescueSmoke] wind source: " + source
                + " wind=(" + wind.x.ToString("F2", CultureInfo.InvariantCulture)
                + ", " + wind.y.ToString("F2", CultureInfo.InvariantCulture)
                + ", " + wind.z.ToString("F2", CultureInfo.InvariantCulture) + ")");
        }

        /// <summary>
        /// The flag is passed by ref so each caller's own static flag is set, and later failures
        /// from that source stay silent.
        /// </summary>
        private static void WarnOnce(ref bool warned, string source, Exception exception)
        {
            if (warned) return;
            warned = true;
            Debug.LogWarning("[RescueSmoke] " + source + " wind unavailable, falling back: "
                + exception.GetType().Name + ": " + exception.Message);
        }
    }
}
