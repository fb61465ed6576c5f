// The game's part around the font patch (003): a data folder with a package holding
// patch-version.txt (and LXGWWenKai-Medium.ttf when copied there), the game's own TMP font, a few
// texts, a host MonoBehaviour; then the patch's entry points, as the patched game calls them.
using System;
using System.IO;
using LXGWRuntimeFontPatch;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// An empty component whose only use is as the host object handed to PatchUpdateChecker.BeginOnce.
/// </summary>
internal sealed class GameHost : MonoBehaviour
{
}

internal static class Program
{
    private static void Main()
    {
        // Data and PersistentData sit beside the program's binary, and both paths are set before
        // any patch call.
        string data = Path.Combine(AppContext.BaseDirectory, "Data");
        StandIn.SetDataPath(data);
        StandIn.SetPersistentDataPath(Path.Combine(AppContext.BaseDirectory, "PersistentData"));

        // The game's own font uses the TextMeshPro distance-field shader; GetFontAsset receives
        // it, and the font it returns is printed and given to every text below.
        TMP_FontAsset gameFont = new TMP_FontAsset { name = "Game Font", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        TMP_FontAsset font = RuntimeFontPatch.GetFontAsset(gameFont);
        Console.WriteLine("font: " + font.name);

        // The dialogue text has no parent, while the near-black label is a child of PlaneBase;
        // both get the same mark, and their outline widths are printed side by side.
        TextMeshPro dialogue = NewText("Dialogue", null, Color.white, font);
        GameObject planeBase = new GameObject("PlaneBase");
        TextMeshPro label = NewText("Label", planeBase.transform, new Color(0.05f, 0.05f, 0.05f), font);
        RuntimeFontPatch.MarkNovelText(dialogue);
        RuntimeFontPatch.MarkNovelText(label);
        Console.WriteLine("novel text outline width " + dialogue.outlineWidth + ", PlaneBase text outline width " + label.outlineWidth);

        // The overlay is printed before and after the key chord, showing its text, size and
        // whether its parent is active.
        string shown = RuntimeFontPatch.ProcessBilingualMessage("你好，世界。\uE100\uE101\uE102こんにちは、世界。\\@");
        Console.WriteLine("message window shows: " + shown);
        PrintOverlay();
        // J is released right after the one RunFrame but the modifiers only after printing, so all
        // three keys are down during that frame.
        StandIn.PressKey(Key.LeftAlt);
        StandIn.PressKey(Key.LeftShift);
        StandIn.PressKey(Key.J);
        StandIn.RunFrame();
        StandIn.ReleaseKey(Key.J);
        Console.WriteLine("after Alt+Shift+J:");
        PrintOverlay();
        StandIn.ReleaseKey(Key.LeftAlt);
        StandIn.ReleaseKey(Key.LeftShift);

        GameHost host = new GameObject("Game").AddComponent<GameHost>();
        PatchUpdateChecker.BeginOnce(host);
        // 600 frames with a 10 ms sleep each give the checker at least six seconds of frames after
        // BeginOnce.
        for (int i = 0; i < 600; i++)
        {
            StandIn.RunFrame();
            System.Threading.Thread.Sleep(10);
        }
    }

    private static TextMeshPro NewText(string name, Transform parent, Color color, TMP_FontAsset font)
    {
        GameObject obj = new GameObject(name);
        // With worldPositionStays false the local transform is kept; a null parent leaves the
        // object at the scene root.
        obj.transform.SetParent(parent, false);
        TextMeshPro text = obj.AddComponent<TextMeshPro>();
        text.font = font;
        text.color = color;
        text.fontSize = 360f;
        text.text = name;
        return text;
    }

    private static void PrintOverlay()
    {
        // FindObjectsOfTypeAll also returns inactive objects, so hidden overlays are listed too.
        foreach (TextMeshProUGUI overlay in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            Console.WriteLine("original-text overlay: \"" + overlay.text + "\" size " + overlay.fontSize + (overlay.transform.parent.gameObject.activeSelf ? " (shown)" : " (hidden)"));
    }
}
