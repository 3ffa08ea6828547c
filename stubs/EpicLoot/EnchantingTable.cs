// Stand-in for Epic Loot's enchanting table window (EpicLoot_UnityLib) with its four tabs, the lists the tabs
// take (EpicLoot.CraftingV2), the temper panel and the magic transfer on crafting (EpicLoot.Crafting).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.CraftingV2;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EpicLoot_UnityLib
{
    public class InventoryItemListElement
    {
        public ItemDrop.ItemData Item;
    }

    public class MultiSelectItemList
    {
        public List<InventoryItemListElement> Items = new List<InventoryItemListElement>();
        public List<Tuple<InventoryItemListElement, int>> Selected = new List<Tuple<InventoryItemListElement, int>>();
        public List<Tuple<T, int>> GetSelectedItems<T>() => Selected.Select(s => Tuple.Create((T)(object)s.Item1, s.Item2)).ToList();
    }

    // The window. The host opens it with Show() (which returns it) and reaches the tabs through its panel fields.
    public class EnchantingTableUI
    {
        static EnchantingTableUI table, shown;
        public static EnchantingTableUI instance => shown;
        public GameObject Root, TabScrim;
        public readonly EnchantUI Enchant = new EnchantUI();
        public readonly AugmentUI Augment = new AugmentUI();
        public readonly RuneUI Rune = new RuneUI();
        public readonly DisenchantUI Disenchant = new DisenchantUI();
        public EnchantingTableUIPanelBase[] Panels => new EnchantingTableUIPanelBase[] { Enchant, Augment, Rune, Disenchant };

        // Opens the window (made once) and lists each tab's items.
        public static EnchantingTableUI Show()
        {
            if (table == null || !table.Root)
            {
                table = new EnchantingTableUI { Root = new GameObject("EnchantingTableUI"), TabScrim = new GameObject("TabScrim") };
                table.TabScrim.transform.parent = table.Root.transform;
                table.TabScrim.SetActive(false);
            }
            table.Root.SetActive(true);
            foreach (var panel in table.Panels) panel.Refresh();
            return shown = table;
        }
        public static void Hide()
        {
            if (shown != null) shown.Root.SetActive(false);
            shown = null;
        }
        public static bool IsVisible() => shown != null;
    }

    public abstract class EnchantingTableUIPanelBase
    {
        public MultiSelectItemList AvailableItems = new MultiSelectItemList();
        readonly Func<List<InventoryItemListElement>> list;
        protected EnchantingTableUIPanelBase(Func<List<InventoryItemListElement>> list) { this.list = list; }

        // Lists the items the tab takes and clears the selection.
        public void Refresh()
        {
            AvailableItems.Items = list();
            AvailableItems.Selected.Clear();
        }
        // Lists the tab anew and selects one of the item alone; false when the tab does not list it.
        public bool Select(ItemDrop.ItemData item)
        {
            Refresh();
            var row = AvailableItems.Items.Find(e => e.Item == item);
            if (row != null) AvailableItems.Selected.Add(Tuple.Create(row, 1));
            return row != null;
        }
        // Acts on the selected rows, then lists the tab anew.
        public abstract void DoMainAction();
        protected List<ItemDrop.ItemData> SelectedItems() =>
            AvailableItems.GetSelectedItems<InventoryItemListElement>().Select(s => s.Item1.Item).ToList();
    }

    // Makes an ordinary item Magic with one rolled effect.
    public class EnchantUI : EnchantingTableUIPanelBase
    {
        public EnchantUI() : base(EnchantingUIController.GetEnchantableItems) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction()
        {
            // Here an enchant always makes a Magic item with one effect and costs nothing. In Epic
            // Loot the player picks the rarity, pays its materials and gets the rolled number of
            // effects for that rarity.
            foreach (var item in SelectedItems())
            {
                if (API.GetMagicItemJson(item) != null || !API.CanBeMagicItem(item)) continue;
                // ApplyMagicItemJson fills in the fields left out here.
                var magic = new JObject { ["Rarity"] = 0, ["Effects"] = new JArray() };
                if (!(API.Roll(item, magic) is JObject effect)) continue;
                ((JArray)magic["Effects"]).Add(effect);
                API.ApplyMagicItemJson(item, magic.ToString());
            }
            Refresh();
        }
    }

    // Rerolls one random augmentable effect and records its index.
    public class AugmentUI : EnchantingTableUIPanelBase
    {
        public AugmentUI() : base(EnchantingUIController.GetAugmentableItems) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction()
        {
            foreach (var item in SelectedItems())
            {
                var magic = API.Magic(item);
                var effects = (JArray)magic["Effects"];
                var open = Enumerable.Range(0, effects.Count).Where(i => !API.Effects.TryGetValue((string)effects[i]["EffectType"],
                    out var d) || (bool?)d["CanBeAugmented"] != false).ToList();
                if (open.Count == 0) continue;
                // The effect to reroll is picked at random here and the first roll is kept at no
                // cost. In Epic Loot the player chooses the effect, pays for the augment and picks
                // among several offered replacements.
                int index = open[Random.Range(0, open.Count)];
                var trial = (JObject)magic.DeepClone();
                ((JArray)trial["Effects"]).RemoveAt(index);
                if (!(API.Roll(item, trial) is JObject effect)) continue;
                effects[index] = effect;
                var augmented = magic["AugmentedEffectIndices"] as JArray ?? new JArray();
                if (!augmented.Values<int>().Contains(index)) augmented.Add(index);
                magic["AugmentedEffectIndices"] = augmented;
                API.ApplyMagicItemJson(item, magic.ToString());
            }
            Refresh();
        }
    }

    // Takes off the last effect.
    public class RuneUI : EnchantingTableUIPanelBase
    {
        public RuneUI() : base(EnchantingUIController.GetRuneModifyableItems) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction()
        {
            foreach (var item in SelectedItems())
            {
                var magic = API.Magic(item);
                var effects = (JArray)magic["Effects"];
                if (effects.Count == 0) continue;
                int last = effects.Count - 1;
                effects.RemoveAt(last);
                foreach (var key in new[] { "AugmentedEffectIndices", "TemperedEffectIndices" })
                    (magic[key] as JArray)?.Where(i => (int)i == last).ToList().ForEach(i => i.Remove());
                API.ApplyMagicItemJson(item, magic.ToString());
            }
            Refresh();
        }
    }

    // Sacrifices one of each selected stack for its definition's products.
    public class DisenchantUI : EnchantingTableUIPanelBase
    {
        public DisenchantUI() : base(EnchantingUIController.GetDisenchantItems) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoMainAction()
        {
            var inventory = Player.m_localPlayer.GetInventory();
            foreach (var item in SelectedItems())
            {
                var sacrifice = API.Sacrifice(item);
                if (sacrifice == null || !inventory.RemoveItem(item, 1)) continue;
                foreach (var product in sacrifice["Products"] ?? new JArray())
                {
                    var prefab = ObjectDB.instance.GetItemPrefab((string)product["Item"]);
                    if (!prefab) continue;
                    var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = (int?)product["Amount"] ?? 1;
                    inventory.AddItem(data);
                }
            }
            Refresh();
        }
    }
}

namespace EpicLoot.CraftingV2
{
    using EpicLoot_UnityLib;

    // What each tab lists from the local player's inventory (a fresh list each call).
    public static class EnchantingUIController
    {
        static List<InventoryItemListElement> List(Func<ItemDrop.ItemData, bool> takes) => Player.m_localPlayer.GetInventory()
            .GetAllItems().Where(takes).Select(i => new InventoryItemListElement { Item = i }).ToList();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<InventoryItemListElement> GetEnchantableItems() =>
            List(i => API.CanBeMagicItem(i) && API.GetMagicItemJson(i) == null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<InventoryItemListElement> GetAugmentableItems() => List(i => API.GetMagicItemJson(i) != null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<InventoryItemListElement> GetRuneModifyableItems() => List(i => API.GetMagicItemJson(i) != null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<InventoryItemListElement> GetDisenchantItems() => List(i => API.Sacrifice(i) != null);
    }
}

namespace EpicLoot
{
    // The host selects an item with Select, then calls CanTemper and OnStartTemper.
    public class TemperPanel
    {
        public class ItemElement { public ItemDrop.ItemData _item; }
        public ItemElement selectedItemElement;
        public void Select(ItemDrop.ItemData item) => selectedItemElement = item == null ? null : new ItemElement { _item = item };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanTemper() => Untempered(out _) >= 0;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStartTemper()
        {
            if (CanTemper()) OnTemper();
        }
        // Sets the first untempered effect to the top of its range and records its index.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTemper()
        {
            int index = Untempered(out var magic);
            if (index < 0) return;
            var effect = magic["Effects"][index];
            if (API.Effects.TryGetValue((string)effect["EffectType"], out var d) && API.Values(d, (int)magic["Rarity"]) is JObject v)
                effect["EffectValue"] = v["MaxValue"];
            var tempered = magic["TemperedEffectIndices"] as JArray ?? new JArray();
            tempered.Add(index);
            magic["TemperedEffectIndices"] = tempered;
            API.ApplyMagicItemJson(selectedItemElement._item, magic.ToString());
        }
        int Untempered(out JObject magic)
        {
            magic = API.Magic(selectedItemElement?._item);
            var tempered = (magic?["TemperedEffectIndices"] as JArray)?.Values<int>().ToList() ?? new List<int>();
            int count = (magic?["Effects"] as JArray)?.Count ?? 0;
            return Enumerable.Range(0, count).Where(i => !tempered.Contains(i)).DefaultIfEmpty(-1).First();
        }
    }
}

namespace EpicLoot.Crafting
{
    public static class TransferMagicalEffects
    {
        public static List<ItemDrop.ItemData> ConsumedMagicItems = new List<ItemDrop.ItemData>();
        public static ItemDrop.ItemData CraftedItem;

        // Copies the first consumed item's magic data onto the crafted item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TransferMagicToCraftedItem()
        {
            var json = ConsumedMagicItems.Select(API.GetMagicItemJson).FirstOrDefault(j => j != null);
            if (CraftedItem != null && json != null) API.ApplyMagicItemJson(CraftedItem, json);
        }
    }
}
