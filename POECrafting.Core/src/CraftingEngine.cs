/*
 * Validates and applies currency crafts to an item's effect data stored as a JObject. Validate
 * returns null when a craft is allowed and a message otherwise. Prepare calls Validate first,
 * throws on any message, then changes a deep clone so the caller's object stays untouched, and
 * returns the clone in a CraftResult. New effects come from the injected delegates: available
 * lists candidate effects for the current item, definition looks up an effect type at a rarity,
 * and random supplies samples that Sample checks lie in [0, 1). Exalted orbs and tiered essences
 * raise rarity by searching upward, using the maximumEffects limit for each rarity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace POECrafting.Core
{
    /// <summary>Deterministic equipment crafting model that mirrors Epic Loot's serialized item data.</summary>
    public sealed class CraftingEngine
    {
        /// <summary>
        /// Given the item as it stands, returns candidate effect definitions; RollEffect and
        /// CanAddEffect keep only mutable ones with a positive, finite weight.
        /// </summary>
        private readonly Func<JObject, IReadOnlyList<EffectDefinition>> available;
        /// <summary>
        /// Looks up an effect type at a rarity; a null result or a non-mutable definition makes
        /// that effect protected.
        /// </summary>
        private readonly Func<string, int, EffectDefinition> definition;
        /// <summary>
        /// Must return a value in [0, 1); Sample throws on anything else.
        /// </summary>
        private readonly Func<double> random;
        /// <summary>
        /// Maps a rarity to the number of effects it may hold; ExaltedRarity rejects results
        /// outside 0..12.
        /// </summary>
        private readonly Func<int, int> maximumEffects;

        public CraftingEngine(
            Func<JObject, IReadOnlyList<EffectDefinition>> available,
            Func<string, int, EffectDefinition> definition,
            Func<double> random,
            Func<int, int> maximumEffects = null)
        {
            this.available = available;
            this.definition = definition;
            this.random = random;
            // With no limit supplied, any path that reaches ExaltedRarity throws: Exalted, Perfect
            // Exalted and tiered essences.
            this.maximumEffects = maximumEffects ?? (_ =>
                throw new InvalidOperationException("Epic Loot's effect limit is unavailable."));
        }

        /// <summary>
        /// Returns null when the craft may proceed, otherwise a message for the user. guardEffect
        /// is the guaranteed effect for Guard-based and slot essences.
        /// </summary>
        public string Validate(JObject magic, bool corrupted, Currency currency,
            string guardEffect = "ModifyArmor")
        {
            if (corrupted) return "Corrupted items cannot be currency crafted.";
            // A null magic object means unenchanted equipment, which only these four currencies
            // accept.
            if (magic == null)
                return currency == Currency.Transmutation || currency == Currency.Alchemy
                    || currency == Currency.Vaal || currency == Currency.GemcuttersPrism
                    ? null : "This currency requires enchanted equipment.";

            // A missing Rarity becomes -1 and is rejected. Magic-only currencies accept rarities 0
            // to 5, others only 0 or 1; for example, Chaos on rarity 4 passes this check,
            // Augmentation on rarity 2 does not.
            int rarity = (int?)magic["Rarity"] ?? -1;
            bool magicOnly = currency == Currency.Vaal || currency == Currency.GemcuttersPrism
                || currency == Currency.Chaos || currency == Currency.Divine
                || currency == Currency.Annulment || currency == Currency.Exalted
                || currency == Currency.PerfectExalted || EssenceRules.Tier(currency) > 0;
            if (rarity < 0 || rarity > (magicOnly ? 5 : 1))
                return "This equipment rarity is not supported by this currency.";
            if ((bool?)magic["IsUnidentified"] == true) return "Identify this item first.";
            if (currency == Currency.GemcuttersPrism)
            {
                int sockets = (int?)magic["SocketCount"] ?? 0;
                // SocketCount must not be negative and the Sockets array must not hold more
                // entries than SocketCount; after that, a prism is allowed only below three slots.
                return !(sockets >= 0 && magic["Sockets"] is JArray items && items.Count <= sockets)
                    ? "Invalid shard slot data." : sockets < 3 ? null :
                    "This item already has three or more shard slots.";
            }

            // Every entry must be an object with a non-empty EffectType, because later steps cast
            // and look up these fields.
            if (!(magic["Effects"] is JArray effects) || effects.Any(e =>
                !(e is JObject) || string.IsNullOrEmpty((string)e["EffectType"])))
                return "Invalid Epic Loot effect data.";
            // Vaal skips every later check, including the special-item and protected-effect rules.
            if (currency == Currency.Vaal) return null;

            // Slot essences always guarantee guardEffect, so an item that already has it is
            // refused.
            if (EssenceRules.IsSlot(currency)
                && effects.Any(e => (string)e["EffectType"] == EssenceEffect(currency, guardEffect)))
                return "This item already has the essence's guaranteed effect. No essence is consumed.";
            int ceiling;
            if (EssenceRules.Tier(currency) > 0)
            {
                // Tier 1 essences reach at most rarity 3, tier 2 at most rarity 5.
                ceiling = EssenceRules.Tier(currency) == 1 ? 3 : 5;
                if (rarity > ceiling) return "Greater essences support Magic through Legendary. Use a Perfect essence for Mythic or Ancient equipment.";
                string guaranteed = EssenceEffect(currency, guardEffect);
                if (effects.Any(e => (string)e["EffectType"] == guaranteed))
                    return "This item already has the essence's guaranteed effect. No essence is consumed.";
                // Allowed only if some rarity from the current one up to the ceiling still has
                // room for one more effect.
                return ExaltedRarity(rarity, effects.Count, ceiling) >= 0 ? null
                    : "This item has reached the maximum effect capacity allowed by this essence.";
            }
            if (currency == Currency.Exalted || currency == Currency.PerfectExalted)
            {
                if (currency == Currency.Exalted && rarity > 3)
                    return "Regular Exalted Orbs support Magic through Legendary. Use a Perfect Exalted Orb for Mythic or Ancient equipment.";
                // A Perfect orb can search up to rarity 5. A regular orb on rarity 0 has ceiling
                // 0, so it never leaves that rarity; otherwise it can reach 3. For example, if the
                // limit for rarity 1 is 4 and the item has 4 effects, the search moves on to
                // rarity 2.
                ceiling = currency == Currency.PerfectExalted ? 5 : rarity == 0 ? 0 : 3;
                return ExaltedRarity(rarity, effects.Count, ceiling) >= 0 ? null
                    : "This item has reached the maximum effect capacity allowed by this orb.";
            }
            if (currency == Currency.Chaos)
                return MutableIndices(magic).Count > 0 ? null : "There is no eligible effect to replace.";
            if (currency == Currency.Divine)
                return DivineTargets(magic).Count > 0 ? null : "There are no untempered numerical rolls to reroll.";
            if (currency == Currency.Annulment)
                return MutableIndices(magic).Count > 0 ? null : "There is no eligible effect to remove.";

            // From here on, the checks cover the remaining currencies: Transmutation and Alchemy
            // on enchanted items, Augmentation, Regal, base and slot essences.
            if (!string.IsNullOrEmpty((string)magic["LegendaryID"]) || !string.IsNullOrEmpty((string)magic["SetID"])
                || !string.IsNullOrEmpty((string)magic["TypeNameOverride"]))
                return "Special and set items are protected.";
            // Rarity 0 may hold at most two effects here, any other rarity four.
            int craftingLimit = rarity == 0 ? 2 : 4;
            if (effects.Count > craftingLimit) return "This item already exceeds the currency crafting limit.";
            // One protected or unknown effect blocks the whole craft.
            if (effects.Any(e => { var d = definition((string)e["EffectType"], rarity); return d == null || !d.Mutable; }))
                return "This item has protected or unsupported effects.";
            switch (currency)
            {
                // Transmutation works only on null magic, which returned earlier, so any enchanted
                // item is refused.
                case Currency.Transmutation: return "Transmutation requires ordinary equipment.";
                case Currency.Augmentation:
                    return rarity == 0
                        ? effects.Count < 2 ? null : "Magic equipment already has two effects."
                        : "Augmentation requires Magic equipment.";
                case Currency.Regal:
                case Currency.Battle:
                case Currency.Guard:
                case Currency.Vitality:
                case Currency.Vigor:
                case Currency.Sorcery:
                    return rarity == 0 ? null : "This currency upgrades Magic equipment to Rare.";
                default:
                    if (EssenceRules.IsSlot(currency))
                        return rarity == 0 ? null : "Normal essences upgrade Magic equipment to Rare.";
                    break;
            }
            // Alchemy on unenchanted equipment was already allowed above; here only rarity 0
            // passes. Any other currency that reaches this point is unknown.
            return currency == Currency.Alchemy && rarity == 0 ? null : currency == Currency.Alchemy
                ? "Alchemy requires ordinary or Magic equipment." : "Unknown currency.";
        }

        /// <summary>
        /// Applies a currency that Validate accepts. vaalOutcome, when given, chooses the Vaal
        /// branch (0 to 3) instead of a random draw.
        /// </summary>
        public CraftResult Prepare(JObject original, bool corrupted, Currency currency,
            string guardEffect = "ModifyArmor", int? vaalOutcome = null)
        {
            string reason = Validate(original, corrupted, currency, guardEffect);
            if (reason != null) throw new InvalidOperationException(reason);
            // Unenchanted equipment gets a fresh rarity-0 record; otherwise the clone keeps the
            // original intact for the ApplyMagic check on Vaal.
            JObject magic = original == null ? NewMagic() : (JObject)original.DeepClone();
            JArray effects = (JArray)magic["Effects"];
            // This default outcome text stays unless the prism or Vaal branch replaces it.
            var result = new CraftResult { Magic = magic, Outcome = currency + " applied." };
            switch (currency)
            {
                case Currency.Transmutation:
                    AddEffect(magic);
                    break;
                case Currency.Augmentation:
                    AddEffect(magic);
                    break;
                case Currency.Regal:
                    magic["Rarity"] = 1;
                    AddEffect(magic);
                    break;
                case Currency.Exalted:
                case Currency.PerfectExalted:
                {
                    int current = (int)magic["Rarity"];
                    // Recomputes the same ceiling as Validate and throws if no rarity has room.
                    int ceiling = currency == Currency.PerfectExalted ? 5 : current == 0 ? 0 : 3;
                    int selectedRarity = ExaltedRarity(current, effects.Count, ceiling);
                    if (selectedRarity < 0) throw new InvalidOperationException("No higher rarity has room for another effect.");
                    magic["Rarity"] = selectedRarity;
                    AddEffect(magic);
                    break;
                }
                case Currency.GemcuttersPrism:
                    // A missing SocketCount gives null + 1, which is null, so the count becomes 1.
                    magic["SocketCount"] = (int?)magic["SocketCount"] + 1 ?? 1;
                    result.Outcome = "Added one shard slot (" + magic["SocketCount"] + "/3).";
                    break;
                case Currency.Battle:
                case Currency.Guard:
                case Currency.Vitality:
                case Currency.Vigor:
                case Currency.Sorcery:
                    magic["Rarity"] = 1;
                    // Base essences force rarity 1 and add their guaranteed effect.
                    AddEffect(magic, EssenceEffect(currency, guardEffect));
                    break;
                case Currency.Chaos:
                {
                    var mutable = MutableIndices(magic);
                    // Picks one mutable effect at random and rolls its replacement against a copy
                    // without that effect, so the same type may come back if available allows it.
                    // The replacement keeps its index, so augment and temper indices are left
                    // unchanged.
                    int index = mutable[Next(mutable.Count)];
                    var trial = (JObject)magic.DeepClone();
                    ((JArray)trial["Effects"]).RemoveAt(index);
                    effects[index] = RollEffect(trial);
                    break;
                }
                case Currency.Divine:
                    RerollValues(magic);
                    break;
                case Currency.Annulment:
                {
                    var mutable = MutableIndices(magic);
                    // RemoveEffect also shifts the stored augment and temper indices.
                    RemoveEffect(magic, mutable[Next(mutable.Count)]);
                    break;
                }
                case Currency.Alchemy:
                    // This history check lives only in Prepare, so Validate can accept an Alchemy
                    // that Prepare then refuses.
                    if (HasHistory(magic)) throw new InvalidOperationException(
                        "Alchemy cannot erase an item's augment or temper history. Use a fresh base.");
                    magic["Rarity"] = 1;
                    effects.Clear();
                    // Each of the four effects is rolled against the list as it grows.
                    for (int i = 0; i < 4; i++) AddEffect(magic);
                    break;
                case Currency.Vaal:
                    // Next(4) yields 0 to 3, one for each branch below.
                    int outcome = vaalOutcome ?? Next(4);
                    switch (outcome)
                    {
                        case 0: result.Outcome = "Corrupted: existing effects unchanged."; break;
                        case 1:
                            if (CanAddEffect(magic)) { AddEffect(magic); result.Outcome = "Corrupted: gained one additional effect."; }
                            else result.Outcome = "Corrupted: no eligible additional effect remained; existing effects unchanged.";
                            break;
                        case 2: RerollValues(magic); result.Outcome = "Corrupted: numerical rolls rerolled."; break;
                        case 3:
                            // Mutable effects are replaced one at a time, so later rolls see
                            // earlier replacements; effects with nothing to roll are skipped.
                            int replaced = 0;
                            for (int i = 0; i < effects.Count; i++)
                            {
                                var d = definition((string)effects[i]["EffectType"], (int)magic["Rarity"]);
                                if (d == null || !d.Mutable) continue;
                                var trial = (JObject)magic.DeepClone(); ((JArray)trial["Effects"]).RemoveAt(i);
                                if (!CanAddEffect(trial)) continue;
                                effects[i] = RollEffect(trial); replaced++;
                            }
                            result.Outcome = replaced > 0 ? "Corrupted: eligible effects replaced." : "Corrupted: no eligible replacement effects; existing effects unchanged.";
                            break;
                        default: throw new InvalidOperationException("Invalid Vaal outcome.");
                    }
                    result.Corrupted = true;
                    // False only for unenchanted equipment that gained no effect, so the fresh
                    // record is not applied.
                    result.ApplyMagic = original != null || effects.Count > 0;
                    break;
                default:
                    // Tiered essences climb rarity as the Exalted orbs do; slot essences force
                    // rarity 1.
                    if (EssenceRules.Tier(currency) > 0)
                    {
                        int selectedEssenceRarity = ExaltedRarity((int)magic["Rarity"], effects.Count,
                            EssenceRules.Tier(currency) == 1 ? 3 : 5);
                        if (selectedEssenceRarity < 0)
                            throw new InvalidOperationException("No supported rarity has room for the guaranteed effect.");
                        magic["Rarity"] = selectedEssenceRarity;
                        AddEffect(magic, EssenceEffect(currency, guardEffect));
                    }
                    else if (EssenceRules.IsSlot(currency))
                    {
                        magic["Rarity"] = 1;
                        AddEffect(magic, EssenceEffect(currency, guardEffect));
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Blank record for unenchanted equipment: rarity 0, no effects, and -1 meaning no
        /// augmented effect.
        /// </summary>
        private static JObject NewMagic() => new JObject
        {
            ["Version"] = 3, ["Rarity"] = 0, ["Effects"] = new JArray(),
            ["AugmentedEffectIndex"] = -1, ["AugmentedEffectIndices"] = new JArray(),
            ["TemperedEffectIndices"] = new JArray(), ["SocketCount"] = 0,
            ["Sockets"] = new JArray(), ["IsUnidentified"] = false
        };

        /// <summary>
        /// Slot essences always use guardEffect; other essences map through their base currency,
        /// and a non-essence throws.
        /// </summary>
        public static string EssenceEffect(Currency currency, string guardEffect) =>
            EssenceRules.IsSlot(currency) ? guardEffect : EssenceRules.Base(currency) switch
            {
                Currency.Battle => "ModifyPhysicalDamage",
                Currency.Guard => guardEffect,
                Currency.Vitality => "IncreaseHealth",
                Currency.Vigor => "IncreaseStamina",
                Currency.Sorcery => "IncreaseEitr",
                _ => throw new ArgumentException("Not an essence.")
            };

        private void AddEffect(JObject magic, string guaranteed = null) =>
            ((JArray)magic["Effects"]).Add(RollEffect(magic, guaranteed));

        /// <summary>
        /// Uses the same filter as RollEffect, so it is true exactly when an unguaranteed roll can
        /// succeed.
        /// </summary>
        private bool CanAddEffect(JObject magic) => available(magic)
            .Any(e => e.Mutable && e.Weight > 0 && IsFinite(e.Weight));

        private JObject RollEffect(JObject magic, string guaranteed = null)
        {
            var effects = available(magic).Where(e => e.Weight > 0 && IsFinite(e.Weight) && e.Mutable).ToList();
            EffectDefinition selected;
            if (guaranteed != null)
            {
                // A guaranteed effect must pass the filter, otherwise the craft throws.
                selected = effects.FirstOrDefault(e => e.Type == guaranteed)
                    ?? throw new InvalidOperationException("The guaranteed effect is not eligible for this item, or already exists.");
            }
            else
            {
                double total = effects.Sum(e => e.Weight);
                if (total <= 0 || !IsFinite(total)) throw new InvalidOperationException("No eligible effects remain.");
                // Weighted pick: with weights 2, 3 and 5 the total is 10; a sample of 0.45 gives
                // 4.5, minus 2 leaves 2.5, minus 3 goes below zero, so the second effect is
                // chosen. The last effect is the fallback if rounding keeps point from ever going
                // below zero.
                double point = Sample() * total;
                selected = effects[effects.Count - 1];
                foreach (var effect in effects)
                {
                    point -= effect.Weight;
                    if (point < 0) { selected = effect; break; }
                }
            }
            return new JObject { ["Version"] = 1, ["EffectType"] = selected.Type, ["EffectValue"] = RollValue(selected) };
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Returns the largest key in 0..12 whose weight is positive and finite, or 0 if there is
        /// none; for example, {1: 0.5, 3: 0, 13: 1} gives 1.
        /// </summary>
        public static int MaximumEffectCount(IEnumerable<KeyValuePair<int, float>> counts) =>
            counts.Where(e => e.Key >= 0 && e.Key <= 12
                && e.Value > 0 && IsFinite(e.Value))
                .Select(e => e.Key).DefaultIfEmpty(0).Max();

        private double RollValue(EffectDefinition effect)
        {
            // An effect with no range always rolls 1.
            if (effect.Min == null && effect.Max == null) return 1;
            if (effect.Min == null || effect.Max == null
                || !IsFinite(effect.Min.Value) || !IsFinite(effect.Max.Value)
                || !IsFinite(effect.Increment) || effect.Max < effect.Min || effect.Increment < 0)
                throw new InvalidOperationException("Invalid roll range for " + effect.Type + ".");
            // A zero increment fixes the value at Min.
            if (effect.Increment == 0) return effect.Min.Value;
            // The small epsilon keeps floating error from losing the top step. For example, Min 1,
            // Max 2 and increment 0.25 give 4 steps, so Next(5) picks one of 1, 1.25, 1.5, 1.75 or
            // 2.
            double steps = Math.Floor((effect.Max.Value - effect.Min.Value) / effect.Increment + 0.000001);
            // Guards the cast and the +1 against overflowing int.
            if (steps > int.MaxValue - 1) throw new InvalidOperationException("Roll range is too large.");
            return effect.Min.Value + Next((int)steps + 1) * effect.Increment;
        }

        private List<int> MutableIndices(JObject magic)
        {
            var effects = (JArray)magic["Effects"];
            // Indices of effects whose definition at the item's rarity exists and is mutable.
            return Enumerable.Range(0, effects.Count)
                .Where(i => { var d = definition((string)effects[i]["EffectType"], (int)magic["Rarity"]); return d != null && d.Mutable; })
                .ToList();
        }

        private List<Tuple<JObject, EffectDefinition>> DivineTargets(JObject magic)
        {
            var targets = new List<Tuple<JObject, EffectDefinition>>();
            // Tempered effects are locked against Divine and Vaal rerolls.
            var tempered = (magic["TemperedEffectIndices"] as JArray)?.Values<int>().ToList() ?? new List<int>();
            var effects = (JArray)magic["Effects"];
            for (int i = 0; i < effects.Count; i++)
            {
                var effect = (JObject)effects[i];
                var definition = this.definition((string)effect["EffectType"], (int)magic["Rarity"]);
                // Only effects with a real range (Max above Min and a positive increment) can be
                // rerolled.
                if (!tempered.Contains(i) && definition != null && definition.Mutable
                    && definition.Min != null && definition.Max > definition.Min && definition.Increment > 0)
                    targets.Add(Tuple.Create(effect, definition));
            }
            return targets;
        }

        private void RerollValues(JObject magic)
        {
            // Each target is rolled again independently; the effect types stay the same.
            foreach (var t in DivineTargets(magic)) t.Item1["EffectValue"] = RollValue(t.Item2);
        }

        private int ExaltedRarity(int rarity, int effectCount, int ceiling)
        {
            // Returns the lowest rarity from the current one up to the ceiling whose limit exceeds
            // effectCount, or -1 if none does.
            for (int level = rarity; level <= ceiling; level++)
            {
                int limit = maximumEffects(level);
                if (limit < 0 || limit > 12) throw new InvalidOperationException("Invalid Epic Loot effect limit.");
                if (effectCount < limit) return level;
            }
            return -1;
        }

        /// <summary>
        /// True when any effect is recorded as augmented or tempered.
        /// </summary>
        public static bool HasHistory(JObject magic) =>
            (int?)magic["AugmentedEffectIndex"] >= 0 || ((JArray)magic["AugmentedEffectIndices"])?.Count > 0
                || ((JArray)magic["TemperedEffectIndices"])?.Count > 0;

        private static void RemoveEffect(JObject magic, int index)
        {
            ((JArray)magic["Effects"]).RemoveAt(index);
            // Indices after the removed one shift down by one, and the removed index is dropped.
            // For example, removing index 1 turns tempered [0, 1, 3] into [0, 2].
            int augment = (int?)magic["AugmentedEffectIndex"] ?? -1;
            magic["AugmentedEffectIndex"] = augment == index ? -1 : augment > index ? augment - 1 : augment;
            foreach (string key in new[] { "AugmentedEffectIndices", "TemperedEffectIndices" })
                if (magic[key] is JArray values)
                    magic[key] = new JArray(values.Values<int>().Where(i => i != index)
                        .Select(i => i > index ? i - 1 : i));
        }

        private double Sample()
        {
            double value = random();
            if (!IsFinite(value) || value < 0 || value >= 1)
                throw new InvalidOperationException("Random source must return a value in [0, 1).");
            return value;
        }

        private int Next(int count)
        {
            if (count <= 0) throw new InvalidOperationException("Empty random choice.");
            // Because the sample is below 1, the result is always between 0 and count - 1.
            return (int)(Sample() * count);
        }
    }
}
