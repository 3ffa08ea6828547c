/*
 * Hooks Valheim gameplay methods through Harmony so that this mod's enchantments on Epic Loot
 * magic items change the local player's hits, kills, projectiles and elemental ailments. Register
 * must run first: it checks every hook target, registers the eligibility callback, installs four
 * patches and then adds the enchantment definitions. Each patch reads the current weapon's effect
 * values through Values, and any exception inside a patch is logged once by Warn and never
 * rethrown. Weak tables mark hits and projectiles that were already adjusted and cache each
 * player's ailment protection without keeping those objects alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using POECrafting.Core;
using UnityEngine;

namespace POECrafting;

internal static class EnchantRuntime
{
    /// <summary>
    /// An empty marker: a key's presence in a table below is the only information stored.
    /// </summary>
    private sealed class Stamp { }
    // One hit may call this twice; preserve the first accurate baseline.
    private static readonly ConditionalWeakTable<HitData, Stamp> Modified = new ConditionalWeakTable<HitData, Stamp>();
    // One projectile is Setup-called on the server and every client.
    private static readonly ConditionalWeakTable<Projectile, Stamp> Expanded = new ConditionalWeakTable<Projectile, Stamp>();
    // Querying item-specific magic values on every 60 Hz ailment
    // tick would create unnecessary GC pressure.
    private sealed class ProtectionCache
    {
        /// <summary>
        /// Next is the unscaled time after which Value must be queried again; Value holds the
        /// bounded reduced-ailment-duration total passed to AilmentClock.
        /// </summary>
        internal float Next, Value;
    }
    private static readonly ConditionalWeakTable<Player, ProtectionCache> Protection =
        new ConditionalWeakTable<Player, ProtectionCache>();
    /// <summary>
    /// The same key is passed to RegisterMagicEffectRequirement and to NewEnchantments.Definitions
    /// in Register.
    /// </summary>
    private const string Requirement =
        "local.valheim.poecrafting.new-enchantments";
    /// <summary>
    /// Static and never reset, so Warn logs at most one error for the life of the process.
    /// </summary>
    private static bool warned;

    /// <summary>
    /// Every reflection lookup is checked before anything is patched, so a mismatch throws with no
    /// hook installed. The requirement callback is registered before the definitions are added.
    /// </summary>
    internal static void Register(Plugin plugin, Harmony harmony)
    {
        var attack = AccessTools.Method(typeof(SEMan), "ModifyAttack",
            new[] { typeof(Skills.SkillType), typeof(HitData).MakeByRefType() });
        var status = AccessTools.Method(typeof(StatusEffect), "UpdateStatusEffect",
            new[] { typeof(float) });
        var kill = AccessTools.Method(typeof(Game), "RPC_RegisterKill",
            new[] { typeof(long), typeof(string), typeof(int), typeof(int),
                typeof(int), typeof(bool) });
        var projectile = AccessTools.Method(typeof(Projectile), "Setup",
            new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData),
                typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData) });
        // The two m_character fields are required because AttackPostfix and StatusPrefix receive
        // them through Harmony's triple-underscore field injection.
        if (attack == null || status == null || kill == null || projectile == null
            || AccessTools.Field(typeof(SEMan), "m_character") == null
            || AccessTools.Field(typeof(StatusEffect), "m_character") == null)
            throw new MissingMethodException("Valheim enchantment hooks do not match.");

        // Adapts Eligible to the delegate shape Epic Loot calls; the three trailing bool arguments
        // are ignored.
        Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> requirement =
            (item, magic, type, _, _, _) => Eligible(item, magic, type);
        if (!plugin.Bridge.Call<bool>("RegisterMagicEffectRequirement", Requirement, requirement))
            throw new InvalidOperationException("Could not register new enchantment requirements.");

        // Priority.Last runs this postfix after other postfixes on ModifyAttack, so it sees damage
        // they have already changed.
        harmony.Patch(attack, postfix: new HarmonyMethod(typeof(EnchantRuntime),
            nameof(AttackPostfix)) { priority = Priority.Last });
        harmony.Patch(status, prefix: new HarmonyMethod(typeof(EnchantRuntime),
            nameof(StatusPrefix)));
        harmony.Patch(kill, postfix: new HarmonyMethod(typeof(EnchantRuntime),
            nameof(KillPostfix)));
        harmony.Patch(projectile, postfix: new HarmonyMethod(typeof(EnchantRuntime),
            nameof(ProjectilePostfix)) { priority = Priority.Last });
        // A null or empty result from AddMagicEffect counts as a rejection and aborts
        // registration, naming the definition's Type.
        foreach (var definition in NewEnchantments.Definitions(Requirement))
            if (string.IsNullOrEmpty(plugin.Bridge.Call<string>("AddMagicEffect",
                definition.ToString())))
                throw new InvalidOperationException("Could not register " +
                    definition["Type"]?.ToString());
    }

    /// <summary>
    /// If Epic Loot has a LifeAfterKill definition, it is rewritten by ExcludeDuplicateRecovery and
    /// added again; with no definition nothing changes.
    /// </summary>
    internal static void AdaptNativeRecovery(Plugin plugin)
    {
        var native = plugin.Bridge.Call<string>("GetMagicItemEffectDefinition", "LifeAfterKill");
        if (string.IsNullOrEmpty(native)) return;
        var exclusion = NewEnchantments.ExcludeDuplicateRecovery(JObject.Parse(native));
        if (string.IsNullOrEmpty(plugin.Bridge.Call<string>("AddMagicEffect", exclusion.ToString())))
            throw new InvalidOperationException("Could not register native health-on-kill exclusion.");
    }

    /// <summary>
    /// Decides whether an enchantment type may roll on an item from its base damage plus the
    /// effects already on it. Example: a weapon with zero base fire damage but an AddFireDamage
    /// effect counts as fire. A null magic object means only base stats count.
    /// </summary>
    private static bool Eligible(ItemDrop.ItemData item, object magic, string type)
    {
        if (item == null) return false;
        var data = magic == null ? null : JObject.FromObject(magic);
        bool Has(string effect) => data?["Effects"] is JArray values
            && values.OfType<JObject>().Any(v => (string)v["EffectType"] == effect);
        var d = item.m_shared.m_damages;
        var physical = d.m_blunt + d.m_slash + d.m_pierce > 0f
            || Has("AddBluntDamage") || Has("AddSlashingDamage") || Has("AddPiercingDamage");
        // POEC_PhysicalAsFire counts as fire because AttackPostfix adds converted physical damage
        // to the fire channel.
        var fire = d.m_fire > 0f || Has("AddFireDamage") || Has("POEC_PhysicalAsFire");
        var poison = d.m_poison > 0f || Has("AddPoisonDamage");
        // True only when the attack fires a projectile prefab whose Projectile component has a
        // positive m_aoe.
        bool HasArea(Attack attack) =>
            attack != null && attack.m_attackProjectile
            && attack.m_attackProjectile.GetComponent<Projectile>() is { } p && p.m_aoe > 0f;
        var area = HasArea(item.m_shared.m_attack) || HasArea(item.m_shared.m_secondaryAttack);
        return NewEnchantments.Allows(type, item.m_shared.m_itemType.ToString(),
            item.m_shared.m_skillType.ToString(), physical, fire, poison, area);
    }

    /// <summary>
    /// Returns values only for this mod's effect types. The map is empty for a non-magic or
    /// unidentified item. A missing EffectValue counts as 0, each value goes through Bounded with
    /// limit 100, and a repeated type keeps its last value.
    /// </summary>
    private static Dictionary<string, float> Values(ItemDrop.ItemData weapon)
    {
        Dictionary<string, float> values = new Dictionary<string, float>();
        var magic = Plugin.Instance.Bridge.Read(weapon);
        if (magic == null || (bool?)magic["IsUnidentified"] == true) return values;
        foreach (var v in (magic["Effects"] as JArray ?? new JArray()).OfType<JObject>())
            if ((string)v["EffectType"] is { } t && NewEnchantments.Types.Contains(t))
                values[t] = NewEnchantments.Bounded((float?)v["EffectValue"] ?? 0f, 100f);
        return values;
    }

    /// <summary>
    /// Acts only on the local player's hits whose attack skill matches the equipped weapon's skill.
    /// The Modified check stops a second call on the same HitData from applying bonuses twice.
    /// </summary>
    private static void AttackPostfix(Character ___m_character,
        Skills.SkillType skill, ref HitData hitData)
    {
        if (___m_character != Player.m_localPlayer || ___m_character is not Player player
            || hitData == null) return;
        var weapon = player.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_skillType != skill
            || Modified.TryGetValue(hitData, out _)) return;
        try
        {
            var values = Values(weapon);
            if (values.Count == 0) return;
            var damage = hitData.m_damage;
            // The physical total is taken before any conversion, and Allowed judges the hit's
            // actual damage rather than the item's base stats, with area always false.
            var physical = damage.m_blunt + damage.m_slash + damage.m_pierce;
            bool Allowed(string type) => NewEnchantments.Allows(type,
                weapon.m_shared.m_itemType.ToString(), skill.ToString(), physical > 0f,
                damage.m_fire > 0f, damage.m_poison > 0f, false);
            float Value(string type) => Allowed(type) && values.TryGetValue(type, out var v)
                ? v : 0f;
            // The hit is marked before it is changed, so an exception later in this block still
            // leaves it marked and it is not retried.
            Modified.Add(hitData, new Stamp());
            // All three conversions use the same pre-conversion physical total; physical damage
            // itself is not reduced here.
            damage.m_fire += NewEnchantments.ExtraDamage(physical, Value("POEC_PhysicalAsFire"));
            damage.m_frost += NewEnchantments.ExtraDamage(physical, Value("POEC_PhysicalAsFrost"));
            damage.m_lightning += NewEnchantments.ExtraDamage(physical,
                Value("POEC_PhysicalAsLightning"));
            // Potency comes after conversion, so it also scales fire gained from
            // POEC_PhysicalAsFire. After Bounded with limit 50, a value of 30 multiplies fire by 1
            // + 30/100 = 1.3.
            damage.m_fire *= 1f + NewEnchantments.Bounded(Value("POEC_BurningPotency"), 50f) / 100f;
            damage.m_poison *= 1f + NewEnchantments.Bounded(Value("POEC_PoisonPotency"), 50f) / 100f;
            // One Random.value roll per hit; Modify applies the resulting multiplier to every
            // damage type.
            var multiplier = NewEnchantments.CriticalMultiplier(Value("POEC_CriticalChance"),
                Value("POEC_CriticalDamage"), UnityEngine.Random.value);
            damage.Modify(multiplier);
            // HitData.DamageTypes is a struct, so the edited copy must be written back or every
            // change above is lost.
            hitData.m_damage = damage;
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// After a kill is registered on this client, grants the local player recovery from the current
    /// weapon. Every damage flag is passed as true, so only item and skill type gate these effects,
    /// and each value is bounded with limit 20.
    /// </summary>
    private static void KillPostfix()
    {
        Player player = Player.m_localPlayer;
        // A dead player or one in a cutscene gets no recovery.
        if (!player || player.IsDead() || player.InCutscene()) return;
        var weapon = player.GetCurrentWeapon();
        if (weapon == null) return;
        try
        {
            var values = Values(weapon);
            float Value(string type) => NewEnchantments.Allows(type,
                weapon.m_shared.m_itemType.ToString(), weapon.m_shared.m_skillType.ToString(),
                    true, true, true, false) && values.TryGetValue(type, out var v)
                ? NewEnchantments.Bounded(v, 20f) : 0f;
            var hp = Value("POEC_HealthOnKill"); var stamina = Value("POEC_StaminaOnKill");
            var eitr = Value("POEC_EitrOnKill");
            if (hp > 0f) player.Heal(hp);
            if (stamina > 0f) player.AddStamina(stamina);
            if (eitr > 0f) player.AddEitr(eitr);
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Enlarges only projectiles that already have an area. The projectile is marked only once an
    /// area value is found, so Expanded stops a repeated Setup call from enlarging it twice.
    /// </summary>
    private static void ProjectilePostfix(Projectile __instance, Character owner,
        ItemDrop.ItemData item)
    {
        if (owner != Player.m_localPlayer || owner is not Player || item == null
            || __instance.m_aoe <= 0f || Expanded.TryGetValue(__instance, out _)) return;
        try
        {
            if (!NewEnchantments.Allows("POEC_ProjectileArea", item.m_shared.m_itemType.ToString(),
                item.m_shared.m_skillType.ToString(), false, false, false, true)) return;
            var values = Values(item);
            if (!values.TryGetValue("POEC_ProjectileArea", out var value)) return;
            Expanded.Add(__instance, new Stamp());
            // With m_aoe 2 and a value of 10, the area becomes 2 × 1.1 = 2.2; the limit of 25
            // makes the largest factor 1.25.
            __instance.m_aoe *= 1f + NewEnchantments.Bounded(value, 25f) / 100f;
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Rewrites the time step of burning, poison and frost on the local player before
    /// UpdateStatusEffect runs, so the ailment's own timers advance by the adjusted dt.
    /// </summary>
    private static void StatusPrefix(StatusEffect __instance, Character ___m_character,
        ref float dt)
    {
        if (___m_character != Player.m_localPlayer || ___m_character is not Player player
            || dt <= 0f || !(__instance is SE_Burning or SE_Poison or SE_Frost)) return;
        try
        {
            var cache = Protection.GetValue(player, _ => new ProtectionCache());
            // A new cache has Next at 0, so the first ailment tick always queries Epic Loot.
            if (Time.unscaledTime >= cache.Next)
            {
                // One-off 0.25-second lag when equipment changes; an item
                // change should not need a Harmony hook on every item swap.
                cache.Next = Time.unscaledTime + .25f;
                cache.Value = NewEnchantments.Bounded(
                    Plugin.Instance.Bridge.Call<float>("GetTotalPlayerActiveMagicEffectValue",
                    player, "POEC_ReducedAilmentDuration", 1f, null), 50f);
            }
            dt = NewEnchantments.AilmentClock(dt, cache.Value);
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Only the first exception is logged; later failures are swallowed, and the patched game
    /// method still runs normally.
    /// </summary>
    private static void Warn(Exception ex)
    {
        if (warned) return; warned = true;
        Plugin.Instance.LogError("New enchantment runtime failed: " + ex);
    }
}
