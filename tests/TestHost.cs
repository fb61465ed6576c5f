using System;
using System.IO;
using System.Threading;
using UnityEngine;

// The stand-in's engine state is global, as Unity's is: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal static class TestHost
{
    /// <summary>A fresh data folder set as Application.dataPath.</summary>
    public static string NewDataFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "dalra-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        StandIn.SetDataPath(path);
        return path;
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
