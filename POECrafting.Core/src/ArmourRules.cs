/*
 * Sorts armour pieces into archetypes by matching the base prefab against comma-separated prefix
 * lists, then weights enchantment effects by whether they support that archetype. Adapt returns a
 * per-item copy of a shared JSON effect definition, with each branch chosen by effect type. A
 * version check gates corruption, and CraftFeedback compares item snapshots from before and after
 * a craft to build readable change lines. The last two classes hold the editable effect table
 * entry and one roll's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace POECrafting.Core
{
    public enum ArmourArchetype { Balanced, Agile, Defensive, Magical }

    /// <summary>
    /// Armour is sorted into mutually exclusive archetypes by its base prefab.
    /// Movement speed belongs only to legs, and agility / defence / magic
    /// choose one archetype for the support effects it favours.
    /// </summary>
    public static class ArmourRules
    {
        /// <summary>
        /// Entries are prefixes, not exact names, so one entry also covers every prefab that starts
        /// with it, ignoring case.
        /// </summary>
        public const string AgileFamilies =
            "ArmorRags,ArmorLeather,ArmorTrollLeather,ArmorRoot,ArmorFenring,ArmorAshlandsMedium,ArmorDeepNorthMedium,"
            + "HelmetLeather,HelmetTrollLeather,HelmetRoot,HelmetFenring,HelmetAshlandsMedium,HelmetDeepNorthMedium";

        public const string DefensiveFamilies =
            "ArmorBronze,ArmorIron,ArmorWolf,ArmorPadded,ArmorCarapace,ArmorFlametal,ArmorDeepNorthHeavy,"
            + "HelmetBronze,HelmetIron,HelmetDrake,HelmetPadded,HelmetCarapace,HelmetFlametal,HelmetDeepNorthHeavy";

        public const string MagicalFamilies = "ArmorMage,ArmorDeepNorthMage,HelmetMage,HelmetDeepNorthMage";

        /// <summary>
        /// Classifies from the base prefab name; items that are not armour
        /// are always Balanced.
        /// </summary>
        public static ArmourArchetype Classify(string prefab, string type, string agile, string defensive, string magical)
        {
            // Non-armour types return before any list is read, so prefab is never inspected for
            // them.
            if (!IsArmour(type))
                return ArmourArchetype.Balanced;

            // Each entry is trimmed and empty entries are skipped. For example, the prefab
            // "ArmorMageChest" with the list "ArmorMage, HelmetMage" matches on its first entry.
            bool Listed(string list) => list.Split(',').Select(p => p.Trim())
                .Any(p => p.Length > 0 && prefab.StartsWith(p, StringComparison.OrdinalIgnoreCase));

            // Lists are tried in the order magical, defensive, agile, so a prefab matching more
            // than one list takes the earliest. A prefab that matches none is Balanced.
            if (Listed(magical)) return ArmourArchetype.Magical;
            if (Listed(defensive)) return ArmourArchetype.Defensive;
            if (Listed(agile)) return ArmourArchetype.Agile;
            return ArmourArchetype.Balanced;
        }

        /// <summary>
        /// Matching is exact and case-sensitive on these four slot names.
        /// </summary>
        public static bool IsArmour(string type)
            => new[] { "Helmet", "Chest", "Legs", "Shoulder" }.Contains(type);

        /// <summary>
        /// Weight of an effect on a piece of the given archetype. Support
        /// effects that match the archetype (stamina for agile, eitr for
        /// magical, armour and resistances for defensive) get the bounded
        /// multiplier, never below 1; every other effect weighs 1.
        /// </summary>
        public static double Weight(string effect, ArmourArchetype archetype, float multiplier)
        {
            // && binds tighter than ||, so each effect set counts only for its own archetype, and
            // Balanced never carries support. Defensive also accepts any name of the form
            // "Add…ResistancePercentage", for example "AddFireResistancePercentage".
            bool carriesSupport =
                archetype == ArmourArchetype.Agile
                    && new[] { "IncreaseStamina", "ModifyStaminaRegen", "ModifyStaminaRegenLowHealth",
                        "ModifySprintStaminaUse", "ModifyDodgeStaminaUse", "ModifyJumpStaminaUse" }.Contains(effect)
                || archetype == ArmourArchetype.Magical
                    && new[] { "IncreaseEitr", "ModifyEitrRegen", "ModifyEitrRegenLowHealth",
                        "ModifyAttackEitrUse" }.Contains(effect)
                || archetype == ArmourArchetype.Defensive
                    && (effect == "ModifyArmor" || effect == "ModifyArmorLowHealth"
                        || (effect.StartsWith("Add", StringComparison.Ordinal)
                            && effect.EndsWith("ResistancePercentage", StringComparison.Ordinal))
                        || new[] { "AvoidDamageTaken", "AvoidDamageTakenLowHealth",
                            "ReflectDamage", "POEC_ReducedAilmentDuration" }.Contains(effect));
            // Math.Max keeps a matching effect's weight at 1 or more even when the bounded
            // multiplier is smaller. Effects that do not match weigh exactly 1.
            return carriesSupport ? Math.Max(1f, NewEnchantments.Bounded(multiplier, 5f)) : 1f;
        }

        /// <summary>Per-item adaptation of a shared table. See the movement block.</summary>
        public static JObject Adapt(JObject original, string castingRequirement)
        {
            // Every edit below works on this deep clone, so the shared original can be adapted
            // again for other items without building up changes.
            JObject definition = (JObject)original.DeepClone();
            var type = (string)definition["Type"];
            var requirements = definition["Requirements"] as JObject;
            // A missing Requirements value, or one that is not an object, is replaced with an
            // empty object so the branches below can write into it.
            if (requirements == null)
            {
                requirements = new JObject();
                definition["Requirements"] = requirements;
            }

            if (type == "ModifyMovementSpeed" || type == "ModifyMovementSpeedLowHealth")
            {
                // Any earlier allowed types are overwritten, leaving Legs as the only one.
                requirements["AllowedItemTypes"] = new JArray("Legs");
                // An existing exclusion list is kept, and each speed effect is added only if it is
                // absent, so repeated entries are not created.
                var exclusive = requirements["ExclusiveEffectTypes"] as JArray ?? new JArray();
                foreach (var effect in new[] { "ModifyMovementSpeed", "ModifyMovementSpeedLowHealth" })
                    if (!exclusive.Values<string>().Contains(effect))
                        exclusive.Add(effect);
                requirements["ExclusiveEffectTypes"] = exclusive;

                // Movement speed is legs-only and the two speed effects
                // exclude each other; each rarity tier gets a fixed integer
                // range with increment 1.
                var minimums = type == "ModifyMovementSpeed"
                    ? new[] { 3, 5, 8, 12, 18, 24 } : new[] { 5, 8, 12, 18, 24, 28 };
                // Both arrays are indexed by quality 0–5. At quality 2, ModifyMovementSpeed gets
                // 8–12 and ModifyMovementSpeedLowHealth gets 12–18.
                var maximums = type == "ModifyMovementSpeed"
                    ? new[] { 5, 8, 12, 18, 24, 30 } : new[] { 8, 12, 18, 24, 28, 30 };
                var values = new JObject();
                for (var quality = 0; quality < 6; quality++)
                {
                    // Keys come from CurrencyDropRules.QualityName, and the finished object
                    // replaces any ValuesPerRarity the definition already had.
                    values[CurrencyDropRules.QualityName(quality)] = new JObject
                    {
                        ["MinValue"] = minimums[quality],
                        ["MaxValue"] = maximums[quality],
                        ["Increment"] = 1
                    };
                }
                definition["ValuesPerRarity"] = values;
            }
            else if (type == "ModifyAttackEitrUse")
            {
                // The eitr-on-attack requirement is replaced by the given
                // casting requirement.
                requirements.Remove("ItemUsesEitrOnAttack");
                // The casting requirement is appended with no check for duplicates, so it goes
                // once onto each fresh clone.
                var external = requirements["ExternalRequirements"] as JArray ?? new JArray();
                external.Add(castingRequirement);
                requirements["ExternalRequirements"] = external;
            }
            else
            {
                // The allowed list is widened only when it already exists and is non-empty. A
                // missing or empty list stays as it is, and missing armour slots are appended.
                var allowed = requirements["AllowedItemTypes"] as JArray;
                if (allowed != null && allowed.Count > 0)
                {
                    foreach (var part in new[] { "Helmet", "Chest", "Legs", "Shoulder" })
                        if (!allowed.Values<string>().Contains(part))
                            allowed.Add(part);
                }
            }
            return definition;
        }
    }

    /// <summary>
    /// Small gameplay rules shared by the GUI and the command-line regression
    /// runner so the checks do not drift apart.
    /// </summary>
    public static class CompatibilityRules
    {
        public const string EpicLootTargetVersion = "0.15.6";

        /// <summary>
        /// Only these two exact version strings enable corruption, so any other spelling or version
        /// returns false.
        /// </summary>
        public static bool SupportsCorruption(string version)
            => version == "0.14.13" || version == EpicLootTargetVersion;
    }

    /// <summary>
    /// Player-facing explanation for a completed craft, comparing the item
    /// snapshots before and after the craft.
    /// </summary>
    public static class CraftFeedback
    {
        public static string Describe(JObject before, JObject after, Func<JObject, JObject, string> format,
            bool corrupted)
        {
            var changes = new List<string>();
            // A missing snapshot or a missing Rarity becomes -1, which Quality shows as
            // "Ordinary". Socket counts default to 0.
            int beforeRarity = (int?)before?["Rarity"] ?? -1;
            int afterRarity = (int?)after?["Rarity"] ?? -1;
            if (beforeRarity != afterRarity)
                changes.Add("Rarity: " + Quality(beforeRarity) + " → " + Quality(afterRarity));

            int beforeShards = (int?)before?["SocketCount"] ?? 0;
            int afterShards = (int?)after?["SocketCount"] ?? 0;
            if (beforeShards != afterShards)
                changes.Add("Shard slots: " + beforeShards + " → " + afterShards);

            // The working copy of old effects is used up as it is matched, so duplicate effects
            // pair one-for-one.
            var oldEffects = (before?["Effects"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            var added = new List<JObject>();
            foreach (var effect in (after?["Effects"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                // An effect with the same type and an equal value counts as unchanged and is
                // removed from both sides without producing a line.
                var same = oldEffects.FirstOrDefault(e => (string)e["EffectType"] == (string)effect["EffectType"]
                    && SameValue(e["EffectValue"], effect["EffectValue"]));
                if (same != null) oldEffects.Remove(same);
                else added.Add(effect);
            }

            // A leftover new effect that finds an unmatched old one of the same type becomes a
            // reroll. For example, ModifyArmor 5 before and 8 after gives "Rerolled: … → …".
            // Otherwise it is reported as added.
            foreach (var effect in added)
            {
                var old = oldEffects.FirstOrDefault(e => (string)e["EffectType"] == (string)effect["EffectType"]);
                if (old == null)
                    changes.Add("Added: " + format(effect, after));
                else
                {
                    changes.Add("Rerolled: " + format(old, before) + " → " + format(effect, after));
                    oldEffects.Remove(old);
                }
            }
            // Old effects still unmatched at this point have no counterpart and are reported as
            // removed.
            foreach (var old in oldEffects)
                changes.Add("Removed: " + format(old, before));

            // The corruption notice is appended after this check, so a corrupting craft with
            // nothing else changed yields both lines.
            if (changes.Count == 0)
                changes.Add("No effects changed.");
            if (corrupted)
                changes.Add("Permanently corrupted. Further currency crafting is locked.");
            return string.Join("\n", changes);
        }

        static string Quality(int rarity) => rarity >= 0 ? CurrencyDropRules.QualityName(rarity) : "Ordinary";

        /// <summary>
        /// Numbers of either token type are compared as doubles, so integer 5 equals float 5.0.
        /// Anything else, including a null on either side, goes through DeepEquals.
        /// </summary>
        static bool SameValue(JToken left, JToken right)
        {
            if (left != null && right != null
                && (left.Type == JTokenType.Float || left.Type == JTokenType.Integer)
                && (right.Type == JTokenType.Float || right.Type == JTokenType.Integer))
                return (double)left == (double)right;
            return JToken.DeepEquals(left, right);
        }
    }

    /// <summary>
    /// The editable shared table.
    /// </summary>
    public sealed class EffectDefinition
    {
        public string Type = "";
        public double? Min, Max;
        public double Increment;
        /// <summary>
        /// Entries default to weight 1 and mutable, and Min and Max start unset.
        /// </summary>
        public double Weight = 1;
        public bool Mutable = true;
    }

    /// <summary>One roll.</summary>
    public sealed class CraftResult
    {
        /// <summary>
        /// A new result starts with empty magic that is still marked to be applied, not corrupted,
        /// and with an empty outcome.
        /// </summary>
        public JObject Magic = new JObject();
        public bool ApplyMagic = true;
        public bool Corrupted;
        public string Outcome = "";
    }
}
