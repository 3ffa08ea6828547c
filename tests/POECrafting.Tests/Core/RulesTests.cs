/*
 * Pins the rule tables and formulas around crafting with literal expected values, so each row
 * doubles as a worked example. It covers feedback text for a before and after item, armour
 * archetypes with the weights and definition rewrites they drive, corruption support and drop
 * quality and chance. It also covers essence families and their slot effects, and the POEC_
 * enchantment definitions, eligibility and runtime formulas. Items come from the Craft.Item specs
 * shared with the engine tests.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using POECrafting.Core;
using Xunit;
using static POECrafting.Core.ArmourArchetype;
using static POECrafting.Core.Currency;
using static POECrafting.Core.CurrencyDropRules;
using static POECrafting.Core.EssenceRules;
using static POECrafting.Core.NewEnchantments;
using static POECrafting.Tests.Craft;

namespace POECrafting.Tests;

public class RulesTests
{
    /// <summary>
    /// In the first row A=5 and A=5.0 count as the same effect and go unreported, the other A is a
    /// reroll from 7 to 9, D is new and B is gone; a missing SocketCount reads as 0 shard slots,
    /// rarity 0 and 1 read as Magic and Rare, and no item reads as Ordinary.
    /// </summary>
    [Theory]
    [InlineData("0|A=5,A=7,B=1", "1|A=9,D=3,A=5.0|{SocketCount:1}", false,
        "Rarity: Magic → Rare\nShard slots: 0 → 1\nRerolled: A=7 → A=9\nAdded: D=3\nRemoved: B=1")]
    [InlineData(null, "0|A", false, "Rarity: Ordinary → Magic\nAdded: A=1")]
    [InlineData("2|A", "2|A", true, "No effects changed.\nPermanently corrupted. Further currency crafting is locked.")]
    public void Feedback(string before, string after, bool corrupted, string expected) => Assert.Equal(expected,
        CraftFeedback.Describe(Item(before), Item(after), (e, _) => $"{e["EffectType"]}={e["EffectValue"]}", corrupted));

    /// <summary>
    /// Row one matches the prefab in both lists yet gives Magical, so the magical list is checked
    /// before the defensive one, which row two shows matching "armorx" regardless of case. With
    /// both lists empty the Helmet of row three is Agile, while ArmorY on Legs and a null prefab on
    /// a Shield are Balanced.
    /// </summary>
    [Theory]
    [InlineData("ArmorX", "Chest", "armorx", "ArmorX", Magical)]
    [InlineData("ArmorX", "Chest", "armorx", " ,", Defensive)] // empty entries never match
    [InlineData("ArmorX", "Helmet", "", "", Agile)]
    [InlineData("ArmorY", "Legs", "ArmorX", "ArmorX", Balanced)]
    [InlineData(null, "Shield", "ArmorX", "ArmorX", Balanced)]
    public void Classify_first_matching_list(string prefab, string type, string defensive, string magical, ArmourArchetype expected) =>
        Assert.Equal(expected, ArmourRules.Classify(prefab, type, "ArmorX", defensive, magical));

    [Fact]
    public void Weight_favours_archetype_support()
    {
        // Expected in order: sprint stamina for Agile keeps its 3, IncreaseStamina for Magical
        // gives 1, attack eitr for Magical turns 9 into 5, fire resistance for Defensive keeps 2,
        // and ModifyArmor gives 1 from 0.5 for Defensive and from 3 for Balanced.
        Func<string, ArmourArchetype, float, double> W = ArmourRules.Weight;
        Assert.Equal([3, 1, 5, 2, 1, 1.0], new[] { W("ModifySprintStaminaUse", Agile, 3), W("IncreaseStamina", Magical, 3),
            W("ModifyAttackEitrUse", Magical, 9), W("AddFireResistancePercentage", Defensive, 2),
            W("ModifyArmor", Defensive, .5f), W("ModifyArmor", Balanced, 3) });
    }

    [Fact]
    public void Adapt_rewrites_definitions()
    {
        // T adapts a parsed definition with "cast" as the extra requirement and joins every token
        // the path selects, so a removed property yields an empty string.
        string T(string json, string path) => Join(ArmourRules.Adapt(JObject.Parse(json), "cast").SelectTokens(path));
        var speed = "{Type:'ModifyMovementSpeed',Requirements:{AllowedItemTypes:['Chest'],ExclusiveEffectTypes:['X','ModifyMovementSpeed']}}";
        var low = "{Type:'ModifyMovementSpeedLowHealth'}";
        var eitr = "{Type:'ModifyAttackEitrUse',Requirements:{ItemUsesEitrOnAttack:true,ExternalRequirements:['x']}}";
        // Movement speed moves from Chest to Legs, and each speed type gains the other as
        // exclusive, keeping X and not repeating an entry already there.
        Assert.Equal(("Legs", "X,ModifyMovementSpeed,ModifyMovementSpeedLowHealth", "ModifyMovementSpeed,ModifyMovementSpeedLowHealth"),
            (T(speed, "$..AllowedItemTypes[*]"), T(speed, "$..ExclusiveEffectTypes[*]"), T(low, "$..ExclusiveEffectTypes[*]")));
        // Adapt also writes per-rarity values: 3,5,1 under Magic and 8,12,1 under Epic for plain
        // speed, 28,30,1 under Ancient for the low-health speed.
        Assert.Equal(("3,5,1", "8,12,1", "28,30,1"), (T(speed, "$..Magic.*"), T(speed, "$..Epic.*"), T(low, "$..Ancient.*")));
        // The eitr flag is dropped and "cast" is appended after the existing external requirement.
        Assert.Equal(("", "x,cast"), (T(eitr, "$..ItemUsesEitrOnAttack"), T(eitr, "$..ExternalRequirements[*]")));
        // A list holding Helmet and Bow gains Chest, Legs and Shoulder after its own entries,
        // while an empty list stays empty.
        Assert.Equal(("Helmet,Bow,Chest,Legs,Shoulder", ""), (T("{Requirements:{AllowedItemTypes:['Helmet','Bow']}}", "$..AllowedItemTypes[*]"),
            T("{Requirements:{AllowedItemTypes:[]}}", "$..AllowedItemTypes[*]")));
    }

    [Fact]
    public void Corruption_and_drop_quality()
    {
        // Both three-part strings are accepted, and "0.15" without a third part gives false.
        Assert.Equal("True,True,False", Join(new[] { "0.14.13", "0.15.6", "0.15" }.Select(CompatibilityRules.SupportsCorruption)));
        var c = new[] { Transmutation, Alchemy, Augmentation, Vaal, Exalted, GemcuttersPrism, GreaterCaster, PerfectBody, Divine, PerfectExalted };
        // The three rows read across the same ten currencies: minimum quality, shown quality and
        // default chance, where only Transmutation and Alchemy get 50.
        Assert.Equal("0,0,0,1,3,3,3,4,4,4", Join(c.Select(MinimumQuality)));
        Assert.Equal("0,0,1,2,1,1,1,3,3,3", Join(c.Select(VisualQuality)));
        Assert.Equal("50,50,5,5,5,5,5,5,5,5", Join(c.Select(DefaultChance)));
    }

    [Fact]
    public void Drop_eligibility_and_chance()
    {
        // Vaal is refused at 0 and accepted at 1 in the second argument, and Chaos is refused at
        // 6.
        Assert.Equal((false, true, false), (Eligible(Vaal, 0), Eligible(Vaal, 1), Eligible(Chaos, 6)));
        Assert.Equal((10f, 100f), (ChaosChance(5, 2, .5f), ChaosChance(50, 5, 1)));
        // A drop happens only when the sample falls below the chance as a fraction: with 5 the
        // sample 0.049 drops and 0.05 does not, 0 never drops, and 100 drops even at 0.999.
        Assert.Equal((false, true, true, false), (ShouldDrop(0, 0), ShouldDrop(100, .999), ShouldDrop(5, .049), ShouldDrop(5, .05)));
        // The quality follows the rarity word ending the material name, Magic 0, Epic 2, Ancient
        // 5; a name without one, and null, give -1.
        Assert.Equal("2,0,5,-1,-1", Join(new[] { "ShardEpic", "DustMagic", "EtchedRunestoneAncient", "Shard", null }.Select(MaterialQuality)));
    }

    [Fact]
    public void Drop_rules_reject_bad_input()
    {
        // Name returns the parameter blamed by the exception, so each bad argument must name
        // itself: a NaN base chance, loot quality 6 and a tier step of 5.5.
        string Name(float b, int q, float s) => Assert.Throws<ArgumentOutOfRangeException>(() => ChaosChance(b, q, s)).ParamName;
        Assert.Equal("baseChance,lootQuality,tierStep", Join([Name(float.NaN, 0, 0), Name(5, 6, 0), Name(5, 0, 5.5f)]));
        // A chance of 101, a sample of exactly 1 and a NaN sample all throw rather than count as
        // no drop.
        foreach (var (c, s) in new[] { (101f, .5), (5f, 1.0), (5f, double.NaN) })
            Assert.Throws<InvalidOperationException>(() => ShouldDrop(c, s));
    }

    [Fact]
    public void Sacrifice_products()
    {
        // The Exalted sacrifice recipe yields DustLegendary and EssenceLegendary and carries the
        // given name and suffix, with IsMagic false.
        var d = CurrencyMaterials.SacrificeDefinition(Exalted, "Orb", "mark");
        Assert.Equal(("DustLegendary,EssenceLegendary", "Orb,mark,False"),
            (Join(d.SelectTokens("$..Item")), Join([d["ItemNames"][0], d["AmmoTypeSuffixes"][0], d["IsMagic"]])));
    }

    [Theory]
    [InlineData(Physical, Physical, 0, "", Physical)]
    [InlineData(GreaterBody, Body, 1, "Greater ", GreaterBody)]
    [InlineData(PerfectCaster, Caster, 2, "Perfect ", PerfectCaster)]
    [InlineData(Battle, Battle, 0, "", Physical)]
    [InlineData(GemcuttersPrism, GemcuttersPrism, 0, "", GemcuttersPrism)]
    public void Essence_families(Currency c, Currency b, int tier, string prefix, Currency canonical)
    {
        // Slot is expected for every base from Physical on in the enum, GemcuttersPrism included,
        // and legacy for a non-slot currency whose canonical form differs, such as Battle mapping
        // to Physical.
        bool slot = b >= Physical, legacy = c != canonical && !slot;
        Assert.Equal((b, tier, prefix, canonical), (Base(c), Tier(c), Prefix(c), Canonical(c)));
        Assert.Equal((slot, legacy, !legacy, slot || legacy), (IsSlot(c), IsLegacy(c), IsActive(c), IsEssence(c)));
    }

    [Fact]
    public void Canonical_biomes_and_labels()
    {
        // Battle and Vigor map to Physical, Guard and Vitality to Body and Sorcery to Caster.
        Assert.Equal("Physical,Body,Body,Physical,Caster", Join(new[] { Battle, Guard, Vitality, Vigor, Sorcery }.Select(Canonical)));
        Assert.Equal((true, true, true, false), (CasterBiome("Mistlands"), CasterBiome("AshLands"), CasterBiome("DeepNorth"), CasterBiome("Plains")));
        // A null effect gets a label saying the essence does not suit the item.
        Assert.Contains("does not suit", EffectLabel(null));
    }

    // Bow (skill Bows), then Shield, Helmet, Chest, Legs, Shoulder (magic skill); attacks cost eitr.
    [Theory]
    [InlineData(Physical, "POEC_CriticalChance,ModifyBlockStaminaUse,IncreaseStamina,ModifyStaminaRegen,ModifyMovementSpeed,IncreaseStamina")]
    [InlineData(GreaterBody, "POEC_HealthOnKill,ModifyBlockPower,IncreaseHealth,ModifyArmor,IncreaseHealth,ModifyHealthRegen")]
    [InlineData(PerfectCaster, "ModifyAttackEitrUse,POEC_ReducedAilmentDuration,IncreaseEitr,ModifyEitrRegen,ModifyAttackEitrUse,ModifyEitrRegen")]
    [InlineData(Battle, ",,,,,")]
    public void Slot_effect_per_equipment(Currency c, string expected)
    {
        var slots = new[] { "Bow", "Shield", "Helmet", "Chest", "Legs", "Shoulder" };
        // Bow passes Bows as its skill and every other slot BloodMagic, all with the last argument
        // true; the legacy Battle gives null everywhere, which Join prints as empty entries.
        Assert.Equal(expected, Join(slots.Select(s => SlotEffect(c, s, s == "Bow" ? "Bows" : "BloodMagic", true))));
        // Utility has no slot effect, and a Bow or Crossbow with a magic skill gets none when the
        // last argument is false.
        Assert.All([SlotEffect(c, "Utility", "", true), SlotEffect(c, "Bow", "BloodMagic", false), SlotEffect(c, "Crossbow", "ElementalMagic", false)], Assert.Null);
    }

    // Flags: r can parry, c chops, m magic skill.
    [Theory]
    [InlineData("ModifyParry", "Shield", "c", false)]
    [InlineData("ModifyParry", "Shield", "r", true)]
    [InlineData("ModifyChopDamage", "Bow", "r", false)]
    [InlineData("ModifyMovementSpeedLowHealth", "Chest", "rc", false)]
    [InlineData("ModifyMovementSpeed", "Legs", "", true)]
    [InlineData("AddBluntDamage", "Bow", "rcm", false)]
    [InlineData("ModifyPhysicalDamage", "Bow", "rc", true)]
    [InlineData("IncreaseEitr", "Bow", "m", true)]
    public void Effect_eligibility(string type, string item, string f, bool expected) =>
        Assert.Equal(expected, EffectEligibility.Allows(type, item, f.Contains('m') ? "BloodMagic" : "Clubs", f.Contains('r'), f.Contains('c')));

    [Fact]
    public void Enchantment_definitions()
    {
        // Keyed by Type, so two definitions of one type would make ToDictionary throw.
        var defs = Definitions("req").ToDictionary(d => (string)d["Type"]);
        // There must be exactly twelve definitions, each of a POEC_ type listed in Types.
        Assert.Equal((12, 12), (defs.Count, Types.Count(t => t.StartsWith("POEC_") && defs.ContainsKey(t))));
        foreach (var (t, d) in defs)
        {
            Assert.True(Join(d.SelectTokens("$..ExternalRequirements[*]")) == "req" && ((string)d["DisplayText"]).Contains("{0}"), t);
            // The value ceiling is 20 for OnKill types, 25 for Area, 50 for Potency or Ailment and
            // 100 for the rest.
            double last = 0, bound = t.Contains("OnKill") ? 20 : t.Contains("Area") ? 25 : t.Contains("Potency") || t.Contains("Ailment") ? 50 : 100;
            foreach (var v in Enumerable.Range(0, 6).Select(q => d["ValuesPerRarity"][QualityName(q)]))
            {
                double min = (double)v["MinValue"], max = (double)v["MaxValue"];
                // Across the six qualities MinValue must strictly rise from above 0, stay at or
                // below MaxValue, MaxValue must stay within the ceiling and Increment must be
                // positive.
                Assert.True(last < min && min <= max && max <= bound && (double)v["Increment"] > 0, t);
                last = min;
            }
        }
        string X(string t) => Join(defs["POEC_" + t].SelectTokens("Requirements.ExclusiveEffectTypes[*]"));
        // Each PhysicalAs type excludes the other two, HealthOnKill excludes LifeAfterKill and
        // CriticalChance excludes nothing.
        Assert.Equal(("POEC_PhysicalAsFrost,POEC_PhysicalAsLightning", "POEC_PhysicalAsFire,POEC_PhysicalAsFrost", "LifeAfterKill", ""),
            (X("PhysicalAsFire"), X("PhysicalAsLightning"), X("HealthOnKill"), X("CriticalChance")));
    }

    [Theory]
    [InlineData("{Type:'LifeAfterKill'}", "POEC_HealthOnKill")]
    [InlineData("{Requirements:{ExclusiveEffectTypes:['X','POEC_HealthOnKill']}}", "X,POEC_HealthOnKill")]
    public void Life_after_kill_excludes_POEC(string native, string expected)
    {
        // Parsing twice lets the second parse show that the original object is left unchanged; an
        // exclusion already present is not added again.
        var original = JObject.Parse(native);
        Assert.Equal((expected, true), (Join(ExcludeDuplicateRecovery(original)["Requirements"]["ExclusiveEffectTypes"]),
            JToken.DeepEquals(JObject.Parse(native), original)));
    }

    // Types get the POEC_ prefix. Flags: p physical, f fire, o poison, a area, m magic skill.
    [Theory]
    [InlineData("PhysicalAsFire", "Bow", "p", true)]
    [InlineData("CriticalDamage", "Bow", "pm", false)]
    [InlineData("CriticalChance", "Bow", "foa", false)]
    [InlineData("PhysicalAsFrost", "Shield", "p", false)]
    [InlineData("BurningPotency", "Bow", "f", true)]
    [InlineData("BurningPotency", "Bow", "poa", false)]
    [InlineData("PoisonPotency", "Bow", "o", true)]
    [InlineData("PoisonPotency", "Bow", "pfa", false)]
    [InlineData("EitrOnKill", "Crossbow", "", true)]
    [InlineData("HealthOnKill", "Chest", "pfoa", false)]
    [InlineData("ProjectileArea", "Bow", "a", true)]
    [InlineData("ProjectileArea", "Bow", "pfo", false)]
    [InlineData("ReducedAilmentDuration", "Shield", "", true)]
    [InlineData("ReducedAilmentDuration", "Legs", "", true)]
    [InlineData("ReducedAilmentDuration", "Bow", "pfoa", false)]
    [InlineData("Other", "Utility", "", true)]
    public void New_effects_allowed(string type, string item, string f, bool expected) =>
        Assert.Equal(expected, Allows("POEC_" + type, item, f.Contains('m') ? "ElementalMagic" : "Bows", f.Contains('p'), f.Contains('f'), f.Contains('o'), f.Contains('a')));

    [Fact]
    public void Runtime_formulas()
    {
        // NaN, infinity and negatives give 0, 7 is cut to the bound 5 and 3 passes unchanged.
        Assert.Equal("0,0,0,5,3", Join(new[] { float.NaN, float.PositiveInfinity, -1, 7, 3 }.Select(v => Bounded(v, 5))));
        // With 20 and 50, sample 0.19 gives 2 and 0.2 gives 1, so the boundary sample does not
        // trigger; AilmentClock gives 2 with 50 and 1 with 0.
        Assert.Equal((2f, 1f, 2f, 1f), (CriticalMultiplier(20, 50, .19f), CriticalMultiplier(20, 50, .2f), AilmentClock(1, 50), AilmentClock(1, 0)));
    }
}
