/*
 * Checks that the new POEC_ effects change in-game numbers. It covers weapon hits with conversion
 * and crits, resource gains on kill, projectile area on a staff, and ailment duration on armour.
 */
using System.Linq;
using Xunit;

namespace POECrafting.Tests;

public class EnchantmentTests : HostTest
{
    /// <summary>
    /// Builds rarity-1 item JSON and adds the POEC_ prefix to every type. For example,
    /// ("HealthOnKill", 10) becomes {"EffectType":"POEC_HealthOnKill","EffectValue":10}.
    /// </summary>
    static string Magic(params (string Type, int Value)[] effects) => "{\"Rarity\":1,\"Effects\":["
        + string.Join(",", effects.Select(e => $"{{\"EffectType\":\"POEC_{e.Type}\",\"EffectValue\":{e.Value}}}")) + "]}";

    [Fact]
    public void New_enchantments_act_on_hit_kill_projectile_and_ailment()
    {
        Run("give SwordIron", "magic SwordIron " + Magic(("PhysicalAsFire", 20), ("BurningPotency", 30), ("CriticalChance", 100), ("CriticalDamage", 50)), "equip SwordIron");
        // The certain crit doubles slash 55 to 110. Twenty per cent of 110 is 22 fire, and 30%
        // burning potency raises that to 28.6.
        Assert.Equal("hit slash 55 -> slash 110, fire 28.6", Run("hit"));
        Run("give AxeBronze", "magic AxeBronze " + Magic(("HealthOnKill", 10), ("StaminaOnKill", 30), ("EitrOnKill", 5)), "equip AxeBronze");
        // Each on-kill effect adds its value flat: 50+10, 50+30 and 50+5.
        Assert.Equal("kill health 50, stamina 50, eitr 50 -> health 60, stamina 70, eitr 55", Run("stats 50 50 50", "kill").Split('\n')[1]);
        Run("give StaffFireball", "magic StaffFireball " + Magic(("ProjectileArea", 20)), "equip StaffFireball");
        // A 20% area increase turns 3 into 3 × 1.2 = 3.6.
        Assert.Equal("projectile area 3 -> 3.6", Run("shoot"));
        Run("give ArmorIronChest", "magic ArmorIronChest " + Magic(("ReducedAilmentDuration", 40)), "equip ArmorIronChest");
        // A 40% shorter duration makes the poison clock run 1 / 0.6 ≈ 1.667 s per real second.
        Assert.Equal("SE_Poison clock moved 1.667 s in 1 s", Run("frame 3", "ailment SE_Poison 1").Split('\n')[1]);
    }
}
