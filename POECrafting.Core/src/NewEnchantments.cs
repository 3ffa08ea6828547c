/*
 * Describes the mod's new Epic Loot effects as JSON definitions and holds the pure rules the
 * runtime applies to them. Definitions turns the table into one definition per effect, gated by
 * the caller's external requirement key, with a value range for each rarity from 0 to 5. Epic
 * Loot's LifeAfterKill definition is patched so that it and POEC_HealthOnKill exclude each other
 * from both sides. The remaining helpers are stateless: they decide where an effect may roll and
 * turn its value into damage, critical and ailment numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace POECrafting.Core
{
    /// <summary>
    /// The effects this mod adds to Epic Loot, and the rules that EnchantRuntime applies for them.
    /// </summary>
    public static class NewEnchantments
    {
        /// <summary>
        /// Each of these three lists the other two as exclusive, so an item can carry at most one
        /// conversion.
        /// </summary>
        private static readonly string[] Conversions = { "POEC_PhysicalAsFire", "POEC_PhysicalAsFrost", "POEC_PhysicalAsLightning" };

        // Type, display text and the value step per rarity: quality q rolls step·(q+1) to
        // step·(q+2), which stays within the bound EnchantRuntime applies to that effect.
        private static readonly (string Type, string Text, int Step)[] Table =
        {
            ("POEC_PhysicalAsFire", "Gain {0}% of physical damage as fire", 5),
            ("POEC_PhysicalAsFrost", "Gain {0}% of physical damage as frost", 5),
            ("POEC_PhysicalAsLightning", "Gain {0}% of physical damage as lightning", 5),
            ("POEC_BurningPotency", "+{0}% burning damage", 5),
            ("POEC_PoisonPotency", "+{0}% poison damage", 5),
            ("POEC_CriticalChance", "{0}% critical hit chance", 3),
            ("POEC_CriticalDamage", "+{0}% critical hit damage", 10),
            ("POEC_HealthOnKill", "+{0} health on kill", 2),
            ("POEC_StaminaOnKill", "+{0} stamina on kill", 2),
            ("POEC_EitrOnKill", "+{0} eitr on kill", 2),
            ("POEC_ProjectileArea", "+{0}% projectile area", 3),
            ("POEC_ReducedAilmentDuration", "{0}% shorter burning, poison and frost", 5)
        };

        public static readonly string[] Types = Table.Select(t => t.Type).ToArray();

        /// <summary>
        /// Select is deferred, so each enumeration builds fresh JObjects and callers may change one
        /// without touching another. Example for POEC_CriticalChance with step 3: quality 0 rolls 3
        /// to 6, quality 2 rolls 9 to 12, and quality 5 rolls 18 to 21.
        /// </summary>
        public static IEnumerable<JObject> Definitions(string requirement) => Table.Select(t =>
        {
            var requirements = new JObject { ["ExternalRequirements"] = new JArray(requirement) };
            // Health on kill excludes Epic Loot's LifeAfterKill here, and ExcludeDuplicateRecovery
            // adds the reverse link on that definition.
            if (Conversions.Contains(t.Type))
                requirements["ExclusiveEffectTypes"] = new JArray(Conversions.Where(c => c != t.Type));
            else if (t.Type == "POEC_HealthOnKill")
                requirements["ExclusiveEffectTypes"] = new JArray("LifeAfterKill");
            var values = new JObject();
            for (int quality = 0; quality < 6; quality++)
                values[CurrencyDropRules.QualityName(quality)] = new JObject
                {
                    ["MinValue"] = t.Step * (quality + 1), ["MaxValue"] = t.Step * (quality + 2), ["Increment"] = 1
                };
            return new JObject
            {
                ["Type"] = t.Type, ["DisplayText"] = t.Text, ["Requirements"] = requirements,
                ["ValuesPerRarity"] = values, ["SelectionWeight"] = 1
            };
        });

        /// <summary>Epic Loot's LifeAfterKill, made exclusive with this mod's health on kill.</summary>
        public static JObject ExcludeDuplicateRecovery(JObject native)
        {
            // This works on a deep copy, so the definition passed in stays unchanged. A
            // Requirements that is missing or not an object, and an exclusive list that is missing
            // or not an array, are created fresh.
            var definition = (JObject)native.DeepClone();
            var requirements = definition["Requirements"] as JObject ?? new JObject();
            var exclusive = requirements["ExclusiveEffectTypes"] as JArray ?? new JArray();
            // The add is skipped when the entry is already present, so applying this twice still
            // leaves a single entry.
            if (!exclusive.Values<string>().Contains("POEC_HealthOnKill")) exclusive.Add("POEC_HealthOnKill");
            requirements["ExclusiveEffectTypes"] = exclusive;
            definition["Requirements"] = requirements;
            return definition;
        }

        /// <summary>
        /// The flags describe the item as the caller has judged it. Conversions and critical
        /// effects need a physical weapon outside ElementalMagic and BloodMagic. Types not in this
        /// mod's table return true, leaving them to other rules.
        /// </summary>
        public static bool Allows(string type, string itemType, string skillType, bool physical, bool fire, bool poison, bool area)
        {
            bool weapon = EssenceRules.Weapons.Contains(itemType);
            switch (type)
            {
                case "POEC_PhysicalAsFire": case "POEC_PhysicalAsFrost": case "POEC_PhysicalAsLightning":
                case "POEC_CriticalChance": case "POEC_CriticalDamage":
                    return weapon && physical && skillType != "ElementalMagic" && skillType != "BloodMagic";
                case "POEC_BurningPotency": return weapon && fire;
                case "POEC_PoisonPotency": return weapon && poison;
                case "POEC_HealthOnKill": case "POEC_StaminaOnKill": case "POEC_EitrOnKill": return weapon;
                case "POEC_ProjectileArea": return weapon && area;
                case "POEC_ReducedAilmentDuration": return itemType == "Shield" || ArmourRules.IsArmour(itemType);
                default: return true;
            }
        }

        /// <summary>
        /// Non-finite values become 0, and others are clamped to 0..max: with max 100, 120 gives
        /// 100 and -5 gives 0.
        /// </summary>
        public static float Bounded(float value, float max) =>
            float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Min(max, Math.Max(0f, value));

        /// <summary>
        /// Example: 40 physical damage at 25 percent adds 10.
        /// </summary>
        public static float ExtraDamage(float physical, float percent) => physical * percent / 100f;

        /// <summary>A critical hit lands when sample·100 falls below the chance.</summary>
        public static float CriticalMultiplier(float chance, float damage, float sample) =>
            sample * 100f < chance ? 1.5f + damage / 100f : 1f;

        /// <summary>A shorter ailment runs its clock faster.</summary>
        public static float AilmentClock(float dt, float percent) => dt / (1f - percent / 100f);
    }
}
