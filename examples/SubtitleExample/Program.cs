// The game's part around the subtitle patch (002): a data folder with Subtitles/sample.ass, a
// video plane with a movie clock, attach, frames while the movie plays, detach.
using System;
using System.IO;
using AssSubtitleRuntimePatch;
using UnityEngine;
using UnityEngine.UI;

internal sealed class VideoPlane
{
    public bool isPlay = true;
    public double movieTime;

    public double GetCurrentTime()
    {
        return movieTime;
    }
}

internal static class Program
{
    private static void Main()
    {
        StandIn.SetDataPath(Path.Combine(AppContext.BaseDirectory, "Data"));
        StandIn.SetScreenSize(640, 360);
        VideoPlane plane = new VideoPlane();
        RuntimePatch.AttachMovieSubtitle(plane, "movie\\sample.mp4", 0);

        RawImage overlay = null;
        foreach (RawImage image in Resources.FindObjectsOfTypeAll<RawImage>())
            overlay = image;
        if (overlay == null)
        {
            Console.WriteLine("No overlay was attached.");
            return;
        }

        for (int frame = 0; frame <= 120; frame++)
        {
            plane.movieTime = frame / 60.0;
            StandIn.RunFrame();
            // The worker thread renders in the background; give it a moment before sampling.
            System.Threading.Thread.Sleep(5);
            if (frame % 15 == 0)
                Console.WriteLine("movie " + plane.movieTime.ToString("F2") + " s: " + CountVisible((Texture2D)overlay.texture) + " visible overlay pixels");
        }

        RuntimePatch.DetachMovieSubtitle(plane);
        StandIn.RunFrame();
        Console.WriteLine("after detach the overlay is " + (overlay == null ? "gone" : "still there"));
    }

    private static int CountVisible(Texture2D texture)
    {
        if (texture == null)
            return 0;
        byte[] rgba = texture.GetRawTextureData();
        int count = 0;
        for (int i = 3; i < rgba.Length; i += 4)
        {
            if (rgba[i] != 0)
                count++;
        }
        return count;
    }
}
