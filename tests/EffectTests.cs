/*
 * Tests the emote effects that EmoteManager drives on bank 0 of a fresh game: blinking, lip
 * movement from four table kinds, waiting motions, inertia swing, spline curves and linked banks.
 * LPB tables hold key frames. DBT and CSV tables follow a playing voice. PLV tables follow the
 * game timer. Every check advances the game one frame at a time with StandIn.RunFrame and reads an
 * EmotePlayer variable after each frame through Track. Inertia settings live in the shared
 * EmoteConfig.Instance, so those tests change them directly before moving the character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalraDor;
using DalraDor.Emote;
using DalraDor.Status;
using Emote.Core;
using UnityEngine;
using Xunit;

public class EffectTests
{
    /// <summary>
    /// This sound id is both attached to the bank and used to play the voice, which is how the DBT
    /// and CSV tables see a voice playing.
    /// </summary>
    private const int Voice = 7;
    private readonly EmoteManager emote;
    private readonly EmotePlayer player;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own game with bank 0 already
    /// loaded.
    /// </summary>
    public EffectTests()
    {
        emote = TestHost.StartGame().EmoteManager;
        player = Load(0);
    }

    /// <summary>
    /// One frame is run after the file and visual status are set, so the player component exists
    /// before GetPlayer is read.
    /// </summary>
    private EmotePlayer Load(int bank)
    {
        emote.Initialize(bank);
        emote.SetFile(bank, "sample,01,1,1,1:0");
        emote.SetParam(bank, new CommonVisualStatus());
        StandIn.RunFrame();
        return emote.GetPlayer(bank).GetComponent<EmotePlayer>();
    }

    /// <summary>The variable's value after each of the next frames.</summary>
    private List<float> Track(string variable, int frames, EmotePlayer target = null)
    {
        // Each value is taken after its frame has run, so index 0 is the state one frame after the
        // call that came before Track.
        List<float> values = new List<float>();
        for (int i = 0; i < frames; i++)
        {
            StandIn.RunFrame();
            values.Add((target ?? player).GetVariable(variable));
        }
        return values;
    }

    /// <summary>LPB data: one 32-byte entry per key frame (frame, mouth shape), shape 0 silent.</summary>
    internal static byte[] Lpb(params (int frame, int vtype)[] keys)
    {
        // The header is five 4-byte values: a tag, the last key's frame, the entry size 32, the
        // entry count and the float 60. The header therefore takes 20 bytes, and each entry's
        // eight 4-byte writes fill the 32 bytes the size field states.
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream);
        writer.Write(0x44504C);
        // The keys must be given in frame order, because the last key's frame is written as the
        // table length.
        writer.Write(keys.Last().frame);
        writer.Write(32);
        writer.Write(keys.Length);
        writer.Write(60f);
        foreach ((int frame, int vtype) in keys)
        {
            writer.Write(frame);
            writer.Write(vtype);
            writer.Write(0f);
            writer.Write(1);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0f);
            writer.Write(40f);
        }
        return stream.ToArray();
    }

    private static void PlayVoice(float seconds)
    {
        // The clip is seconds × 44100 mono samples at 44100 Hz, so it lasts the given time; 0.5 s
        // gives 22050 samples.
        SingletonMonoBehaviour<AudioManager>.Instance.Play(Voice, AudioClip.Create("voice", (int)(seconds * 44100), 1, 44100, false));
    }

    [Fact]
    public void BlinkRunsStartEndStartOverItsSpeedUntilTurnedOff()
    {
        List<float> eye = Track("face_eye", 45);
        // Within 45 frames the first blink starts between frames 25 and 35 and peaks at 20. It
        // stays above zero for 7 frames and is back at 0 eight frames after it started.
        int first = eye.FindIndex(v => v != 0f);
        Assert.InRange(first, 25, 35);
        Assert.Equal(20f, eye.Max());
        Assert.Equal(0f, eye[first + 8]);
        Assert.All(eye.Skip(first).Take(7), v => Assert.True(v > 0f));

        // Turning the blink off for the bank, or globally through ConfigBlink, keeps the eye at 0
        // for 70 frames, which is longer than the delay before the first blink.
        emote.EnableBlink(0, false);
        Assert.All(Track("face_eye", 70), v => Assert.Equal(0f, v));
        emote.EnableBlink(0, true);
        emote.ConfigBlink(false);
        Assert.All(Track("face_eye", 70), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void LpbLipMovesBetweenTheTableLevelsAndReturnsAtTheEnd()
    {
        emote.SetAnmTable(0, Lpb((0, 1), (10, 2), (20, 1), (29, 0)), null, null, null);
        emote.PlayLip(0);
        List<float> lip = Track("face_lip", 40);
        // Frames 1 to 24 stay between levels 1 and 5, reach 5 and dip below 4, then the silent key
        // at frame 29 brings the lip back to 0.
        Assert.All(lip.Skip(1).Take(24), v => Assert.InRange(v, 1f, 5f));
        Assert.Equal(5f, lip.Max());
        Assert.Contains(lip, v => v < 4f);
        Assert.Equal(0f, lip.Last());

        // A pass time starts the data that many frames in, so it ends that much sooner.
        emote.SetAnmTable(0, Lpb((0, 1), (10, 2), (20, 1), (29, 0)), null, null, null);
        // With a pass time of 20, only about 9 frames of the 29-frame table remain, so 15 tracked
        // frames are enough to reach 0. The pass time then reads 20 + 15 = 35, within one frame
        // either way.
        emote.SetAnmPassTime(0, 20);
        emote.PlayLip(0);
        lip = Track("face_lip", 15);
        Assert.Equal(0f, lip.Last());
        Assert.Equal(5f, lip[1]);
        Assert.InRange(emote.GetAnmPassTime(0), 34, 36);
    }

    [Fact]
    public void DbtAndCsvLipFollowThePlayingVoiceAndCloseWhenItStops()
    {
        emote.AttachSoundID(0, Voice);
        // 120 little-endian ints alternate 10 values of 100 with 10 values of 0. The lip rises
        // above 3 while the half-second voice plays and is at 0 once the voice has ended.
        byte[] dbt = new byte[4 * 120];
        for (int i = 0; i < 120; i++)
            BitConverter.GetBytes(i % 20 < 10 ? 100 : 0).CopyTo(dbt, i * 4);
        emote.SetAnmTable(0, null, dbt, null, null);
        emote.PlayLip(0);
        PlayVoice(0.5f);
        List<float> lip = Track("face_lip", 45);
        Assert.True(lip.Take(25).Max() > 3f);
        Assert.Equal(0f, lip.Last());

        // 30 rows whose fourth field changes between 0.8 and 0.4 every 5 rows.
        string csv = string.Join("\n", Enumerable.Range(0, 30).Select(i => "0,0,0," + (i % 10 < 5 ? "0.8" : "0.4")));
        // Read the same under a locale with a decimal comma.
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        // The culture is changed only around SetAnmTable, where the text is parsed. It is restored
        // before anything else runs, so a failure cannot leak the decimal comma into later code.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        emote.SetAnmTable(0, null, null, null, csv);
        System.Globalization.CultureInfo.CurrentCulture = culture;
        emote.PlayLip(0);
        PlayVoice(0.5f);
        lip = Track("face_lip", 45);
        // Skip(1) drops the first frame, which can still show the value left over from the
        // previous table. The two row values give exactly the levels 2 and 4.
        Assert.Equal(new[] { 2f, 4f }, lip.Take(25).Skip(1).Distinct().OrderBy(v => v));
        Assert.Equal(0f, lip.Last());
    }

    [Fact]
    public void PlvLipFollowsTheGameTimerThroughTheFlow()
    {
        // There are 16 header bytes, with the total length at offset 4, the count 60 at offset 8
        // and 1 at offset 12. After them come 60 ushort values: 3 for the first 30 and 0 for the
        // rest.
        byte[] plv = new byte[16 + 2 * 60];
        BitConverter.GetBytes((uint)plv.Length).CopyTo(plv, 4);
        BitConverter.GetBytes(60u).CopyTo(plv, 8);
        BitConverter.GetBytes(1u).CopyTo(plv, 12);
        for (int i = 0; i < 60; i++)
            BitConverter.GetBytes((ushort)(i < 30 ? 3 : 0)).CopyTo(plv, 16 + i * 2);
        emote.SetAnmTable(0, null, null, plv, null);
        emote.PlayLip(0);
        List<float> lip = Track("face_lip", 30);
        Assert.Contains(10f, lip);
        Assert.Contains(20f, lip);

        emote.EnableLip(0, false);
        Assert.All(Track("face_lip", 10), v => Assert.Equal(0f, v));
        emote.EnableLip(0, true);
        emote.SetAnmTable(0, null, null, plv, null);
        emote.PlayLip(0);
        StandIn.RunFrames(3);
        // Stopping after 3 frames drops the lip to 0, just as disabling it does.
        emote.StopLip(0);
        Assert.All(Track("face_lip", 10), v => Assert.Equal(0f, v));

        // A later source, or none, leaves nothing of the PLV data.
        emote.SetAnmTable(0, Lpb((0, 1), (200, 1)), null, null, null);
        emote.PlayLip(0);
        // The LPB key at frame 200 keeps shape 1 for longer than the 20 tracked frames, so the lip
        // holds 5 throughout.
        Assert.All(Track("face_lip", 20).Skip(1), v => Assert.Equal(5f, v));
        emote.SetAnmTable(0, null, null, plv, null);
        emote.SetAnmTable(0, null, null, null, null);
        emote.PlayLip(0);
        // Setting the PLV table and then clearing every table leaves no source, so the lip keeps
        // the 5 it already shows.
        Assert.All(Track("face_lip", 20), v => Assert.Equal(5f, v));
    }

    [Fact]
    public void SetAnmTableTakesLpbBeforePlvBeforeCsvAndNullsClearIt()
    {
        // The CSV table has 300 rows whose value changes every 2 rows, and the 5-second voice
        // keeps it active for all the frames checked.
        string csv = string.Join("\n", Enumerable.Range(0, 300).Select(i => "0,0,0," + (i % 4 < 2 ? "0.8" : "0.4")));
        emote.AttachSoundID(0, Voice);
        PlayVoice(5f);
        emote.SetAnmTable(0, Lpb((0, 1), (200, 1)), null, null, csv);
        emote.PlayLip(0);
        // When both an LPB table and a CSV table are given, the LPB table drives the lip, holding
        // it at 5.
        Assert.Equal(5f, Track("face_lip", 5).Last());

        emote.SetAnmTable(0, null, null, null, csv);
        emote.PlayLip(0);
        Assert.Equal(new[] { 2f, 4f }, Track("face_lip", 8).Skip(1).Distinct().OrderBy(v => v));

        emote.SetAnmTable(0, null, null, null, null);
        emote.PlayLip(0);
        // With all tables cleared, the lip holds a single value.
        Assert.Single(Track("face_lip", 8).Distinct());
    }

    [Fact]
    public void LpbWithAWrongHeaderIsRefused()
    {
        byte[] good = Lpb((0, 1), (10, 1));
        Assert.True(new LPBContainer().Load(good));
        // Each copy breaks one header field: the tag's first byte, the size field at offset 8 set
        // to 28, or the count at offset 12 set to 0. A 19-byte array is also refused, since it is
        // shorter than the 20-byte header.
        byte[] tag = (byte[])good.Clone();
        tag[0] = 0;
        byte[] size = (byte[])good.Clone();
        BitConverter.GetBytes(28).CopyTo(size, 8);
        byte[] empty = (byte[])good.Clone();
        BitConverter.GetBytes(0).CopyTo(empty, 12);
        Assert.All(new[] { tag, size, empty, good.Take(19).ToArray() }, bytes => Assert.False(new LPBContainer().Load(bytes)));
    }

    [Fact]
    public void WaitingTagWavesItsVariableAndAnEmptyTagStopsIt()
    {
        emote.WaitingMotion(0, "sway");
        // Over 60 frames, "sway" moves body_sway between 5 and -3.
        List<float> sway = Track("body_sway", 60);
        Assert.Equal(5f, sway.Max(), 2);
        Assert.Equal(-3f, sway.Min(), 2);

        // A tag given while a blend runs blends on from the value shown, whether it drives the
        // variable or drops it.
        foreach (string tag in new[] { "sway", "still" })
        {
            emote.WaitingMotion(0, "sway");
            StandIn.RunFrames(20);
            float shown = player.GetVariable("body_sway");
            // The new tag comes after 20 frames, while the first blend is still running; the next
            // frame shows the same value to two decimals.
            emote.WaitingMotion(0, tag);
            Assert.Equal(shown, Track("body_sway", 1)[0], 2);
        }

        // An empty tag returns the variable to 0 at once.
        emote.WaitingMotion(0, "");
        Assert.All(Track("body_sway", 10), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void MovingTheCharacterSwingsInertiaThatSettles()
    {
        // Moving to x = 30 swings hair_x below 0 and above 1, and after 120 frames it settles
        // within ±0.05.
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(30f, 0f, 0f) });
        List<float> hair = Track("hair_x", 120);
        Assert.Contains(hair, v => v < 0f);
        Assert.Contains(hair, v => v > 1f);
        Assert.InRange(hair.Last(), -0.05f, 0.05f);

        // While paused, moving back to 0 leaves hair_x at 0. ResetPauseInertia lets the next move
        // swing it again.
        emote.PauseInertia(0, "hair_x", true);
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(0f, 0f, 0f) });
        Assert.All(Track("hair_x", 10), v => Assert.Equal(0f, v));
        emote.ResetPauseInertia(0);
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(30f, 0f, 0f) });
        Assert.Contains(Track("hair_x", 10), v => v > 1f);

        // With the effects off the swing stops where it is and the hair rests.
        emote.EnableEff(0, false);
        Assert.All(Track("hair_x", 5), v => Assert.Equal(0f, v));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InertiaLevelZeroOrADisabledLabelKeepsItStill(bool levelZero)
    {
        if (levelZero)
            EmoteConfig.Instance.SetInertiaLevel("hair", 0);
        else
            EmoteConfig.Instance.SetInertiaEnable("hair", false);
        // One frame is run so the setting takes effect before the character moves.
        StandIn.RunFrame();
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(30f, 0f, 0f) });
        Assert.All(Track("hair_x", 30), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void InertiaLevelsAreClampedAndUnknownLabelsIgnored()
    {
        EmoteConfig config = EmoteConfig.Instance;
        // Levels are clamped to 0–200. An unregistered label such as "tail" is ignored rather than
        // added to the map.
        config.SetInertiaLevel("hair", 250);
        Assert.Equal(200, config.GetInertiaLevel("hair"));
        config.SetInertiaLevel("hair", -5);
        Assert.Equal(0, config.GetInertiaLevel("hair"));
        config.SetInertiaLevel("tail", 50);
        Assert.False(config.GetInertiaLevelMap().ContainsKey("tail"));
    }

    [Fact]
    public void SplineCurveMovesItsVariableUntilStopped()
    {
        emote.PlaySpline(0, "nod");
        List<float> hair = Track("hair_x", 20);
        // "nod" peaks at 2, and frame 4 falls between 0.5 and 1.5.
        Assert.Equal(2f, hair.Max(), 1);
        Assert.InRange(hair[4], 0.5f, 1.5f);

        emote.StopSpline(0);
        Assert.All(Track("hair_x", 5), v => Assert.Equal(0f, v));

        // A looping curve repeats 0 -> 1.5 -> 0 (times hair_x's scale of 2) every 16 frames, in
        // the shipped data and as read from text.
        emote.PlaySpline(0, "bob");
        List<float> bob = Track("hair_x", 48);
        // One period is 16 frames, so frames 0, 16 and 32 read 0 and frames 8, 24 and 40 read 1.5
        // × 2 = 3. The comparison checks that the third period repeats the second exactly.
        Assert.Equal(new[] { 0f, 3f, 0f, 3f, 0f, 3f }, new[] { 0, 8, 16, 24, 32, 40 }.Select(i => bob[i]));
        Assert.Equal(bob.Skip(16).Take(16), bob.Skip(32));
        InerSpline text = new InerSpline();
        text.ReadInfo("hina.spl");
        // InerSpline reads the curve text itself: point index 1 gives a top of 1.5, and index 0
        // returns false.
        Assert.True(text.GetPos("bob", 1, out _, 40f, out float top));
        Assert.Equal(1.5f, top);
        Assert.False(text.GetPos("bob", 0, out _, 40f, out _));
    }

    [Fact]
    public void LinkedBankCopiesTheSourceWhileLinkPlays()
    {
        EmotePlayer second = Load(1);
        // Its own expression has settled, and it does not blink, before the link.
        emote.EnableBlink(1, false);
        StandIn.RunFrames(12);
        // While the link plays, bank 1 copies bank 0's new face and reaches an eye of 10. Once the
        // link stops, bank 0's later change to 20 no longer reaches bank 1.
        emote.LinkAnimation(0, 1);
        emote.PlayLinkAnimation(1, true);
        emote.SetFile(0, "sample,01,2,2,2:0");
        StandIn.RunFrames(12);
        Assert.Equal(10f, second.GetVariable("face_eye"));

        emote.PlayLinkAnimation(1, false);
        emote.SetFile(0, "sample,01,3,1,1:0");
        StandIn.RunFrames(12);
        Assert.Equal(20f, player.GetVariable("face_eye"));
        Assert.Equal(10f, second.GetVariable("face_eye"));
    }
}
