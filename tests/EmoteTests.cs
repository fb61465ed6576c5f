/*
 * Tests EmoteManager's per-bank character handling and the MotionView, Character and Variable
 * classes beneath it. The areas covered are loading a model from a file string, placing and
 * colouring the player, and changing expressions (difs), body and motions with effects on or off.
 * They also cover scaling and speeding up variables, reading variables back, saving emote
 * settings, interleaved drawing and splitting file names. A file string is comma-separated parts
 * followed by a colon and a motion, as the DivName test shows. Each test starts a fresh game and
 * runs frames so that set calls reach the EmotePlayer before its fields are checked.
 */
using System.Collections.Generic;
using System.Linq;
using DalraDor.Emote;
using DalraDor.Status;
using Emote.Core;
using UnityEngine;
using Xunit;

public class EmoteTests
{
    /// <summary>
    /// The default face file: three difs of 1 and motion 0.
    /// </summary>
    private const string Face1 = "sample,01,1,1,1:0";
    private readonly EmoteManager emote;

    public EmoteTests()
    {
        emote = TestHost.StartGame().EmoteManager;
    }

    /// <summary>
    /// Load returns null when the bank ends up with no player object, which the tests for failed
    /// loads rely on.
    /// </summary>
    private EmotePlayer Load(int bank, string file = Face1)
    {
        emote.Initialize(bank);
        emote.SetFile(bank, file);
        emote.SetParam(bank, new CommonVisualStatus());
        StandIn.RunFrame();
        GameObject obj = emote.GetPlayer(bank);
        return obj != null ? obj.GetComponent<EmotePlayer>() : null;
    }

    [Fact]
    public void SetFileLoadsTheCharacterAndAnEmptyFileClearsIt()
    {
        EmotePlayer player = Load(0);
        // The asset keeps the raw image, which begins "PSB". MotObject can load and reload the
        // same model file by itself.
        Assert.StartsWith("PSB", System.Text.Encoding.ASCII.GetString(player.asset.rawFileImage));
        Assert.Equal(4, player.asset.textures.Single().width);
        Assert.True(player.IsTimelinePlaying("normal"));
        Assert.Equal(1f, player.GetVariable("face_cheek"));
        Assert.Equal(2048, player.texWidth);
        MotObject model = new MotObject();
        model.LoadFromFile("emote/hina.psz");
        Assert.True(model.Reload());
        Assert.Single(model.texList);

        emote.SetFile(0, "sample,01,2,2,2:0");
        // After a dif change, Reset brings face_eye back to 0 within one frame.
        emote.Reset(0);
        StandIn.RunFrame();
        Assert.Equal(0f, player.GetVariable("face_eye"));

        // An empty file removes the player, and Initialize on that bank then returns false.
        emote.SetFile(0, "");
        StandIn.RunFrame();
        Assert.Null(emote.GetPlayer(0));
        Assert.False(emote.Initialize(0));
    }

    [Fact]
    public void UnknownProfileOrMissingModelLeavesTheBankEmpty()
    {
        // An unknown profile leaves the bank with no player.
        Assert.Null(Load(0, "nobody,01,1:0"));
        // The data folder holds only ViewInfo.dat, so the profile is found but no model file
        // exists, and no player is made.
        string data = TestHost.NewDataFolder();
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(data, "Packages/game/M2CONFIG"));
        System.IO.File.Copy(System.IO.Path.Combine(TestHost.GameData, "Packages/game/M2CONFIG/ViewInfo.dat"), System.IO.Path.Combine(data, "Packages/game/M2CONFIG/ViewInfo.dat"));
        EmoteManager withoutModel = TestHost.StartGame(data).EmoteManager;
        withoutModel.Initialize(0);
        withoutModel.SetFile(0, Face1);
        StandIn.RunFrame();
        Assert.Null(withoutModel.GetPlayer(0));
    }

    [Fact]
    public void SetParamPlacesScalesAndShowsTheCharacter()
    {
        EmotePlayer player = Load(0);
        emote.SetParam(0, new CommonVisualStatus
        {
            Position = new Vector3(100f, -20f, 0f), ScreenMag = 1.5f, Scale = new Vector3(0.5f, 0.5f, 1f), Rotate = new Vector3(0f, 0f, 30f),
        });
        StandIn.RunFrame();
        // The position is multiplied by ScreenMag: (100, -20) × 1.5 = (150, -30). The x scale
        // becomes the scale and the z rotation becomes rot.
        Assert.Equal(new Vector2(150f, -30f), player.coord);
        Assert.Equal(0.5f, player.scale);
        Assert.Equal(30f, player.rot);
        Assert.True(player.enabled);
        Assert.Equal(1f, player.mainColor.a);
        Assert.Equal(new Vector3(100f, -50f, 3f), emote.GetAttribute(0, 1));

        // An alpha of 0, or IsDisplay set to false, disables the player rather than drawing it.
        emote.SetParam(0, new CommonVisualStatus { Color = new Color(1f, 1f, 1f, 0f) });
        StandIn.RunFrame();
        Assert.False(player.enabled);
        emote.SetParam(0, new CommonVisualStatus { IsDisplay = false });
        StandIn.RunFrame();
        Assert.False(player.enabled);

        emote.SetParam(0, new CommonVisualStatus());
        emote.SetClipRect(0, new Rect(0f, 0f, 640f, 360f));
        StandIn.RunFrame();
        // A clip rect moves the player away from the origin even with a default position.
        Assert.NotEqual(Vector2.zero, player.coord);
    }

    [Fact]
    public void ColorModesFollowTheSharedOrderAndToneSetsTheMainColor()
    {
        EmotePlayer player = Load(0);
        emote.SetColorMode(0, EmoteManager.COLORMODE.COLOR_MONO);
        // MONO and SEPIA both set grayscale to 1 and differ in the vertex red (0.5 and 0.565). NP
        // and NORM set grayscale to 0.
        Assert.Equal((1f, 0.5f), (player.grayscale, player.vertexColor.r));
        emote.SetColorMode(0, EmoteManager.COLORMODE.COLOR_SEPIA);
        Assert.Equal((1f, 0.565f), (player.grayscale, player.vertexColor.r));
        emote.SetColorMode(0, EmoteManager.COLORMODE.COLOR_NP);
        Assert.Equal(0f, player.grayscale);
        emote.SetColorMode(0, EmoteManager.COLORMODE.COLOR_NORM);
        Assert.Equal(0f, player.grayscale);

        emote.SetTone(0, new Color(0.755f, 0.5f, 1f));
        // The tone is not kept exactly: red 0.755 reads back as 0.75, while 0.5 stays 0.5.
        Assert.Equal(0.75f, player.mainColor.r);
        Assert.Equal(0.5f, player.mainColor.g);
    }

    [Fact]
    public void NewDifsChangeTheExpressionAndEffectsCanBeForcedOrSkipped()
    {
        EmotePlayer player = Load(0);
        (float, float, float) Face() => (player.GetVariable("face_eye"), player.GetVariable("face_mouth"), player.GetVariable("face_brow"));
        // The mouth moves along its chain (linear 10), the eye along its row 1 -> 3 (linear 20 through 2).
        emote.SetFile(0, "sample,01,3,2:0");
        StandIn.RunFrames(5);
        // After 5 frames the mouth is already at 10 while the eye is at 5, so each variable moves
        // at its own rate.
        Assert.Equal((5f, 10f, 0f), Face());
        StandIn.RunFrames(15);
        Assert.Equal((20f, 20f, 0f), Face());

        // Pouting shifts the brow by 5 on top of its pattern, until another mouth drops the shift.
        emote.SetFile(0, "sample,01,3,3,2:0");
        StandIn.RunFrames(10);
        // The brow pattern of 30 plus the pout shift of 5 reads 35.
        Assert.Equal((20f, 10f, 35f), Face());
        emote.SetFile(0, "sample,01,3,2,2:0");
        StandIn.RunFrames(10);
        Assert.Equal(30f, player.GetVariable("face_brow"));

        // With effects off, the new face is applied within a single frame.
        emote.EnableEff(0, false);
        emote.SetFile(0, "sample,01,1,1,1:0");
        StandIn.RunFrame();
        Assert.Equal((0f, 0f, 0f), Face());
        emote.EnableEff(0, true);

        emote.SetFile(0, "sample,01,3,2:0");
        StandIn.RunFrame();
        // SkipEff jumps a running change straight to its end values.
        emote.SkipEff(0);
        StandIn.RunFrame();
        Assert.Equal((20f, 20f, 0f), Face());

        emote.SetFile(0, "sample,01,1,1:0");
        // The variables already read 0 after one frame, yet IsEff reports the forced fade running
        // until SkipEff ends it.
        emote.ForceFade(0, 10);
        StandIn.RunFrame();
        Assert.Equal((0f, 0f, 0f), Face());
        Assert.True(emote.IsEff(0));
        emote.SkipEff(0);
        StandIn.RunFrame();
        Assert.False(emote.IsEff(0));

        // A shift that is dropped with nothing else changing eases back over 20 frames.
        Variable variable = new Variable(player);
        variable.Regist("v");
        variable.ApendShift("v", 10f, Chain.INTER.FIX, 0);
        variable.Decode(false);
        variable.ResetShift();
        variable.Decode(false);
        variable.SetFrame(10);
        variable.Decode(false);
        Assert.Equal(5f, player.GetVariable("v"));
    }

    [Fact]
    public void BodyMovesOverFramesWithEffectsAndAtOnceWithout()
    {
        EmotePlayer player = Load(0);
        Assert.Equal("1", emote.GetBodyDef(0));
        // With effects on, body "2" moves body_arm from 0 toward 40 in steps. After 10 frames it
        // is strictly between the two values, and after 30 frames it is at 40.
        emote.SetBody(0, "2", true);
        StandIn.RunFrames(10);
        float halfway = player.GetVariable("body_arm");
        Assert.InRange(halfway, 1f, 39f);
        StandIn.RunFrames(20);
        Assert.Equal(40f, player.GetVariable("body_arm"));

        // The row 1 -> 3 (linear 40) of the body's chain block, kept in ViewInfo.dat.
        emote.SetBody(0, "1", false);
        emote.SetBody(0, "3", true);
        StandIn.RunFrames(10);
        Assert.Equal(5f, player.GetVariable("body_arm"));

        // With effects off, even a change asked to fade happens at once.
        emote.EnableEff(0, false);
        emote.SetBody(0, "1", true);
        StandIn.RunFrame();
        Assert.Equal(0f, player.GetVariable("body_arm"));
    }

    [Fact]
    public void PlayMotionInterruptsAndPrmScaleScalesTheVariables()
    {
        EmotePlayer player = Load(0);
        // The motion's timeline plays as soon as PlayMotion returns, with no frame run.
        emote.PlayMotion(0, "wave");
        Assert.True(player.IsTimelinePlaying("wave"));

        emote.SetPrmScaleAll(0, 0.5f);
        emote.SetFile(0, "sample,01,2,2,2:0");
        StandIn.RunFrames(12);
        // Difs 2,2,2 give an eye of 10, as the GetCurrentVariables test shows, and the 0.5 scale
        // makes it 5.
        Assert.Equal(5f, player.GetVariable("face_eye"));
        emote.SetPrmScale(0, "face_mouth", 2f);
        emote.SetFile(0, "sample,01,2,2,1:0");
        StandIn.RunFrame();
        // The mouth dif stays 2 here, so the new per-variable scale shows within one frame, as 40.
        Assert.Equal(40f, player.GetVariable("face_mouth"));
        emote.ResetPrmScaleAll(0);
        // At twice the speed the eye's 12 frames (2 -> 3) take 6.
        emote.SetFrameSpeedAll(0, 2f);
        emote.SetFile(0, "sample,01,3,1,2:0");
        StandIn.RunFrames(6);
        Assert.Equal(20f, player.GetVariable("face_eye"));
    }

    [Fact]
    public void GetCurrentVariablesReadsThePlayerBack()
    {
        Load(0, "sample,01,2,2,2:0");
        StandIn.RunFrames(12);
        Dictionary<string, float> values = emote.GetCurrentVariables(0);
        Assert.Equal(10f, values["face_eye"]);
        Assert.Equal(30f, values["face_brow"]);
        // A bank that was never loaded returns null instead of a dictionary.
        Assert.Null(emote.GetCurrentVariables(5));
    }

    [Fact]
    public void SettingsRoundTripThroughEmoteJsonForRegisteredEntriesOnly()
    {
        EmoteConfig config = EmoteConfig.Instance;
        config.RegistCharacter("Hina");
        config.ApendInertiaLevel("hair");
        config.EnableBlink(false);
        config.SetInertiaLevel("hair", 40);
        config.SaveSetting();
        string saved = System.IO.File.ReadAllText(System.IO.Path.Combine(Application.persistentDataPath, "config/emote.json"));
        // The character is registered as "Hina" but saved under the lower-case header "hina".
        Assert.Contains("\"header\":\"hina\"", saved);

        config.EnableBlink(true);
        config.SetInertiaLevel("hair", 100);
        config.chSetting.Remove("hina");
        // LoadSetting restores inertia level 40 but does not add back a character that is no
        // longer registered. After the character is registered again, a load restores its blink
        // setting of off, found by model path.
        Assert.True(config.LoadSetting());
        Assert.False(config.chSetting.ContainsKey("hina"));
        Assert.Equal(40, config.GetInertiaLevel("hair"));
        config.RegistCharacter("hina");
        config.LoadSetting();
        Assert.False(config.SearchChSetting("emote/hina.psz").eff.blink);
    }

    [Fact]
    public void InterleavingDrawsOneBankPerDraw()
    {
        EmotePlayer first = Load(0);
        EmotePlayer second = Load(1);
        // Interleaving switches on mid-round, so one frame is run to finish the round already
        // under way.
        EmoteConfig.Instance.SetInterleaving(true);
        // The banks drawn before interleaving was on end the first round.
        StandIn.RunFrame();
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(10f, 0f, 0f) });
        emote.SetParam(1, new CommonVisualStatus { Position = new Vector3(10f, 0f, 0f) });
        // The coordinates are cleared so that only banks updated from now on show x = 10: one bank
        // after the first frame and both after the second.
        first.coord = second.coord = Vector2.zero;
        StandIn.RunFrame();
        Assert.Equal(1, new[] { first, second }.Count(p => p.coord.x == 10f));
        StandIn.RunFrame();
        Assert.Equal(2, new[] { first, second }.Count(p => p.coord.x == 10f));
    }

    [Fact]
    public void MotionsCharactersAndFadesFollowWhatChanged()
    {
        // A MotionView used directly, without EmoteManager; bank (0, 0) is made before Set.
        MotionView view = new MotionView("m2view.cnf", true, true);
        view.MakeBank(0, 0);
        Assert.True(view.Set(0, 0, Face1, true));
        Character ch = view.GetCharacter(0, 0);
        EmotePlayer player = ch.playerObject.GetComponent<EmotePlayer>();
        // A dif timeline plays by its own name.
        Assert.True(view.Set(0, 0, "sample,01,1,1,1:1", true));
        ch.PlayDifMotion("nod", true);
        Assert.True(player.IsTimelinePlaying("nod"));
        ch.GetFile(out List<string> files);
        ch.GetMotionName(out string mot);
        Assert.Equal("wave", mot);

        // Only another file, character or motion, or a fading chain, asks for a fade.
        List<string> dif = new List<string> { "1", "1", "1" };
        Assert.False(ch.CheckFade(files[0], "hina", "wave", dif));
        Assert.False(ch.CheckFade(files[0], "hina", "wave", new List<string> { "2", "1", "1" }));
        Assert.True(ch.CheckFade("emote/other.psz", "hina", "wave", dif));
        // Empty file, character and motion arguments ask for no fade.
        Assert.False(ch.CheckFade("", "", "", dif));

        // Another character on the same files reloads the model.
        EmoteAsset before = player.asset;
        ch.SetCharacter("kana", false);
        Assert.NotSame(before, player.asset);
        ch.GetCharacter(out string name);
        ch.GetFile(out files);
        // Changing the character loads a new asset, and the character then has one file.
        Assert.Equal(("kana", 1), (name, files.Count));
    }

    [Fact]
    public void DivNameSplitsProfileCharaDifsAndMotion()
    {
        MotionView view = new MotionView("m2view.cnf", true, true);
        List<string> part = new List<string>();
        List<string> dif = new List<string>();
        view.DivName("sample,01,2,3:1", part, dif, out string mot);
        // A missing third part is filled with "0". The difs are the parts after the first two, and
        // the text after the colon is the motion.
        Assert.Equal(new[] { "sample", "01", "0" }, part);
        Assert.Equal(new[] { "2", "3" }, dif);
        Assert.Equal("1", mot);
        part.Clear();
        view.DivName("sample", part, dif, out mot);
        // A bare profile fills both missing parts and the motion with "0". part is cleared before
        // this call, and dif is not checked after it.
        Assert.Equal(new[] { "sample", "0", "0" }, part);
        Assert.Equal("0", mot);
    }
}
