/*
 * Attaches a full-screen subtitle overlay to a video plane object and keeps it in step with the
 * movie. The movie name is reduced to a bare file name, and a matching .ass script is read first
 * from a package manager found by reflection, then from a Subtitles folder under the data path.
 * The listed font families in the script are rewritten, and a native renderer is created from the
 * script and font bytes. A per-plane driver polls the plane's playback time about thirty times a
 * second and hands it to a background thread that renders RGBA pixels natively; the driver uploads
 * finished frames to a texture on the main thread. The two threads pass three byte buffers between
 * them under one lock, and a static registry maps each plane to its one driver so that detaching
 * stops the thread before native memory is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace AssSubtitleRuntimePatch
{
    public static class RuntimePatch
    {
        /// <summary>
        /// Folder under Application.dataPath that is searched for loose scripts only after the
        /// package lookup returns nothing.
        /// </summary>
        private const string SubtitleDirectoryName = "Subtitles";
        /// <summary>
        /// Folder prefix used inside the package, so a movie named "op" is looked up as
        /// "subtitles/op.ass".
        /// </summary>
        private const string SubtitlePackageDirectoryName = "subtitles";
        /// <summary>
        /// Font file expected directly under Application.dataPath; its bytes and its path are both
        /// passed to the native renderer when it exists.
        /// </summary>
        private const string FallbackFontFileName = "LXGWWenKai-Medium.ttf";
        /// <summary>
        /// Family name written into the script in place of the four families listed in
        /// RewriteSubtitleFonts.
        /// </summary>
        private const string FallbackFontFamily = "LXGW WenKai Medium";
        /// <summary>
        /// Canvas sorting order for the overlay; screen-space canvases with a lower order are drawn
        /// beneath it.
        /// </summary>
        private const int OverlaySortingOrder = 32760;
        /// <summary>
        /// One driver per plane, keyed by the plane object itself; Attach overwrites the entry and
        /// Detach removes it.
        /// </summary>
        private static readonly Dictionary<object, SubtitleDriver> ActiveDrivers = new Dictionary<object, SubtitleDriver>();
        /// <summary>
        /// These latches make each kind of failure warning appear once per process, however many
        /// attaches fail.
        /// </summary>
        private static bool nativeUnavailableLogged;
        private static bool packageReadUnavailableLogged;

        /// <summary>
        /// Does nothing unless the name normalizes to something and a subtitle script is found.
        /// Only then is any overlay this plane already has torn down, so a plane never has two
        /// drivers.
        /// </summary>
        public static void AttachMovieSubtitle(object videoPlane, string movieName, int cancelFlag)
        {
            if (videoPlane == null)
            {
                return;
            }

            // A backslash path such as "Movies\\op.usm" first becomes "Movies/op.usm" and then
            // "op".
            string normalizedName = NormalizeMovieName(movieName);
            if (string.IsNullOrEmpty(normalizedName))
            {
                return;
            }

            ResourceBytes subtitle;
            if (!TryLoadSubtitle(normalizedName, out subtitle))
            {
                return;
            }

            // Any old overlay is removed only once a replacement script is known to exist, so a
            // failed lookup leaves the current subtitles running.
            DetachMovieSubtitle(videoPlane);

            string fontPath = Path.Combine(Application.dataPath, FallbackFontFileName);
            if (!File.Exists(fontPath))
            {
                // With an empty path, the File.Exists check further down also fails, so no font
                // bytes are read and the renderer receives an empty fallback path.
                fontPath = string.Empty;
            }

            GameObject overlayObject = null;
            try
            {
                overlayObject = new GameObject("ASS Subtitle Overlay : " + normalizedName);
                // The overlay survives scene loads; only Detach or a failed attach removes it.
                UnityEngine.Object.DontDestroyOnLoad(overlayObject);

                Canvas canvas = overlayObject.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = OverlaySortingOrder;

                CanvasScaler scaler = overlayObject.AddComponent<CanvasScaler>();
                // The raw image stretches over the whole canvas, so these scaler settings do not
                // change how much of the screen the subtitles cover.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;

                GraphicRaycaster raycaster = overlayObject.AddComponent<GraphicRaycaster>();
                // The raycaster is turned off here and raycastTarget is cleared below, so the
                // overlay never takes pointer input from the UI underneath.
                raycaster.enabled = false;

                GameObject textureObject = new GameObject("ASS Subtitle Texture");
                textureObject.transform.SetParent(overlayObject.transform, false);

                RawImage rawImage = textureObject.AddComponent<RawImage>();
                rawImage.raycastTarget = false;
                // A height of -1 with a y origin of 1 flips the texture vertically, so the first
                // row of the byte buffer is drawn at the top of the screen.
                rawImage.uvRect = new Rect(0f, 1f, 1f, -1f);

                RectTransform rectTransform = rawImage.rectTransform;
                // Zero offsets with anchors running from 0 to 1 make the image fill the canvas
                // exactly.
                rectTransform.anchorMin = Vector2.zero;
                rectTransform.anchorMax = Vector2.one;
                rectTransform.offsetMin = Vector2.zero;
                rectTransform.offsetMax = Vector2.zero;

                byte[] fontData = File.Exists(fontPath) ? File.ReadAllBytes(fontPath) : null;
                SubtitleDriver driver = overlayObject.AddComponent<SubtitleDriver>();
                // The renderer gets the rewritten copy; when nothing matched, this is the same
                // array that was loaded.
                byte[] subtitleData = RewriteSubtitleFonts(subtitle.Data);
                // Any failure to load the native library or find its entry points surfaces as an
                // exception from this call and is handled by the catch blocks below; a failed
                // create instead returns with IsReady false.
                driver.Initialize(videoPlane, rawImage, subtitleData, fontData, fontPath, subtitle.Source);
                if (!driver.IsReady)
                {
                    UnityEngine.Object.Destroy(overlayObject);
                    return;
                }

                // The driver is registered only after the native renderer exists, so Detach never
                // sees a driver that has no handle.
                ActiveDrivers[videoPlane] = driver;
                Debug.Log("[AssSubtitleRuntimePatch] Attached subtitle: " + subtitle.Source);
                return;
            }
            catch (DllNotFoundException ex)
            {
                // These three exceptions mean the native library or one of its functions could not
                // be loaded; the warning is logged once, and the overlay is destroyed after the
                // catch blocks.
                LogNativeUnavailable(ex);
            }
            catch (BadImageFormatException ex)
            {
                LogNativeUnavailable(ex);
            }
            catch (EntryPointNotFoundException ex)
            {
                LogNativeUnavailable(ex);
            }
            catch (Exception ex)
            {
                // Any other failure is logged on every attempt, with the full exception.
                Debug.LogWarning("[AssSubtitleRuntimePatch] Attach failed: " + ex);
            }

            // A failed attach discards its overlay too: it is never registered.
            if (overlayObject != null)
            {
                UnityEngine.Object.Destroy(overlayObject);
            }
        }

        /// <summary>
        /// Decodes the script as UTF-8, replaces each listed family name with the fallback family,
        /// and re-encodes only when the text changed; on a decoding or encoding error the original
        /// bytes are returned unchanged.
        /// </summary>
        private static byte[] RewriteSubtitleFonts(byte[] subtitleData)
        {
            if (subtitleData == null || subtitleData.Length == 0)
            {
                return subtitleData;
            }

            try
            {
                string text = System.Text.Encoding.UTF8.GetString(subtitleData);
                string rewritten = text
                    .Replace("Noto Sans CJK JP", FallbackFontFamily)
                    .Replace("Noto Sans CJK SC", FallbackFontFamily)
                    .Replace("Noto Sans JP", FallbackFontFamily)
                    .Replace("Noto Sans SC", FallbackFontFamily);
                // An ordinal comparison detects whether any replacement happened; when none did,
                // the original array is returned and no new bytes are allocated.
                if (!string.Equals(text, rewritten, StringComparison.Ordinal))
                {
                    return System.Text.Encoding.UTF8.GetBytes(rewritten);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AssSubtitleRuntimePatch] ASS font rewrite failed, using original data: " + ex.Message);
            }

            return subtitleData;
        }

        /// <summary>
        /// Does nothing for a plane with no registered driver, so calling it twice, or calling it
        /// for a plane that never attached, is harmless.
        /// </summary>
        public static void DetachMovieSubtitle(object videoPlane)
        {
            if (videoPlane == null)
            {
                return;
            }

            SubtitleDriver driver;
            if (!ActiveDrivers.TryGetValue(videoPlane, out driver))
            {
                return;
            }

            // The entry is removed before teardown, so the registry no longer points at a driver
            // that is being destroyed.
            ActiveDrivers.Remove(videoPlane);
            if (driver != null)
            {
                // Destroy is deferred until the end of the frame, so the thread is joined and the
                // native handle freed right away; the later OnDestroy call then finds nothing left
                // to release.
                driver.DisposeNative();
                UnityEngine.Object.Destroy(driver.gameObject);
            }
        }

        private static string NormalizeMovieName(string movieName)
        {
            if (string.IsNullOrEmpty(movieName))
            {
                return string.Empty;
            }

            // On platforms where Path treats only '/' as a separator, this replacement lets
            // directory parts written with '\\' be stripped as well.
            string normalized = movieName.Replace('\\', '/');
            normalized = Path.GetFileNameWithoutExtension(normalized);
            return normalized ?? string.Empty;
        }

        /// <summary>
        /// The package is checked first and the loose file second; a package entry that yields null
        /// or zero bytes falls through to the loose file.
        /// </summary>
        private static bool TryLoadSubtitle(string normalizedName, out ResourceBytes resource)
        {
            resource = null;
            string packageRelativePath = SubtitlePackageDirectoryName + "/" + normalizedName + ".ass";
            byte[] packageBytes = TryReadDalraDorPackageBytes(packageRelativePath);
            if (packageBytes != null && packageBytes.Length > 0)
            {
                resource = new ResourceBytes(packageBytes, "DalraDor:" + packageRelativePath);
                return true;
            }

            string loosePath = Path.Combine(Application.dataPath, SubtitleDirectoryName);
            loosePath = Path.Combine(loosePath, normalizedName + ".ass");
            if (File.Exists(loosePath))
            {
                resource = new ResourceBytes(File.ReadAllBytes(loosePath), loosePath);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each reflection step that finds nothing returns null, so the loose-file lookup still
        /// runs when the package system is missing or has a different shape.
        /// </summary>
        private static byte[] TryReadDalraDorPackageBytes(string relativePath)
        {
            object package = null;
            try
            {
                // With throwOnError set to false, a missing assembly or type yields null rather
                // than an exception.
                Type packageManagerType = Type.GetType("DalraDor.File.PackageManager, DalraDor.File", false);
                if (packageManagerType == null)
                {
                    return null;
                }

                object manager = GetSingletonInstance(packageManagerType);
                if (manager == null)
                {
                    return null;
                }

                System.Reflection.MethodInfo searchFile = packageManagerType.GetMethod(
                    "SearchFile",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                    null,
                    new Type[] { typeof(string), typeof(bool) },
                    null);
                if (searchFile == null)
                {
                    return null;
                }

                package = searchFile.Invoke(manager, new object[] { relativePath, true });
                if (package == null)
                {
                    return null;
                }

                System.Reflection.MethodInfo readBytes = package.GetType().GetMethod(
                    "ReadBytes",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);
                if (readBytes == null)
                {
                    return null;
                }

                // A result that is not a byte array also becomes null.
                return readBytes.Invoke(package, null) as byte[];
            }
            catch (Exception ex)
            {
                // Any reflection or read failure is warned about once; every later failure returns
                // null silently.
                if (!packageReadUnavailableLogged)
                {
                    packageReadUnavailableLogged = true;
                    Debug.LogWarning("[AssSubtitleRuntimePatch] DalraDor package subtitle read unavailable: " + ex.Message);
                }
                return null;
            }
            finally
            {
                // Runs on every path, including exceptions thrown by ReadBytes, so a package
                // object returned by SearchFile is disposed whenever it implements IDisposable.
                IDisposable disposable = package as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// Walks from the concrete type up through its base types and returns the value of the
        /// first public static Instance property found, which may itself be null; it returns null
        /// when no such property exists.
        /// </summary>
        private static object GetSingletonInstance(Type concreteType)
        {
            for (Type type = concreteType; type != null; type = type.BaseType)
            {
                System.Reflection.PropertyInfo instance = type.GetProperty(
                    "Instance",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.FlattenHierarchy);
                if (instance != null)
                {
                    return instance.GetValue(null, null);
                }
            }

            return null;
        }

        private static void LogNativeUnavailable(Exception ex)
        {
            if (nativeUnavailableLogged)
            {
                return;
            }

            nativeUnavailableLogged = true;
            Debug.LogWarning("[AssSubtitleRuntimePatch] Native ass_bridge unavailable: " + ex.Message);
        }

        /// <summary>
        /// Pairs the loaded bytes with a label for log messages: a package-prefixed relative path
        /// or the full path of the loose file.
        /// </summary>
        private sealed class ResourceBytes
        {
            public readonly byte[] Data;
            public readonly string Source;

            public ResourceBytes(byte[] data, string source)
            {
                Data = data;
                Source = source;
            }
        }
    }

    /// <summary>
    /// Owns one native renderer and its texture. Update runs on the main thread, reads the clock,
    /// posts requests and uploads frames, while a background thread renders the requests; the two
    /// share state only through renderLock and the AutoResetEvent.
    /// </summary>
    internal sealed class SubtitleDriver : MonoBehaviour
    {
        private const int BytesPerPixel = 4;
        /// <summary>
        /// About 33.3 ms between render requests, whatever the frame rate.
        /// </summary>
        private const float RequestIntervalSeconds = 1f / 30f;
        /// <summary>
        /// Guards the request fields, the stop flag, the ready and spare buffers, and the pending
        /// warning, all of which both threads touch.
        /// </summary>
        private readonly object renderLock = new object();
        private object videoPlane;
        /// <summary>
        /// Found by name on the plane's runtime type, including non-public members; any of these
        /// three may be null.
        /// </summary>
        private System.Reflection.MethodInfo getCurrentTime;
        private System.Reflection.MethodInfo getPlayTime;
        private System.Reflection.FieldInfo isPlayField;
        private RawImage rawImage;
        private Texture2D texture;
        private byte[] rgbaBuffer;
        private IntPtr renderer;
        private int width;
        private int height;
        /// <summary>
        /// Negative means the fallback clock is not running.
        /// </summary>
        private float fallbackClockStart = -1f;
        private float nextRequestTime;
        private System.Threading.AutoResetEvent renderSignal;
        private System.Threading.Thread renderThread;
        private bool stopRenderThread;
        private bool renderThreadStarted;
        /// <summary>
        /// Mailbox for the worker: each new request overwrites these and increments requestVersion,
        /// and the worker renders only when the version differs from the last one it handled.
        /// </summary>
        private int requestedWidth;
        private int requestedHeight;
        private long requestedTimeMs;
        private int requestVersion;
        /// <summary>
        /// Buffer rotation: the worker fills workerBuffer, hands it over as readyBuffer, and the
        /// main thread returns used frames as spareBuffer for reuse.
        /// </summary>
        private byte[] workerBuffer;
        private byte[] readyBuffer;
        private byte[] spareBuffer;
        private string pendingWorkerWarning;
        private bool fallbackClockLogged;

        public bool IsReady
        {
            // Zero means native creation failed or DisposeNative has already run.
            get { return renderer != IntPtr.Zero; }
        }

        public void Initialize(
            object plane,
            RawImage image,
            byte[] subtitleData,
            byte[] fontData,
            string fontPath,
            string subtitlePath)
        {
            videoPlane = plane;
            rawImage = image;
            getCurrentTime = videoPlane.GetType().GetMethod(
                "GetCurrentTime",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            getPlayTime = videoPlane.GetType().GetMethod(
                "GetPlayTime",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            isPlayField = videoPlane.GetType().GetField(
                "isPlay",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

            int requestWidth;
            int requestHeight;
            GetRenderSize(out requestWidth, out requestHeight);
            // The texture is created first so that width and height hold the current screen size
            // when the native renderer is created.
            RecreateTexture(requestWidth, requestHeight);

            int fontLength = fontData == null ? 0 : fontData.Length;
            renderer = NativeMethods.ass_bridge_create_from_memory(
                subtitleData,
                subtitleData == null ? 0 : subtitleData.Length,
                fontData,
                fontLength,
                fontPath,
                width,
                height);
            if (renderer == IntPtr.Zero)
            {
                Debug.LogWarning("[AssSubtitleRuntimePatch] ass_bridge_create failed for " + subtitlePath);
                // On failure the texture is released and no thread or event is created, so IsReady
                // stays false and DisposeNative has only the texture left to release.
                DisposeTexture();
                return;
            }

            // The event must exist before StartRenderThread, which signals it.
            renderSignal = new System.Threading.AutoResetEvent(false);
            StartRenderThread();
        }

        private void Update()
        {
            if (renderer == IntPtr.Zero || rawImage == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (now >= nextRequestTime)
            {
                // The next deadline is measured from now rather than from the old deadline, so one
                // long frame does not cause a burst of catch-up requests.
                nextRequestTime = now + RequestIntervalSeconds;

                int requestWidth;
                int requestHeight;
                GetRenderSize(out requestWidth, out requestHeight);
                // On a resize the main-thread texture is rebuilt immediately, and the worker
                // resizes its own buffer when it picks up this request.
                if (requestWidth != width || requestHeight != height)
                {
                    RecreateTexture(requestWidth, requestHeight);
                }
                SubmitRenderRequest(GetMovieTimeMs(), width, height);
            }

            LogPendingWorkerWarning();

            byte[] frame;
            if (!TryTakeReadyFrame(out frame))
            {
                return;
            }

            try
            {
                // Frames rendered at an older size are dropped: after a switch from 1920x1080 to
                // 1280x720, a leftover 8,294,400-byte frame no longer matches the new
                // 3,686,400-byte buffer.
                if (texture != null && frame.Length == rgbaBuffer.Length)
                {
                    texture.LoadRawTextureData(frame);
                    texture.Apply(false, false);
                }
            }
            finally
            {
                // The buffer goes back to the pool whether or not it was uploaded.
                ReleaseFrameBuffer(frame);
            }
        }

        public void DisposeNative()
        {
            // The thread is joined before the handle is destroyed, so the worker can no longer be
            // rendering with a freed renderer.
            StopRenderThread();

            if (renderer != IntPtr.Zero)
            {
                NativeMethods.ass_bridge_destroy(renderer);
                renderer = IntPtr.Zero;
            }
            DisposeTexture();
        }

        /// <summary>
        /// Uses, in order, a positive GetCurrentTime, then a positive GetPlayTime, then a local
        /// clock that runs only while the plane reports that it is playing.
        /// </summary>
        private long GetMovieTimeMs()
        {
            if (videoPlane == null)
            {
                return 0L;
            }

            long currentTime = InvokeMovieTimeMethod(getCurrentTime);
            if (currentTime > 0L)
            {
                return currentTime;
            }

            long playTime = InvokeMovieTimeMethod(getPlayTime);
            if (playTime > 0L)
            {
                return playTime;
            }

            if (!IsVideoPlanePlaying())
            {
                // Stopping resets the fallback clock, so it restarts from zero when playback
                // resumes.
                fallbackClockStart = -1f;
                return 0L;
            }

            if (fallbackClockStart < 0f)
            {
                // The first playing call starts the clock and reports 0 ms.
                fallbackClockStart = Time.unscaledTime;
                return 0L;
            }
            if (!fallbackClockLogged)
            {
                fallbackClockLogged = true;
                Debug.LogWarning("[AssSubtitleRuntimePatch] Using fallback subtitle clock.");
            }
            // A clock started at unscaled time 10.0 s and read at 12.5 s gives 2500 ms.
            return (long)((Time.unscaledTime - fallbackClockStart) * 1000f);
        }

        /// <summary>
        /// Only a double or float result counts, read as seconds and truncated to whole
        /// milliseconds: 1.9999 gives 1999. Any other result, a missing method or an exception
        /// gives 0, which sends the caller on to the next source.
        /// </summary>
        private long InvokeMovieTimeMethod(System.Reflection.MethodInfo method)
        {
            if (method == null || videoPlane == null)
            {
                return 0L;
            }

            try
            {
                object value = method.Invoke(videoPlane, null);
                if (value is double)
                {
                    return (long)((double)value * 1000d);
                }
                if (value is float)
                {
                    return (long)((float)value * 1000f);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AssSubtitleRuntimePatch] Failed to query movie time: " + ex.Message);
            }

            return 0L;
        }

        /// <summary>
        /// An unknown play state counts as playing, so the fallback clock still runs when the field
        /// is missing or is not a bool.
        /// </summary>
        private bool IsVideoPlanePlaying()
        {
            if (isPlayField == null || videoPlane == null)
            {
                return true;
            }

            try
            {
                object value = isPlayField.GetValue(videoPlane);
                if (value is bool)
                {
                    return (bool)value;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AssSubtitleRuntimePatch] Failed to query movie play state: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Seeds the first request with time 0 at the current size and allocates the worker buffer
        /// before the thread exists, so no other thread can touch it yet. The worker starts with a
        /// last-seen version of -1, so its first pass always renders.
        /// </summary>
        private void StartRenderThread()
        {
            lock (renderLock)
            {
                requestedWidth = width;
                requestedHeight = height;
                requestedTimeMs = 0L;
                requestVersion++;
                workerBuffer = new byte[width * height * BytesPerPixel];
            }

            renderThread = new System.Threading.Thread(RenderThreadMain);
            renderThread.IsBackground = true;
            renderThread.Name = "ASS Subtitle Renderer";
            renderThread.Start();
            renderThreadStarted = true;
            renderSignal.Set();
        }

        /// <summary>
        /// The stop flag is set under the lock, and the event is signaled to cut short the worker's
        /// 10 ms wait. The thread is joined before the event is closed, so the worker never waits
        /// on a closed handle.
        /// </summary>
        private void StopRenderThread()
        {
            if (!renderThreadStarted)
            {
                return;
            }

            lock (renderLock)
            {
                stopRenderThread = true;
            }

            if (renderSignal != null)
            {
                renderSignal.Set();
            }

            if (renderThread != null)
            {
                renderThread.Join();
                renderThread = null;
            }

            if (renderSignal != null)
            {
                renderSignal.Close();
                renderSignal = null;
            }

            renderThreadStarted = false;
        }

        /// <summary>
        /// Overwrites any request the worker has not picked up yet, so only the latest time is ever
        /// rendered.
        /// </summary>
        private void SubmitRenderRequest(long timeMs, int renderWidth, int renderHeight)
        {
            lock (renderLock)
            {
                requestedTimeMs = timeMs;
                requestedWidth = renderWidth;
                requestedHeight = renderHeight;
                requestVersion++;
            }
            renderSignal.Set();
        }

        /// <summary>
        /// Takes ownership of the ready frame and clears the slot, so the same frame is never
        /// uploaded twice.
        /// </summary>
        private bool TryTakeReadyFrame(out byte[] frame)
        {
            lock (renderLock)
            {
                frame = readyBuffer;
                readyBuffer = null;
                return frame != null;
            }
        }

        private void ReleaseFrameBuffer(byte[] frame)
        {
            if (frame == null)
            {
                return;
            }

            lock (renderLock)
            {
                // The returned frame is kept as the spare only if there is no spare or the current
                // spare has a different size; otherwise it is left for garbage collection.
                if (spareBuffer == null || spareBuffer.Length != frame.Length)
                {
                    spareBuffer = frame;
                }
            }
        }

        /// <summary>
        /// Copies the latest request under the lock, then renders outside the lock so the main
        /// thread is never blocked while native rendering runs.
        /// </summary>
        private void RenderThreadMain()
        {
            try
            {
                int threadWidth = 0;
                int threadHeight = 0;
                int lastSeenRequestVersion = -1;
                while (true)
                {
                    int versionToRender;
                    long timeMs;
                    int renderWidth;
                    int renderHeight;
                    lock (renderLock)
                    {
                        if (stopRenderThread)
                        {
                            return;
                        }

                        versionToRender = requestVersion;
                        timeMs = requestedTimeMs;
                        renderWidth = requestedWidth;
                        renderHeight = requestedHeight;
                    }

                    if (versionToRender == lastSeenRequestVersion)
                    {
                        // With nothing new, the thread waits up to 10 ms or until signaled, then
                        // checks the stop flag again.
                        renderSignal.WaitOne(10);
                        continue;
                    }

                    lastSeenRequestVersion = versionToRender;
                    // Starts at 0 by 0, so the first pass always sets the native frame size.
                    if (renderWidth != threadWidth || renderHeight != threadHeight)
                    {
                        threadWidth = Math.Max(1, renderWidth);
                        threadHeight = Math.Max(1, renderHeight);
                        NativeMethods.ass_bridge_set_frame_size(renderer, threadWidth, threadHeight);
                        EnsureWorkerBuffer(threadWidth * threadHeight * BytesPerPixel);
                    }

                    // The stride is one row of RGBA bytes: a width of 1920 gives 7680.
                    int rendered = NativeMethods.ass_bridge_render_rgba(
                        renderer,
                        timeMs,
                        workerBuffer,
                        threadWidth * BytesPerPixel);
                    // A positive result publishes the frame, and a negative one queues a warning;
                    // zero publishes nothing, so the texture keeps the last frame it uploaded.
                    if (rendered > 0)
                    {
                        PublishWorkerBuffer(threadWidth, threadHeight, timeMs);
                    }
                    else if (rendered < 0)
                    {
                        SetWorkerWarning("[AssSubtitleRuntimePatch] ass_bridge_render_rgba failed at " + timeMs + "ms.");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the thread, and no further frames are rendered; the message is
                // logged from Update on the main thread.
                SetWorkerWarning("[AssSubtitleRuntimePatch] render thread exception: " + ex);
            }
        }

        /// <summary>
        /// Reuses the current buffer when its length already matches.
        /// </summary>
        private void EnsureWorkerBuffer(int length)
        {
            if (workerBuffer != null && workerBuffer.Length == length)
            {
                return;
            }

            workerBuffer = new byte[length];
        }

        private void PublishWorkerBuffer(int renderWidth, int renderHeight, long timeMs)
        {
            lock (renderLock)
            {
                // If the main thread has not taken the last frame yet and the sizes match, the two
                // buffers are swapped: the stale frame becomes the next buffer to render into, and
                // no allocation happens.
                if (readyBuffer != null && readyBuffer.Length == workerBuffer.Length)
                {
                    byte[] staleFrame = readyBuffer;
                    readyBuffer = workerBuffer;
                    workerBuffer = staleFrame;
                    return;
                }

                // Otherwise the filled buffer is published, and the worker takes the spare if it
                // has the same size or allocates a fresh buffer.
                readyBuffer = workerBuffer;
                if (spareBuffer != null && spareBuffer.Length == readyBuffer.Length)
                {
                    workerBuffer = spareBuffer;
                    spareBuffer = null;
                }
                else
                {
                    workerBuffer = new byte[readyBuffer.Length];
                }
            }
        }

        private void SetWorkerWarning(string message)
        {
            lock (renderLock)
            {
                // Only the most recent message survives until Update logs it.
                pendingWorkerWarning = message;
            }
        }

        private void LogPendingWorkerWarning()
        {
            string message = null;
            lock (renderLock)
            {
                message = pendingWorkerWarning;
                pendingWorkerWarning = null;
            }

            if (!string.IsNullOrEmpty(message))
            {
                Debug.LogWarning(message);
            }
        }

        private void RecreateTexture(int newWidth, int newHeight)
        {
            DisposeTexture();
            width = newWidth;
            height = newHeight;
            // A new zeroed buffer is uploaded at once, so the fresh texture starts fully
            // transparent until a rendered frame arrives.
            rgbaBuffer = new byte[width * height * BytesPerPixel];

            texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = "ASS Subtitle Texture";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            rawImage.texture = texture;
            texture.LoadRawTextureData(rgbaBuffer);
            texture.Apply(false, false);
        }

        private static void GetRenderSize(out int renderWidth, out int renderHeight)
        {
            // Sizes are clamped to at least 1, so a screen that reports 0 by 0 gives a 1x1
            // texture.
            renderWidth = Math.Max(1, Screen.width);
            renderHeight = Math.Max(1, Screen.height);
        }

        private void DisposeTexture()
        {
            if (rawImage != null)
            {
                rawImage.texture = null;
            }

            if (texture != null)
            {
                Destroy(texture);
                texture = null;
            }
            rgbaBuffer = null;
        }

        private void OnDestroy()
        {
            // Also covers an overlay destroyed without going through Detach; after an explicit
            // DisposeNative this call finds nothing left to release.
            DisposeNative();
        }
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// The fallback font path is marshaled as an ANSI string; the function returns a zero
        /// handle on failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ass_bridge", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern IntPtr ass_bridge_create_from_memory(
            byte[] assData,
            int assLength,
            byte[] fontData,
            int fontLength,
            string fallbackFontPath,
            int width,
            int height);

        [System.Runtime.InteropServices.DllImport("ass_bridge", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void ass_bridge_set_frame_size(IntPtr handle, int width, int height);

        [System.Runtime.InteropServices.DllImport("ass_bridge", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int ass_bridge_render_rgba(
            IntPtr handle,
            long timeMs,
            [System.Runtime.InteropServices.Out] byte[] rgba,
            int stride);

        [System.Runtime.InteropServices.DllImport("ass_bridge", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void ass_bridge_destroy(IntPtr handle);
    }
}
