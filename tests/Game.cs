// Test helper: the program as the host starts it (Scene.Load), in its own data folder, driven by
// typed commands and frames of 1/60 s. Errors logged while it runs are collected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test drives static state (ApplicationData, RuntimeManager, the data environment variable).
/// This is why parallel test runs are disabled for the assembly.
/// </summary>
public sealed class Game : IDisposable
{
    public readonly string data;
    public readonly List<string> errors = new List<string>();
    public readonly List<string> warnings = new List<string>();

    public Game(string dataFolder = null)
    {
        // Passing an existing folder reopens the program on earlier data, which is how the restart
        // tests check persistence.
        data = dataFolder ?? Directory.CreateTempSubdirectory("vocalize").FullName;
        // Must be set before Scene.Load, so the program reads and writes in this folder.
        Environment.SetEnvironmentVariable("VOCALIZE_DATA", data);
        Application.logMessageReceived += OnLog;
        Scene.Load();
        // A few startup frames before the first command.
        Run(0.1f);
    }

    void OnLog(string text, string stackTrace, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception) errors.Add(text);
        if (type == LogType.Warning) warnings.Add(text);
    }

    public void Run(float seconds)
    {
        // Steps of 1/60 s until the total reaches the time, so Run(1.1f) is about 66 frames. The
        // float sum can add one frame more.
        for (float t = 0; t < seconds; t += 1 / 60f) Engine.Step(1 / 60f);
    }

    public string Do(string command)
    {
        string output = Commands.Run(command);
        // One frame after the command, so its effects appear before the caller asserts.
        Engine.Step(1 / 60f);
        return output;
    }

    // For work on other threads (HTTP, SFTP): frames go on until the condition holds
    public void RunUntil(Func<bool> condition, float seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Engine.Step(1 / 60f);
            // The sleep gives the worker threads time. Otherwise frames would be stepped at full
            // speed and the timeout would pass in bursts.
            Thread.Sleep(5);
        }
        Assert.True(condition(), "timed out");
    }

    // The texts of a list's rows, as shown
    public static List<string> Rows(string list)
        => InitUIToolkit.Instance.root.Q<ListView>(list).Q<ScrollView>().Children().Select(row => row.Q<Label>().text).ToList();

    public void Dispose()
    {
        Engine.Quit();
        // Unsubscribed so that logs from later tests do not land in this game's lists.
        Application.logMessageReceived -= OnLog;
    }
}
