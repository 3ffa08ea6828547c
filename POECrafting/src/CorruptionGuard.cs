/*
 * Locks corrupted items against further enchanting in the EpicLoot assembly and passes corruption
 * on to items crafted from them. An item counts as corrupted when its custom data holds Key. The
 * constructor resolves EpicLoot types, fields and methods by reflection and stores them in static
 * fields that the static Harmony patches read. It also installs prefixes and postfixes on
 * tooltips, enchanting panels, item selectors, tempering, effect application and magic transfer.
 * Any missing type, field or method throws during construction.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using POECrafting.Core;

namespace POECrafting;

internal sealed class CorruptionGuard
{
    /// <summary>
    /// Only the key's presence is checked; the stored value is never read.
    /// </summary>
    internal const string Key = "local.valheim.poecrafting.corrupted.v1";
    internal bool Ready { get; }
    /// <summary>
    /// These are set by the constructor and shared by every patch, so a second construction
    /// overwrites them.
    /// </summary>
    private static Type tableUi, listElement;
    private static FieldInfo consumed, crafted, availableItems, temperSelected, temperItem;
    private static MethodInfo selectedItems;
    internal static bool IsCorrupted(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(Key);
    /// <summary>
    /// Needs a non-null item, unlike IsCorrupted, which returns false for null.
    /// </summary>
    internal static void Mark(ItemDrop.ItemData item) => item.m_customData[Key] = "1";

    internal CorruptionGuard(Harmony harmony, EpicLootBridge bridge)
    {
        // Patches every instance GetTooltip overload that returns a string.
        foreach (var m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)).Where(m => m.Name == "GetTooltip" && !m.IsStatic && m.ReturnType == typeof(string)))
            harmony.Patch(m, postfix: new HarmonyMethod(typeof(CorruptionGuard), nameof(TooltipPostfix)));
        var asm = bridge.ApiType.Assembly;
        tableUi = asm.GetType("EpicLoot_UnityLib.EnchantingTableUI", true);
        listElement = asm.GetType("EpicLoot_UnityLib.InventoryItemListElement", true);
        availableItems = RequiredField(asm.GetType("EpicLoot_UnityLib.EnchantingTableUIPanelBase", true), "AvailableItems");
        // Single throws unless exactly one generic GetSelectedItems exists; it is closed over the
        // list element type.
        selectedItems = availableItems.FieldType.GetMethods()
            .Single(m => m.Name == "GetSelectedItems" && m.IsGenericMethodDefinition).MakeGenericMethod(listElement);
        var temperType = asm.GetType("EpicLoot.TemperPanel", true);
        temperSelected = RequiredField(temperType, "selectedItemElement");
        temperItem = RequiredField(temperSelected.FieldType, "_item");
        var transfer = asm.GetType("EpicLoot.Crafting.TransferMagicalEffects", true);
        consumed = RequiredField(transfer, "ConsumedMagicItems");
        crafted = RequiredField(transfer, "CraftedItem");
        var uiType = asm.GetType("EpicLoot.CraftingV2.EnchantingUIController", true);
        var panelActions = new[] { "EnchantUI", "AugmentUI", "RuneUI", "DisenchantUI" }
            .Select(n => RequiredMethod(asm.GetType("EpicLoot_UnityLib." + n, true), "DoMainAction")).ToArray();
        var selectors = new[] { "GetEnchantableItems", "GetAugmentableItems", "GetRuneModifyableItems", "GetDisenchantItems" }
            .Select(n => RequiredMethod(uiType, n)).ToArray();
        var temper = new[] { "OnStartTemper", "OnTemper" }.Select(n => RequiredMethod(temperType, n)).ToArray();
        var build = RequiredMethod(transfer, "TransferMagicToCraftedItem");
        foreach (var m in panelActions) harmony.Patch(m, prefix: new HarmonyMethod(typeof(CorruptionGuard), nameof(PanelPrefix)));
        foreach (var m in selectors) harmony.Patch(m, postfix: new HarmonyMethod(typeof(CorruptionGuard), nameof(FilterPostfix)));
        foreach (var m in temper) harmony.Patch(m, prefix: new HarmonyMethod(typeof(CorruptionGuard), nameof(TemperPrefix)));
        harmony.Patch(RequiredMethod(temperType, "CanTemper"),
            postfix: new HarmonyMethod(typeof(CorruptionGuard), nameof(CanTemperPostfix)));
        harmony.Patch(RequiredMethod(bridge.ApiType, "ApplyMagicItemJson"), prefix: new HarmonyMethod(typeof(CorruptionGuard), nameof(ApplyPrefix)));
        harmony.Patch(build, prefix: new HarmonyMethod(typeof(CorruptionGuard), nameof(TransferPrefix)),
            postfix: new HarmonyMethod(typeof(CorruptionGuard), nameof(TransferPostfix)));
        // Computed after all patches are installed, so the patches stay active even when this is
        // false.
        Ready = CompatibilityRules.SupportsCorruption(bridge.Version);
    }
    private static MethodInfo RequiredMethod(Type type, string name) =>
        AccessTools.Method(type, name) ?? throw new MissingMethodException(type.FullName, name);
    private static FieldInfo RequiredField(Type type, string name) =>
        AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);

    /// <summary>
    /// Returns false until the constructor has set tableUi; IsVisible is looked up on each call and
    /// invoked as a static method.
    /// </summary>
    internal static bool NativeUiVisible() =>
        tableUi != null && (bool)RequiredMethod(tableUi, "IsVisible").Invoke(null, null);
    private static void TooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
    {
        if (IsCorrupted(__instance)) __result += "\n<color=#d45454>Corrupted — enchantments are locked</color>";
    }
    // Intercept before the panel runs its main action on the selected items.
    private static bool PanelPrefix(object __instance)
    {
        try
        {
            var selected = (IEnumerable)selectedItems.Invoke(availableItems.GetValue(__instance), null);
            foreach (var element in selected)
            {
                var row = element.GetType().GetProperty("Item1").GetValue(element, null);
                if (IsCorrupted((ItemDrop.ItemData)listElement.GetField("Item").GetValue(row))) { Notify(); return false; }
            }
            return true;
        }
        catch (Exception e) { Plugin.Instance.LogError("Corruption selection check failed: " + e); return false; }
    }
    private static void FilterPostfix(object __result)
    {
        // Results that are not an IList pass through unchanged.
        if (!(__result is IList list)) return;
        // Walking backwards keeps unvisited indices stable after RemoveAt. For three entries with
        // entries 1 and 2 corrupted, index 2 is removed, then index 1, and index 0 stays.
        for (int i = list.Count - 1; i >= 0; i--)
            if (IsCorrupted((ItemDrop.ItemData)listElement.GetField("Item").GetValue(list[i]))) list.RemoveAt(i);
    }
    /// <summary>
    /// Returns null when nothing is selected, and IsCorrupted then lets tempering proceed.
    /// </summary>
    private static ItemDrop.ItemData TemperTarget(object panel)
    {
        var element = temperSelected.GetValue(panel);
        return element == null ? null : (ItemDrop.ItemData)temperItem.GetValue(element);
    }
    private static bool TemperPrefix(object __instance)
    {
        // Applied to both OnStartTemper and OnTemper.
        if (!IsCorrupted(TemperTarget(__instance))) return true; Notify(); return false;
    }
    private static void CanTemperPostfix(object __instance, ref bool __result)
    { if (IsCorrupted(TemperTarget(__instance))) __result = false; }
    /// <summary>
    /// __0 is the item passed as the first argument; returning false skips the original and reports
    /// failure.
    /// </summary>
    private static bool ApplyPrefix(ItemDrop.ItemData __0, ref bool __result)
    {
        if (!IsCorrupted(__0)) return true; __result = false; return false;
    }
    /// <summary>
    /// Reads the consumed items before the transfer runs and hands the result to the postfix
    /// through __state.
    /// </summary>
    private static void TransferPrefix(out bool __state)
    {
        __state = ((IEnumerable)consumed.GetValue(null)).Cast<ItemDrop.ItemData>().Any(IsCorrupted);
    }
    /// <summary>
    /// Marks only when the crafted item is an ItemData.
    /// </summary>
    private static void TransferPostfix(bool __state)
    { if (__state && crafted.GetValue(null) is ItemDrop.ItemData item) Mark(item); }
    private static void Notify()
    {
        // Shows the message only when a local player exists.
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            "Corrupted equipment cannot be enchanted again.");
    }
}
