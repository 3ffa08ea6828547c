/*
 * Covers the Vaal Orb. It is refused while disabled. Once enabled, it corrupts the item through
 * the window, is consumed, writes the corruption key into the item and locks further currency
 * crafting. Epic Loot's table tabs, tempering and magic-JSON application then refuse the corrupted
 * item. Effect transfer keeps the mark, and only corrupted items show the red tooltip line.
 */
using System;
using EpicLoot_UnityLib;
using Xunit;

namespace POECrafting.Tests;

public class CorruptionTests : HostTest
{
    /// <summary>
    /// A rarity-0 item with one parry effect, used so the target starts out magic.
    /// </summary>
    const string Magic = "{\"Rarity\":0,\"Effects\":[{\"EffectType\":\"ModifyParry\",\"EffectValue\":5}]}";
    /// <summary>
    /// The text the inventory dump must contain once an item is corrupted.
    /// </summary>
    const string Key = "local.valheim.poecrafting.corrupted.v1";

    [Fact]
    public void Vaal_corrupts_through_the_window_once_enabled()
    {
        // The refusal message may come from either opening the window or pressing Enchant, so both
        // outputs are searched.
        Assert.Contains("Experimental Vaal crafting is disabled.", Open("POEC_Vaal", "SwordIron", Magic) + Enchant("Iron sword"));
        Set("General", "EnableVaal", true);
        var shown = Run("frame 3", "click Enchant", "frame", "screen");
        Assert.Contains("Permanently corrupted. Further currency crafting is locked.\"", shown);
        Assert.Contains("label \"Magic · Corrupted\"", shown);
        Assert.Contains("Corrupted · enchantments locked", shown);
        var inv = Run("inv");
        Assert.Contains(Key, inv);
        Assert.DoesNotContain("POEC_Vaal", inv);
        Assert.Contains("label \"Corrupted items cannot be currency crafted.\"", Run("give POEC_Chaos", "frame 3", "click Chaos Orb", "frame", "screen"));
    }

    [Fact]
    public void Corrupted_items_are_locked_out_of_Epic_Loot_and_marked_in_tooltips()
    {
        Set("General", "EnableVaal", true);
        Open("POEC_Vaal", "SwordIron", Magic);
        Enchant("Iron sword");
        string sword = Run("inv");
        Assert.Contains(Key, sword);
        Run("key Escape", "frame", "give AxeBronze", $"magic AxeBronze {Magic}", "give HelmetLeather");
        // The first output line is dropped. The corrupted sword must be missing from every tab,
        // while the magic axe appears in augment and rune and the plain helmet only in enchant.
        Assert.Equal("enchant: HelmetLeather\naugment: AxeBronze\nrune: AxeBronze\ndisenchant: ", Run("eltable", "ellist").Split('\n', 2)[1]);
        Assert.Equal("rune does not list SwordIron", Run("el rune SwordIron"));
        // A row selected before its item was corrupted is refused when the tab acts.
        var augment = EnchantingTableUI.instance.Augment;
        // The sword's row is injected straight into the augment selection, so the refusal has to
        // come from the tab's main action rather than from the filtered list.
        augment.AvailableItems.Selected.Add(Tuple.Create(new InventoryItemListElement { Item = Host.Player.GetInventory().GetAllItems()[0] }, 1));
        augment.DoMainAction();
        Assert.Contains("message: Corrupted equipment cannot be enchanted again.", Run("screen"));
        Assert.Contains("\ncan temper: False", Run("eltable close", "temper SwordIron"));
        Assert.Equal("applied: False", Run("magic SwordIron {\"Rarity\":5,\"Effects\":[]}"));
        // The sword's inventory line is unchanged after the refused JSON application.
        Assert.StartsWith(sword.Split('\n')[0], Run("inv"));
        Assert.Contains(Key, Run("transfer SwordIron SwordIron"));
        Assert.EndsWith("\n<color=#d45454>Corrupted — enchantments are locked</color>", Run("tooltip SwordIron"));
        Assert.DoesNotContain("Corrupted", Run("tooltip AxeBronze"));
    }
}
