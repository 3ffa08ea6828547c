/*
 * Builds and registers one craftable item per Currency enum value. Prefab, Name, Description and
 * Requirements supply the pieces of each item's Jotunn ItemConfig. Register then adds each item to
 * ItemManager and, only after that succeeds, sends a matching sacrifice definition to Epic Loot
 * through the plugin's bridge. Matches turns a prefab name back into a currency, using the same
 * "POEC_" naming that Prefab produces.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using POECrafting.Core;

namespace POECrafting
{
    internal static class CurrencyItems
    {
        /// <summary>
        /// The prefab name is "POEC_" followed by the enum name; for example, Currency.Chaos gives
        /// "POEC_Chaos". Other code recognises these items by the same prefix, or by an exact
        /// comparison with this result.
        /// </summary>
        internal static string Prefab(Currency currency) { return "POEC_" + currency; }
        /// <summary>
        /// 5 is the length of "POEC_". IsDefined rejects numeric names outside the enum. Legacy
        /// names match their canonical currency.
        /// </summary>
        internal static bool Matches(string prefab, Currency currency)
        {
            // The prefab must be non-null, because StartsWith is called on it directly. Both the
            // ordinal prefix check and Enum.TryParse without ignoreCase are case-sensitive, so
            // "poec_Chaos" or "POEC_chaos" never match. A parsed value matches whichever currency
            // EssenceRules.Canonical maps it to.
            return prefab.StartsWith("POEC_", StringComparison.Ordinal)
                && Enum.TryParse(prefab.Substring(5), out Currency parsed) && Enum.IsDefined(typeof(Currency), parsed)
                && EssenceRules.Canonical(parsed) == currency;
        }

        /// <summary>
        /// IsSlot is tested before IsEssence. A slot currency therefore gets the "prefix + base +
        /// Essence" form even if it also counts as an essence, and any other essence gets the
        /// "prefix + Essence of + base" form.
        /// </summary>
        internal static string Name(Currency currency)
        {
            // Currencies not named here fall through to "Orb of " plus the enum name, e.g. "Orb of
            // Transmutation".
            return EssenceRules.IsSlot(currency) ? EssenceRules.Prefix(currency) + EssenceRules.Base(currency) + " Essence"
                : EssenceRules.IsEssence(currency) ? EssenceRules.Prefix(currency) + "Essence of " + EssenceRules.Base(currency)
                : currency == Currency.Regal ? "Regal Orb" : currency == Currency.Exalted ? "Exalted Orb"
                : currency == Currency.Chaos ? "Chaos Orb" : currency == Currency.Divine ? "Divine Orb"
                : currency == Currency.Vaal ? "Vaal Orb" : currency == Currency.GemcuttersPrism ? "Gemcutter's Prism"
                : currency == Currency.PerfectExalted ? "Perfect Exalted Orb" : "Orb of " + currency;
        }

        /// <summary>
        /// The legacy check runs first, so a legacy value never reaches the slot branch or the
        /// switch. It reuses Name and SlotDescription of its canonical currency, so their text is
        /// shared rather than duplicated.
        /// </summary>
        internal static string Description(Currency currency)
        {
            // A legacy essence describes the slot effect of its canonical replacement.
            if (EssenceRules.IsLegacy(currency))
                return "Legacy essence: now used as " + Name(EssenceRules.Canonical(currency)) + ". "
                    + SlotDescription(EssenceRules.Canonical(currency));
            // Slot currencies are answered by the generated text, so the switch below only has to
            // cover the remaining values.
            if (EssenceRules.IsSlot(currency)) return SlotDescription(currency);
            switch (currency)
            {
                // These strings become the in-game item description. Register appends the shared
                // right-click hint after them.
                case Currency.Transmutation: return "Ordinary equipment becomes Magic with one random effect.";
                case Currency.Augmentation: return "Add one random effect to Magic equipment. Limit: two effects.";
                case Currency.Regal: return "Upgrade Magic equipment to Rare, keeping its rolls and adding one effect.";
                case Currency.Exalted: return "Add one random eligible effect to Magic through Legendary equipment. Full Rare/Epic gear upgrades to the next tier with room, up to Legendary. Magic stays Magic. Mythic and Ancient require Perfect Exalted. Existing effects and sockets stay.";
                case Currency.PerfectExalted: return "Add one random eligible effect. If this rarity is full, upgrade to the next rarity with room, up to Ancient. Uses Epic Loot's live effect limits. Existing effects and sockets stay.";
                case Currency.Chaos: return "Replace one random eligible effect on enchanted equipment of any rarity. Other effects, rarity and sockets stay. Protected effects are preserved.";
                case Currency.Divine: return "Reroll eligible, untempered numerical effects on enchanted equipment of any rarity. Rolls can improve or worsen. Rarity, sockets and protected effects stay.";
                case Currency.Annulment: return "Remove one random eligible effect on enchanted equipment of any rarity, including augmented gear. Costs only one orb. This can remove an effect you wanted to keep. Protected effects stay.";
                case Currency.Alchemy: return "Create Rare equipment with four random effects. Existing effects are replaced; used augment/temper bases are protected.";
                case Currency.Vaal: return "Permanently corrupt equipment of any rarity: no change, an extra effect, value rerolls, or replacement effects. Ordinary gear gains Magic quality only if an effect is added. It cannot be enchanted again. No destruction outcome in this prototype.";
                case Currency.Battle: return "Upgrade Magic equipment to Rare, adding guaranteed physical damage on eligible weapons.";
                case Currency.Guard: return "Upgrade Magic equipment to Rare, adding guaranteed armour or shield block power.";
                case Currency.Vitality: return "Upgrade Magic equipment to Rare, adding guaranteed maximum health.";
                case Currency.Vigor: return "Upgrade Magic equipment to Rare, adding guaranteed maximum stamina.";
                case Currency.Sorcery: return "Upgrade Magic equipment to Rare, adding guaranteed maximum eitr on eligible equipment.";
                case Currency.GemcuttersPrism: return "Add one Epic Loot shard slot to equipment of any rarity, up to three slots. Existing shards and effects are preserved. Ordinary gear becomes Magic with no random effects. Corrupted gear cannot gain slots.";
                // Any other currency must have a case here. Register calls this for every enum
                // value, so a missing case throws at startup.
                default: throw new ArgumentOutOfRangeException("currency");
            }
        }

        /// <summary>
        /// The effect text is chosen by base. Physical and Body have their own text, and every
        /// other base falls through to the caster text. For example, a tier-1 Body essence reads
        /// "Add the slot's guaranteed effect... up to Legendary. " followed by the Body text and
        /// the closing sentence.
        /// </summary>
        private static string SlotDescription(Currency currency)
        {
            string effect = EssenceRules.Base(currency) == Currency.Physical
                ? "Weapons: critical chance. Shield: lower blocking stamina cost. Helmet/cape: maximum stamina. Chest: stamina recovery. Legs: movement speed. Physical combat weapons only."
                : EssenceRules.Base(currency) == Currency.Body
                ? "Weapons: health on kill. Shield: block power. Helmet/legs: maximum health. Chest: armour. Cape: health recovery. Physical combat weapons only."
                : "Magic staves/legs: lower casting eitr cost. Shield: shorter harmful ailments. Helmet: maximum eitr. Chest/cape: eitr recovery. Drops only in Mistlands, Ashlands and Deep North.";
            // Tier 0 upgrades Magic to Rare. Tier 1 can climb to Legendary, and any higher tier to
            // Ancient.
            return (EssenceRules.Tier(currency) == 0 ? "Upgrade Magic equipment to Rare, adding the slot's guaranteed effect. "
                : "Add the slot's guaranteed effect, preserving rolls. If full, upgrade to the next tier with room, up to "
                + (EssenceRules.Tier(currency) == 1 ? "Legendary" : "Ancient") + ". ")
                + effect + " An existing matching effect or unsuitable equipment prevents spending.";
        }

        /// <summary>
        /// Every enum value is registered as an item. An inactive currency, or recipes false, only
        /// disables the recipe.
        /// </summary>
        internal static void Register(bool recipes)
        {
            // Items are registered in enum declaration order. An exception from any step,
            // including Description's default case, stops the remaining values, and items added by
            // earlier iterations are not removed here. The crafting-station choice compares enum
            // values numerically, so reordering the enum changes which currencies use the
            // workbench.
            foreach (Currency currency in Enum.GetValues(typeof(Currency)))
            {
                // The first two currencies, up to Alchemy, are crafted at the workbench; all others
                // at the forge.
                ItemConfig config = new ItemConfig
                {
                    Name = Name(currency),
                    Description = Description(currency)
                        + "\n\nRight-click in your inventory to open POE Crafting anywhere. Select equipment, then click Enchant. Opening costs nothing. You can also use POE Crafting at an enchanting table, or press F8 nearby.",
                    StackSize = 999,
                    Weight = 0f,
                    Enabled = recipes && EssenceRules.IsActive(currency),
                    Amount = 1,
                    CraftingStation = currency <= Currency.Alchemy ? "piece_workbench" : "forge",
                    MinStationLevel = 1,
                    Requirements = Requirements(currency),
                    Icon = CurrencyIcons.Load(currency)
                };
                // Essences and Gemcutter's Prism are built from the "Crystal" base prefab, and
                // every other currency from "AmberPearl".
                CustomItem item = new CustomItem(Prefab(currency),
                    EssenceRules.IsEssence(currency) || currency == Currency.GemcuttersPrism ? "Crystal" : "AmberPearl", config);
                // The glow component is set on the prefab, so each spawned copy carries it with
                // its Currency already set. CurrencyGlow reads that field in Start to pick the
                // beam quality.
                item.ItemPrefab.AddComponent<CurrencyGlow>().Currency = currency;
                // This item data belongs to the new prefab, so the changes to its shared data
                // below are made before AddItem registers the item.
                ItemDrop.ItemData itemData = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData;
                // A per-currency ammo type, also passed into the sacrifice definition sent to Epic
                // Loot.
                string ammo = "local.valheim.poecrafting." + currency;
                // The ammo string is the same one passed to SacrificeDefinition below, so the item
                // and its sacrifice entry carry an identical key.
                itemData.m_shared.m_ammoType = ammo;
                // AddItem must succeed before the sacrifice is registered; any failure aborts the
                // whole registration loop.
                if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Could not register " + Prefab(currency));
                // The definition is built from the registered item's shared name and the ammo
                // string. It is then serialised without indentation as the single string argument
                // of the bridge's AddSacrifice call.
                JObject sacrifice = CurrencyMaterials.SacrificeDefinition(currency, itemData.m_shared.m_name, ammo);
                // A null or empty reply from the bridge counts as rejection.
                if (string.IsNullOrEmpty(Plugin.Instance.Bridge.Call<string>("AddSacrifice", sacrifice.ToString(Newtonsoft.Json.Formatting.None))))
                    throw new InvalidOperationException("Epic Loot rejected sacrifice registration for " + Prefab(currency));
            }
        }

        /// <summary>
        /// Each RequirementConfig is built with the material name, the amount, 0 extra per upgrade
        /// level and recover set to true. Example: Divine needs 10 dust, 10 essence and 2 Silver.
        /// </summary>
        private static RequirementConfig[] Requirements(Currency currency)
        {
            // Both material names come from CurrencyMaterials for this exact currency, not its
            // base. Different tiers can therefore use different dust and essence even though they
            // share the extra material.
            string dust = CurrencyMaterials.Dust(currency), essence = CurrencyMaterials.Essence(currency);
            // Divine, Vaal, Perfect Exalted and tier-2 essences cost 10 of each; all others cost
            // 3. Example: Chaos needs 3 dust, 3 essence and 2 Obsidian.
            int amount = currency == Currency.Divine || currency == Currency.Vaal
                || currency == Currency.PerfectExalted || EssenceRules.Tier(currency) == 2 ? 10 : 3;
            // Dust and essence are always the first two requirements, at the same amount. The
            // switch can only append a third.
            List<RequirementConfig> requirements = new List<RequirementConfig>{
                new RequirementConfig(dust, amount, 0, true), new RequirementConfig(essence, amount, 0, true) };
            // Keyed on the base, so every tier of an essence shares the same extra material. A
            // base with no case needs only dust and essence.
            switch (EssenceRules.Base(currency)) {
            case Currency.Regal: requirements.Add(new RequirementConfig("Bronze", 1,0,true)); break;
            // Exalted, Alchemy and Perfect Exalted share one Iron requirement. A tier difference
            // between them shows only in the dust and essence amount.
            case Currency.Exalted: case Currency.Alchemy: case Currency.PerfectExalted: requirements.Add(new RequirementConfig("Iron", 1,0,true)); break;
            // Chaos and Annulment both add 2 Obsidian. Example: Annulment needs 3 dust, 3 essence
            // and 2 Obsidian.
            case Currency.Chaos: case Currency.Annulment: requirements.Add(new RequirementConfig("Obsidian", 2,0,true)); break;
            case Currency.Divine: requirements.Add(new RequirementConfig("Silver", 2, 0, true)); break;
            case Currency.Vaal: requirements.Add(new RequirementConfig("BlackMetal", 2, 0, true)); break;
            case Currency.Battle: requirements.Add(new RequirementConfig("Iron", 1, 0, true)); break;
            case Currency.Guard: requirements.Add(new RequirementConfig("Bronze", 1, 0, true)); break;
            case Currency.Vitality: requirements.Add(new RequirementConfig("Bloodbag", 2, 0, true)); break;
            // Vigor and the Physical essences below both need 4 Honey. Changing one does not
            // affect the other, because each has its own case.
            case Currency.Vigor: requirements.Add(new RequirementConfig("Honey", 4, 0, true)); break;
            case Currency.Sorcery: requirements.Add(new RequirementConfig("Eitr", 1, 0, true)); break;
            case Currency.Physical: requirements.Add(new RequirementConfig("Honey", 4, 0, true)); break;
            case Currency.Body: requirements.Add(new RequirementConfig("Bronze", 1, 0, true)); break;
            case Currency.Caster: requirements.Add(new RequirementConfig("Eitr", 1, 0, true)); break;
            // The list is returned as an array because ItemConfig.Requirements takes a
            // RequirementConfig array. It holds two entries for a base with no case and three
            // otherwise.
            case Currency.GemcuttersPrism: requirements.Add(new RequirementConfig("Crystal", 1, 0, true)); break; } return requirements.ToArray(); }
    }
}
