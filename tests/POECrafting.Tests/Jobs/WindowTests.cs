/*
 * Tests the three ways to open the currency crafting window: right-clicking a currency anywhere,
 * the open key within four metres of a table, and a button on Epic Loot's table. Each route is
 * refused while another window is open. Player input stays blocked while the window is shown. The
 * table-bound window closes once the player walks out of range. Enchanting spends exactly one
 * currency and prints the rarity and effect change.
 */
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace POECrafting.Tests;

public class WindowTests : HostTest
{
    /// <summary>
    /// The window title differs depending on whether it was opened from the inventory or at a
    /// table.
    /// </summary>
    const string Inventory = "window \"POE Currency Crafting · Inventory\"", AtTable = "window \"POE Currency Crafting\"";

    [Fact]
    public void Right_click_on_a_currency_opens_the_window_anywhere_unless_another_is_open()
    {
        // Right-clicking equipment keeps its normal behaviour and equips it.
        Assert.StartsWith("right-clicked SwordIron: equipped True", Run("give SwordIron", "rightclick SwordIron").Split('\n')[1]);
        var refused = Run("give POEC_Chaos", "eltable", "rightclick POEC_Chaos", "frame", "screen");
        Assert.Contains("message: Close other windows before using currency crafting.", refused);
        Assert.DoesNotContain("window \"", refused);
        var open = Run("eltable close", "rightclick POEC_Chaos", "frame", "screen");
        Assert.Contains(Inventory, open);
        Assert.Contains("label \"Currency selected · hover for its effect\"", open);
        Assert.Contains("message: Select equipment, then press Enchant. No crafting table needed.\ninput blocked: True", open);
        Assert.EndsWith("input blocked: False", Run("click Close", "frame", "screen"));
    }

    [Fact]
    public void Open_key_works_within_four_metres_of_a_table_and_closes_on_leaving()
    {
        // At 4.5 m the player is just past the four-metre limit. The next check at 3.5 m is inside
        // it.
        Assert.Contains("message: Stand within four metres of an Epic Loot enchanting table.", Run("table 4.5", "key F8", "frame", "screen"));
        Assert.Contains("message: Close other windows before opening currency crafting.", Run("table 3.5", "eltable", "key F8", "frame", "screen"));
        var open = Run("eltable close", "key F8", "frame", "screen");
        Assert.Contains(AtTable, open);
        Assert.Contains("The changes from your next craft will appear here.", open);
        // Pressing the key again while the window is open toggles it shut and unblocks input.
        Assert.EndsWith("input blocked: False", Run("key F8", "frame", "screen"));
        Assert.Contains(AtTable, Run("key F8", "frame", "screen"));
        // Moving the player away closes the table-bound window on the next frame without any key
        // press.
        Host.Player.transform.position = new Vector3(-5, 0, 0);
        Assert.EndsWith("input blocked: False", Run("frame", "screen"));
    }

    [Fact]
    public void Button_on_Epic_Loots_table_opens_the_window_unless_a_tab_is_busy()
    {
        Run("table", "eltable", "frame");
        // An active tab scrim marks a busy Epic Loot tab and disables the button.
        EnchantingTableUI.instance.TabScrim.SetActive(true);
        Assert.EndsWith("button not interactable: POE Crafting", Run("frame", "click POE Crafting"));
        EnchantingTableUI.instance.TabScrim.SetActive(false);
        Assert.EndsWith("pressed button POE Crafting", Run("frame", "click POE Crafting"));
        // Pressing the button hides Epic Loot's table and opens the window at the table.
        Assert.False(EnchantingTableUI.IsVisible());
        Assert.Contains(AtTable, Run("frame", "screen"));
        // With the inventory still shown, the request waits for it to close.
        Run("key F8", "frame", "eltable", "frame");
        InventoryGui.instance.Show();
        Run("click POE Crafting", "frame");
        Assert.DoesNotContain(AtTable, Run("screen"));
        InventoryGui.instance.Hide();
        Assert.Contains(AtTable, Run("frame", "screen"));
    }

    /// <summary>
    /// A null magic string leaves the item ordinary. The expected change is a regex matched against
    /// the label text.
    /// </summary>
    [Theory]
    [InlineData("POEC_Transmutation", "SwordIron", null, "Orb of Transmutation · Iron sword\nRarity: Ordinary → Magic\nAdded: .+\"")]
    [InlineData("POEC_GemcuttersPrism", "SwordIron", null, "Gemcutter's Prism · Iron sword\nRarity: Ordinary → Magic\nShard slots: 0 → 1\"")]
    [InlineData("POEC_Caster", "StaffFireball", "{\"Rarity\":0,\"Effects\":[{\"EffectType\":\"AddFireDamage\",\"EffectValue\":5}]}",
        "Caster Essence · Staff of embers\nRarity: Magic → Rare\nAdded: -\\d+% Attack Eitr Use\"")]
    [InlineData("POEC_Vigor", "ArmorLeatherLegs", "{\"Rarity\":0,\"Effects\":[{\"EffectType\":\"ModifyArmor\",\"EffectValue\":5}]}",
        "Physical Essence · Leather pants\nRarity: Magic → Rare\nAdded: \\+[5-8]% Movement Speed\"")] // legs-only range
    public void Enchant_spends_one_currency_and_shows_the_change(string currency, string item, string magic, string change)
    {
        var open = Open(currency, item, magic) + Run("screen");
        Assert.Contains(Inventory, open);
        // A legacy essence is counted and used as its canonical slot essence.
        Assert.Contains("label \"×1\"", open);
        // Enchants the first inventory item by its display name, taken from the item's shared
        // data.
        Assert.Matches("label \"" + change, Enchant(Host.Player.GetInventory().GetAllItems()[0].m_shared.m_name));
        // The single currency was spent, so none is left in the inventory.
        Assert.DoesNotContain(currency, Run("inv"));
    }
}
