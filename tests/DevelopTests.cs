/*
 * Tests the develop tools of a started game. DebugInfo keeps the current script scene's messages
 * and sends scene selects and steps as UDP packets to the tool port on loopback. DevelopConfig
 * gathers develop.json and the other JSON files under the packages' CONFIG folders. VramView adds
 * a single camera over the current VRAM. Each test starts a fresh game through TestHost, and the
 * VRAM test runs a frame after each view call so cameras are counted only after the change has
 * taken effect.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DalraDor.Develop;
using DalraDor.JsonDictionary;
using DalraDor.Script;
using UnityEngine;
using Xunit;

public class DevelopTests
{
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so an empty result means no camera of
    /// that name exists at all, not that it is merely hidden.
    /// </summary>
    private static Camera[] Cameras()
    {
        return Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.gameObject.name == "VramViewCamera").ToArray();
    }

    [Fact]
    public void DebugInfoKeepsTheSceneMessagesAndTellsTheTool()
    {
        DevelopManager develop = TestHost.StartGame().DevelopManager;
        DebugInfo info = develop.DebugInfo;
        // Messages added before any scene is set are dropped: the debug text stays empty and there
        // is no scene text.
        info.AddMessageText("before any scene");
        Assert.Equal("", info.GetDebugText());
        Assert.Null(info.GetCurrentSceneText());

        // The test binds the tool port itself, so the packets sent by SetScriptScene and
        // SetScriptStep arrive here. The 5-second timeout makes a missing packet fail the test
        // instead of hanging it.
        using (UdpClient tool = new UdpClient(new IPEndPoint(IPAddress.Loopback, DevelopManager.ToolPort)))
        {
            tool.Client.ReceiveTimeout = 5000;
            info.SetScriptScene("prologue", new ScriptTask("*start\nHello.\n*next\nGoodbye."));
            info.SetScriptStep("next");
            IPEndPoint from = null;
            // Each packet is one tab-separated UTF-8 line of "DeveloperTool", a category, an
            // action and a value, sent in call order.
            Assert.Equal("DeveloperTool\tScene\tSelect\tprologue", Encoding.UTF8.GetString(tool.Receive(ref from)));
            Assert.Equal("DeveloperTool\tScene\tStep\tnext", Encoding.UTF8.GetString(tool.Receive(ref from)));
        }

        info.AddMessageText("line one");
        info.AddMessageText(new[] { "line two", "line three" });
        // The text is "#", the scene name, then one line per message, with each array entry on its
        // own line; CRLF is normalised before comparing.
        Assert.Equal("#prologue\nline one\nline two\nline three\n", info.GetDebugText().Replace("\r\n", "\n"));
        Assert.Equal("*start\nHello.\n*next\nGoodbye.", Encoding.UTF8.GetString(info.GetCurrentSceneText()));

        // A scene set without a script task resets the text to its header alone and leaves no
        // scene text.
        info.SetScriptScene("chapter1");
        Assert.Equal("#chapter1\n", info.GetDebugText().Replace("\r\n", "\n"));
        Assert.Null(info.GetCurrentSceneText());
    }

    [Fact]
    public void DevelopConfigReadsDevelopJsonAndTheOtherConfigFiles()
    {
        // Top-level values keep their raw JSON, so a string keeps its quotes. ConfigFiles maps
        // each other config file to its parsed object, and develop.json itself is left out.
        JsonObject config = TestHost.StartGame().DevelopManager.DevelopConfig.ConfigData;
        Assert.Equal("\"prologue\"", config["StartScene"].RawText);
        JsonObject files = (JsonObject)config["ConfigFiles"];
        Assert.Equal("1920", ((JsonObject)files["window.json"])["Width"].RawText);
        Assert.Null(files["develop.json"]);

        string data = TestHost.NewDataFolder(
            "Packages/a/CONFIG/Develop.json", "{\"ConfigFiles\": {}}",
            "Packages/a/CONFIG/broken.json", "{ not json",
            "Packages/b/CONFIG/list.json", "[1, 2]",
            "Packages/b/CONFIG/notes.txt", "text");
        files = (JsonObject)TestHost.StartGame(data).DevelopManager.DevelopConfig.ConfigData["ConfigFiles"];
        // A file that fails to parse, or that is not an object, gets a JsonNullValue entry, while
        // a .txt file gets no entry.
        Assert.IsType<JsonNullValue>(files["broken.json"]);
        Assert.IsType<JsonNullValue>(files["list.json"]);
        Assert.Null(files["notes.txt"]);

        data = TestHost.NewDataFolder("Packages/a/CONFIG/develop.json", "{ broken");
        // When develop.json itself fails to parse, there is no ConfigFiles key.
        Assert.Null(TestHost.StartGame(data).DevelopManager.DevelopConfig.ConfigData["ConfigFiles"]);
    }

    [Fact]
    public void VramViewPutsOneCameraOverTheCurrentVram()
    {
        DalraDor.DalraDor game = TestHost.StartGame();
        // With a base of (100, 50), the camera sits at x = 100 + 1920/2 = 1060 and y = -(50 +
        // 1080/2) = -490, and 540 is half the 1080 height.
        DalraDor.SystemData.Instance.VramBasePosition = new Vector2(100f, 50f);
        VramView view = game.DevelopManager.VramView;
        view.Open();
        // A second Open still leaves a single camera.
        view.Open();
        StandIn.RunFrame();
        Camera camera = Cameras().Single();
        Assert.Equal(new Vector3(1060f, -490f, -10f), camera.transform.position);
        Assert.Equal(540f, camera.orthographicSize);
        Assert.Equal(1920f / 1080f, camera.aspect);
        Assert.Equal(10f, camera.depth);
        Assert.True(camera.orthographic);

        view.Flip();
        StandIn.RunFrame();
        Assert.Empty(Cameras());
        view.Flip();
        view.Close();
        StandIn.RunFrame();
        Assert.Empty(Cameras());

        // With no current VRAM, Open adds no camera.
        DalraDor.SystemData.Instance.CurrentVram = null;
        view.Open();
        StandIn.RunFrame();
        Assert.Empty(Cameras());
    }
}
