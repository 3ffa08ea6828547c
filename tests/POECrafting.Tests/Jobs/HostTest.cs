using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace POECrafting.Tests;

/// <summary>
/// The one game every job test shares (GameHost.Start), put back before each test: the crafting
/// window and Epic Loot's table closed, no enchanting table near, an empty inventory, full stats,
/// Meadows; settings changed through Set are restored after the test.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected static readonly GameHost Host = GameHost.Start();
    private readonly List<Action> restore = new();

    protected HostTest()
    {
        Run("eltable close", "frame");
        if (Run("screen").Contains("window \"POE")) Run("key Escape", "frame");
        foreach (var table in StubEngine.Live.Where(g => g.name.StartsWith("piece_enchantingtable"))) UnityEngine.Object.Destroy(table);
        Host.Player.transform.position = Vector3.zero;
        Host.Player.GetInventory().GetAllItems().Clear();
        InventoryGui.instance.Hide();
        Run("stats 100 100 100", "biome Meadows", "frame", "screen");
    }

    /// <summary>Runs command lines and joins what they printed.</summary>
    protected static string Run(params string[] lines) => string.Join("\n", lines.Select(Host.Run));

    /// <summary>Sets one of the plug-in's settings for this test.</summary>
    protected void Set<T>(string section, string key, T value)
    {
        var entry = Host.Plugin.Config.Bind(section, key, value);
        T old = entry.Value;
        restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>Gives the item (with Epic Loot data when given) and the currency, opens the window by right-clicking the currency.</summary>
    protected static string Open(string currency, string item, string magic = null) => Run($"give {item}",
        magic == null ? "" : $"magic {item} {magic}", $"give {currency}", $"rightclick {currency}", "frame");

    /// <summary>Selects the item by its name in the window, clicks Enchant, and shows the screen.</summary>
    protected static string Enchant(string name) => Run($"click {name}", "frame", "click Enchant", "frame", "screen");

    /// <summary>The effect types Epic Loot offers the last such item, as its requirement checks allow.</summary>
    protected static string Offered(string prefab)
    {
        var item = Host.Player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        return string.Join(" ", EpicLoot.API.GetAvailableEffectTypes(item, EpicLoot.API.GetMagicItemJson(item), 0));
    }

    public void Dispose()
    {
        restore.Reverse();
        restore.ForEach(a => a());
    }
}
