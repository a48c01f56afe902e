// The start: plays the Unity player's part. Builds scene "Splash", runs the player loop at 60 frames a
// second, builds each scene SceneManager.LoadScene asks for (Scenes.cs), prints the log, and reads
// commands from standard input: click NAME, type NAME TEXT, input ACTION VALUE…, wait SECONDS, show, quit.
// -profile NAME keeps this copy's saved data (device id, session, settings) in a folder of its own, so a second
// client on the same machine is another player.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    const float FrameTime = 1f / 60f;

    public static int Main(string[] args)
    {
        int profile = Array.IndexOf(args, "-profile");
        if (profile >= 0 && profile + 1 < args.Length)
            Application.persistentDataPath = Path.Combine(Application.persistentDataPath, "profiles", args[profile + 1]);
        Scenes.Install();
        EngineLoop.Initialize();
        SceneManager.LoadScene(Scenes.First(args));

        var commands = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        double next = 0;
        while (!Application.QuitRequested)
        {
            if (commands.TryTake(out var cmd))
            {
                if (!Commands.Run(cmd, Frame)) break;
                continue;
            }
            if (commands.IsCompleted && !Scenes.KeepRunningWithoutInput) break;
            Frame();
            next += FrameTime;
            var wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            else if (wait < -1) next = clock.Elapsed.TotalSeconds;
        }
        PlayerPrefs.Save();
        return 0;

        void Frame() => EngineLoop.Step(FrameTime);
    }
}
