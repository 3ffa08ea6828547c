/*
 * Classifies essence currencies and decides what a slot essence guarantees on a piece of
 * equipment. Base and Tier split a slot essence by its offset from Physical, and every three
 * values make up one tier. Canonical folds the legacy essences onto their tier-0 slot essence.
 * SlotEffect picks an effect type from the item type, the item's skill and whether it spends eitr
 * to attack. EffectLabel turns that type, or its null, into player text, and EffectEligibility
 * adds the crafting pool's own limits.
 */
using System.Collections.Generic;
using System.Linq;

namespace POECrafting.Core
{
    /// <summary>
    /// Essence families. Physical, Body and Caster are the slot essences; their Greater and Perfect
    /// tiers follow in the same order. Battle through Sorcery are legacy essences whose effect the
    /// slot essences took over.
    /// </summary>
    public static class EssenceRules
    {
        /// <summary>
        /// NewEnchantments.Allows reads this same list, so adding an item type here changes both
        /// the essence results and which new effects may roll on that type.
        /// </summary>
        internal static readonly string[] Weapons = { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Crossbow" };

        /// <summary>
        /// Covers every type SlotEffect can return; EffectLabel shows the raw type for anything
        /// missing here.
        /// </summary>
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["POEC_CriticalChance"] = "critical hit chance", ["ModifyBlockStaminaUse"] = "lower blocking stamina cost",
            ["IncreaseStamina"] = "maximum stamina", ["ModifyStaminaRegen"] = "stamina recovery",
            ["ModifyMovementSpeed"] = "movement speed", ["POEC_HealthOnKill"] = "health on kill",
            ["ModifyBlockPower"] = "block power", ["IncreaseHealth"] = "maximum health", ["ModifyArmor"] = "armour",
            ["ModifyHealthRegen"] = "health recovery", ["ModifyAttackEitrUse"] = "lower casting eitr cost",
            ["POEC_ReducedAilmentDuration"] = "shorter harmful ailments", ["IncreaseEitr"] = "maximum eitr",
            ["ModifyEitrRegen"] = "eitr recovery"
        };

        /// <summary>
        /// Values below Physical come back unchanged; above it, the offset modulo 3 picks the slot
        /// family. Example: a value 4 above Physical gives Physical + 1, Tier 4 / 3 = 1 and Prefix
        /// "Greater ".
        /// </summary>
        public static Currency Base(Currency c) => c >= Currency.Physical ? Currency.Physical + ((c - Currency.Physical) % 3) : c;
        public static int Tier(Currency c) => c >= Currency.Physical ? (c - Currency.Physical) / 3 : 0;
        public static string Prefix(Currency c) => new[] { "", "Greater ", "Perfect " }[Tier(c)];
        public static bool IsSlot(Currency c) => Base(c) >= Currency.Physical;
        public static bool IsEssence(Currency c) => c >= Currency.Battle;
        public static bool IsLegacy(Currency c) => c >= Currency.Battle && c <= Currency.Sorcery;
        /// <summary>
        /// This is true for every value outside Battle..Sorcery, so currencies that are not
        /// essences at all also count as active.
        /// </summary>
        public static bool IsActive(Currency c) => !IsLegacy(c);

        /// <summary>
        /// Only legacy values are remapped, for example Vigor gives Physical; tiered slot essences
        /// and all other values pass through unchanged.
        /// </summary>
        public static Currency Canonical(Currency c) => c switch
        {
            Currency.Battle or Currency.Vigor => Currency.Physical,
            Currency.Guard or Currency.Vitality => Currency.Body,
            Currency.Sorcery => Currency.Caster,
            _ => c
        };

        /// <summary>Heightmap.Biome names where Caster essences drop.</summary>
        public static bool CasterBiome(string biome) => biome == "Mistlands" || biome == "AshLands" || biome == "DeepNorth";

        /// <summary>
        /// The guaranteed effect of a slot essence on this equipment, or null where it does not
        /// suit it.
        /// </summary>
        public static string SlotEffect(Currency c, string itemType, string skillType, bool eitrAttack)
        {
            bool weapon = Weapons.Contains(itemType);
            switch (Base(c))
            {
                // The guard leaves weapons with the ElementalMagic or BloodMagic skill out of this
                // case. Since Base gave Physical, no other case matches, so they fall through to
                // the default null. Armour always enters this case.
                case Currency.Physical when !weapon || (skillType != "ElementalMagic" && skillType != "BloodMagic"):
                    return weapon ? "POEC_CriticalChance" : itemType switch
                    {
                        "Shield" => "ModifyBlockStaminaUse", "Helmet" or "Shoulder" => "IncreaseStamina",
                        "Chest" => "ModifyStaminaRegen", "Legs" => "ModifyMovementSpeed", _ => null
                    };
                // This has the same magic-skill guard as Physical, so a Body essence on such a
                // weapon also yields null.
                case Currency.Body when !weapon || (skillType != "ElementalMagic" && skillType != "BloodMagic"):
                    return weapon ? "POEC_HealthOnKill" : itemType switch
                    {
                        "Shield" => "ModifyBlockPower", "Helmet" or "Legs" => "IncreaseHealth",
                        "Chest" => "ModifyArmor", "Shoulder" => "ModifyHealthRegen", _ => null
                    };
                case Currency.Caster:
                    // A weapon gets the eitr cost effect only when eitrAttack is set, whatever its
                    // skill. Example: Caster on Chest gives ModifyEitrRegen, and on an item type
                    // the switch does not list it gives null.
                    return weapon ? (eitrAttack ? "ModifyAttackEitrUse" : null) : itemType switch
                    {
                        "Legs" => "ModifyAttackEitrUse", "Shield" => "POEC_ReducedAilmentDuration",
                        "Helmet" => "IncreaseEitr", "Chest" or "Shoulder" => "ModifyEitrRegen", _ => null
                    };
                default: return null;
            }
        }

        /// <summary>
        /// A null type, which SlotEffect returns for unsuitable equipment, becomes the refusal
        /// message; unknown types are shown by their raw name.
        /// </summary>
        public static string EffectLabel(string type) => type == null ? "This essence does not suit this equipment."
            : Labels.TryGetValue(type, out string label) ? label : type;
    }

    /// <summary>
    /// Local rules on top of Epic Loot's for the crafting pool.
    /// </summary>
    public static class EffectEligibility
    {
        /// <summary>
        /// Parry and Chop are found by case-sensitive substring, so any type containing them needs
        /// the matching capability. Both movement speed effects go only on Legs. Items using
        /// ElementalMagic or BloodMagic refuse the four physical damage effects, and every other
        /// type passes.
        /// </summary>
        public static bool Allows(string type, string itemType, string skillType, bool canParry, bool chops)
        {
            if (type.Contains("Parry") && !canParry) return false;
            if (type.Contains("Chop") && !chops) return false;
            if (type == "ModifyMovementSpeed" || type == "ModifyMovementSpeedLowHealth") return itemType == "Legs";
            bool magicSkill = skillType == "ElementalMagic" || skillType == "BloodMagic";
            return !(magicSkill && (type == "ModifyPhysicalDamage" || type == "AddBluntDamage"
                || type == "AddSlashingDamage" || type == "AddPiercingDamage"));
        }
    }
}
