/*
 * Tests RuntimePatch, which attaches an ASS subtitle overlay to a movie plane object and removes
 * it again. Each test writes a script into a fresh data folder and attaches a plane whose members
 * differ. It then finds the overlay RawImage by its parent's name and runs frames until the
 * overlay's texture has or lacks drawn pixels. The clock comes from whichever timing members the
 * plane exposes. A detach followed by one frame is expected to destroy the overlay.
 */
using System.Linq;
using AssSubtitleRuntimePatch;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SubtitlePatchTests
{
    /// <summary>
    /// The one dialogue line runs from 0.5 s to 1.5 s, so a clock of 1.0 shows it and 2.0 hides it.
    /// </summary>
    private const string Script = "[Script Info]\nScriptType: v4.00+\nPlayResX: 640\nPlayResY: 360\n\n" +
        "[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n" +
        "Style: Default,Noto Sans JP,40,&H00FFFFFF,&H000000FF,&H00000000,&H00000000,0,0,0,0,100,100,0,0,1,2,0,2,10,10,10,1\n\n" +
        "[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n" +
        "Dialogue: 0,0:00:00.50,0:00:01.50,Default,,0,0,0,,Subtitle line\n";

    private sealed class ClockPlane
    {
        public double current;
        public double GetCurrentTime() => current;
    }

    /// <summary>
    /// The line would be hidden at 0 s and shown at 1 s, so a visible overlay shows that
    /// GetPlayTime was read.
    /// </summary>
    private sealed class PlayTimePlane
    {
        public float GetCurrentTime() => 0f;
        public float GetPlayTime() => 1f;
    }

    /// <summary>
    /// Has no clock method, only a playing flag, so the wall clock is the only time source left.
    /// </summary>
    private sealed class PlainPlane
    {
        public bool isPlay;
    }

    /// <summary>
    /// Has a parameterless overload and an int overload of GetCurrentTime.
    /// </summary>
    private sealed class TwoClockPlane
    {
        public double GetCurrentTime() => 0.0;
        public double GetCurrentTime(int unit) => 0.0;
    }

    private static void WriteScript(string name)
    {
        TestHost.NewDataFolder("Subtitles/" + name + ".ass", Script);
        StandIn.SetScreenSize(320, 180);
    }

    private static RawImage Overlay(string name)
    {
        return Resources.FindObjectsOfTypeAll<RawImage>()
            .FirstOrDefault(image => image.transform.parent != null && image.transform.parent.name == "ASS Subtitle Overlay : " + name);
    }

    private static bool Visible(RawImage overlay)
    {
        // Reads the alpha byte of each 4-byte RGBA pixel; any nonzero alpha counts as drawn
        // subtitle.
        byte[] rgba = ((Texture2D)overlay.texture).GetRawTextureData();
        for (int i = 3; i < rgba.Length; i += 4)
        {
            if (rgba[i] != 0)
                return true;
        }
        return false;
    }

    [Fact]
    public void SubtitleFollowsTheMovieClockAndDetachRemovesTheOverlay()
    {
        WriteScript("opening");
        ClockPlane plane = new ClockPlane();
        // The script is matched by the movie's file name alone, so a backslashed folder part still
        // finds Subtitles/opening.ass.
        RuntimePatch.AttachMovieSubtitle(plane, "movie\\opening.mp4", 0);
        RawImage overlay = Overlay("opening");
        Assert.NotNull(overlay);

        plane.current = 1.0;
        Assert.True(TestHost.RunUntil(() => Visible(overlay)));
        plane.current = 2.0;
        Assert.True(TestHost.RunUntil(() => !Visible(overlay)));

        RuntimePatch.DetachMovieSubtitle(plane);
        StandIn.RunFrame();
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null on the
        // still-live reference would not.
        Assert.True(overlay == null);
        Assert.Null(Overlay("opening"));
    }

    [Fact]
    public void PackageSubtitleIsTakenBeforeTheLooseFolder()
    {
        // Only the patch package's script has a line at 0.5 to 1.5 s, so the overlay showing at
        // clock 1.0 proves that file was used over the loose folder, even though its folder and
        // file names differ in case.
        TestHost.NewDataFolder(
            "Packages/base/subtitles/ending.ass", Script.Replace("0:00:00.50,0:00:01.50", "0:00:09.00,0:00:09.50"),
            "Packages/patch/Subtitles/Ending.ass", Script,
            "Subtitles/ending.ass", Script.Replace("0:00:00.50,0:00:01.50", "0:00:09.00,0:00:09.50"));
        StandIn.SetScreenSize(320, 180);
        ClockPlane plane = new ClockPlane { current = 1.0 };
        RuntimePatch.AttachMovieSubtitle(plane, "ending.mp4", 0);
        Assert.True(TestHost.RunUntil(() => Visible(Overlay("ending"))));
        RuntimePatch.DetachMovieSubtitle(plane);
        StandIn.RunFrame();
    }

    [Fact]
    public void NoScriptForTheMovieOrAFailedAttachLeavesNoOverlay()
    {
        WriteScript("other");
        // No script is named "missing", so no overlay is made.
        RuntimePatch.AttachMovieSubtitle(new ClockPlane(), "movie/missing.mp4", 0);
        Assert.Null(Overlay("missing"));

        // The plane's clock can't be told apart: the attach fails after its overlay was made.
        RuntimePatch.AttachMovieSubtitle(new TwoClockPlane(), "movie/other.mp4", 0);
        // One frame is needed before the overlay made by the failed attach is gone.
        StandIn.RunFrame();
        Assert.Null(Overlay("other"));
    }

    [Fact]
    public void ClockIsCurrentTimeThenPlayTimeThenWallClockOnlyWhilePlaying()
    {
        WriteScript("clock");
        PlayTimePlane playTime = new PlayTimePlane();
        RuntimePatch.AttachMovieSubtitle(playTime, "clock.mp4", 0);
        Assert.True(TestHost.RunUntil(() => Visible(Overlay("clock"))));
        RuntimePatch.DetachMovieSubtitle(playTime);
        StandIn.RunFrame();

        PlainPlane stopped = new PlainPlane();
        RuntimePatch.AttachMovieSubtitle(stopped, "clock.mp4", 0);
        RawImage overlay = Overlay("clock");
        // While isPlay is false the wall clock doesn't advance, so 90 frames pass with nothing
        // shown.
        Assert.False(TestHost.RunUntil(() => Visible(overlay), 90));
        stopped.isPlay = true;
        // The wall clock starts at the first playing frame: the line shows from 0.5 s on.
        Assert.True(TestHost.RunUntil(() => Visible(overlay), 180));
        RuntimePatch.DetachMovieSubtitle(stopped);
        StandIn.RunFrame();
    }
}
