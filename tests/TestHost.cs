using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

// The stand-in's engine state is global, as Unity's is: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class TestHost
{
    /// <summary>
    /// A fresh data folder set as Application.dataPath, with fresh PlayerPrefs, the given files
    /// (relative path, text) and the packages mounted anew from it.
    /// </summary>
    public static string NewDataFolder(params string[] files)
    {
        string path = Path.Combine(Path.GetTempPath(), "dalra-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        StandIn.SetDataPath(path);
        StandIn.SetPersistentDataPath(Path.Combine(path, "persistent"));
        for (int i = 0; i + 1 < files.Length; i += 2)
            Write(path, files[i], files[i + 1]);
        ResetSingleton<DalraDor.File.PackageManager>();
        return path;
    }

    public static readonly string GameData = Path.Combine(AppContext.BaseDirectory, "GameData");

    /// <summary>
    /// Starts the game (its DalraDor MonoBehaviour) anew on a data folder, the sample data by
    /// default, with fresh saves: every object of an earlier game is gone and its services are
    /// made again.
    /// </summary>
    public static DalraDor.DalraDor StartGame(string dataFolder = null)
    {
        foreach (GameObject obj in Resources.FindObjectsOfTypeAll<GameObject>())
            UnityEngine.Object.DestroyImmediate(obj);
        NewDataFolder();
        StandIn.SetDataPath(dataFolder ?? GameData);
        StandIn.SetScreenSize(1920, 1080);
        ResetSingleton<DalraDor.File.PackageManager>();
        ResetSingleton<DalraDor.Emote.EmoteConfig>();
        ResetSingleton<DalraDor.SystemData>();
        ResetSingleton<DalraDor.Config.ConfigData>();
        return DalraDor.DalraDor.Instance;
    }

    public static void ResetSingleton<T>() where T : class, new()
    {
        typeof(SingletonClass<T>).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>Sets the named static fields of a type (name, value pairs) back to a start state.</summary>
    public static void SetStatics(Type type, params object[] pairs)
    {
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            type.GetField((string)pairs[i], BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, pairs[i + 1]);
    }

    public static object CallPrivate(Type type, string method, params object[] args)
    {
        try
        {
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>What Output has captured so far, while it runs.</summary>
    public static StringWriter Captured;

    /// <summary>What the action prints to the console.</summary>
    public static string Output(Action action)
    {
        TextWriter original = Console.Out;
        StringWriter capture = Captured = new StringWriter();
        Console.SetOut(capture);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return capture.ToString();
    }

    public static void Write(string root, string relativePath, string text)
    {
        string path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        System.IO.File.WriteAllText(path, text);
    }

    /// <summary>Runs frames until the condition holds, giving worker threads time between frames.</summary>
    public static bool RunUntil(Func<bool> condition, int maxFrames = 240, Action beforeFrame = null)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            beforeFrame?.Invoke();
            StandIn.RunFrame();
            Thread.Sleep(5);
            if (condition())
                return true;
        }
        return false;
    }
}
