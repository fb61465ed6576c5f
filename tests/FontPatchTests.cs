/*
 * Tests RuntimeFontPatch and PatchUpdateChecker. RuntimeFontPatch builds a runtime TextMeshPro
 * font from a font file in the data folder. It also splits bilingual messages at a marker into the
 * text shown and an original-text overlay, and adds or removes outlines on novel text.
 * PatchUpdateChecker reads a patch version file, asks a local update server and opens a download
 * link. The patch keeps its state in static fields, so each font test first resets them through
 * ResetPatch. The update tests run against one UpdateServer started on a free loopback port, and
 * key presses take effect on the next RunFrame.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LXGWRuntimeFontPatch;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class FontPatchTests
{
    /// <summary>
    /// Separates the translated text from the original in a message; the update test writes the
    /// same three characters inline.
    /// </summary>
    private const string Marker = "\uE100\uE101\uE102";

    public FontPatchTests()
    {
        ResetPatch();
    }

    /// <summary>The patch keeps its state in statics, as in the game's one process: start each test anew.</summary>
    internal static void ResetPatch()
    {
        // The overlay input objects are destroyed first, then the private statics are reset by
        // name. Their field names must match RuntimeFontPatch's, because a missing field makes
        // GetField return null and this setup throw.
        foreach (BilingualOverlayInput input in Resources.FindObjectsOfTypeAll<BilingualOverlayInput>())
            UnityEngine.Object.DestroyImmediate(input.gameObject);
        Type patch = typeof(RuntimeFontPatch);
        TestHost.SetStatics(patch, "cachedFontAsset", null, "attempted", false, "originalTextSettingLoaded", false,
            "messageWindowVisible", true, "originalTextFontSize", 0f, "originalTextOverlayPanel", null, "originalTextOverlayText", null);
        ((StringBuilder)patch.GetField("originalText", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Length = 0;
        foreach (string set in new[] { "textMaterials", "novelTexts" })
        {
            object collection = patch.GetField(set, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // The two collections are cleared through reflection's Clear, without naming their
            // types.
            collection.GetType().GetMethod("Clear").Invoke(collection, null);
        }
    }

    internal static TMP_FontAsset GameFont()
    {
        // Each call makes a new asset and material, so tests can tell the fallback from the built
        // font by reference.
        return new TMP_FontAsset { name = "Game Font", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
    }

    /// <summary>A data folder with a font file (a TrueType header is all the stand-in reads) and the runtime font built.</summary>
    private static TMP_FontAsset BuildFont()
    {
        string data = TestHost.NewDataFolder();
        // The file is written after NewDataFolder, so GetFontAsset finds it in the new folder. The
        // font it returns is cached and reused by later calls.
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(data, "LXGWWenKai-Medium.ttf"), new byte[] { 0, 1, 0, 0, 0, 0 });
        return RuntimeFontPatch.GetFontAsset(GameFont());
    }

    private static TextMeshPro NewText(string path, Color color)
    {
        Transform parent = null;
        TextMeshPro text = null;
        // A GameObject is made for each path segment, each parented to the one before, and the
        // text goes on the last. Names such as PlaneBase in the path decide how the patch treats
        // the text.
        foreach (string name in path.Split('/'))
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            parent = obj.transform;
        }
        text = parent.gameObject.AddComponent<TextMeshPro>();
        text.font = GameFont();
        text.color = color;
        text.fontSize = 300f;
        return text;
    }

    private static TextMeshProUGUI Overlay()
    {
        // Single throws if no overlay was built or if more than one exists. The overlay counts as
        // shown when its panel is active.
        return Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.transform.parent.name == "Japanese Original Panel");
    }

    private static bool OverlayShown()
    {
        return Overlay().transform.parent.gameObject.activeSelf;
    }

    [Fact]
    public void FontIsBuiltOnceWithAPlainCopyOfTheGameMaterial()
    {
        TMP_FontAsset fallback = GameFont();
        fallback.material.EnableKeyword("OUTLINE_ON");
        string data = TestHost.NewDataFolder();
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(data, "LXGWWenKai-Medium.ttf"), new byte[] { 0, 1, 0, 0 });

        TMP_FontAsset font = RuntimeFontPatch.GetFontAsset(fallback);
        Assert.Equal("LXGW WenKai Dynamic TMP", font.name);
        // A second call returns the same asset, so the font is built only once.
        Assert.Same(font, RuntimeFontPatch.GetFontAsset(fallback));
        Assert.NotSame(fallback.material, font.material);
        Assert.False(font.material.IsKeywordEnabled("OUTLINE_ON"));
        Assert.True(fallback.material.IsKeywordEnabled("OUTLINE_ON"));
        // The material's main texture is the new font's atlas texture.
        Assert.Same(font.atlasTexture, font.material.GetTexture("_MainTex"));
        Assert.Equal(10f, font.material.GetFloat("_GradientScale"));
    }

    [Fact]
    public void FallbackIsKeptAfterAFailure()
    {
        TMP_FontAsset fallback = GameFont();
        string data = TestHost.NewDataFolder("LXGWWenKai-Medium.ttf", "not a font");
        Assert.Same(fallback, RuntimeFontPatch.GetFontAsset(fallback));
        System.IO.File.WriteAllBytes(System.IO.Path.Combine(data, "LXGWWenKai-Medium.ttf"), new byte[] { 0, 1, 0, 0 });
        // After a failed build, a valid file put in place later is not tried again: the fallback
        // stays. ResetPatch clears the attempted flag for this reason.
        Assert.Same(fallback, RuntimeFontPatch.GetFontAsset(fallback));
    }

    [Fact]
    public void BilingualMessageSplitsAtTheMarkerAndFillsTheOverlay()
    {
        BuildFont();
        // The trailing escape sequences stay on the returned translation, and only the text
        // between the marker and them goes to the overlay.
        Assert.Equal("訳文\\@\\n", RuntimeFontPatch.ProcessBilingualMessage("訳文" + Marker + "原文\\@\\n"));
        Assert.Equal("原文", Overlay().text);
        Assert.True(OverlayShown());

        Assert.Equal("plain", RuntimeFontPatch.ProcessBilingualMessage("plain"));
        RuntimeFontPatch.ProcessBilingualMessage("続" + Marker + "続き");
        // A message without the marker comes back unchanged. A later message with the marker adds
        // its original to the overlay text.
        Assert.Equal("原文続き", Overlay().text);

        RuntimeFontPatch.SetBilingualMessageWindowVisible(false);
        Assert.False(OverlayShown());
        RuntimeFontPatch.SetBilingualMessageWindowVisible(true);
        Assert.True(OverlayShown());
        RuntimeFontPatch.ClearBilingualMessage();
        Assert.Equal("", Overlay().text);
        // ClearBilingualMessage both empties the overlay and hides it.
        Assert.False(OverlayShown());
    }

    [Fact]
    public void AltShiftJTogglesTheOverlayAndTheChoiceIsSaved()
    {
        string data = TestHost.NewDataFolder();
        RuntimeFontPatch.ProcessBilingualMessage("a" + Marker + "b");
        // J alone, without Alt and Shift, leaves the overlay shown.
        StandIn.PressKey(Key.J);
        StandIn.RunFrame();
        StandIn.ReleaseKey(Key.J);
        Assert.True(OverlayShown());

        StandIn.PressKey(Key.LeftAlt);
        StandIn.PressKey(Key.LeftShift);
        StandIn.PressKey(Key.J);
        StandIn.RunFrame();
        StandIn.RunFrame();
        foreach (Key key in new[] { Key.J, Key.LeftAlt, Key.LeftShift })
            StandIn.ReleaseKey(key);
        Assert.False(OverlayShown());

        StandIn.SetPersistentDataPath(System.IO.Path.Combine(data, "persistent"));
        // The saved choice reads 0; the default of 1 would show if nothing had been written.
        Assert.Equal(0, PlayerPrefs.GetInt("UnravelTrigger.BilingualOriginalText", 1));
    }

    [Fact]
    public void NovelTextGetsAnOutlineAndPlaneBaseTextStaysPlain()
    {
        BuildFont();
        TextMeshPro novel = NewText("Scene/Message", Color.white);
        novel.outlineColor = new Color32(255, 255, 255, 0);
        TextMeshPro label = NewText("UI/PlaneBase/Label", new Color(0.05f, 0.05f, 0.05f));
        label.outlineWidth = 0.3f;

        RuntimeFontPatch.MarkNovelText(novel);
        RuntimeFontPatch.MarkNovelText(label);
        // The novel text gets an outline width of 0.2 and a fully opaque outline colour. Its
        // material gets the outline keyword and a matching _OutlineWidth.
        Assert.Equal(0.2f, novel.outlineWidth);
        Assert.Equal(255, novel.outlineColor.a);
        Assert.True(novel.fontMaterial.IsKeywordEnabled("OUTLINE_ON"));
        Assert.Equal(0.2f, novel.fontMaterial.GetFloat("_OutlineWidth"));
        // The overlay size follows the marked text's size: 300 gives 30.
        Assert.Equal(30f, Overlay().fontSize);
        // The dark label under PlaneBase stays plain: its width of 0.3 drops to 0, and every
        // shared material's _OutlineWidth is 0.
        Assert.Equal(0f, label.outlineWidth);
        Assert.False(label.fontMaterial.IsKeywordEnabled("OUTLINE_ON"));
        Assert.All(label.GetComponent<Renderer>().sharedMaterials, m => Assert.Equal(0f, m.GetFloat("_OutlineWidth")));

        RuntimeFontPatch.UnmarkNovelText(novel);
        Assert.Equal(0f, novel.outlineWidth);
        Assert.False(novel.fontMaterial.IsKeywordEnabled("OUTLINE_ON"));
    }

    [Theory]
    [InlineData(0.1f, 0.1f)]
    [InlineData(0.2f, 0.2f)]
    [InlineData(0.001f, 0.2f)]
    [InlineData(0.3f, 0.2f)]
    public void NovelOutlineWidthIsKeptOnlyInsideTheRange(float width, float expected)
    {
        BuildFont();
        TextMeshPro novel = NewText("Message", Color.white);
        novel.outlineWidth = width;
        RuntimeFontPatch.MarkNovelText(novel);
        // Widths of 0.1 and 0.2 are kept, while 0.001 and 0.3 fall outside the range and are
        // replaced by 0.2.
        Assert.Equal(expected, novel.outlineWidth);
    }

    [Fact]
    public void CleanActiveNonNovelTextClearsOutlinesOfOtherTextsOnly()
    {
        BuildFont();
        TextMeshPro novel = NewText("Message", Color.white);
        RuntimeFontPatch.MarkNovelText(novel);
        TextMeshPro other = NewText("Menu/Item", Color.white);
        other.outlineWidth = 0.15f;
        TextMeshPro hidden = NewText("Hidden/Item", Color.white);
        hidden.outlineWidth = 0.15f;
        hidden.gameObject.SetActive(false);

        // Only active, unmarked texts lose their outline. The inactive text keeps 0.15 and the
        // marked novel text keeps 0.2.
        RuntimeFontPatch.CleanActiveNonNovelText();
        Assert.Equal(0f, other.outlineWidth);
        Assert.Equal(0.15f, hidden.outlineWidth);
        Assert.Equal(0.2f, novel.outlineWidth);

        other.outlineWidth = 0.1f;
        // On a text that is not marked as novel, the default outline is none.
        RuntimeFontPatch.ApplyDefaultOutline(other);
        Assert.Equal(0f, other.outlineWidth);
    }
}

public class UpdateCheckTests
{
    /// <summary>
    /// The port is found once by binding port 0 and releasing it; the server and the endpoint
    /// variable both use it.
    /// </summary>
    private static readonly int Port = FreePort();

    /// <summary>
    /// Each check sets this before a prompt is expected: 6 where the download is then opened, and 7
    /// where the saved setting then reads 0.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern void user32_stub_set_next_answer(int answer);

    /// <summary>
    /// The endpoint variable is set before any check reads it. The server runs on a background
    /// thread so it does not keep the test process alive.
    /// </summary>
    static UpdateCheckTests()
    {
        Environment.SetEnvironmentVariable("PATCH_UPDATE_ENDPOINT", "http://127.0.0.1:" + Port + "/api/v1/updateCheck/check");
        System.Threading.Thread server = new System.Threading.Thread(() => UpdateServer.Program.Main(new[] { Port.ToString(), "5", "https://example.org/patch" }));
        server.IsBackground = true;
        server.Start();
    }

    private static int FreePort()
    {
        System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// An empty component handed to BeginOnce to run on.
    /// </summary>
    private sealed class Host : MonoBehaviour
    {
    }

    [Fact]
    public void BeginOnceAsksChecksTheServerAndOffersTheDownload()
    {
        FontPatchTests.ResetPatch();
        TestHost.SetStatics(typeof(PatchUpdateChecker), "started", false);
        // The game folder has version 1 and the patch folder "3\n", and the request carries
        // versionCode=3.
        TestHost.NewDataFolder("Packages/game/patch-version.txt", "1", "Packages/patch/patch-version.txt", "3\n");
        Host host = new GameObject("Host").AddComponent<Host>();

        string output = TestHost.Output(() =>
        {
            user32_stub_set_next_answer(6);
            PatchUpdateChecker.BeginOnce(host);
            user32_stub_set_next_answer(6);
            // The loop waits up to 600 rounds for OpenURL to appear. The second BeginOnce then
            // starts nothing, so only one "starting update check" line is logged.
            TestHost.RunUntil(() => TestHost.Captured.ToString().Contains("OpenURL"), 600);
            PatchUpdateChecker.BeginOnce(host);
        });
        Assert.Contains("versionCode=3", output);
        Assert.Contains("OpenURL: https://example.org/patch", output);
        Assert.Single(output.Split('\n'), line => line.Contains("starting update check"));
        Assert.Equal(1, PlayerPrefs.GetInt("UnravelTrigger.PatchUpdateCheckEnabled"));

        // Alt+Shift+U asks again and saves the answer.
        RuntimeFontPatch.ProcessBilingualMessage("a\uE100\uE101\uE102b");
        user32_stub_set_next_answer(7);
        StandIn.PressKey(Key.LeftAlt);
        StandIn.PressKey(Key.LeftShift);
        StandIn.PressKey(Key.U);
        StandIn.RunFrame();
        foreach (Key key in new[] { Key.U, Key.LeftAlt, Key.LeftShift })
            StandIn.ReleaseKey(key);
        Assert.Equal(0, PlayerPrefs.GetInt("UnravelTrigger.PatchUpdateCheckEnabled"));
    }

    [Fact]
    public void VersionFileMustBePlainDigits()
    {
        TestHost.NewDataFolder("Packages/patch/patch-version.txt", " 12\r\n");
        // Spaces and line breaks around the digits are trimmed, so " 12\r\n" reads as 12.
        Assert.Equal(12, TestHost.CallPrivate(typeof(PatchUpdateChecker), "ReadVersionCode"));
        // A sign, an inner space, zero, and a value too large for an int are each refused with
        // FormatException.
        foreach (string bad in new[] { "+3", "1 2", "0", "99999999999" })
        {
            TestHost.NewDataFolder("Packages/patch/patch-version.txt", bad);
            Assert.Throws<FormatException>(() => TestHost.CallPrivate(typeof(PatchUpdateChecker), "ReadVersionCode"));
        }
        // With no version file at all, the call throws InvalidOperationException instead.
        TestHost.NewDataFolder();
        Assert.Throws<InvalidOperationException>(() => TestHost.CallPrivate(typeof(PatchUpdateChecker), "ReadVersionCode"));
    }

    [Fact]
    public void DownloadIsOfferedOnlyWhenFlaggedStrictlyNewerAndHttps()
    {
        // The refused replies are: not flagged, a version equal to the current 5 (so not strictly
        // newer), a plain http link, and an empty object.
        string[] refused =
        {
            "{\"updateAvailable\":false,\"latestVersionCode\":6,\"downloadUrl\":\"https://example.org/a\"}",
            "{\"updateAvailable\":true,\"latestVersionCode\":5,\"downloadUrl\":\"https://example.org/a\"}",
            "{\"updateAvailable\":true,\"latestVersionCode\":6,\"downloadUrl\":\"http://example.org/a\"}",
            "{}",
        };
        foreach (string json in refused)
        {
            user32_stub_set_next_answer(6);
            Assert.DoesNotContain("OpenURL", TestHost.Output(() => TestHost.CallPrivate(typeof(PatchUpdateChecker), "HandleResponse", json, 5)));
        }
        user32_stub_set_next_answer(6);
        Assert.Contains("OpenURL: https://example.org/a", TestHost.Output(() => TestHost.CallPrivate(typeof(PatchUpdateChecker), "HandleResponse",
            "{\"updateAvailable\":true,\"latestVersionCode\":6,\"downloadUrl\":\"https://example.org/a\"}", 5)));
    }
}
