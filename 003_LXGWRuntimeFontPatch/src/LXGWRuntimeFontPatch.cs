/*
 * Handles the patch's Alt+Shift hotkeys and runs a one-time online check for a newer patch
 * version. BeginOnce asks for, or reads, a stored on/off choice, reads the local version number
 * from the DalraDor package and starts a coroutine on the given host. The coroutine sends a GET
 * request carrying the app id and that version. A valid newer response then offers to open its
 * HTTPS download link. The static started flag and the PlayerPrefs key are the only state shared
 * between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DalraDor.File;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using File = System.IO.File;
using Path = System.IO.Path;
using UnityCamera = UnityEngine.Camera;
using Debug = UnityEngine.Debug;

namespace LXGWRuntimeFontPatch
{
    /// <summary>
    /// Polls the keyboard every frame, and only acts while both Alt and Shift are held, so J and U
    /// alone do nothing.
    /// </summary>
    public sealed class BilingualOverlayInput : MonoBehaviour
    {
        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard device is present, so the component simply
            // idles.
            if (keyboard == null
                || !keyboard.altKey.isPressed
                || !keyboard.shiftKey.isPressed)
                return;

            // wasPressedThisFrame fires once per press, so holding the key does not toggle
            // repeatedly.
            if (keyboard.jKey.wasPressedThisFrame)
                RuntimeFontPatch.ToggleBilingualOriginalText();
            if (keyboard.uKey.wasPressedThisFrame)
                PatchUpdateChecker.ConfigurePreference();
        }
    }

    public static class PatchUpdateChecker
    {
        private const uint MessageBoxYesNoInformation = 0x00040044;
        /// <summary>
        /// Compared with MessageBox's return value; any other result is treated as a No.
        /// </summary>
        private const int DialogYes = 6;

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(
            IntPtr window,
            string message,
            string title,
            uint flags);

        private const string AppId = "org.eu.misalix.untri_chs";
        private const string VersionFileName = "patch-version.txt";
        /// <summary>
        /// Read once at class initialisation; only a null variable falls back to the built-in
        /// address, so an empty value is used as it stands.
        /// </summary>
        private static readonly string CheckEndpoint =
            Environment.GetEnvironmentVariable("PATCH_UPDATE_ENDPOINT") ??
            "https://update.misalix.example/api/v1/updateCheck/check";
        private const string EnabledKey = "UnravelTrigger.PatchUpdateCheckEnabled";

        /// <summary>
        /// Set before the preference and version checks, so a disabled, failed or declined start is
        /// never retried in this process.
        /// </summary>
        private static bool started;

        /// <summary>
        /// The host must be able to run coroutines. Errors from the prompt or the version read are
        /// logged here, but failures inside the coroutine are handled there instead.
        /// </summary>
        public static void BeginOnce(MonoBehaviour host)
        {
            if (started)
                return;
            started = true;
            Debug.Log("[PatchUpdateChecker] DalraDor packages loaded; starting update check.");

            try
            {
                if (!IsEnabled())
                {
                    Debug.Log("[PatchUpdateChecker] Update check is disabled.");
                    return;
                }

                int versionCode = ReadVersionCode();
                Debug.Log(
                    "[PatchUpdateChecker] Local patch version: " + versionCode);
                host.StartCoroutine(CheckForUpdate(versionCode));
            }
            catch (Exception error)
            {
                Debug.LogWarning(
                    "[PatchUpdateChecker] Could not start update check: " + error);
            }
        }

        /// <summary>
        /// Always shows the prompt and overwrites the stored choice, but starts no check; the new
        /// setting is only read at the next BeginOnce.
        /// </summary>
        public static void ConfigurePreference()
        {
            AskToEnable(
                        "是否在游戏启动时在线检查汉化补丁更新？\n\n设置从下次启动生效。");
        }

        /// <summary>
        /// Throws on a missing file or a bad value, and BeginOnce catches it. NumberStyles.None
        /// accepts digits only after trimming, so "12\n" gives 12, while "+12", "1,200" and "0" are
        /// rejected.
        /// </summary>
        private static int ReadVersionCode()
        {
            using (DalraDor.File.File versionFile =
                SingletonClass<DalraDor.File.PackageManager>.Instance.SearchFile(
                    VersionFileName, true))
            {
                if (versionFile == null)
                    throw new InvalidOperationException(
                        "Patch version is missing from the DalraDor package.");

                string text = Encoding.UTF8.GetString(
                    versionFile.ReadBytes()).Trim();
                int result;
                if (!int.TryParse(text, NumberStyles.None,
                    CultureInfo.InvariantCulture, out result)
                    || result < 1)
                    throw new FormatException(
                        "Invalid patch version in DalraDor package.");
                return result;
            }
        }

        /// <summary>
        /// On first run the key is absent, so the user is prompted and the answer is stored. After
        /// that, any stored value other than 1 counts as disabled.
        /// </summary>
        private static bool IsEnabled()
        {
            if (!PlayerPrefs.HasKey(EnabledKey))
                return AskToEnable(
                        "是否在游戏启动时在线检查汉化补丁更新？\n\n之后可按 Alt+Shift+U 更改此设置。");
            return PlayerPrefs.GetInt(EnabledKey) == 1;
        }

        /// <summary>
        /// Blocks on a native dialog, then saves the answer immediately so it persists even if the
        /// game exits abnormally.
        /// </summary>
        private static bool AskToEnable(string message)
        {
            bool enabled = MessageBox(
                GetActiveWindow(),
                message,
                "汉化补丁更新检测",
                MessageBoxYesNoInformation) == DialogYes;
            PlayerPrefs.SetInt(EnabledKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            return enabled;
        }

        /// <summary>
        /// For version 12 the query ends with "&amp;versionCode=12", with the app id URL-escaped.
        /// The timeout is 10 seconds, and a non-200 success such as 204 is logged as a failure.
        /// </summary>
        private static IEnumerator CheckForUpdate(int versionCode)
        {
            string url = CheckEndpoint
                + "?appId=" + Uri.EscapeDataString(AppId)
                + "&versionCode="
                + versionCode.ToString(CultureInfo.InvariantCulture);

            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.timeout = 10;
                Debug.Log("[PatchUpdateChecker] Requesting " + url);
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success
                    && request.responseCode == 200)
                {
                    Debug.Log(
                        "[PatchUpdateChecker] Update response received.");
                    HandleResponse(request.downloadHandler.text, versionCode);
                }
                else
                    Debug.LogWarning(
                        "[PatchUpdateChecker] Update check failed: "
                        + request.error);
            }
        }

        private static void HandleResponse(string json, int currentVersionCode)
        {
            try
            {
                UpdateResponse response =
                    JsonUtility.FromJson<UpdateResponse>(json);
                // JsonUtility leaves missing fields at false, 0 or null. A reply with
                // latestVersionCode 12 against a current 12 is therefore ignored, because it must
                // be strictly greater.
                if (response == null || !response.updateAvailable
                    || response.latestVersionCode <= currentVersionCode)
                    return;

                Uri downloadUri;
                // A null or relative downloadUrl fails TryCreate, and an http link is rejected, so
                // only absolute HTTPS links reach the browser.
                if (!Uri.TryCreate(response.downloadUrl,
                    UriKind.Absolute, out downloadUri)
                    || downloadUri.Scheme != Uri.UriSchemeHttps)
                {
                    Debug.LogWarning(
                        "[PatchUpdateChecker] Invalid download URL in update response.");
                    return;
                }

                int result = MessageBox(
                    GetActiveWindow(),
                    "发现新的汉化补丁。是否打开下载页面？",
                    "汉化补丁更新",
                    MessageBoxYesNoInformation);
                if (result == DialogYes)
                    Application.OpenURL(downloadUri.AbsoluteUri);
            }
            catch (Exception error)
            {
                Debug.LogWarning(
                    "[PatchUpdateChecker] Could not process update response: "
                    + error);
            }
        }

        /// <summary>
        /// JsonUtility maps public fields by exact name, so these must match the server's JSON
        /// keys.
        /// </summary>
        [Serializable]
        private sealed class UpdateResponse
        {
            public bool updateAvailable;
            public int latestVersionCode;
            public string downloadUrl;
        }
    }
}
