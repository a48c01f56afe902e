// The start: plays the Unity player's part. Builds scene "Splash", runs the player loop at 60 frames a
// second, builds each scene SceneManager.LoadScene asks for (Scenes.cs), prints the log, and reads
// commands from standard input: click NAME, type NAME TEXT, input ACTION VALUE…, wait SECONDS, show, quit.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    const float FrameTime = 1f / 60f;

    public static int Main(string[] args)
    {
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
