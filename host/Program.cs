// The start of Vocalize Karaoke outside Unity: loads the scene, runs the frame loop at about
// 60 frames a second and takes the typed commands (see Commands.Help), from a terminal or piped in.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Console.ReadLine blocks, so a background thread feeds typed or piped lines into the queue
    /// and the frame loop only polls it; being a background thread, it does not keep the process
    /// alive at exit.
    /// </summary>
    public static void Main()
    {
        Scene.Load();
        Console.WriteLine("Vocalize Karaoke " + ApplicationData.CurrentVersion + ". " + Commands.Help);

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            // At end of input the queue is marked complete, so once piped commands run out the
            // loop below breaks and the engine quits.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0, waitUntil = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Each frame is given the real seconds since the previous one, not a fixed step.
            Engine.Step((float)(now - last));
            last = now;
            if (now >= waitUntil)
            {
                if (lines.TryTake(out string line))
                {
                    if (line.Trim() == "quit") break;
                    try
                    {
                        // A line such as "wait 1.5" holds back further commands for 1.5 seconds
                        // while frames keep running.
                        if (line.StartsWith("wait ")) waitUntil = now + double.Parse(line.Substring(5), CultureInfo.InvariantCulture);
                        else Console.Write(Commands.Run(line) is string output && output != "" ? output.TrimEnd() + "\n" : "");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Can't do '{line}': {e.Message}");
                    }
                }
                else if (lines.IsCompleted) break;
            }
            // Sleeps for what is left of a 16 ms frame: a frame that took 5 ms sleeps 11, and one
            // that took over 16 ms does not sleep.
            Thread.Sleep(Math.Max(0, 16 - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
        }
        Engine.Quit();
    }
}
