/*
 * Wraps Epic Loot's public API and several internal types through reflection. The constructor
 * resolves every type, constructor and method it needs and throws if any is missing, so a mismatch
 * fails at startup rather than during crafting. Call invokes the cached static methods by name.
 * The other helpers build on it to move items to and from JSON, read an effect's values for one
 * rarity, filter and reweight the effects an item can roll, and wire these lookups into a
 * CraftingEngine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using POECrafting.Core;

namespace POECrafting;

internal sealed class EpicLootBridge
{
    internal readonly Type ApiType;
    /// <summary>
    /// Filled once in the constructor; Call throws KeyNotFoundException for any name not in that
    /// list.
    /// </summary>
    private readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
    private readonly MethodInfo effectCounts;
    private readonly ConstructorInfo effectConstructor;
    private readonly MethodInfo effectText;

    internal EpicLootBridge()
    {
        // With throwOnError true, a missing Epic Loot assembly or type throws instead of returning
        // null.
        ApiType = Type.GetType("EpicLoot.API, EpicLoot", true);
        var rollerType = ApiType.Assembly.GetType("EpicLoot.LootRoller", true);
        effectCounts = rollerType.GetMethod("GetEffectCountsPerRarity",
            BindingFlags.Public | BindingFlags.Static)
            ?? throw new MissingMethodException(rollerType.FullName,
                "GetEffectCountsPerRarity");
        var effectType = ApiType.Assembly.GetType("EpicLoot.MagicItemEffect", true);
        effectConstructor = effectType.GetConstructor(new[] {
            typeof(string), typeof(float) })
            ?? throw new MissingMethodException(effectType.FullName, ".ctor");
        // Single requires exactly one four-parameter GetEffectText overload taking MagicItemEffect
        // first, and throws on zero or several matches.
        effectText = ApiType.Assembly.GetType("EpicLoot.MagicItem", true)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == "GetEffectText" && m.GetParameters().Length == 4
                && m.GetParameters()[0].ParameterType == effectType);
        foreach (var name in new[] { "GetPluginVersion", "GetMagicItemJson",
            "ApplyMagicItemJson", "GetAvailableEffectTypes", "GetMagicItemEffectDefinition",
            "CanBeMagicItem", "IsUnidentified", "InvalidatePlayerEffectCache", "TryGetRarity",
            "GetRarityColorByIndex", "AddSacrifice", "AddMagicEffect",
            "RegisterMagicEffectRequirement", "GetTotalPlayerActiveMagicEffectValue" })
            methods[name] = ApiType.GetMethod(name, BindingFlags.Public | BindingFlags.Static)
                ?? throw new InvalidOperationException("Epic Loot API endpoint missing: " + name);
    }
    /// <summary>
    /// The result is cast directly, so T must match the method's return type exactly.
    /// </summary>
    internal T Call<T>(string name, params object[] args)
        => (T)methods[name].Invoke(null, args);
    internal string Version => Call<string>("GetPluginVersion");
    internal string Json(ItemDrop.ItemData item) => Call<string>("GetMagicItemJson", item);
    /// <summary>
    /// TryGetRarity's out parameter is written back into args[1] by reflection; -1 is returned when
    /// it reports false.
    /// </summary>
    internal int Rarity(ItemDrop.ItemData item)
    {
        object[] args = { item, -1 };
        return Call<bool>("TryGetRarity", args) ? (int)args[1] : -1;
    }
    internal JObject Read(ItemDrop.ItemData item)
    {
        var json = Json(item);
        // Blank JSON means the item carries no magic data, and null is returned.
        return string.IsNullOrWhiteSpace(json) ? null : JObject.Parse(json);
    }
    internal bool Apply(ItemDrop.ItemData item, JObject magic)
        => Call<bool>("ApplyMagicItemJson", item, magic.ToString(Newtonsoft.Json.Formatting.None));
    /// <summary>
    /// Rarity must be 0 to 5. The values come from the entry for that rarity's quality name; a
    /// missing weight defaults to 1, a missing increment to 0, and a missing Min or Max stays null.
    /// The effect is immutable if CanBeAugmented is false or the NoRoll requirement is true.
    /// </summary>
    internal EffectDefinition Definition(string type, int rarity)
    {
        if (rarity < 0 || rarity > 5) return null;
        var json = Call<string>("GetMagicItemEffectDefinition", type);
        if (string.IsNullOrWhiteSpace(json)) return null;
        var definition = JObject.Parse(json);
        var values = definition["ValuesPerRarity"]?[CurrencyDropRules.QualityName(rarity)]
            as JObject;
        return new EffectDefinition {
            Type = type, Weight = (double?)definition["SelectionWeight"] ?? 1d,
            Mutable = ((bool?)definition["CanBeAugmented"] ?? true)
                && (bool?)definition["Requirements"]?["NoRoll"] != true,
            Min = (double?)values?["MinValue"], Max = (double?)values?["MaxValue"],
            Increment = (double?)values?["Increment"] ?? 0d
        };
    }
    /// <summary>
    /// Asks Epic Loot which types fit the item and its current magic, removes duplicates, and keeps
    /// the types EffectEligibility allows. Those checks use a timed block bonus above 1 and
    /// positive chop damage. Types without a definition are dropped, then weights are scaled by
    /// armour archetype. Definition builds fresh objects on each call, so the scaling never
    /// compounds.
    /// </summary>
    internal IReadOnlyList<EffectDefinition> Available(ItemDrop.ItemData item, JObject magic)
    {
        // The cast throws if the magic JSON has no Rarity.
        int rarity = (int)magic["Rarity"];
        var types = Call<List<string>>("GetAvailableEffectTypes", item,
                magic.ToString(Newtonsoft.Json.Formatting.None), rarity);
        var shared = item.m_shared;
        var definitions = types.Distinct().Where(t => EffectEligibility.Allows(t,
            shared.m_itemType.ToString(), shared.m_skillType.ToString(),
            shared.m_timedBlockBonus > 1f, shared.m_damages.m_chop > 0f))
            .Select(t => Definition(t, rarity)).Where(d => d != null).ToList();
        var archetype = ArmourType(item);
        foreach (var effect in definitions)
            effect.Weight *= ArmourRules.Weight(effect.Type, archetype,
                Plugin.Instance.ArmourWeight.Value);
        return definitions;
    }
    /// <summary>
    /// An item with no drop prefab is classified with an empty prefab name.
    /// </summary>
    internal ArmourArchetype ArmourType(ItemDrop.ItemData item)
        => ArmourRules.Classify(item.m_dropPrefab ? item.m_dropPrefab.name : "",
            item.m_shared.m_itemType.ToString(), Plugin.Instance.AgileArmour.Value,
            Plugin.Instance.DefensiveArmour.Value, Plugin.Instance.MagicalArmour.Value);
    /// <summary>
    /// Converts the integer to Epic Loot's rarity enum, fetches its effect-count distribution with
    /// false as the second argument, and reduces it through MaximumEffectCount.
    /// </summary>
    internal int MaximumEffects(int rarity)
    {
        if (rarity < 0 || rarity > 5) throw new ArgumentOutOfRangeException(nameof(rarity));
        object value = Enum.ToObject(effectCounts.GetParameters()[0].ParameterType, rarity);
        var counts = (IEnumerable<KeyValuePair<int, float>>)effectCounts
            .Invoke(null, new object[] { value, false });
        return CraftingEngine.MaximumEffectCount(counts);
    }
    internal CraftingEngine Engine(ItemDrop.ItemData item, System.Random random)
        => new CraftingEngine(magic => Available(item, magic), Definition,
            random.NextDouble, MaximumEffects);
    /// <summary>
    /// Builds a real MagicItemEffect, defaulting the value to 1 and the rarity to 0, and asks Epic
    /// Loot for its display text. On any reflection failure it falls back to splitting the type at
    /// case changes, so AddFireDamage with value 5 reads "Add Fire Damage: 5".
    /// </summary>
    internal string EffectText(JObject effect, JObject magic)
    {
        var type = (string)effect["EffectType"] ?? "UnknownEffect";
        try
        {
            var instance = effectConstructor.Invoke(new object[] {
                type, (float?)effect["EffectValue"] ?? 1f });
            var rarityType = effectText.GetParameters()[1].ParameterType;
            object rarity = Enum.ToObject(rarityType, (int?)magic["Rarity"] ?? 0);
            return (string)effectText.Invoke(null, new[] {
                instance, rarity, false, (string)magic["LegendaryID"] });
        }
        catch
        {
            // Never fail an Epic Loot display/roll for a reflection-only
            // cosmetic mismatch; the stored JSON remains authoritative.
            return Regex.Replace(type, "(?<=[a-z])(?=[A-Z])", " ") + ": " +
                effect["EffectValue"];
        }
    }
    /// <summary>
    /// Invokes InvalidatePlayerEffectCache straight from the method table with the player as its
    /// only argument.
    /// </summary>
    internal void Invalidate(Player player)
        => methods["InvalidatePlayerEffectCache"].Invoke(null, new object[] { player });
}
