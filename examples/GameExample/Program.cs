// Starts the game (part 001) in the Unity stand-in on the sample data, then drives its portraits
// as the game's scripts would, printing what the E-mote player is given.
using System;
using System.IO;
using System.Linq;
using DalraDor;
using DalraDor.Controller;
using DalraDor.Develop;
using DalraDor.Emote;
using DalraDor.JsonDictionary;
using DalraDor.Script;
using DalraDor.Status;
using Emote.Core;
using UnityEngine;
using Game = DalraDor.DalraDor;

internal static class Program
{
    private static void Main()
    {
        StandIn.SetDataPath(Path.Combine(AppContext.BaseDirectory, "Data"));
        StandIn.SetPersistentDataPath(Path.Combine(AppContext.BaseDirectory, "PersistentData"));
        EmoteManager emote = Game.Instance.EmoteManager;

        emote.Initialize(0);
        emote.SetFile(0, "sample,01,1,1,1:0");
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(120f, -40f, 0f), Scale = new Vector3(0.8f, 0.8f, 1f) });
        Frames(30);
        Print(emote, "loaded");

        emote.SetColorMode(0, EmoteManager.COLORMODE.COLOR_SEPIA);
        Frames(1);
        Print(emote, "sepia");

        emote.SetFile(0, "sample,01,2,2,2:0");
        Frames(6);
        Print(emote, "changing the expression, 6 frames in");
        Frames(6);
        Print(emote, "new expression");

        emote.SetBody(0, "2", true);
        Frames(10);
        Print(emote, "raising the arm, 10 frames in");
        Frames(20);
        Print(emote, "arm raised");

        emote.PlayMotion(0, "wave");
        Frames(2);
        Print(emote, "motion wave");

        // Effects: blink is on by default; a one-second voice with lip data, a waiting motion,
        // and a move that swings the hair's inertia. The expression goes back at once (its move
        // is skipped).
        emote.SetColorMode(0, EmoteManager.COLORMODE.COLOR_NORM);
        emote.SetFile(0, "sample,01,1,1,1:0");
        emote.SkipEff(0);
        emote.AttachSoundID(0, 1);
        AudioManager.Instance.Play(1, AudioClip.Create("voice", 44100, 1, 44100, false));
        emote.SetAnmTable(0, null, null, null, string.Join("\n", Enumerable.Range(0, 60).Select(i => "0,0,0," + (i % 12 < 6 ? "0.9" : "0.2"))));
        emote.PlayLip(0);
        emote.WaitingMotion(0, "sway");
        emote.SetParam(0, new CommonVisualStatus { Position = new Vector3(160f, -40f, 0f), Scale = new Vector3(0.8f, 0.8f, 1f) });
        Console.WriteLine("frame  face_eye (blink)  face_lip (voice)  body_sway (waiting)  hair_x (inertia)");
        EmotePlayer player = emote.GetPlayer(0).GetComponent<EmotePlayer>();
        for (int frame = 1; frame <= 72; frame++)
        {
            Frames(1);
            if (frame % 3 == 0)
                Console.WriteLine(string.Format("{0,5}  {1,16:0.##}  {2,16:0.##}  {3,19:0.##}  {4,16:0.##}", frame,
                    player.GetVariable("face_eye"), player.GetVariable("face_lip"), player.GetVariable("body_sway"), player.GetVariable("hair_x")));
        }

        // Developer tools: a scene with its script and messages (the developer tool, when it runs,
        // prints the scene select and step), the developer config, and the VRAM view's camera.
        DevelopManager develop = Game.Instance.DevelopManager;
        develop.DebugInfo.SetScriptScene("prologue", new ScriptTask("*start\nHello.\n*next\nGoodbye."));
        develop.DebugInfo.AddMessageText("voice 1 playing");
        develop.DebugInfo.SetScriptStep("next");
        Console.Write("debug text:\n" + develop.DebugInfo.GetDebugText());
        JsonObject files = (JsonObject)develop.DevelopConfig.ConfigData["ConfigFiles"];
        Console.WriteLine("developer config: StartScene " + develop.DevelopConfig.ConfigData["StartScene"].RawText +
            ", window.json Width " + ((JsonObject)files["window.json"])["Width"].RawText);
        develop.VramView.Open();
        Camera vram = Resources.FindObjectsOfTypeAll<Camera>().Single();
        Console.WriteLine("VRAM view camera at " + vram.transform.position + ", orthographic size " + vram.orthographicSize);
        develop.VramView.Close();

        // Camera commands of the scripts: a plain camera that pans right, then back.
        CameraController cameras = Game.Instance.CameraController;
        cameras.CommandCreate("main 1");
        cameras.CommandMotion("main 1", "pos 300 0 20; pos 0 0 20");
        for (int frame = 10; frame <= 40; frame += 10)
        {
            Frames(10);
            Camera main = Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.gameObject.name == "Camera : main 1");
            Console.WriteLine("camera main 1 after " + frame + " frames at " + main.transform.localPosition);
        }
    }

    private static void Frames(int count)
    {
        StandIn.RunFrames(count);
    }

    private static void Print(EmoteManager emote, string title)
    {
        EmotePlayer player = emote.GetPlayer(0).GetComponent<EmotePlayer>();
        string variables = string.Join(", ", emote.GetCurrentVariables(0).Select(kv => kv.Key + "=" + kv.Value.ToString("0.##")));
        Console.WriteLine(title + ": " + variables);
        Console.WriteLine("    coord " + player.coord + " scale " + player.scale + " shown " + player.enabled +
            " grayscale " + player.grayscale + " vertexColor " + player.vertexColor + " timelines normal/wave " +
            player.IsTimelinePlaying("normal") + "/" + player.IsTimelinePlaying("wave"));
    }
}
