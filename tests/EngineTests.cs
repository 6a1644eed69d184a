/*
 * Covers the engine-facing helpers: animation events that fire at clip times, camera and screen
 * capture to PNG, loading assets from Resources, stepwise moves and rotations toward a target, and
 * big-integer string helpers. Each test creates its own GameObjects and destroys them at the end.
 * Time passes only through explicit EngineLoop.Frame calls, so every timing expectation can be
 * traced from the step sizes passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using JalbeRix;
using UnityEngine;
using Xunit;

public class EngineTests
{
    /// <summary>
    /// Each call makes a new, uniquely named temp folder, so tests never read each other's output.
    /// </summary>
    private static string TempDir()
    {
        return Directory.CreateTempSubdirectory("jalberix").FullName;
    }

    [Fact]
    public void AnimationEventsFireAtTheirTimesUntilRemoved()
    {
        var go = new GameObject("hero");
        AnimEventListener listener = AnimEventListener.Get(go);
        Animator animator = go.GetComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController(new AnimationClip("run", 1f));
        var fired = new List<string>();
        // The controller holds only the "run" clip, so adding events to "run" succeeds and adding
        // to "jump" returns false.
        Assert.True(listener.AddEvent1("run", 0.2f, () => fired.Add("step")));
        Assert.True(listener.AddEvent2("run", 0.6f, arg => fired.Add("hit:" + arg), "sword"));
        Assert.False(listener.AddEvent1("jump", 0.1f, () => fired.Add("jump")));

        // Print writes to Console, so stdout is redirected around the call and restored before the
        // asserts run.
        TextWriter console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        listener.Print();
        Console.SetOut(console);
        Assert.Contains("eventName:run\n", printed.ToString());
        Assert.Contains("eventName:run_0.6_", printed.ToString());

        // Each play restarts "run" from time zero and then plays one frame per step, so event
        // times are measured from the restart.
        Action<float[]> play = steps =>
        {
            animator.Play("run");
            foreach (float step in steps)
            {
                EngineLoop.Frame(step);
            }
        };
        // Only 0.1 of clip time has passed, which is before the 0.2 event.
        play(new[] { 0.1f });
        Assert.Empty(fired);
        // The steps total 0.3 from the restart, which passes 0.2 but not 0.6. One more 0.4 frame
        // brings the total to 0.7, which fires the 0.6 event with its "sword" argument.
        play(new[] { 0.1f, 0.2f });
        Assert.Equal(new[] { "step" }, fired);
        EngineLoop.Frame(0.4f);
        Assert.Equal(new[] { "step", "hit:sword" }, fired);

        // Only the 0.6 event is removed. Replaying 0.5 and then 0.6 fires the 0.2 event again, and
        // no hit follows.
        listener.RemoveEvent("run", 0.6f);
        play(new[] { 0.5f, 0.6f });
        Assert.Equal(new[] { "step", "hit:sword", "step" }, fired);
        // Removing by clip name alone clears the remaining 0.2 event, so the count stays at 3.
        listener.RemoveEvent("run");
        play(new[] { 0.5f, 0.6f });
        Assert.Equal(3, fired.Count);
        UnityEngine.Object.Destroy(go);
    }

    [Fact]
    public void CaptureWritesPngsOfTheRectSizeThatLoadBack()
    {
        string dir = TempDir();
        var camera = new GameObject("camera").AddComponent<Camera>();
        // The returned texture and both saved files take the rect's size: 4 x 3 for the camera
        // shot and 5 x 2 for the screen.
        Texture2D shot = GameLuaWrappers.CaptureCamera(camera, new Rect(0, 0, 4, 3), dir + "/camera.png");
        Assert.Equal(4, shot.width);
        GameLuaWrappers.CaptureScreenWithRect(new Rect(0, 0, 5, 2), dir + "/screen.png");
        Texture2D camera2D = GameLuaWrappers.CreateTexture2D(dir + "/camera.png");
        Texture2D screen2D = GameLuaWrappers.CreateTexture2D(dir + "/screen.png");
        Assert.Equal(new[] { 4, 3, 5, 2 }, new[] { camera2D.width, camera2D.height, screen2D.width, screen2D.height });
        UnityEngine.Object.Destroy(camera.gameObject);
    }

    [Fact]
    public void ResourcesLoadPrefabsAndMaterialsAndNullForMissing()
    {
        // Empty files are enough here: assets load by their path under Resources without an
        // extension, and unknown names give null.
        string resources = Path.Combine(Application.dataPath, "Resources", "ui");
        Directory.CreateDirectory(resources);
        File.WriteAllText(Path.Combine(resources, "Panel.prefab"), "");
        File.WriteAllText(Path.Combine(resources, "Glow.mat"), "");
        GameObject panel = GameLuaWrappers.LoadPrefebWithRes("ui/Panel");
        Assert.Equal("Panel", panel.name);
        Assert.Equal("Glow", GameLuaWrappers.LoadMaterialWithRes("ui/Glow").name);
        Assert.Null(GameLuaWrappers.LoadPrefebWithRes("ui/Missing"));
        Assert.Null(GameLuaWrappers.LoadMaterialWithRes("ui/Missing"));
        UnityEngine.Object.Destroy(panel);
    }

    [Fact]
    public void MoveAndRotateTowardsReachTheTarget()
    {
        var go = new GameObject("mover");
        Transform trans = go.transform;
        // The target (0,3,4) is 5 units from the origin. With a step of 2 the test expects false
        // at 2 and 4 units, and true on the third call once the position is clamped to the target.
        Assert.False(GameLuaWrappers.MiMoveTowards(trans, 0, 3, 4, 2f));
        Assert.False(GameLuaWrappers.MiMoveTowards(trans, 0, 3, 4, 2f));
        Assert.True(GameLuaWrappers.MiMoveTowards(trans, 0, 3, 4, 2f));
        Assert.True(trans.localPosition == new UnityEngine.Vector3(0, 3, 4));

        int steps = 0;
        // The quaternion is a 90 degree turn about Y. With a step of 0.5 the test expects between
        // 4 and 39 false results before the rotation arrives.
        while (!GameLuaWrappers.MiRotateTowards(trans, 0, 0.7071068f, 0, 0.7071068f, 0.5f))
        {
            Assert.True(++steps < 40);
        }
        Assert.True(steps > 3);
        UnityEngine.Object.Destroy(go);
    }

    [Fact]
    public void BigNumbersPadMultiplyAndPower()
    {
        // The count gives the number of zeros appended, so GetBigInteger("12", 3) is 12 x 10^3 =
        // 12000. PowInt(0,0) and the empty product both give 1, and 2e100 x 3e200 = 6e300.
        Assert.Equal("12" + new string('0', 250), GetDetailString.GetUsefulString("12", 250));
        Assert.Equal(new BigInteger(12000), GetDetailString.GetBigInteger("12", 3));
        Assert.Equal(BigInteger.One, GetDetailString.PowInt(0, 0));
        Assert.Equal(BigInteger.Pow(3, 80), GetDetailString.PowInt(3, 80));
        Assert.Equal(BigInteger.One, GetDetailString.GetListMultiply());
        Assert.Equal(BigInteger.Parse("6" + new string('0', 300)), GetDetailString.GetListMultiply(GetDetailString.GetBigInteger("2", 100), GetDetailString.GetBigInteger("3", 200)));
    }
}
