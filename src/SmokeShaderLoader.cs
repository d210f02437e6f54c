/*
 * Chooses a bundle file by graphics API, loads it, and takes the shader by name, or else the first
 * asset in the bundle that loads as a Shader. The shader is cached in a static field, so later
 * calls return it without reading the disk. Each failure is logged and returns null without
 * caching anything, so every later call tries the whole load again. On failure the bundle is
 * unloaded, and on success it stays loaded.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace RescueSmoke
{
    /// <summary>
    /// Loads the volumetric smoke shader from the pre-built AssetBundle shipped
    /// in GameData/RescueSmoke/PluginData/. An OpenGL Core bundle is used on
    /// OpenGL Core devices, the D3D11 bundle otherwise.
    /// </summary>
    public static class SmokeShaderLoader
    {
        public const string ShaderName = "RescueSmoke/Volume";

        private const string BundleDirectory = "GameData/RescueSmoke/PluginData/";
        private const string D3D11BundleFile = "rescue-smoke-d3d11.bundle";
        private const string OpenGLBundleFile = "rescue-smoke-opengl.bundle";

        private static Shader _shader;

        /// <summary>
        /// True only after a successful Load; reading it never starts a load.
        /// </summary>
        public static bool Available
        {
            get { return _shader != null; }
        }

        public static Shader Load()
        {
            if (_shader != null)
            {
                return _shader;
            }

            // Declared outside the try so that finally can unload it; the success path sets it to
            // null to skip that unload.
            AssetBundle bundle = null;
            string path = null;
            try
            {
                path = ResolveBundlePath();
                if (!File.Exists(path))
                {
                    Fail("file not found: " + path);
                    return null;
                }

                bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    Fail("AssetBundle.LoadFromFile returned null: " + path);
                    return null;
                }

                Shader shader = bundle.LoadAsset<Shader>(ShaderName);
                if (shader == null)
                {
                    shader = FindShader(bundle);
                }
                if (shader == null)
                {
                    Fail("no Shader asset in bundle: " + path);
                    return null;
                }

                _shader = shader;
                // Keep the bundle loaded on success so the shader stays valid.
                bundle = null;
                return _shader;
            }
            catch (Exception e)
            {
                // If ResolveBundlePath itself threw, path is still null and the placeholder text
                // is logged instead.
                Fail("exception loading " + (path ?? "<unresolved path>") + ": " + e);
                return null;
            }
            finally
            {
                if (bundle != null)
                {
                    // Unload(false) frees the bundle but leaves any assets already loaded from it
                    // alive.
                    bundle.Unload(false);
                }
            }
        }

        private static string ResolveBundlePath()
        {
            // Every device type other than OpenGL Core gets the D3D11 bundle, including Vulkan and
            // Metal.
            string file = SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore
                ? OpenGLBundleFile
                : D3D11BundleFile;
            return KSPUtil.ApplicationRootPath + BundleDirectory + file;
        }

        private static Shader FindShader(AssetBundle bundle)
        {
            // Assets are tried in the order the bundle lists them, and the first one that loads as
            // a Shader is used; a load that throws is skipped and the scan goes on.
            string[] names = bundle.GetAllAssetNames();
            if (names == null)
            {
                return null;
            }

            for (int i = 0; i < names.Length; ++i)
            {
                try
                {
                    Shader shader = bundle.LoadAsset<Shader>(names[i]);
                    if (shader != null)
                    {
                        return shader;
                    }
                }
                catch (Exception)
                {
                    // Next candidate.
                }
            }

            return null;
        }

        private static void Fail(string message)
        {
            Debug.LogError("[RescueSmoke] shader bundle failed: " + message);
        }
    }
}
