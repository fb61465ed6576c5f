/*
 * Drives a fresh game's CameraController with script commands and checks the Unity cameras it
 * makes, finding each one by its game object name, "Camera : " plus the key. Between commands the
 * tests run frames through StandIn, then assert position, enabled state, render target and the
 * controller's termination checks. Every position the tests expect keeps z at -10.
 */
using System.Linq;
using DalraDor.Controller;
using UnityEngine;
using Xunit;

public class CameraTests
{
    private readonly CameraController cameras;

    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor first clears the
    /// CameraController singleton and, through reflection, the private static instance field of
    /// KeyManager. This keeps cameras and keys from carrying over between tests.
    /// </summary>
    public CameraTests()
    {
        TestHost.ResetSingleton<CameraController>();
        typeof(DalraDor.KeyManager<CameraManager, CsCamera>).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        cameras = TestHost.StartGame().CameraController;
    }

    /// <summary>
    /// SingleOrDefault gives null when no camera has that name, which the removal checks rely on,
    /// and it throws if two cameras share the name.
    /// </summary>
    private static Camera Find(string key)
    {
        return Resources.FindObjectsOfTypeAll<Camera>().SingleOrDefault(c => c.gameObject.name == "Camera : " + key);
    }

    [Fact]
    public void ScriptCommandsCreateMoveStopHideClearAndRemoveACamera()
    {
        cameras.CommandCreate("main 1");
        cameras.CommandMotion("main 1", "pos 100 50 10; pos 0 0 10");
        StandIn.RunFrames(5);
        // After five frames the test expects 50, 25, the midpoint between the two pos steps, and a
        // motion that is still running.
        Camera camera = Find("main 1");
        Assert.Equal(new Vector3(50f, 25f, -10f), camera.transform.localPosition);
        Assert.False(cameras.IsTerminateOneshotMotion());

        // Stopping is expected to jump straight to the motion's last values and to leave no
        // one-shot motion running.
        cameras.CommandStop("main 1");
        Assert.Equal(new Vector3(0f, 0f, -10f), camera.transform.localPosition);
        Assert.True(cameras.IsTerminateOneshotMotion());

        cameras.CommandMotion("main 1", "pos 30 40");
        cameras.CommandDisp("main 1", false);
        StandIn.RunFrame();
        Assert.False(camera.enabled);
        Assert.Equal(new Vector3(30f, 40f, -10f), camera.transform.localPosition);
        cameras.CommandClear(new[] { "main 1" });
        Assert.True(camera.enabled);
        Assert.Equal(new Vector3(0f, 0f, -10f), camera.transform.localPosition);

        cameras.CommandStop(new[] { "main 1" });
        // The test expects fractions to be cut toward zero, so 12.7 gives 12 and -3.2 gives -3,
        // not the -4 that flooring would give.
        cameras.InsertDefaultParam("main 1", new Vector3(12.7f, -3.2f, 0f));
        StandIn.RunFrame();
        Assert.Equal(new Vector3(12f, -3f, -10f), camera.transform.localPosition);

        cameras.CommandRemove("main 1");
        StandIn.RunFrame();
        Assert.Null(Find("main 1"));
        // A command on a removed key is expected not to throw, and any exception fails the test.
        cameras.CommandMotion("main 1", "pos 1 1");
    }

    [Fact]
    public void TheKeysSecondWordPicksTheCamera()
    {
        cameras.CommandCreate("plain 1");
        cameras.CommandCreate("movie 2");
        // The keys "alone", "odd x" and "big 3" make no camera, as the count of two shows. Key
        // "plain 1" gets a plain camera, and "movie 2" one that renders to a 1920 by 1080 texture.
        foreach (string key in new[] { "alone", "odd x", "big 3" })
            cameras.CommandCreate(key);
        Assert.Null(Find("plain 1").targetTexture);
        RenderTexture texture = Find("movie 2").targetTexture;
        Assert.Equal((1920, 1080), (texture.width, texture.height));
        Assert.Equal(2, Resources.FindObjectsOfTypeAll<Camera>().Length);

        cameras.CommandRemoveAll();
        StandIn.RunFrame();
        Assert.Empty(Resources.FindObjectsOfTypeAll<Camera>());
        Assert.True(texture == null);
    }

    [Fact]
    public void TerminateEndsOneshotsOrEverythingButLoops()
    {
        Assert.True(cameras.IsTerminateOneshotMotion());
        cameras.CommandCreate("once 1");
        cameras.CommandCreate("hold 1");
        cameras.CommandCreate("sway 1");
        cameras.CommandMotion("once 1", "pos 10 0 60");
        cameras.CommandMotion("hold 1", "pos 20 0 60; continue");
        cameras.CommandMotion("sway 1", "pos 30 0 30; pos 0 0 30; loop");
        StandIn.RunFrames(2);
        Assert.True(cameras.IsIncludeContinuationMotion());

        // The one-shot motion is expected to be put at its target, 10, while the motion ending in
        // continue has not yet reached 20.
        cameras.TerminateOneshotMotion();
        StandIn.RunFrame();
        Assert.Equal(10f, Find("once 1").transform.localPosition.x);
        Assert.True(cameras.IsTerminateOneshotMotion());
        Assert.NotEqual(20f, Find("hold 1").transform.localPosition.x);

        // This ends the continue motion at 20, but the looping motion keeps moving between frames
        // and still counts as continuation.
        cameras.TerminateContinueMotion();
        StandIn.RunFrame();
        Assert.Equal(20f, Find("hold 1").transform.localPosition.x);
        float swaying = Find("sway 1").transform.localPosition.x;
        StandIn.RunFrame();
        Assert.NotEqual(swaying, Find("sway 1").transform.localPosition.x);
        Assert.True(cameras.IsIncludeContinuationMotion());
    }
}
