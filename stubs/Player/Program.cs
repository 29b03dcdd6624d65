// Stand-in for the Unity player: loads the scene from Content.json, runs frames at about 60 a second, reads commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        var lines = new BlockingCollection<string>();
        var quitting = false;
        EngineLoop.Reset();
        // Unlike Unity, where Application.isMobilePlatform is read-only and reflects the running
        // platform, this stub lets a --mobile argument set it.
        Application.isMobilePlatform = args.Contains("--mobile");
        Application.Quitting += () => quitting = true;
        Content.LoadScene();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var commands = new Commands();
        var clock = Stopwatch.StartNew();
        double nextFrame = 0;
        while (!quitting && !commands.QuitRequested)
        {
            EngineLoop.Frame();
            if (clock.Elapsed.TotalSeconds >= commands.WaitUntil)
            {
                if (lines.TryTake(out var line)) commands.Run(line, clock.Elapsed.TotalSeconds);
                else if (lines.IsCompleted) break;
            }
            nextFrame = Math.Max(nextFrame + 1.0 / 60, clock.Elapsed.TotalSeconds - 0.1);
            var sleep = nextFrame - clock.Elapsed.TotalSeconds;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }
        EngineLoop.Reset();
        return 0;
    }
}
