using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TelnoRo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelnoRo.Tests;

/// <summary>Each test plays in a new game: the old one is ended, its patches removed, and the console read.</summary>
public abstract class GameTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();

    protected GameTest()
    {
        Console.SetOut(log);
        Application.Quit();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
    }

    protected string Log => log.ToString();

    protected static string Run(params string[] lines) => string.Concat(lines.Select(Host.Run));

    protected static T World<T>() where T : Component => UnityEngine.Object.FindObjectsOfType<T>().Single();

    protected static ZDO Zdo<T>() where T : Component => World<T>().GetComponent<ZNetView>().GetZDO();

    public void Dispose() => Console.SetOut(console);
}
