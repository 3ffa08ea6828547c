/*
 * Checks how armour is handled. Leggings are offered movement-speed effects and capes are not. The
 * window's item card labels each armour piece with an archetype. Raising the archetype weight
 * pushes Chaos rolls toward effects that match it. Epic Loot's native health on kill and the new
 * one exclude each other, both in what Epic Loot offers and in what Body Essence may add.
 */
using System;
using System.Linq;
using EpicLoot;
using Xunit;

namespace POECrafting.Tests;

public class ArmourTests : HostTest
{
    [Fact]
    public void Armour_is_classed_and_takes_movement_speed_on_legs_only()
    {
        Run("give ArmorLeatherLegs", "give CapeDeerHide");
        Assert.Contains("ModifyAttackEitrUse ModifyMovementSpeed ModifyMovementSpeedLowHealth", Offered("ArmorLeatherLegs"));
        Assert.DoesNotContain("MovementSpeed", Offered("CapeDeerHide"));
        // The Magic tier of Epic Loot's movement-speed definition must roll from 3 to 5.
        Assert.Contains("\"Magic\":{\"MinValue\":3,\"MaxValue\":5,", API.GetMagicItemEffectDefinition("ModifyMovementSpeed"));
        Open("POEC_Chaos", "HelmetLeather");
        Run("give ArmorIronChest", "give HelmetMage", "frame");
        // Clicks the named item, renders it and returns the one screen label that starts with
        // "Ordinary · ". Callers cut the label at " (", so only the rarity and archetype part is
        // compared.
        string Card(string name) => Run($"click {name}", "frame", "screen").Split('\n').Single(l => l.StartsWith("label \"Ordinary · "));
        Assert.EndsWith("· Agile armour\"", Card("Leather helmet").Split(" (")[0]);
        Assert.EndsWith("· Defensive armour\"", Card("Iron scale mail").Split(" (")[0]);
        Assert.EndsWith("· Magical armour\"", Card("Eitr-weave hood").Split(" (")[0]);
        Assert.EndsWith("· Balanced armour\"", Card("Deer hide cape").Split(" (")[0]);
        Assert.Contains("Movement-speed rolls are leggings-only, up to 30%.", Run("click Leather pants", "frame", "screen"));
    }

    [Fact]
    public void Archetype_weights_the_effects_crafting_rolls()
    {
        // The weight must be set before the window opens and before any roll is made.
        Set("Armour", "ArchetypeWeight", 5f);
        Run("give POEC_Chaos 99");
        Open("POEC_Chaos", "HelmetMage", "{\"Rarity\":0,\"Effects\":[{\"EffectType\":\"IncreaseHealth\",\"EffectValue\":5}]}");
        Run("click Eitr-weave hood", "frame");
        var hood = Host.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "HelmetMage");
        int eitr = 0;
        for (int i = 0; i < 100; i++)
        {
            Run("click Enchant", "frame");
            if (API.GetMagicItemJson(hood).Contains("Eitr", StringComparison.Ordinal)) eitr++;
        }
        // After 100 Enchant clicks the counter reads ×0, so every click spent one orb.
        Assert.Contains("label \"×0\"", Run("screen"));
        // A magical hood rolls eitr effects at 12.5 of 19 weight (about 66 of 100 Chaos Orbs); unweighted, at 2.5 of 9 (about 28).
        Assert.InRange(eitr, 47, 100);
    }

    [Fact]
    public void Native_and_new_health_on_kill_exclude_each_other()
    {
        Open("POEC_Body", "AxeBronze", "{\"Rarity\":0,\"Effects\":[{\"EffectType\":\"LifeAfterKill\",\"EffectValue\":2}]}");
        Run("give SwordIron");
        Assert.Contains("LifeAfterKill", Offered("SwordIron"));
        // Once the sword carries the new health on kill, Epic Loot stops offering its own.
        Run("magic SwordIron {\"Rarity\":0,\"Effects\":[{\"EffectType\":\"POEC_HealthOnKill\",\"EffectValue\":2}]}");
        Assert.DoesNotContain("LifeAfterKill", Offered("SwordIron"));
        // Body Essence's guaranteed health on kill cannot join native health on kill, and nothing is spent.
        Enchant("Bronze axe");
        var inv = Run("inv");
        Assert.Contains("POEC_Body \"Body Essence\" x1", inv);
        Assert.DoesNotContain("POEC_HealthOnKill", inv.Split('\n').Single(l => l.StartsWith("AxeBronze")));
    }
}
