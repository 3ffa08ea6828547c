/*
 * Rules for where crafting currencies drop and what they cost. Quality levels are indices 0 to 5
 * into Qualities, and each currency has a minimum quality that gates both its drops and its
 * material names. Drop chances grow with loot quality and are capped at 100 percent.
 * SacrificeDefinition builds a recipe that yields one Dust and one Essence at that minimum
 * quality.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace POECrafting.Core
{
    public static class CurrencyDropRules
    {
        /// <summary>
        /// Each material name joined with a quality name forms a material name, such as Dust
        /// followed by Rare.
        /// </summary>
        private static readonly string[] Qualities = { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
        private static readonly string[] Materials = { "Dust", "Essence", "Reagent", "Shard", "Runestone", "EtchedRunestone" };
        public static string QualityName(int quality) => Qualities[quality];
        /// <summary>
        /// Tier 2 essences, Divine and Perfect Exalted need Mythic (4); tier 1 essences, Exalted
        /// and the prism need Legendary (3); Vaal needs Rare (1); all others need Magic (0).
        /// </summary>
        public static int MinimumQuality(Currency currency) => EssenceRules.Tier(currency) == 2
            || currency == Currency.Divine || currency == Currency.PerfectExalted ? 4
            : EssenceRules.Tier(currency) == 1
            || currency == Currency.Exalted || currency == Currency.GemcuttersPrism ? 3
            : currency == Currency.Vaal ? 1 : 0;
        public static string MinimumQualityName(Currency currency) => Qualities[MinimumQuality(currency)];
        /// <summary>
        /// Depends on enum order: currencies declared up to Alchemy get tier 0.
        /// </summary>
        public static int VisualQuality(Currency currency) => currency <= Currency.Alchemy ? 0
            : EssenceRules.Tier(currency) == 2
            || currency == Currency.Divine || currency == Currency.PerfectExalted ? 3
            : currency == Currency.Vaal ? 2 : 1;
        public static float DefaultChance(Currency currency) => currency == Currency.Transmutation
            || currency == Currency.Alchemy ? 50f : 5f;
        /// <summary>
        /// Also rejects qualities above Ancient.
        /// </summary>
        public static bool Eligible(Currency currency, int lootQuality) =>
            lootQuality >= MinimumQuality(currency) && lootQuality < Qualities.Length;
        public static float ChaosChance(float baseChance, int lootQuality, float tierStep)
        {
            if (float.IsNaN(baseChance) || float.IsInfinity(baseChance) || baseChance < 0 || baseChance > 100)
                throw new ArgumentOutOfRangeException(nameof(baseChance));
            if (lootQuality < 0 || lootQuality >= Qualities.Length)
                throw new ArgumentOutOfRangeException(nameof(lootQuality));
            if (float.IsNaN(tierStep) || float.IsInfinity(tierStep) || tierStep < 0
                || tierStep > 5f)
                throw new ArgumentOutOfRangeException(nameof(tierStep));
            // For example, a base of 5, quality 3 and step 0.5 give 5 × 2.5 = 12.5 percent; the
            // result never exceeds 100.
            return Math.Min(100f, baseChance * (1 + lootQuality * tierStep));
        }
        /// <summary>
        /// Matches the whole name exactly, so "ShardEpic" gives 2 and anything unrecognised gives
        /// -1.
        /// </summary>
        public static int MaterialQuality(string prefab)
        {
            for (int i = 0; i < Qualities.Length; i++)
                if (Materials.Any(m => prefab == m + Qualities[i])) return i;
            return -1;
        }
        public static bool ShouldDrop(float chancePercent, double sample)
        {
            if (float.IsNaN(chancePercent) || float.IsInfinity(chancePercent)
                || chancePercent < 0 || chancePercent > 100)
                throw new InvalidOperationException("Drop chance must be between 0 and 100.");
            if (double.IsNaN(sample) || double.IsInfinity(sample) || sample < 0 || sample >= 1)
                throw new InvalidOperationException("Drop sample must be in [0, 1).");
            // A sample of 0.049 against a chance of 5 gives 4.9 < 5, so the item drops.
            return sample * 100d < chancePercent;
        }
    }

    public static class CurrencyMaterials
    {
        public static string Dust(Currency currency) => "Dust" + CurrencyDropRules.MinimumQualityName(currency);
        public static string Essence(Currency currency) => "Essence" + CurrencyDropRules.MinimumQualityName(currency);
        /// <summary>
        /// The recipe accepts one non-magic, identified item of the given name, with marker stored
        /// as its ammo suffix.
        /// </summary>
        public static JObject SacrificeDefinition(Currency currency, string itemName, string marker) => new JObject
        {
            ["IsMagic"] = false,
            ["IsUnidentified"] = false,
            ["ItemNames"] = new JArray(itemName),
            ["AmmoTypeSuffixes"] = new JArray(marker),
            ["Products"] = new JArray(
                new JObject { ["Item"] = Dust(currency), ["Amount"] = 1 },
                new JObject { ["Item"] = Essence(currency), ["Amount"] = 1 })
        };
    }
}
