/*
 * Tests the view configuration readers: ViewInfo text configs against the shipped protobuf
 * ViewInfo.dat, ETLib line indexing and includes, DifInfo and Profile line parsing, and
 * InertiaTable's serialized state. Movement starts the game on a data folder and records four
 * character variables per frame. Two folders that should behave alike can then be compared frame
 * by frame.
 */
using System.Collections.Generic;
using System.IO;
using DalraDor.Emote;
using DalraDor.Status;
using Emote.Core;
using UnityEngine;
using Xunit;

public class ViewConfigTests
{
    /// <summary>blink, lip (LPB), inertia and waiting of a character loaded from the data folder, over 60 frames.</summary>
    private static List<string> Movement(string data)
    {
        // A null data folder starts on the sample GameData.
        EmoteManager emote = TestHost.StartGame(data).EmoteManager;
        emote.Initialize(0);
        emote.SetFile(0, "sample,01,1,1,1:0");
        emote.SetParam(0, new CommonVisualStatus());
        StandIn.RunFrame();
        EmotePlayer player = emote.GetPlayer(0).GetComponent<EmotePlayer>();
        emote.SetAnmTable(0, EffectTests.Lpb((0, 1), (10, 2), (20, 1), (29, 0)), null, null, null);
        emote.PlayLip(0);
        emote.WaitingMotion(0, "sway");
        // The position changes after the first frame, so the recorded frames follow a move.
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(30f, 0f, 0f) });
        List<string> frames = new List<string>();
        for (int i = 0; i < 60; i++)
        {
            StandIn.RunFrame();
            // Each frame becomes one string of the four variables, so runs compare as whole lists.
            frames.Add(string.Join(" ", player.GetVariable("face_eye"), player.GetVariable("face_lip"), player.GetVariable("hair_x"), player.GetVariable("body_sway")));
        }
        return frames;
    }

    [Fact]
    public void TextConfigsLoadIntoTheViewInfoThatShipsAsViewInfoDat()
    {
        TestHost.StartGame();
        ViewInfo info = new ViewInfo();
        // Loading again reads the file anew.
        Assert.True(info.LoadFromFile("m2view.cnf") && info.LoadFromFile("m2view.cnf"));
        MemoryStream stream = new MemoryStream();
        // Serializing the loaded text config must give the exact bytes of the shipped
        // ViewInfo.dat.
        ProtoBuf.Serializer.Serialize(stream, info);
        string shipped = Path.Combine(TestHost.GameData, "Packages/game/M2CONFIG/ViewInfo.dat");
        Assert.Equal(System.IO.File.ReadAllBytes(shipped), stream.ToArray());

        // Read back through MotionView, from a package that overrides the shipped file.
        string data = TestHost.NewDataFolder();
        // Copies the game package, then adds a second package holding the serialized bytes, so
        // MotionView reads the config through the package override.
        foreach (string file in Directory.GetFiles(Path.Combine(TestHost.GameData, "Packages/game"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(data, Path.GetRelativePath(TestHost.GameData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            System.IO.File.Copy(file, copy);
        }
        Directory.CreateDirectory(Path.Combine(data, "Packages/text/M2CONFIG"));
        System.IO.File.WriteAllBytes(Path.Combine(data, "Packages/text/M2CONFIG/ViewInfo.dat"), stream.ToArray());
        List<string> fromText = Movement(data);
        Assert.Equal(Movement(null), fromText);
        // Some frame reaches face_eye 20, and the first and last frames differ, so the compared
        // runs aren't static.
        Assert.Contains(fromText, f => f.StartsWith("20 "));
        Assert.NotEqual(fromText[0], fromText[59]);
    }

    [Fact]
    public void EtLibIndexesTagsChainsAndBlocksOfCleanedLines()
    {
        TestHost.StartGame();
        ETLib et = new ETLib();
        // Comments and blank lines are dropped and lines trimmed, giving #face at 0, the data line
        // at 1, $eyes at 2, x at 3, the second #face at 4, and the include after them.
        et.LoadFromMemory("// comment\n#face   // trailing\n  a  b\tc \n\n$eyes\nx\n#face\n#include\nhina_body.dif\n");
        Assert.Equal(0, et.SearchTag("face", 0));
        Assert.Equal(4, et.SearchTag("face", 1));
        Assert.Equal(-1, et.SearchTag("face", 2));
        Assert.Equal(2, et.SearchChain("eyes", 0));
        et.GetNodeArray(1, out string[] values);
        // Only spaces split values: the tab stays inside "b\tc".
        Assert.Equal(new[] { "a", "b\tc" }, values);
        Assert.False(et.IsBlockEnd(1));
        // Is true at a chain line and past the end, false at a data line.
        Assert.True(et.IsBlockEnd(2));
        Assert.True(et.IsBlockEnd(100));
        // The text itself has no defval tag, so one found past index 6 comes from the included
        // hina_body.dif.
        Assert.True(et.SearchTag("defval", 0) > 6);

        // An included file's own includes are expanded once.
        TestHost.NewDataFolder("Packages/p/M2CONFIG/outer.txt", "#outer\n#include\ninner.txt\n", "Packages/p/M2CONFIG/inner.txt", "#inner\n");
        et.LoadFromMemory("#include\nouter.txt\n");
        // A second search for inner returns -1, so the nested include appears once.
        Assert.Equal((5, -1), (et.SearchTag("inner", 0), et.SearchTag("inner", 1)));
    }

    [Fact]
    public void ReadersSkipShortLinesAndSetDefaultsFirst()
    {
        TestHost.StartGame();
        ViewInfo info = new ViewInfo();
        // The one-word line "lonely" is skipped, leaving one profile; the lookup by "sample" finds
        // the entry written "Sample".
        info.LoadFromMemory("#body\nhina_body.dif\n#profile\nlonely\nSample sample.prf\n");
        Assert.NotNull(info.GetProfile("sample"));
        Assert.Single(info.ProfileMap);
        Assert.Equal(("psb", "psb", "config"), (info.sPsbPath, info.sPsbExt, info.sProfilePath));

        DifInfo dif = new DifInfo();
        // The position line has one value and is skipped, leaving 0, 0. The "other" mode falls
        // back to LINEAR, and a fourth lip entry doesn't exist.
        dif.LoadFromMemory("#position\n5\n#lip_table\n1 a fix 1 5 0 3\n1 b linear 1 5\n1 c other 1 5 0\n");
        dif.GetPosition(out int x, out int y);
        Assert.Equal((0, 0), (x, y));
        Assert.Equal(Chain.INTER.FIX, dif.GetLipTable(0, 0).inter);
        Assert.Equal(new List<float> { 0f, 3f }, dif.GetLipTable(0, 0).pattern);
        Assert.Equal(Chain.INTER.LINEAR, dif.GetLipTable(0, 1).inter);
        Assert.Equal(Chain.INTER.LINEAR, dif.GetLipTable(0, 2).inter);
        Assert.Null(dif.GetLipTable(0, 3));
    }

    [Fact]
    public void ProfilesAndTablesKeepWhatTheyRead()
    {
        TestHost.StartGame();
        Profile profile = new Profile();
        // A missing profile file makes the load return false.
        Assert.False(profile.LoadFromFile("missing.prf", "hina_body.dif"));
        // A character without motions is kept with none.
        Assert.True(profile.LoadFromMemory("#charaname\n01 hina hina\n02 kana hina\n#motname\n01 1 wave hina_face.dif\n", "hina_body.dif"));
        Assert.True(profile.GetMotionID(0, 0, out string id));
        Assert.Equal("1", id);

        // An empty list kept in a table reads back empty, so later lists compare against it.
        InertiaTable table = new InertiaTable();
        table.AddLR(new List<Inertia.Iner>());
        MemoryStream stream = new MemoryStream();
        ProtoBuf.Serializer.Serialize(stream, table);
        stream.Position = 0;
        table = ProtoBuf.Serializer.Deserialize<InertiaTable>(stream);
        Assert.Equal(1, table.AddLR(new List<Inertia.Iner> { new Inertia.Iner { target = "hair_x" } }));
    }
}
