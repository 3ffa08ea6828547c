/*
 * Patches InventoryGui.OnRightClickItem with a prefix so that right-clicking a currency item opens
 * the crafting panel. Returning true lets the game's own right-click handling run, and returning
 * false suppresses it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using POECrafting.Core;

namespace POECrafting
{
    internal static class CurrencyUse
    {
        internal static void Register(Harmony harmony)
        {
            // Targets the exact three-parameter overload, and throws when it cannot be found.
            MethodInfo method = AccessTools.Method(typeof(InventoryGui), "OnRightClickItem",
                new Type[] { typeof(InventoryGrid), typeof(ItemDrop.ItemData), typeof(Vector2i) })
                ?? throw new MissingMethodException("InventoryGui.OnRightClickItem");
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(CurrencyUse), nameof(RightClick)));
        }

        private static bool RightClick(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (item == null || !item.m_dropPrefab) return true;
            Currency? carried = null;
            foreach (Currency currency in Enum.GetValues(typeof(Currency)))
            {
                // A currency is recognised only by its prefab name matching CurrencyItems.Prefab.
                if (item.m_dropPrefab.name == CurrencyItems.Prefab(currency)) { carried = currency; break; }
            }
            if (!carried.HasValue) return true;

            Plugin plugin = Plugin.Instance;
            Player player = Player.m_localPlayer;
            // Without a usable plugin, panel or local player, the click falls back to normal game
            // behaviour.
            if (!plugin || !plugin.enabled || plugin.Panel == null || !player) return true;
            // Rejects items clicked in other grids, such as containers, even though the item is a
            // currency.
            if (!ReferenceEquals(grid.GetInventory(), player.GetInventory()) || !player.GetInventory().ContainsItem(item))
            {
                player.Message(MessageHud.MessageType.Center, "Move this currency to your inventory, then right-click it to craft.");
                return false;
            }
            if (player.IsDead() || player.InCutscene() || Chat.instance?.HasFocus() == true || Menu.IsVisible()
                || Console.IsVisible() || CorruptionGuard.NativeUiVisible())
            {
                player.Message(MessageHud.MessageType.Center, "Close other windows before using currency crafting.");
                return false;
            }
            // Hides the inventory before the panel opens.
            __instance.Hide();
            plugin.Panel.OpenFromCurrency(carried.Value);
            return false;
        }
    }
}
