/*
 * Drives CraftingEngine through the Craft helpers. Engine fixes the pool, definitions, random
 * samples and effect limits. Item turns a short text spec into the item JObject the engine reads,
 * and Effects turns the result back into text so a whole outcome fits in one assertion. Validate
 * is checked for the refusal text it returns. Prepare is checked for the exceptions it throws, and
 * for the effects, rarity and index lists it writes while leaving its input untouched. Fixed
 * samples make every draw predictable, so each expected list can be traced by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using POECrafting.Core;
using Xunit;
using static POECrafting.Core.Currency;
using static POECrafting.Tests.Craft;

namespace POECrafting.Tests;

// Pool A..F minus held types (values 1..10 by 1), effect limits 2,4,5,6,7,8
// and a looping random script; "Fixed" is protected.
static class Craft
{
    static EffectDefinition Def(string t) => new() { Type = t, Min = 1, Max = 10, Increment = 1 };

    public static CraftingEngine Engine(params double[] s)
    {
        int i = 0;
        // The counter i is captured by the sampler, so each Engine call starts from its first
        // sample and then cycles, e.g. Engine(0.3, 0.8) yields 0.3, 0.8, 0.3 and so on; with no
        // samples every draw is 0. The pool callback leaves out every type already in the item's
        // Effects, so multi-draw currencies never repeat a type.
        return new(m => "A,B,C,D,E,F".Split(',').Where(t => !m["Effects"].Any(e => (string)e["EffectType"] == t)).Select(Def).ToList(),
            (t, _) => t == "Fixed" ? new() { Type = t, Mutable = false } : Def(t), () => s.Length == 0 ? 0 : s[i++ % s.Length], r => r == 0 ? 2 : r + 3);
    }

    // "rarity|A,B=5|{json merged in}"; values default to 1.
    public static JObject Item(string spec)
    {
        // A null spec means no item at all, which Prepare and Validate then receive as null.
        if (spec == null) return null;
        var p = spec.Split('|');
        // p[1] may be empty, as in "0||{...}", and the Where drops that single empty name so the
        // item gets an empty Effects array; "2|A,B=5" gives Rarity 2 with A=1 and B=5, the value
        // parsed as JSON so 5 and 5.0 keep their own token types.
        var m = new JObject { ["Rarity"] = int.Parse(p[0]), ["Effects"] = new JArray(p[1].Split(',').Where(t => t != "")
            .Select(t => t.Split('=')).Select(e => new JObject { ["EffectType"] = e[0], ["EffectValue"] = JToken.Parse(e.Length > 1 ? e[1] : "1") })) };
        // Json.NET's default merge appends arrays, so "0||{Effects:[{}]}" yields one empty effect
        // object rather than replacing the parsed list.
        if (p.Length > 2) m.Merge(JObject.Parse(p[2]));
        return m;
    }

    // "A,B=6": values of 1 are left out.
    public static string Effects(JObject m) => Join(m["Effects"].Select(e => e["EffectType"] + ((double)e["EffectValue"] == 1 ? "" : "=" + e["EffectValue"])));

    public static string Join<T>(IEnumerable<T> v) => string.Join(",", v);

    /// <summary>
    /// One Prepare on an uncorrupted item with a single repeated sample, 0 unless given, and "E" as
    /// the guaranteed effect; only the resulting Magic item is returned.
    /// </summary>
    public static JObject Run(Currency c, string item, double s = 0) => Engine(s).Prepare(Item(item), false, c, "E").Magic;
}

public class CraftingEngineTests
{
    /// <summary>
    /// Each row gives a currency, an item spec and a fragment that must appear in the refusal text
    /// Validate returns, e.g. Augmentation on a rarity 0 item already holding A and B is refused
    /// with "two effects".
    /// </summary>
    [Theory]
    [InlineData(Augmentation, null, "enchanted")]
    [InlineData(Regal, "2|A", "rarity")]
    [InlineData(Chaos, "0|A|{IsUnidentified:true}", "Identify")]
    [InlineData(GemcuttersPrism, "0||{SocketCount:3,Sockets:[]}", "three")]
    [InlineData(GemcuttersPrism, "0||{SocketCount:0,Sockets:['s']}", "shard slot data")]
    [InlineData(Vaal, "0||{Effects:[{}]}", "Invalid Epic")]
    [InlineData(Physical, "0|ModifyArmor", "guaranteed")]
    [InlineData(GreaterBody, "4|A", "Perfect essence")]
    [InlineData(GreaterBody, "3|A,B,C,D,E,x", "this essence")]
    [InlineData(Exalted, "4|A", "Perfect Exalted")]
    [InlineData(Exalted, "0|A,B", "this orb")]
    [InlineData(Chaos, "1|Fixed", "to replace")]
    [InlineData(Divine, "1|A|{TemperedEffectIndices:[0]}", "untempered")]
    [InlineData(Annulment, "1|Fixed", "to remove")]
    [InlineData(Regal, "0|A|{LegendaryID:'L'}", "Special")]
    [InlineData(Augmentation, "0|A|{SetID:'S'}", "Special")]
    [InlineData(Regal, "0|A,B,C", "crafting limit")]
    [InlineData(Physical, "1|A,B,C,D,E", "crafting limit")]
    [InlineData(Augmentation, "0|Fixed", "protected or")]
    [InlineData(Transmutation, "0|A", "Transmutation requires")]
    [InlineData(Augmentation, "1|A", "requires Magic")]
    [InlineData(Augmentation, "0|A,B", "two effects")]
    [InlineData(Regal, "1|A", "upgrades Magic")]
    [InlineData(Physical, "1|A", "Normal essences")]
    [InlineData(Alchemy, "1|A", "Alchemy requires")]
    public void Validate_refuses(Currency c, string item, string reason) =>
        Assert.Contains(reason, Engine().Validate(Item(item), false, c));

    [Fact]
    public void Guards_and_refusals_throw()
    {
        // Throws demands exactly InvalidOperationException, so a guard throwing any other type
        // fails the test.
        void Fails(string text, Action act) => Assert.Contains(text, Assert.Throws<InvalidOperationException>(act).Message);
        // An empty pool, no definition lookup and no limit function; the next lines use it to
        // reach the "No eligible effects" and "limit is unavailable" guards.
        var empty = new CraftingEngine(_ => [], null, () => 0);
        Fails("Corrupted", () => Engine().Prepare(null, true, Transmutation));
        // Run with sample 1 hands the engine a sample of exactly 1, which is refused as a bad
        // random source.
        Fails("Random source", () => Run(Transmutation, null, 1));
        Fails("Invalid roll range", () => Roll(0, [new() { Min = 5, Max = 1 }]));
        Fails("No eligible effects", () => empty.Prepare(null, false, Transmutation));
        Fails("limit is unavailable", () => empty.Validate(Item("1|A"), false, Exalted));
        // A limit function answering 13 for every rarity is refused with the "effect limit."
        // message.
        Fails("effect limit.", () => new CraftingEngine(null, null, null, _ => 13).Validate(Item("1|A"), false, Exalted));
        Fails("guaranteed effect is not", () => Engine().Prepare(Item("0|A"), false, Physical, "Z"));
        Fails("history", () => Run(Alchemy, "0|A|{AugmentedEffectIndex:0}"));
        // vaalOutcome 4 lies past the outcomes 0 to 3 covered by Vaal_outcomes.
        Fails("Invalid Vaal", () => Engine().Prepare(null, false, Vaal, vaalOutcome: 4));
    }

    // Samples of 0.5: a roll takes the middle of the pool and the value 6. Essences add the guard "E".
    [Theory]
    [InlineData(Transmutation, null, 0, "D=6")]
    [InlineData(Alchemy, null, 1, "D=6,C=6,E=6,B=6")]
    [InlineData(Alchemy, "0|E,x", 1, "D=6,C=6,E=6,B=6")]
    [InlineData(Augmentation, "0|x", 0, "x,D=6")]
    [InlineData(Regal, "0|x", 1, "x,D=6")]
    [InlineData(Chaos, "1|A,Fixed,B", 1, "A,Fixed,D=6")] // B goes; D is drawn as if its slot were empty
    [InlineData(Divine, "1|A,B,Fixed|{TemperedEffectIndices:[0]}", 1, "A,B=6,Fixed")]
    [InlineData(Exalted, "0|a", 0, "a,D=6")]
    [InlineData(Exalted, "1|a,b,c,d", 2, "a,b,c,d,D=6")]
    [InlineData(PerfectExalted, "3|a,b,c,d,e,f", 4, "a,b,c,d,e,f,D=6")]
    [InlineData(Physical, "0|a", 1, "a,E=6")]
    [InlineData(GreaterPhysical, "1|a,b,c,d", 2, "a,b,c,d,E=6")]
    [InlineData(PerfectCaster, "4|a,b,c,d,e,f,g", 5, "a,b,c,d,e,f,g,E=6")]
    [InlineData(Guard, "0|a", 1, "a,E=6")]
    public void Prepare_sets_effects_and_rarity(Currency c, string item, int rarity, string effects)
    {
        // Item(item) is built again after Prepare and compared with original, showing Prepare left
        // its input unchanged; for a null spec both sides are null.
        var original = Item(item);
        // Each draw drops the drawn type from the next pool: Alchemy on no item takes D from A..F,
        // then C from A,B,C,E,F, E from A,B,E,F and B from A,B,F.
        var m = Engine(0.5).Prepare(original, false, c, "E").Magic;
        Assert.Equal((rarity, effects, true), ((int)m["Rarity"], Effects(m), JToken.DeepEquals(original, Item(item))));
    }

    [Theory]
    [InlineData(0.3, "A,C,D", 2, "2", "0,1")]
    [InlineData(0.8, "A,B,C", -1, "1", "0,2")]
    public void Annulment_shifts_indices(double sample, string effects, int augment, string augmented, string tempered)
    {
        // Sample 0.3 removes B, the second of four, so index 3 becomes 2, [1,3] becomes [2] and
        // tempered [0,2] becomes [0,1]; sample 0.8 removes D, so the single index becomes -1 and
        // only augmented 1 remains.
        var m = Run(Annulment, "1|A,B,C,D|{AugmentedEffectIndex:3,AugmentedEffectIndices:[1,3],TemperedEffectIndices:[0,2]}", sample);
        Assert.Equal((effects, augment, augmented, tempered),
            (Effects(m), (int)m["AugmentedEffectIndex"], Join(m["AugmentedEffectIndices"]), Join(m["TemperedEffectIndices"])));
    }

    [Theory]
    [InlineData(0, null, "", "unchanged")]
    [InlineData(1, null, "D=6", "gained one")]
    [InlineData(0, "1|A,B", "A,B", "unchanged")]
    [InlineData(1, "1|A,B", "A,B,E=6", "gained one")]
    [InlineData(1, "1|A,B,C,D,E,F", "A,B,C,D,E,F", "no eligible additional")]
    [InlineData(2, "1|A,B", "A=6,B=6", "rerolled")]
    [InlineData(3, "1|A,B", "D=6,C=6", "replaced")]
    [InlineData(3, "5|Fixed", "Fixed", "no eligible replacement")]
    public void Vaal_outcomes(int outcome, string item, string effects, string text)
    {
        // Outcomes 0 to 3 keep the item, add one effect, reroll every value or replace the
        // effects; a full item cannot gain one, and a Fixed-only item keeps its effect under
        // outcome 3.
        var r = Engine(0.5).Prepare(Item(item), false, Vaal, vaalOutcome: outcome);
        Assert.Contains(text, r.Outcome);
        // Every Vaal result is corrupted, and ApplyMagic is expected false only when there was no
        // item and nothing was added.
        Assert.Equal((effects, true, item != null || effects != ""), (Effects(r.Magic), r.Corrupted, r.ApplyMagic));
    }

    [Fact]
    public void Prism_adds_a_shard_slot()
    {
        // On no item the prism creates slot 1 of 3, and an item with Sockets but no SocketCount
        // also ends with SocketCount 1.
        var r = Engine().Prepare(null, false, GemcuttersPrism);
        Assert.Equal((1, "Added one shard slot (1/3).", 1),
            ((int)r.Magic["SocketCount"], r.Outcome, (int)Run(GemcuttersPrism, "2||{Sockets:[]}")["SocketCount"]));
    }

    /// <summary>
    /// Builds an engine around a fixed pool and one constant sample and returns the single effect a
    /// Transmutation on no item rolls.
    /// </summary>
    static JToken Roll(double s, EffectDefinition[] pool) =>
        new CraftingEngine(_ => pool, null, () => s).Prepare(null, false, Transmutation).Magic["Effects"][0];

    [Fact]
    public void Rolls_follow_weights_and_ranges()
    {
        EffectDefinition D(string t, double w, bool mutable = true) => new() { Type = t, Weight = w, Mutable = mutable };
        // The expected A,B fits a draw over A (weight 3) and B (weight 1) alone, Z, N and the
        // immutable F passed over: 0.7 × 4 = 2.8 lies within A's 3, and 0.8 × 4 = 3.2 lies past
        // it.
        var pool = new[] { D("Z", -4), D("N", double.NaN), D("F", 5, false), D("A", 3), D("B", 1) };
        Assert.Equal("A,B", Join(new[] { 0.7, 0.8 }.Select(s => Roll(s, pool)["EffectType"])));
        // At sample 0.99 a definition without Min and Max gives 1 and a zero Increment gives Min,
        // here 2, while 0 to 0.3 in steps of 0.1 reaches 0.3; rounding to nine places strips the
        // floating-point error of those steps.
        double V(double? min, double? max, double step) => (double)Roll(0.99, [new() { Min = min, Max = max, Increment = step }])["EffectValue"];
        Assert.Equal((1.0, 2.0, 0.3), (V(null, null, 0), V(2, 8, 0), Math.Round(V(0, 0.3, 0.1), 9)));
    }
}
