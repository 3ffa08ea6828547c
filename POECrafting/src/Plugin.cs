/*
 * Entry point loaded by BepInEx. Awake binds the configuration, builds the crafting components
 * around one Harmony instance and one EpicLootBridge, and defers item registration until Jotunn
 * reports the vanilla prefabs. After that, Unity drives it each frame: Update advances the
 * crafting panel and the enchanter button, and OnGUI draws the panel. OnDestroy disposes both and
 * removes every patch made under this plug-in's id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using POECrafting.Core;
using UnityEngine;

namespace POECrafting;

/// <summary>
/// The plug-in's start: binds the settings, creates the parts and sets them going. Currency items
/// are registered once the game's prefabs exist, because they copy its Crystal and AmberPearl.
/// </summary>
[BepInPlugin(Guid, "POE Crafting", "1.0.0")]
[BepInDependency("com.jotunn.jotunn")]
[BepInDependency("randyknapp.mods.epicloot")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// This serves as both the BepInEx plug-in id and the Harmony id, which lets OnDestroy remove
    /// only this plug-in's patches.
    /// </summary>
    internal const string Guid = "local.valheim.poecrafting";
    /// <summary>
    /// It is set first in Awake, before any component is created.
    /// </summary>
    internal static Plugin Instance { get; private set; }
    internal EpicLootBridge Bridge { get; private set; }
    internal CorruptionGuard Guard { get; private set; }
    internal CurrencyDrops Drops { get; private set; }
    internal CraftingPanel Panel { get; private set; }
    internal ConfigEntry<KeyCode> OpenKey { get; private set; }
    internal ConfigEntry<bool> EnableVaal { get; private set; }
    internal ConfigEntry<float> ArmourWeight { get; private set; }
    internal ConfigEntry<string> AgileArmour { get; private set; }
    internal ConfigEntry<string> DefensiveArmour { get; private set; }
    internal ConfigEntry<string> MagicalArmour { get; private set; }
    private ConfigEntry<bool> recipes;
    private Harmony harmony;
    private EnchanterButton button;

    private void Awake()
    {
        Instance = this;
        OpenKey = Config.Bind("General", "OpenKey", KeyCode.F8, "Opens POE Crafting within four metres of an Epic Loot enchanting table.");
        EnableVaal = Config.Bind("General", "EnableVaal", false, "Enables the experimental Vaal Orb (permanent corruption) in the window and in drops.");
        recipes = Config.Bind("Items", "Recipes", true, "Currencies can be crafted at the workbench and forge.");
        // BepInEx keeps this setting within 1 to 5 through the acceptable value range.
        ArmourWeight = Config.Bind("Armour", "ArchetypeWeight", 2f, new ConfigDescription(
            "Selection weight of the support effects that an armour piece's archetype favours.", new AcceptableValueRange<float>(1f, 5f)));
        AgileArmour = Config.Bind("Armour", "AgileFamilies", ArmourRules.AgileFamilies, "Comma-separated prefab prefixes of agile armour.");
        DefensiveArmour = Config.Bind("Armour", "DefensiveFamilies", ArmourRules.DefensiveFamilies, "Comma-separated prefab prefixes of defensive armour.");
        MagicalArmour = Config.Bind("Armour", "MagicalFamilies", ArmourRules.MagicalFamilies, "Comma-separated prefab prefixes of magical armour.");
        // The order matters here: the bridge and the Harmony instance must exist before the guard,
        // drops and button that are handed them.
        Bridge = new EpicLootBridge();
        harmony = new Harmony(Guid);
        Guard = new CorruptionGuard(harmony, Bridge);
        Drops = new CurrencyDrops(this, harmony);
        CurrencyUse.Register(harmony);
        EnchantRuntime.Register(this, harmony);
        EnchantRuntime.AdaptNativeRecovery(this);
        ArmourEffects.Register(this);
        Panel = new CraftingPanel(this);
        button = new EnchanterButton(Bridge);
        PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
    }

    private void RegisterItems()
    {
        // The handler unsubscribes itself, so the currencies are registered only once even if the
        // event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
        CurrencyItems.Register(recipes.Value);
    }

    private void Update()
    {
        Panel.Update();
        button.Update();
    }

    private void OnGUI() => Panel.Draw();

    private void OnDestroy()
    {
        Panel.Dispose();
        button.Dispose();
        harmony.UnpatchAll(Guid);
    }

    internal void LogError(string message) => Logger.LogError(message);
}
