// The text-mode device's input: each command line acts on the running game.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Commands
{
    /// <summary>Runs one command; false to end the program.</summary>
    public static bool Run(string line, Action frame)
    {
        // Splits into at most three parts, so everything after the second word stays one string
        // with its spaces: "type Name hello world" gives arg1 "Name" and rest "hello world".
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        string arg1 = parts.Length > 1 ? parts[1] : "", rest = parts.Length > 2 ? parts[2] : "";
        switch (parts[0].ToLowerInvariant())
        {
            case "quit": return false;
            case "wait":
                // A missing or malformed SECONDS makes float.Parse throw, since arg1 is then "" or
                // unparsable.
                float seconds = float.Parse(arg1, CultureInfo.InvariantCulture);
                var clock = Stopwatch.StartNew();
                // Runs 60 frames per game second, rounding up: 0.5 gives 30 frames, 0.01 gives 1,
                // and zero or negative gives none.
                int frames = Mathf.CeilToInt(seconds * 60f);
                for (int i = 0; i < frames && !Application.QuitRequested; i++)
                {
                    frame();
                    // Frame i should end at (i + 1) / 60 seconds of wall time, so the loop sleeps
                    // only while ahead of that.
                    var ahead = (i + 1) / 60.0 - clock.Elapsed.TotalSeconds;
                    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
                }
                return true;
            case "show": Console.WriteLine(Screens.Show()); return true;
            case "click": Report(Screens.Click(arg1), "click", arg1); return true;
            case "type": Report(Screens.Type(arg1, rest), "type", arg1); return true;
            // Each space-separated word after ACTION becomes one value: "input Move 1 0" passes
            // "Move" with ["1", "0"].
            case "input": Report(Screens.Input(arg1, (rest ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)), "input", arg1); return true;
            default: Console.WriteLine($"? unknown command '{parts[0]}' (click NAME, type NAME TEXT, input ACTION VALUE…, wait SECONDS, show, quit)"); return true;
        }
    }

    /// <summary>
    /// Prints only when the screen call reports failure, so successful commands stay silent.
    /// </summary>
    static void Report(bool ok, string what, string name) { if (!ok) Console.WriteLine($"? {what}: nothing named '{name}' can take that"); }
}
