/*
 * Adds armour-only versions of a fixed set of native magic effects. It registers a requirement
 * predicate with the bridge under one key. It then fetches each named effect's JSON definition,
 * rewrites it with ArmourRules.Adapt against that key, and adds the result as a new effect. Any
 * failed bridge call throws.
 */
using System;
using Newtonsoft.Json.Linq;
using POECrafting.Core;

namespace POECrafting;

internal static class ArmourEffects
{
    internal static void Register(Plugin plugin)
    {
        const string key = "local.valheim.poecrafting.armour-casting-cost";
        // Only the item argument is read. A null primary or secondary attack makes its lifted
        // comparison false, so an item passes only as armour or by having an attack that actually
        // costs eitr.
        Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> predicate =
            (item, _, _, _, _, _) =>
                item != null && (ArmourRules.IsArmour(item.m_shared.m_itemType.ToString()) ||
                                 item.m_shared.m_attack?.m_attackEitr > 0 ||
                                 item.m_shared.m_secondaryAttack?.m_attackEitr > 0);
        // The key has to be registered first, because each adapted effect refers to it; a false
        // return aborts before any effect is added.
        if (!plugin.Bridge.Call<bool>("RegisterMagicEffectRequirement", key, predicate))
            throw new InvalidOperationException("Could not register armour casting requirements.");
        string[] effects = { "IncreaseHealth", "IncreaseStamina", "ModifyStaminaRegen", "ModifyStaminaRegenLowHealth",
            "IncreaseEitr", "ModifyEitrRegen", "ModifyEitrRegenLowHealth", "ModifyAttackEitrUse",
            "ModifyMovementSpeed", "ModifyMovementSpeedLowHealth"};
        // The loop stops at the first empty definition or empty add result, so names after that
        // one are not processed.
        foreach (string name in effects)
        {
            string json = plugin.Bridge.Call<string>("GetMagicItemEffectDefinition", name);
            if (string.IsNullOrEmpty(json)) throw new InvalidOperationException($"Native effect missing: {name}");
            if (string.IsNullOrEmpty(plugin.Bridge.Call<string>(
                    "AddMagicEffect", ArmourRules.Adapt(JObject.Parse(json), key).ToString())))
                throw new InvalidOperationException($"Could not adapt armour effect: {name}");
        }
    }
}
