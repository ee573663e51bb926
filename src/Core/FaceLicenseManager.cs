/*
 * Loads an SDK license token, verifies it through FaceLicenseVerifier, and keeps the payload,
 * status, last error and path in static fields shared by every caller. LoadAndVerify reads the
 * token from disk, or with a blocking UnityWebRequest for jar:file, http and https paths, then
 * stores the verified payload or records an error status. VerifyOrThrow loads on first use or
 * re-checks the cached payload, and the feature and command checks build on it by matching the
 * payload's feature list. The default path comes from Application.streamingAssetsPath and is
 * refreshed only on the main thread, whose ID is captured before the first scene loads.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Evtebex.SIM1.Face.Core
{
    /// <summary>
    /// SDK 授权文件加载与校验入口。
    /// Unity / Editor / Standalone 默认都从 StreamingAssets/si-m1_face.dat 读取。
    /// </summary>
    public static class FaceLicenseManager
    {
        public const string LicenseFileName = "si-m1_face.dat";
        public const string RelativeLicensePath = LicenseFileName;

        /// <summary>
        /// Null whenever nothing has loaded or the last load or revalidation failed, because
        /// SetErrorState clears it.
        /// </summary>
        private static FaceLicensePayload m_payload;
        private static FaceLicenseStatus m_status = FaceLicenseStatus.Unknown;
        private static string m_lastError;
        private static string m_loadedPath;
        private static string m_defaultLicensePath;
        /// <summary>
        /// Stays zero until InitializeOnLoad runs, and IsMainThread treats zero as "not the main
        /// thread".
        /// </summary>
        private static int m_mainThreadId;

        public static FaceLicensePayload Payload
        {
            get { return m_payload; }
        }

        public static FaceLicenseStatus Status
        {
            get { return m_status; }
        }

        public static string LastError
        {
            get { return m_lastError; }
        }

        public static string LoadedPath
        {
            get { return m_loadedPath; }
        }

        /// <summary>
        /// Runs before the first scene loads, so the thread ID and default path are set before
        /// scene scripts can ask for them.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InitializeOnLoad()
        {
            m_mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            InitializeDefaultPath();
        }

        /// <summary>
        /// 默认读取 StreamingAssets/si-m1_face.dat。
        /// </summary>
        public static FaceLicenseStatus LoadAndVerify()
        {
            return LoadAndVerify(GetDefaultLicensePath());
        }

        public static FaceLicenseStatus LoadAndVerify(string path)
        {
            // Set before reading, so LoadedPath reports the attempted path even when loading
            // fails.
            m_loadedPath = path;

            try
            {
                string token;
                string readError;
                // An empty path, a missing file and a failed web request all end up as MissingFile
                // here.
                if (!TryReadLicenseToken(path, out token, out readError))
                {
                    SetErrorState(FaceLicenseStatus.MissingFile, readError);
                    return m_status;
                }

                // VerifyToken throws on a bad token, so Valid is set only after it returns a
                // payload.
                m_payload = FaceLicenseVerifier.VerifyToken(token);
                m_status = FaceLicenseStatus.Valid;
                m_lastError = string.Empty;
                return m_status;
            }
            catch (FaceLicenseException ex)
            {
                // The verifier's own status, such as Expired or InvalidSignature, is copied into
                // the shared state.
                SetErrorState(ex.Status, ex.Message);
                return m_status;
            }
            catch (Exception ex)
            {
                // Any other exception, such as an I/O error from File.ReadAllText, becomes
                // ReadFailed.
                SetErrorState(FaceLicenseStatus.ReadFailed, ex.Message);
                return m_status;
            }
        }

        public static void VerifyOrThrow()
        {
            // Any non-Valid status, Unknown or an earlier failure, triggers a fresh load from the
            // default path, even if a custom path was loaded before.
            if (m_status != FaceLicenseStatus.Valid)
            {
                LoadAndVerify();
            }
            else
            {
                // A Valid payload is re-checked on every call, and a failure here changes m_status
                // so the throw below fires.
                RevalidateLoadedPayloadOrThrow();
            }

            if (m_status != FaceLicenseStatus.Valid)
            {
                throw new FaceLicenseException(
                    m_status,
                    string.IsNullOrEmpty(m_lastError) ? "SDK 授权无效" : m_lastError);
            }
        }

        public static void VerifyFeatureOrThrow(string feature)
        {
            VerifyOrThrow();

            if (!IsFeatureEnabled(feature))
            {
                throw new FaceLicenseException(
                    FaceLicenseStatus.FeatureDenied,
                    "未授权功能: " + feature);
            }
        }

        public static void VerifyCommandOrThrow(Evtebex.SIM1.Face.Protocol.FaceCommandId command, Evtebex.SIM1.Face.Transport.IFaceModuleTransport transport)
        {
            if (transport is Evtebex.SIM1.Face.Transport.MockFaceModuleTransport)
            {
                return;
            }

            // FaceLicenseFeatures.FromCommand maps the command to a feature name, which must
            // appear in the payload.
            VerifyFeatureOrThrow(FaceLicenseFeatures.FromCommand(command));
        }

        /// <summary>
        /// features 整项匹配（不区分大小写），例如 face.auto_verify 不会因为 face.verify 存在而通过。
        /// </summary>
        public static bool IsFeatureEnabled(string feature)
        {
            // Returns false with no loaded payload, no feature list, or a blank feature name.
            if (m_payload?.features == null || string.IsNullOrWhiteSpace(feature))
            {
                return false;
            }

            for (int i = 0; i < m_payload.features.Length; i++)
            {
                // Case is ignored, so "FACE.VERIFY" matches "face.verify".
                if (string.Equals(m_payload.features[i], feature, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static string GetDefaultLicensePath()
        {
            // Off the main thread the cached path is returned, and if it was never set the call
            // throws below.
            if (IsMainThread())
            {
                InitializeDefaultPath();
            }

            if (!string.IsNullOrEmpty(m_defaultLicensePath))
            {
                return m_defaultLicensePath;
            }

            throw new InvalidOperationException("默认授权路径尚未在主线程初始化");
        }

        /// <summary>
        /// m_defaultLicensePath is kept, and because the status is now Unknown the next
        /// VerifyOrThrow reloads.
        /// </summary>
        public static void Reset()
        {
            m_payload = null;
            m_status = FaceLicenseStatus.Unknown;
            m_lastError = string.Empty;
            m_loadedPath = string.Empty;
        }

        private static void SetErrorState(FaceLicenseStatus status, string error)
        {
            // Clearing the payload makes IsFeatureEnabled return false after any failure.
            m_payload = null;
            m_status = status;
            m_lastError = error;
        }

        private static bool IsMainThread()
        {
            return m_mainThreadId != 0 && System.Threading.Thread.CurrentThread.ManagedThreadId == m_mainThreadId;
        }

        private static void InitializeDefaultPath()
        {
            // Backslashes become slashes, e.g. "C:\App\StreamingAssets\si-m1_face.dat" becomes
            // "C:/App/StreamingAssets/si-m1_face.dat".
            m_defaultLicensePath = Path.Combine(Application.streamingAssetsPath, LicenseFileName).Replace('\\', '/');
        }

        private static bool TryReadLicenseToken(string path, out string token, out string error)
        {
            token = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "授权文件路径为空";
                return false;
            }

            if (IsUnityWebRequestPath(path))
            {
                return TryReadLicenseTokenByWebRequest(path, out token, out error);
            }

            if (!File.Exists(path))
            {
                error = "授权文件不存在: " + path;
                return false;
            }

            // Surrounding whitespace and line breaks are trimmed before the token is verified.
            token = File.ReadAllText(path).Trim();
            error = string.Empty;
            return true;
        }

        private static bool IsUnityWebRequestPath(string path)
        {
            return path.StartsWith("jar:file://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryReadLicenseTokenByWebRequest(string path, out string token, out string error)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(path))
            {
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                // Spins on the calling thread, so this method returns only once the request has
                // completed.
                while (!operation.isDone)
                {
                }

                // Any non-success result appends request.error to the message and reports failure.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    token = string.Empty;
                    error = "授权文件读取失败: " + path + "，" + request.error;
                    return false;
                }

                token = request.downloadHandler.text.Trim();
                error = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Does not throw itself; it records the failure state, and VerifyOrThrow turns that into
        /// an exception.
        /// </summary>
        private static void RevalidateLoadedPayloadOrThrow()
        {
            try
            {
                FaceLicenseVerifier.ValidatePayload(m_payload);
            }
            catch (FaceLicenseException ex)
            {
                SetErrorState(ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                SetErrorState(FaceLicenseStatus.ReadFailed, ex.Message);
            }
        }
    }
}
