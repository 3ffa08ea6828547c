/*
 * Covers startup. The Harmony patches exist under the plugin's owner ID, every new effect type has
 * a definition, and requirement checks decide which new effects each item is offered. Every
 * currency has a crafting recipe, with legacy essences disabled, and can be disenchanted at Epic
 * Loot's table. Currency drops join Epic Loot's batches, gated by per-currency chance, the master
 * switch, item quality and biome.
 */
using System;
using System.Linq;
using EpicLoot;
using HarmonyLib;
using POECrafting.Core;
using Xunit;

namespace POECrafting.Tests;

public class StartTests : HostTest
{
    [Fact]
    public void Plugin_starts_with_effects_checks_and_patches()
    {
        // Collects "Type.Method" for every method patched under the plugin's Harmony owner.
        // Superset allows patches beyond the listed ones.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("local.valheim.poecrafting"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToHashSet();
        Assert.Superset(new[] { "InventoryGui.OnRightClickItem", "SEMan.ModifyAttack", "StatusEffect.UpdateStatusEffect", "Game.RPC_RegisterKill",
            "Projectile.Setup", "EpicLootDropsHelper.DropItems", "ItemData.GetTooltip", "API.ApplyMagicItemJson", "EnchantUI.DoMainAction",
            "AugmentUI.DoMainAction", "RuneUI.DoMainAction", "DisenchantUI.DoMainAction", "EnchantingUIController.GetEnchantableItems",
            "EnchantingUIController.GetAugmentableItems", "EnchantingUIController.GetRuneModifyableItems", "EnchantingUIController.GetDisenchantItems",
            "TemperPanel.OnStartTemper", "TemperPanel.OnTemper", "TemperPanel.CanTemper", "TransferMagicalEffects.TransferMagicToCraftedItem" }.ToHashSet(), patched);
        Assert.All(NewEnchantments.Types, t => Assert.NotNull(API.GetMagicItemEffectDefinition(t)));
        // The requirement checks decide which new effects Epic Loot offers on which item.
        Run("give SwordIron", "give StaffFireball");
        // EndsWith requires the new effects to come after Epic Loot's own offers, in this order.
        Assert.EndsWith("POEC_PhysicalAsFire POEC_PhysicalAsFrost POEC_PhysicalAsLightning POEC_CriticalChance POEC_CriticalDamage POEC_HealthOnKill "
            + "POEC_StaminaOnKill POEC_EitrOnKill", Offered("SwordIron"));
        Assert.EndsWith("POEC_BurningPotency POEC_HealthOnKill POEC_StaminaOnKill POEC_EitrOnKill POEC_ProjectileArea", Offered("StaffFireball"));
    }

    [Fact]
    public void Every_currency_has_its_recipe_and_sacrifice()
    {
        // The items command prints one line per recipe, with the item name first. The order must
        // match the Currency enum order.
        var recipes = Run("items").Split('\n');
        var all = Enum.GetValues<Currency>();
        Assert.Equal(all.Select(c => "POEC_" + c), recipes.Select(l => l.Split(' ')[0]));
        // Currencies up to Alchemy in enum order are made at the workbench and later ones at the
        // forge. Legacy lines must end in " (disabled)", and every other line must not end in ")".
        Assert.All(all.Zip(recipes), p => Assert.Matches($" at {(p.First <= Currency.Alchemy ? "piece_workbench" : "forge")} 1: .*"
            + (EssenceRules.IsLegacy(p.First) ? @" \(disabled\)$" : @"[^)]$"), p.Second));
        Assert.Equal("recipe disabled: POEC_Vigor", Run("craft POEC_Vigor"));
        Assert.Equal("crafted POEC_Transmutation x1", Run("give DustMagic 3", "give EssenceMagic 3", "craft POEC_Transmutation").Split('\n')[^1]);
        foreach (var c in all.Skip(1)) Run("give POEC_" + c);
        Assert.Contains("disenchant: " + string.Join(", ", all.Select(c => "POEC_" + c)), Run("eltable", "ellist"));
        // Disenchanting the Perfect Exalted orb consumes it and yields one Mythic Dust and one
        // Mythic Essence.
        Assert.Equal("POEC_PerfectExalted is gone", Run("el disenchant POEC_PerfectExalted"));
        Assert.Contains("DustMythic \"Mythic Dust\" x1", Run("inv"));
        Assert.Contains("EssenceMythic \"Mythic Essence\" x1", Run("inv"));
    }

    [Fact]
    public void Currencies_drop_with_Epic_Loot_batches_by_quality_and_biome()
    {
        // Only the five named active currencies drop for certain; every other active one has a
        // chance of zero.
        foreach (var c in Enum.GetValues<Currency>().Where(EssenceRules.IsActive))
            Set("Drops", c + "ChancePercent", c is Currency.Transmutation or Currency.Divine or Currency.Vaal or Currency.Physical or Currency.Caster ? 100f : 0f);
        // Without a quality suffix the drop adds no currency.
        Assert.Equal("landed SwordIron", Run("drop SwordIron"));
        Set("Drops", "Enabled", false);
        Assert.Equal("landed SwordIron", Run("drop SwordIron@0"));
        Set("Drops", "Enabled", true);
        // At quality 0 only Transmutation and Physical land. Caster needs the biome set below.
        Assert.Equal("landed SwordIron\nlanded POEC_Transmutation beam #4CA5FF\nlanded POEC_Physical beam #FFD83F", Run("drop SwordIron@0"));
        Assert.Equal("landed SwordIron\nlanded POEC_Transmutation beam #4CA5FF\nlanded POEC_Physical beam #FFD83F\nlanded POEC_Caster beam #FFD83F",
            Run("biome Mistlands", "drop SwordIron@1").Split('\n', 2)[1]);
        Set("General", "EnableVaal", true);
        Set("Drops", "ChaosChancePercent", 20f); // × (1 + 4 quality steps): certain on Mythic
        // At quality 4 in the Ash Lands the list also includes Chaos at 20% × 5 = 100%, Divine,
        // and Vaal, which is now enabled.
        Assert.Equal("landed SwordIron\nlanded POEC_Transmutation beam #4CA5FF\nlanded POEC_Chaos beam #FFD83F\nlanded POEC_Divine beam #FF8C26\nlanded POEC_Vaal beam #E5334C\n"
            + "landed POEC_Physical beam #FFD83F\nlanded POEC_Caster beam #FFD83F", Run("biome AshLands", "drop SwordIron@4").Split('\n', 2)[1]);
    }
}
