/*
 * Replaces text fonts at runtime with a dynamic TextMeshPro font asset built from a TTF file on
 * disk, and gives TextMeshPro texts one of two looks: an outlined look for texts registered
 * through MarkNovelText, and a plain look with outline, underlay and glow removed for all other
 * texts. GetFontAsset builds the asset once and caches it, and most of the styling entry points do
 * nothing until that cache is filled. ProcessBilingualMessage splits marked messages: the part
 * before the marker goes back to the caller, and the part after it is added to a shared buffer.
 * That buffer is shown on a screen-space panel at the top of the screen, visible only when a
 * PlayerPrefs toggle is on, the message window is visible and the buffer has text. Each styled
 * text gets its own material copy, kept in a dictionary, and debug logging is switched on by a
 * flag file and capped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace LXGWRuntimeFontPatch
{
    public static class RuntimeFontPatch
    {
        /// <summary>
        /// Looked up first under Application.dataPath and then under the current working directory.
        /// </summary>
        private const string FontFileName = "LXGWWenKai-Medium.ttf";
        /// <summary>
        /// Separator between the display part and the original part of a message; it is located
        /// with an ordinal search, and only its first occurrence counts.
        /// </summary>
        private const string OriginalTextMarker = "\uE100\uE101\uE102";
        /// <summary>
        /// PlayerPrefs key holding 1 or 0 for the overlay toggle; when the key is absent,
        /// LoadOriginalTextSetting reads the default of 1, so the overlay starts enabled.
        /// </summary>
        private const string OriginalTextEnabledKey = "UnravelTrigger.BilingualOriginalText";
        /// <summary>
        /// Overlay size used until a novel text reports a larger one through
        /// SyncOriginalTextFontSize; ClearBilingualMessage restores it.
        /// </summary>
        private const float DefaultOriginalTextFontSize = 30f;
        /// <summary>
        /// Cap on DebugLog lines for the whole run; the summary lines from the two clean-up scans
        /// are counted separately by cleanLogCount.
        /// </summary>
        private const int MaxDebugLogs = 160;
        /// <summary>
        /// Matches one or more backslash escapes at the very end of a string, each either
        /// backslash-@ or a backslash followed by a letter and then letters, digits, dots, plus or
        /// minus signs. For example, in abc\n\@ the match starts at index 3 and its value is \n\@.
        /// </summary>
        private static readonly Regex TrailingEscapePattern = new Regex(
            @"(?:\\(?:@|[A-Za-z][A-Za-z0-9.+-]*))+$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Opaque black outline given to novel texts whose own outline colour is fully transparent,
        /// or which have a near-white outline over near-white text.
        /// </summary>
        private static readonly Color32 FallbackNovelOutlineColor = new Color32(0, 0, 0, 255);
        /// <summary>
        /// Assigned only when creation succeeds; while it is null, ApplyDefaultOutline,
        /// ApplyPlainUiState and CleanActiveNonNovelText return without doing anything.
        /// </summary>
        private static TMP_FontAsset cachedFontAsset;
        /// <summary>
        /// Set before the first creation attempt, so a missing file or a failed build is never
        /// retried and later calls simply return their fallback.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// Null until IsDebugEnabled first checks for the flag files; after that the result is
        /// reused for the rest of the run.
        /// </summary>
        private static bool? debugEnabled;
        private static int debugLogCount;
        private static int cleanLogCount;
        /// <summary>
        /// Makes sure PlayerPrefs is read only once; after that, originalTextEnabled is the value
        /// in use and is written back when toggled.
        /// </summary>
        private static bool originalTextSettingLoaded;
        private static bool originalTextEnabled;
        /// <summary>
        /// Starts true so the overlay can appear before SetBilingualMessageWindowVisible is ever
        /// called.
        /// </summary>
        private static bool messageWindowVisible = true;
        /// <summary>
        /// Zero means no novel text size has been recorded yet; the value only grows through
        /// SyncOriginalTextFontSize until ClearBilingualMessage resets it.
        /// </summary>
        private static float originalTextFontSize;
        private static GameObject originalTextOverlayPanel;
        private static TextMeshProUGUI originalTextOverlayText;
        private static Material originalTextOverlayMaterial;
        /// <summary>
        /// Collects the original parts of messages across calls until ClearBilingualMessage empties
        /// it.
        /// </summary>
        private static readonly StringBuilder originalText = new StringBuilder();
        /// <summary>
        /// One material copy per text, created on demand by GetOrCreateTextMaterial and reused
        /// afterwards; nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<TextMeshPro, Material> textMaterials = new Dictionary<TextMeshPro, Material>();
        /// <summary>
        /// Texts registered by MarkNovelText; being in this set decides between the outlined and
        /// the plain styling, and it makes CleanActiveNonNovelText skip the text.
        /// </summary>
        private static readonly HashSet<TextMeshPro> novelTexts = new HashSet<TextMeshPro>();

        /// <summary>
        /// Returns the cached asset, building it on the first call. It returns fallback when the
        /// file is missing, when creation throws, or on any call after a failed attempt. Every call
        /// that returns the cached asset also makes sure the overlay exists and uses that font.
        /// </summary>
        public static TMP_FontAsset GetFontAsset(TMP_FontAsset fallback)
        {
            if (cachedFontAsset != null)
            {
                EnsureOriginalTextOverlay(cachedFontAsset);
                return cachedFontAsset;
            }
            if (attempted)
            {
                return fallback;
            }

            attempted = true;
            try
            {
                string fontPath = Path.Combine(Application.dataPath, FontFileName);
                if (!File.Exists(fontPath))
                {
                    fontPath = Path.Combine(Directory.GetCurrentDirectory(), FontFileName);
                }
                if (!File.Exists(fontPath))
                {
                    Debug.LogWarning("[LXGWRuntimeFontPatch] Font file not found: " + fontPath);
                    return fallback;
                }

                // The creation arguments are sampling size 50, atlas padding 9, SDFAA rendering, a
                // 4096 by 4096 atlas, dynamic population and multi-atlas enabled; the padding
                // later sets _GradientScale to 9 + 1 = 10 in ConfigurePlainUiMaterial.
                Font dynamicFont = new Font(fontPath);
                TMP_FontAsset fontAsset = TMP_FontAsset.CreateFontAsset(
                    dynamicFont,
                    50,
                    9,
                    GlyphRenderMode.SDFAA,
                    4096,
                    4096,
                    AtlasPopulationMode.Dynamic,
                    true);
                fontAsset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
                fontAsset.isMultiAtlasTexturesEnabled = true;
                fontAsset.name = "LXGW WenKai Dynamic TMP";
                // Copies the fallback's material so the shader and its settings come from the
                // existing font, then points the copy at the new atlas with all effects off. The
                // cache is still null at this point, so _GradientScale takes the constant 10,
                // which equals padding 9 + 1.
                if (fallback != null && fallback.material != null)
                {
                    Material material = new Material(fallback.material);
                    material.name = "LXGW WenKai Dynamic TMP Material";
                    ConfigurePlainUiMaterial(material, fontAsset.atlasTexture);
                    fontAsset.material = material;
                }
                else if (fontAsset.material != null)
                {
                    ConfigurePlainUiMaterial(fontAsset.material, fontAsset.atlasTexture);
                }

                // Assigned only after configuration finishes; an exception before this line leaves
                // the cache null while attempted stays true.
                cachedFontAsset = fontAsset;
                EnsureOriginalTextOverlay(cachedFontAsset);
                Debug.Log("[LXGWRuntimeFontPatch] Created dynamic TMP font asset from " + fontPath);
                return cachedFontAsset;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LXGWRuntimeFontPatch] Failed to create dynamic TMP font asset: " + ex);
                return fallback;
            }
        }

        /// <summary>
        /// Returns text unchanged, with no state touched, when there is no marker. Otherwise it
        /// splits at the first marker and moves any trailing escape run from the original part to
        /// the display part. For example, the original part abc\@ keeps abc and adds \@ to the end
        /// of the display string. The original part is then added to the buffer, creating the
        /// overlay first if needed, even before a font asset exists.
        /// </summary>
        public static string ProcessBilingualMessage(string text)
        {
            int markerIndex = text.IndexOf(OriginalTextMarker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return text;
            }

            string display = text.Substring(0, markerIndex);
            string original = text.Substring(markerIndex + OriginalTextMarker.Length);
            Match trailingEscape = TrailingEscapePattern.Match(original);
            if (trailingEscape.Success)
            {
                original = original.Substring(0, trailingEscape.Index);
                display += trailingEscape.Value;
            }

            // Appended rather than replaced, so several marked messages show together on the
            // overlay until ClearBilingualMessage runs.
            originalText.Append(original);
            EnsureOriginalTextOverlay(cachedFontAsset);
            RefreshOriginalTextOverlay();
            return display;
        }

        /// <summary>
        /// Resetting the recorded size to zero lets the next novel text set a smaller size again,
        /// and the empty buffer hides the panel on refresh.
        /// </summary>
        public static void ClearBilingualMessage()
        {
            originalText.Length = 0;
            originalTextFontSize = 0f;
            if (originalTextOverlayText != null)
            {
                originalTextOverlayText.fontSize = DefaultOriginalTextFontSize;
            }
            RefreshOriginalTextOverlay();
        }

        public static void SetBilingualMessageWindowVisible(bool visible)
        {
            messageWindowVisible = visible;
            // Only the overlay's visibility follows the message window; its text and font size
            // are kept.
            RefreshOriginalTextOverlay();
        }

        /// <summary>
        /// Reads the saved setting first, so the toggle flips the persisted value rather than the
        /// initial false; the new value is saved right away.
        /// </summary>
        public static void ToggleBilingualOriginalText()
        {
            LoadOriginalTextSetting();
            originalTextEnabled = !originalTextEnabled;
            PlayerPrefs.SetInt(OriginalTextEnabledKey, originalTextEnabled ? 1 : 0);
            PlayerPrefs.Save();
            RefreshOriginalTextOverlay();
        }

        private static void LoadOriginalTextSetting()
        {
            if (originalTextSettingLoaded)
            {
                return;
            }

            originalTextSettingLoaded = true;
            // A missing key yields 1, so the overlay is enabled by default.
            originalTextEnabled = PlayerPrefs.GetInt(OriginalTextEnabledKey, 1) != 0;
        }

        /// <summary>
        /// Builds the overlay only once and keeps it across scene loads. Later calls only swap in
        /// the new font, and rebuild the overlay's material, when a different non-null asset is
        /// passed. The code relies on originalTextOverlayText being set whenever the panel exists.
        /// </summary>
        private static void EnsureOriginalTextOverlay(TMP_FontAsset fontAsset)
        {
            LoadOriginalTextSetting();
            if (originalTextOverlayPanel != null)
            {
                if (fontAsset != null && originalTextOverlayText.font != fontAsset)
                {
                    originalTextOverlayText.font = fontAsset;
                    ConfigureOriginalTextOverlayMaterial(fontAsset);
                }
                return;
            }

            GameObject canvasObj = new GameObject(
                "UnravelTrigger Japanese Original Overlay",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler));
            UnityEngine.Object.DontDestroyOnLoad(canvasObj);
            Canvas canvas = canvasObj.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest canvas sorting order, so this canvas draws above overlay
            // canvases with lower orders.
            canvas.sortingOrder = 32767;
            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales the layout against a 1920 by 1080 reference, weighting width and height
            // equally at 0.5.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Added to the canvas object, so it lives and persists together with the overlay.
            canvasObj.AddComponent<BilingualOverlayInput>();

            originalTextOverlayPanel = new GameObject(
                "Japanese Original Panel",
                typeof(RectTransform));
            originalTextOverlayPanel.transform.SetParent(canvasObj.transform, false);
            RectTransform panelRect = originalTextOverlayPanel.GetComponent<RectTransform>();
            // Stretches the panel across the full width, pinned to the top edge, 120 reference
            // units tall.
            panelRect.anchorMin = new Vector2(0f, 1f);
            panelRect.anchorMax = new Vector2(1f, 1f);
            panelRect.pivot = new Vector2(0.5f, 1f);
            panelRect.anchoredPosition = Vector2.zero;
            panelRect.sizeDelta = new Vector2(0f, 120f);

            GameObject textObj = new GameObject(
                "Japanese Original Text",
                typeof(RectTransform),
                typeof(TextMeshProUGUI));
            textObj.transform.SetParent(originalTextOverlayPanel.transform, false);
            RectTransform textRect = textObj.GetComponent<RectTransform>();
            // The text fills the panel with zero insets; with Overflow mode, long text can run
            // past the 120-unit height.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            originalTextOverlayText = textObj.GetComponent<TextMeshProUGUI>();
            originalTextOverlayText.font = fontAsset;
            // Uses the size recorded from novel texts if one has been recorded, otherwise 30.
            originalTextOverlayText.fontSize = originalTextFontSize > 0f ? originalTextFontSize : DefaultOriginalTextFontSize;
            originalTextOverlayText.fontStyle = FontStyles.Normal;
            originalTextOverlayText.color = Color.white;
            originalTextOverlayText.alignment = TextAlignmentOptions.TopLeft;
            originalTextOverlayText.enableWordWrapping = true;
            originalTextOverlayText.overflowMode = TextOverflowModes.Overflow;
            // Rich text is off, so any tags in the original text are shown literally.
            originalTextOverlayText.richText = false;
            originalTextOverlayText.raycastTarget = false;
            ConfigureOriginalTextOverlayMaterial(fontAsset);
            RefreshOriginalTextOverlay();
        }

        /// <summary>
        /// Gives the overlay its own copy of the font material: first cleared to plain, then with
        /// outline turned back on, a black outline of width 0.1 and _FaceDilate set to 0.12. When
        /// there is no font or font material it returns early and the overlay keeps its current
        /// material. It needs originalTextOverlayText to be set already.
        /// </summary>
        private static void ConfigureOriginalTextOverlayMaterial(TMP_FontAsset fontAsset)
        {
            if (fontAsset == null || fontAsset.material == null)
            {
                return;
            }

            originalTextOverlayMaterial = new Material(fontAsset.material);
            originalTextOverlayMaterial.name = "LXGW Japanese Original Overlay Material";
            ConfigurePlainUiMaterial(originalTextOverlayMaterial, fontAsset.atlasTexture);
            originalTextOverlayMaterial.EnableKeyword("OUTLINE_ON");
            if (originalTextOverlayMaterial.HasProperty("_FaceDilate"))
            {
                originalTextOverlayMaterial.SetFloat("_FaceDilate", 0.12f);
            }
            SetMaterialOutline(originalTextOverlayMaterial, new Color32(0, 0, 0, 255), 0.1f);
            originalTextOverlayText.fontSharedMaterial = originalTextOverlayMaterial;
            originalTextOverlayText.UpdateMeshPadding();
        }

        /// <summary>
        /// Does nothing before the overlay exists; text added to the buffer earlier is shown by the
        /// refresh at the end of EnsureOriginalTextOverlay. The panel is active only when all three
        /// conditions hold.
        /// </summary>
        private static void RefreshOriginalTextOverlay()
        {
            if (originalTextOverlayPanel == null)
            {
                return;
            }

            originalTextOverlayText.text = originalText.ToString();
            originalTextOverlayPanel.SetActive(
                originalTextEnabled &&
                messageWindowVisible &&
                originalText.Length > 0);
        }

        /// <summary>
        /// Any exception while reading fontMaterial is treated as having no material, in which case
        /// the full overload falls back to the font asset's material.
        /// </summary>
        public static void ApplyDefaultOutline(TextMeshPro text)
        {
            Material material = null;
            if (text != null)
            {
                try
                {
                    material = text.fontMaterial;
                }
                catch (Exception)
                {
                    material = null;
                }
            }

            ApplyDefaultOutline(text, material);
        }

        public static void ApplyDefaultOutline(TextMeshPro text, Material material)
        {
            ApplyDefaultOutline(null, text, material, 0);
        }

        /// <summary>
        /// Resolves the TextMeshPro from the object and does nothing if that fails. Black texts
        /// under a PlaneBase path are never registered and are restyled plain. Any other text is
        /// registered, outlined, and reports fontSize / 10 to the overlay; for example, a font size
        /// of 360 offers 36.
        /// </summary>
        public static void MarkNovelText(object fontText)
        {
            TextMeshPro tmp = GetTextMeshPro(fontText);
            if (tmp == null)
            {
                return;
            }

            if (IsBlackPlaneBaseText(tmp))
            {
                novelTexts.Remove(tmp);
                ApplyDefaultOutline(fontText, tmp, tmp.fontMaterial, 0);
                DebugLog("MARK_UI", fontText, tmp, false);
                return;
            }

            novelTexts.Add(tmp);
            SyncOriginalTextFontSize(tmp.fontSize / 10f);
            ApplyDefaultOutline(fontText, tmp, tmp.fontMaterial, 0);
            DebugLog("MARK", fontText, tmp, true);
        }

        /// <summary>
        /// Only ever increases the value. With 36 recorded, a later 30 is ignored; with 0 recorded,
        /// the first positive size is taken.
        /// </summary>
        private static void SyncOriginalTextFontSize(float fontSize)
        {
            if (fontSize <= originalTextFontSize)
            {
                return;
            }

            originalTextFontSize = fontSize;
            if (originalTextOverlayText != null)
            {
                originalTextOverlayText.fontSize = originalTextFontSize;
            }
        }

        /// <summary>
        /// Removes the text from the novel set and restyles it with the plain look.
        /// </summary>
        public static void UnmarkNovelText(object fontText)
        {
            TextMeshPro tmp = GetTextMeshPro(fontText);
            if (tmp == null)
            {
                return;
            }

            novelTexts.Remove(tmp);
            ApplyDefaultOutline(fontText, tmp, tmp.fontMaterial, 0);
            DebugLog("UNMARK", fontText, tmp, false);
        }

        /// <summary>
        /// Does nothing until the font asset exists. A registered text that is now a black
        /// PlaneBase text is dropped from the set and styled plain. Novel texts get a width outside
        /// 0.001 to 0.2 replaced by 0.2; for example, 0.5 or 0 becomes 0.2, while 0.1 is kept.
        /// Errors are logged rather than thrown.
        /// </summary>
        public static void ApplyDefaultOutline(object textHost, TextMeshPro text, Material material, int mode)
        {
            if (text == null || cachedFontAsset == null)
            {
                return;
            }

            try
            {
                Color32 outlineColor = text.outlineColor;
                bool isNovelText = novelTexts.Contains(text);
                if (isNovelText && IsBlackPlaneBaseText(text))
                {
                    novelTexts.Remove(text);
                    isNovelText = false;
                }
                if (isNovelText
                    && (outlineColor.a == 0
                        || (IsNearWhite(outlineColor) && IsNearWhite((Color32)text.color))))
                {
                    outlineColor = FallbackNovelOutlineColor;
                }

                // Non-novel path: the text gets the plain look, and if it is itself an active
                // black PlaneBase text, every such text in the scene is cleaned too.
                if (!isNovelText)
                {
                    ApplyPlainUiState(text);
                    MaybeBulkCleanActivePlaneBaseText(text);
                    DebugLog("APPLY_UI", textHost, text, false);
                    return;
                }

                float outlineWidth = text.outlineWidth;
                if (outlineWidth <= 0.001f || outlineWidth > 0.2f)
                {
                    outlineWidth = 0.2f;
                }

                // Uses the text's own per-text copy, taken from the given material or else the
                // font material, and configures it for the outlined look.
                Material baseMaterial = material != null ? material : cachedFontAsset.material;
                Material textMaterial = GetOrCreateTextMaterial(text, baseMaterial);
                if (textMaterial != null)
                {
                    ConfigureNativeMaterial(textMaterial, cachedFontAsset.atlasTexture, true);
                    SetMaterialOutline(textMaterial, outlineColor, outlineWidth);
                    // Assigns the same copy as both the shared and the instance material, so both
                    // references point at the configured one.
                    text.fontSharedMaterial = textMaterial;
                    text.fontMaterial = textMaterial;
                }
                text.outlineColor = outlineColor;
                text.outlineWidth = outlineWidth;
                text.UpdateMeshPadding();
                text.ForceMeshUpdate();
                DebugLog("APPLY_NOVEL", textHost, text, true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LXGWRuntimeFontPatch] Failed to apply TMP material state: " + ex);
            }
        }

        /// <summary>
        /// Looks at every loaded TextMeshPro object but handles only active, enabled ones.
        /// Registered novel texts are skipped unless they turned out to be black PlaneBase texts,
        /// which are removed from the set and cleaned. A summary is logged whenever something was
        /// cleaned, or during the first 8 summary lines.
        /// </summary>
        public static void CleanActiveNonNovelText()
        {
            if (cachedFontAsset == null)
            {
                return;
            }

            try
            {
                TextMeshPro[] allTexts = Resources.FindObjectsOfTypeAll<TextMeshPro>();
                int scanned = 0;
                int cleaned = 0;
                int skippedNovel = 0;
                for (int i = 0; i < allTexts.Length; i++)
                {
                    TextMeshPro tmp = allTexts[i];
                    if (tmp == null
                        || tmp.gameObject == null
                        || !tmp.gameObject.activeInHierarchy
                        || !tmp.enabled)
                    {
                        continue;
                    }

                    if (novelTexts.Contains(tmp))
                    {
                        if (IsBlackPlaneBaseText(tmp))
                        {
                            novelTexts.Remove(tmp);
                        }
                        else
                        {
                            skippedNovel++;
                            continue;
                        }
                    }

                    scanned++;
                    if (NeedsNonNovelCleanup(tmp))
                    {
                        ClearNonNovelTextState(tmp);
                        cleaned++;
                    }
                }

                if (IsDebugEnabled() && (cleaned > 0 || cleanLogCount < 8))
                {
                    cleanLogCount++;
                    Debug.Log("[LXGWRuntimeFontPatch] CLEAN_NON_NOVEL scanned=" + scanned +
                              " cleaned=" + cleaned + " skippedNovel=" + skippedNovel);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LXGWRuntimeFontPatch] CLEAN_NON_NOVEL failed: " + ex);
            }
        }

        /// <summary>
        /// Runs only when the text that triggered it is an active black PlaneBase text. It then
        /// cleans every active, enabled black PlaneBase text and removes any of them from the novel
        /// set.
        /// </summary>
        private static void MaybeBulkCleanActivePlaneBaseText(TextMeshPro triggerText)
        {
            if (!IsActiveBlackPlaneBaseText(triggerText))
            {
                return;
            }

            try
            {
                TextMeshPro[] allTexts = Resources.FindObjectsOfTypeAll<TextMeshPro>();
                int scanned = 0;
                int cleaned = 0;
                int staleNovelCleared = 0;
                for (int i = 0; i < allTexts.Length; i++)
                {
                    TextMeshPro tmp = allTexts[i];
                    if (tmp == null
                        || tmp.gameObject == null
                        || !tmp.gameObject.activeInHierarchy
                        || !tmp.enabled)
                    {
                        continue;
                    }

                    if (!IsBlackPlaneBaseText(tmp))
                    {
                        continue;
                    }

                    scanned++;
                    if (novelTexts.Remove(tmp))
                    {
                        staleNovelCleared++;
                    }
                    if (NeedsNonNovelCleanup(tmp))
                    {
                        ClearNonNovelTextState(tmp);
                        cleaned++;
                    }
                }

                if (IsDebugEnabled() && (cleaned > 0 || staleNovelCleared > 0 || cleanLogCount < 8))
                {
                    cleanLogCount++;
                    Debug.Log("[LXGWRuntimeFontPatch] BULK_CLEAN scanned=" + scanned +
                              " cleaned=" + cleaned + " staleNovel=" + staleNovelCleared);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LXGWRuntimeFontPatch] BULK_CLEAN failed: " + ex);
            }
        }

        private static void ClearNonNovelTextState(TextMeshPro text)
        {
            ApplyPlainUiState(text);
        }

        /// <summary>
        /// Zeroes the outline on the text, plain-configures the text's material copy, and does the
        /// same in place on the renderer's shared materials. It then rebuilds the mesh and
        /// re-applies the plain copy, so the plain settings are the last ones assigned after the
        /// rebuild.
        /// </summary>
        private static void ApplyPlainUiState(TextMeshPro text)
        {
            if (text == null || cachedFontAsset == null)
            {
                return;
            }

            Color32 transparent = new Color32(0, 0, 0, 0);
            text.outlineColor = transparent;
            text.outlineWidth = 0f;

            Material baseMaterial = null;
            try
            {
                baseMaterial = text.fontMaterial;
            }
            catch (Exception)
            {
                baseMaterial = null;
            }

            if (baseMaterial == null)
            {
                baseMaterial = cachedFontAsset.material;
            }

            Material textMaterial = GetOrCreateTextMaterial(text, baseMaterial);
            if (textMaterial != null)
            {
                ConfigurePlainUiMaterial(textMaterial, cachedFontAsset.atlasTexture);
                text.fontSharedMaterial = textMaterial;
                text.fontMaterial = textMaterial;
            }

            ApplyRendererSharedMaterials(text, delegate(Material rendererMaterial)
            {
                ConfigurePlainUiMaterial(rendererMaterial, cachedFontAsset.atlasTexture);
            });
            text.UpdateMeshPadding();
            text.ForceMeshUpdate();
            if (textMaterial != null)
            {
                ConfigurePlainUiMaterial(textMaterial, cachedFontAsset.atlasTexture);
                text.fontSharedMaterial = textMaterial;
                text.fontMaterial = textMaterial;
            }
        }

        /// <summary>
        /// Cleanup is needed when the text-level outline is visible or its material still has any
        /// effect set; a null or unreadable material alone never triggers cleanup.
        /// </summary>
        private static bool NeedsNonNovelCleanup(TextMeshPro text)
        {
            if (text == null)
            {
                return false;
            }

            if (text.outlineWidth > 0.001f || text.outlineColor.a != 0)
            {
                return true;
            }

            Material material = null;
            try
            {
                material = text.fontMaterial;
            }
            catch (Exception)
            {
                material = null;
            }

            return IsPlainUiMaterialDirty(material);
        }

        /// <summary>
        /// Each float is compared against 0.001 in absolute value, so tiny leftover values do not
        /// count as dirty; properties the shader lacks are skipped.
        /// </summary>
        private static bool IsPlainUiMaterialDirty(Material material)
        {
            if (material == null)
            {
                return false;
            }

            if (material.HasProperty("_OutlineWidth") && material.GetFloat("_OutlineWidth") > 0.001f)
            {
                return true;
            }
            if (material.HasProperty("_OutlineColor") &&
                material.GetColor("_OutlineColor").a > 0.001f)
            {
                return true;
            }
            if (material.HasProperty("_FaceDilate") && Math.Abs(material.GetFloat("_FaceDilate")) > 0.001f)
            {
                return true;
            }
            if (material.HasProperty("_WeightNormal") && Math.Abs(material.GetFloat("_WeightNormal")) > 0.001f)
            {
                return true;
            }
            if (material.HasProperty("_WeightBold") && Math.Abs(material.GetFloat("_WeightBold")) > 0.001f)
            {
                return true;
            }
            return material.IsKeywordEnabled("OUTLINE_ON")
                   || material.IsKeywordEnabled("UNDERLAY_ON")
                   || material.IsKeywordEnabled("GLOW_ON");
        }

        /// <summary>
        /// Returns the stored copy if it is still alive in Unity's sense. Otherwise it copies
        /// baseMaterial, or the font material when baseMaterial is null, and returns null if
        /// neither exists. A stored copy is never rebuilt from a different base later.
        /// </summary>
        private static Material GetOrCreateTextMaterial(TextMeshPro text, Material baseMaterial)
        {
            if (text == null)
            {
                return null;
            }

            Material existing;
            if (textMaterials.TryGetValue(text, out existing) && existing != null)
            {
                return existing;
            }

            Material source = baseMaterial != null
                ? baseMaterial
                : (cachedFontAsset != null ? cachedFontAsset.material : null);
            if (source == null)
            {
                return null;
            }

            existing = new Material(source);
            existing.name = "LXGW WenKai TMP Material Instance";
            textMaterials[text] = existing;
            return existing;
        }

        /// <summary>
        /// Uses a direct cast first, then reflection on getter methods named get_tmp and then
        /// get_textMeshPro, public or not. Any reflection exception gives null.
        /// </summary>
        private static TextMeshPro GetTextMeshPro(object source)
        {
            if (source == null)
            {
                return null;
            }

            TextMeshPro direct = source as TextMeshPro;
            if (direct != null)
            {
                return direct;
            }

            try
            {
                MethodInfo tmpProperty = source.GetType().GetMethod("get_tmp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object tmpValue = tmpProperty != null ? tmpProperty.Invoke(source, null) : null;
                TextMeshPro tmp = tmpValue as TextMeshPro;
                if (tmp != null)
                {
                    return tmp;
                }

                MethodInfo textMeshProProperty = source.GetType().GetMethod("get_textMeshPro", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object textMeshProValue = textMeshProProperty != null ? textMeshProProperty.Invoke(source, null) : null;
                return textMeshProValue as TextMeshPro;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True only for near-black text whose hierarchy path contains PlaneBase anywhere, matched
        /// case-sensitively.
        /// </summary>
        private static bool IsBlackPlaneBaseText(TextMeshPro text)
        {
            if (text == null)
            {
                return false;
            }

            return IsNearBlack(text.color) && IsPlaneBasePath(GetTransformPath(text.transform));
        }

        private static bool IsActiveBlackPlaneBaseText(TextMeshPro text)
        {
            return text != null
                   && text.gameObject != null
                   && text.gameObject.activeInHierarchy
                   && IsBlackPlaneBaseText(text);
        }

        private static bool IsPlaneBasePath(string path)
        {
            return path != null && path.IndexOf("PlaneBase", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// For example, an rgba of (0.1, 0.1, 0.1, 1) qualifies, while the same colour with alpha
        /// 0.05 does not.
        /// </summary>
        private static bool IsNearBlack(Color color)
        {
            return color.a >= 0.1f &&
                   color.r <= 0.12f &&
                   color.g <= 0.12f &&
                   color.b <= 0.12f;
        }

        /// <summary>
        /// Works on byte channels; for example, (230, 230, 230, 200) qualifies, while (230, 230,
        /// 230, 100) fails on alpha.
        /// </summary>
        private static bool IsNearWhite(Color32 color)
        {
            return color.r >= 220 && color.g >= 220 && color.b >= 220 && color.a >= 128;
        }

        /// <summary>
        /// Walks up the parents to build Root/Child/Leaf; a null transform gives the literal
        /// &lt;null&gt;.
        /// </summary>
        private static string GetTransformPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }

            string path = transform.name;
            Transform parent = transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        /// <summary>
        /// Writes only the properties the shader actually has, so materials without outline support
        /// are left alone.
        /// </summary>
        private static void SetMaterialOutline(Material material, Color32 outlineColor, float outlineWidth)
        {
            if (material == null)
            {
                return;
            }

            if (material.HasProperty("_OutlineColor"))
            {
                material.SetColor("_OutlineColor", outlineColor);
            }
            if (material.HasProperty("_OutlineWidth"))
            {
                material.SetFloat("_OutlineWidth", outlineWidth);
            }
        }

        /// <summary>
        /// With the outline on, this sets dilate 0.25, gradient scale 6, _ScaleRatioA to 0.2 /
        /// 0.24, about 0.833, and bold weight 0.75; with it off, dilate is 0 and the ratio is 1.
        /// Texture size falls back to 4096 when there is no atlas, matching the size used at
        /// creation.
        /// </summary>
        private static void ConfigureNativeMaterial(Material material, Texture atlasTexture, bool enableOutline)
        {
            if (material == null)
            {
                return;
            }

            if (enableOutline)
            {
                material.EnableKeyword("OUTLINE_ON");
            }
            else
            {
                material.DisableKeyword("OUTLINE_ON");
            }
            material.DisableKeyword("UNDERLAY_ON");
            material.DisableKeyword("GLOW_ON");

            if (atlasTexture != null && material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", atlasTexture);
            }
            if (material.HasProperty("_FaceColor"))
            {
                material.SetColor("_FaceColor", Color.white);
            }
            if (material.HasProperty("_FaceDilate"))
            {
                material.SetFloat("_FaceDilate", enableOutline ? 0.25f : 0f);
            }
            if (material.HasProperty("_GradientScale"))
            {
                material.SetFloat("_GradientScale", 6f);
            }
            if (material.HasProperty("_ScaleRatioA"))
            {
                material.SetFloat("_ScaleRatioA", enableOutline ? (0.2f / 0.24f) : 1f);
            }
            if (material.HasProperty("_OutlineSoftness"))
            {
                material.SetFloat("_OutlineSoftness", 0f);
            }
            ClearMaterialUnderlayAndGlow(material);
            if (material.HasProperty("_TextureWidth"))
            {
                material.SetFloat("_TextureWidth", atlasTexture != null ? atlasTexture.width : 4096f);
            }
            if (material.HasProperty("_TextureHeight"))
            {
                material.SetFloat("_TextureHeight", atlasTexture != null ? atlasTexture.height : 4096f);
            }
            if (material.HasProperty("_WeightNormal"))
            {
                material.SetFloat("_WeightNormal", 0f);
            }
            if (material.HasProperty("_WeightBold"))
            {
                material.SetFloat("_WeightBold", 0.75f);
            }
        }

        /// <summary>
        /// Turns off every effect, makes the outline transparent with width 0, and sets all scale
        /// ratios to 1 and both weights to 0. _GradientScale becomes atlas padding + 1, which is 10
        /// both for padding 9 and when no asset is cached.
        /// </summary>
        private static void ConfigurePlainUiMaterial(Material material, Texture atlasTexture)
        {
            if (material == null)
            {
                return;
            }

            material.DisableKeyword("OUTLINE_ON");
            material.DisableKeyword("UNDERLAY_ON");
            material.DisableKeyword("GLOW_ON");

            if (atlasTexture != null && material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", atlasTexture);
            }
            if (material.HasProperty("_FaceColor"))
            {
                material.SetColor("_FaceColor", Color.white);
            }
            SetMaterialOutline(material, new Color32(0, 0, 0, 0), 0f);
            if (material.HasProperty("_FaceDilate"))
            {
                material.SetFloat("_FaceDilate", 0f);
            }
            if (material.HasProperty("_GradientScale"))
            {
                float padding = cachedFontAsset != null ? cachedFontAsset.atlasPadding + 1f : 10f;
                material.SetFloat("_GradientScale", padding);
            }
            if (material.HasProperty("_ScaleRatioA"))
            {
                material.SetFloat("_ScaleRatioA", 1f);
            }
            if (material.HasProperty("_ScaleRatioB"))
            {
                material.SetFloat("_ScaleRatioB", 1f);
            }
            if (material.HasProperty("_ScaleRatioC"))
            {
                material.SetFloat("_ScaleRatioC", 1f);
            }
            if (material.HasProperty("_OutlineSoftness"))
            {
                material.SetFloat("_OutlineSoftness", 0f);
            }
            ClearMaterialUnderlayAndGlow(material);
            if (material.HasProperty("_TextureWidth"))
            {
                material.SetFloat("_TextureWidth", atlasTexture != null ? atlasTexture.width : 4096f);
            }
            if (material.HasProperty("_TextureHeight"))
            {
                material.SetFloat("_TextureHeight", atlasTexture != null ? atlasTexture.height : 4096f);
            }
            if (material.HasProperty("_WeightNormal"))
            {
                material.SetFloat("_WeightNormal", 0f);
            }
            if (material.HasProperty("_WeightBold"))
            {
                material.SetFloat("_WeightBold", 0f);
            }
        }

        /// <summary>
        /// Edits each non-null shared material in place and assigns the array back to the renderer.
        /// Because these are shared materials, the changes reach every renderer that uses them.
        /// Exceptions are logged, not thrown.
        /// </summary>
        private static void ApplyRendererSharedMaterials(TextMeshPro text, Action<Material> configure)
        {
            if (text == null || configure == null)
            {
                return;
            }

            try
            {
                Renderer renderer = text.GetComponent<Renderer>();
                if (renderer == null)
                {
                    return;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null)
                {
                    return;
                }

                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        configure(materials[i]);
                    }
                }
                renderer.sharedMaterials = materials;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LXGWRuntimeFontPatch] Failed to apply renderer material state: " + ex);
            }
        }

        /// <summary>
        /// Zeroes every underlay and glow colour and parameter that the shader has.
        /// </summary>
        private static void ClearMaterialUnderlayAndGlow(Material material)
        {
            if (material == null)
            {
                return;
            }

            if (material.HasProperty("_UnderlayColor"))
            {
                material.SetColor("_UnderlayColor", new Color32(0, 0, 0, 0));
            }
            if (material.HasProperty("_UnderlayOffsetX"))
            {
                material.SetFloat("_UnderlayOffsetX", 0f);
            }
            if (material.HasProperty("_UnderlayOffsetY"))
            {
                material.SetFloat("_UnderlayOffsetY", 0f);
            }
            if (material.HasProperty("_UnderlayDilate"))
            {
                material.SetFloat("_UnderlayDilate", 0f);
            }
            if (material.HasProperty("_UnderlaySoftness"))
            {
                material.SetFloat("_UnderlaySoftness", 0f);
            }
            if (material.HasProperty("_GlowColor"))
            {
                material.SetColor("_GlowColor", new Color32(0, 0, 0, 0));
            }
            if (material.HasProperty("_GlowOffset"))
            {
                material.SetFloat("_GlowOffset", 0f);
            }
            if (material.HasProperty("_GlowInner"))
            {
                material.SetFloat("_GlowInner", 0f);
            }
            if (material.HasProperty("_GlowOuter"))
            {
                material.SetFloat("_GlowOuter", 0f);
            }
            if (material.HasProperty("_GlowPower"))
            {
                material.SetFloat("_GlowPower", 0f);
            }
        }

        /// <summary>
        /// Checks for the flag file in the data folder or the working directory on the first call
        /// only; any exception during the check means disabled.
        /// </summary>
        private static bool IsDebugEnabled()
        {
            if (debugEnabled.HasValue)
            {
                return debugEnabled.Value;
            }

            try
            {
                string dataFlag = Path.Combine(Application.dataPath, "lxgw_font_debug.flag");
                string gameRootFlag = Path.Combine(Directory.GetCurrentDirectory(), "lxgw_font_debug.flag");
                debugEnabled = File.Exists(dataFlag) || File.Exists(gameRootFlag);
            }
            catch (Exception)
            {
                debugEnabled = false;
            }

            return debugEnabled.Value;
        }

        /// <summary>
        /// The counter is raised before formatting, so a call that fails still uses up one of the
        /// 160 slots; the text is cut to its first 24 characters.
        /// </summary>
        private static void DebugLog(string phase, object host, TextMeshPro text, bool isNovelText)
        {
            if (!IsDebugEnabled() || debugLogCount >= MaxDebugLogs)
            {
                return;
            }

            try
            {
                debugLogCount++;
                string textValue = text != null ? text.text : "<null>";
                if (textValue != null && textValue.Length > 24)
                {
                    textValue = textValue.Substring(0, 24);
                }
                string hostName = host != null ? host.GetType().FullName : "<null>";
                string path = text != null ? GetTransformPath(text.transform) : "<null>";

                Debug.Log("[LXGWRuntimeFontPatch] " + phase +
                          " host=" + hostName +
                          " novel=" + isNovelText +
                          " text=\"" + textValue + "\"" +
                          " path=" + path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LXGWRuntimeFontPatch] DebugLog failed: " + ex.Message);
            }
        }
    }
}
