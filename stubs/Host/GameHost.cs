// The host: a stand-in for Valheim with BepInEx, which can't run here. It does the game's part of
// starting the plug-in and no more: a small ObjectDB, the local player in a world, Epic Loot's
// stand-in and then the project's Plugin loaded as BepInEx loads them, Jotunn's prefab event, and
// then frames and the game's own calls as commands ask. Commands come one a line (see README.md).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Item = ItemDrop.ItemData;

public sealed class GameHost
{
    private static GameHost shared;
    public POECrafting.Plugin Plugin { get; private set; }
    public Player Player { get; private set; }
    private readonly Dictionary<string, Func<string[], string>> commands;

    /// <summary>The game starts once a process: its state, like the game's, is static.</summary>
    public static GameHost Start() => shared ??= new GameHost();

    private GameHost()
    {
        commands = new Dictionary<string, Func<string[], string>>
        {
            ["give"] = Give, ["magic"] = a => "applied: " + API.ApplyMagicItemJson(Find(a[1]), string.Join(" ", a.Skip(2))),
            ["equip"] = a => "equipped: " + Player.EquipItem(Find(a[1])),
            ["unequip"] = a => { Player.UnequipItem(Find(a[1])); return "unequipped " + a[1]; },
            ["stats"] = a => { Player.m_health = F(a[1]); Player.m_stamina = F(a[2]); Player.m_eitr = F(a[3]); return Stats(); },
            ["inv"] = _ => string.Join("\n", Player.GetInventory().GetAllItems().Select(Describe)),
            ["items"] = _ => string.Join("\n", ItemManager.Instance.Items.Select(i => $"{i.ItemPrefab.name} \"{i.Recipe.Name}\" at {i.Recipe.CraftingStation} {i.Recipe.MinStationLevel}: "
                + string.Join(", ", i.Recipe.Requirements.Select(r => r.Amount + " " + r.Item)) + (i.Recipe.Enabled ? "" : " (disabled)"))),
            ["craft"] = Craft, ["table"] = Table,
            ["key"] = a => { StubEngine.PressKey(Enum.Parse<KeyCode>(a[1])); return a[1] + " is down next frame"; },
            ["rightclick"] = RightClick, ["click"] = Click,
            ["frame"] = a => { for (int i = a.Length > 1 ? int.Parse(a[1]) : 1; i > 0; i--) StubEngine.Frame(); return "frame " + Time.unscaledTime.ToString("0.0"); },
            ["screen"] = _ => Screen(),
            ["biome"] = a => "biome " + (WorldGenerator.instance.m_biome = Enum.Parse<Heightmap.Biome>(a[1])),
            ["drop"] = Drop, ["hit"] = _ => Hit(), ["kill"] = _ => Kill(), ["shoot"] = _ => Shoot(), ["ailment"] = Ailment,
            ["eltable"] = a => { if (a.Length > 1 && a[1] == "close") EnchantingTableUI.Hide(); else EnchantingTableUI.Show(); return "enchanting table open: " + EnchantingTableUI.IsVisible(); },
            ["ellist"] = _ => string.Join("\n", Tabs().Select(t => { t.Value.Refresh(); return t.Key + ": " + string.Join(", ", t.Value.AvailableItems.Items.Select(e => e.Item.m_dropPrefab.name)); })),
            ["el"] = EnchantingTab, ["temper"] = Temper, ["transfer"] = Transfer,
            ["tooltip"] = a => Find(a[1]).GetTooltip(),
            ["seed"] = a => { UnityEngine.Random.InitState(int.Parse(a[1])); return "seed " + a[1]; }
        };
        var main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        main.AddComponent<InventoryGui>();
        foreach (var prefab in Catalogue.Prefabs()) ObjectDB.instance.m_items.Add(prefab);
        WorldGenerator.instance = new WorldGenerator();
        Chat.instance = new Chat();
        Player = new GameObject("Player").AddComponent<Player>();
        var bepinex = new GameObject("BepInEx_Manager");
        bepinex.AddComponent<EpicLootPlugin>();
        // Both plug-ins go on one BepInEx_Manager object, with Epic Loot added first by hand,
        // whereas BepInEx's chainloader orders plug-ins by their BepInDependency attributes.
        Plugin = bepinex.AddComponent<POECrafting.Plugin>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    /// <summary>Runs one command line and returns what it printed.</summary>
    public string Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return "";
        try { return commands.TryGetValue(words[0], out var command) ? command(words) : "unknown command: " + words[0]; }
        catch (Exception e) { return "error: " + (e.InnerException ?? e).Message; }
    }

    private static float F(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    private string Stats() => $"health {Player.m_health:0.#}, stamina {Player.m_stamina:0.#}, eitr {Player.m_eitr:0.#}";

    private Item Find(string prefab) => Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab)
        ?? throw new InvalidOperationException("no " + prefab + " in the inventory");

    private string Describe(Item i) => $"{i.m_dropPrefab?.name} \"{i.m_shared.m_name}\" x{i.m_stack}{(i.m_equipped ? " equipped" : "")}"
        + $" magic={API.GetMagicItemJson(i) ?? "none"} keys=[{string.Join(", ", i.m_customData.Keys)}]";

    private string Give(string[] a)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(a[1]) ?? throw new InvalidOperationException("no prefab " + a[1]);
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = a.Length > 2 ? int.Parse(a[2]) : 1;
        return Player.GetInventory().AddItem(item) ? $"gave {a[1]} x{(a.Length > 2 ? a[2] : "1")}" : "inventory full";
    }

    private string Craft(string[] a)
    {
        var custom = ItemManager.Instance.Items.FirstOrDefault(i => i.ItemPrefab.name == a[1]) ?? throw new InvalidOperationException("no recipe for " + a[1]);
        if (!custom.Recipe.Enabled) return "recipe disabled: " + a[1];
        var items = Player.GetInventory().GetAllItems();
        int Count(string prefab) => items.Where(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        var missing = custom.Recipe.Requirements.Where(r => Count(r.Item) < r.Amount).Select(r => r.Item).ToList();
        if (missing.Count > 0) return "missing: " + string.Join(", ", missing);
        foreach (var r in custom.Recipe.Requirements)
            for (int left = r.Amount; left > 0;)
            {
                var stack = items.First(i => i.m_dropPrefab && i.m_dropPrefab.name == r.Item);
                int taken = Math.Min(left, stack.m_stack);
                Player.GetInventory().RemoveItem(stack, taken);
                left -= taken;
            }
        return Give(new[] { "give", a[1], custom.Recipe.Amount.ToString() }).Replace("gave", "crafted");
    }

    private string Table(string[] a)
    {
        var table = new GameObject("piece_enchantingtable");
        table.AddComponent<Collider>();
        table.transform.position = Player.transform.position + new Vector3(a.Length > 1 ? F(a[1]) : 2f, 0, 0);
        return "enchanting table at " + Vector3.Distance(table.transform.position, Player.transform.position) + " m";
    }

    private string RightClick(string[] a)
    {
        var item = Find(a[1]);
        InventoryGui.instance.Show();
        InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, item, item.m_gridPos);
        return $"right-clicked {a[1]}: equipped {item.m_equipped}, inventory open {InventoryGui.IsVisible()}";
    }

    /// <summary>
    /// Clicks an IMGUI control as last drawn during the next frame, first scrolling it into view
    /// with the wheel; else presses a uGUI button with that label.
    /// </summary>
    private string Click(string[] a)
    {
        string text = string.Join(" ", a.Skip(1));
        StubEngine.Drawn Control() => StubEngine.LastDrawn.FirstOrDefault(d => d.Kind != "window" && d.Text.StartsWith(text, StringComparison.Ordinal));
        var control = Control();
        if (control != null && !control.Visible)
        {
            var view = control.ScrollViewport;
            StubEngine.QueueScroll(view.center, (control.Screen.center.y - view.center.y) / StubEngine.ScrollLine);
            StubEngine.Frame();
            control = Control();
        }
        if (control != null)
        {
            StubEngine.QueueMouseDown(control.Screen.center);
            return $"click at {control.Screen.center} ({control}) next frame";
        }
        var button = StubEngine.Live.Select(g => g.GetComponent<Button>())
            .FirstOrDefault(b => b && b.GetComponentsInChildren<Text>(true).Any(t => t.text.StartsWith(text, StringComparison.Ordinal)))
            ?? throw new InvalidOperationException("nothing drawn reads " + text);
        if (!button.interactable) return "button not interactable: " + text;
        button.onClick.Invoke();
        return "pressed button " + text;
    }

    private string Screen()
    {
        var lines = StubEngine.LastDrawn.Select(d => d.ToString()).ToList();
        lines.AddRange(global::Player.Messages.Select(m => "message: " + m));
        global::Player.Messages.Clear();
        lines.Add("input blocked: " + GUIManager.InputBlocked);
        return string.Join("\n", lines);
    }

    private string Drop(string[] a)
    {
        var loot = new List<GameObject>();
        foreach (var word in a.Skip(1))
        {
            string[] parts = word.Split('@');
            var drop = Object.Instantiate(ObjectDB.instance.GetItemPrefab(parts[0]) ?? throw new InvalidOperationException("no prefab " + parts[0]));
            if (parts.Length > 1) API.ApplyMagicItemJson(drop.GetComponent<ItemDrop>().m_itemData, $"{{\"Rarity\":{parts[1]},\"Effects\":[]}}");
            loot.Add(drop);
        }
        int before = EpicLootDropsHelper.Dropped.Count;
        EpicLootDropsHelper.DropItems(loot, Player.transform.position + new Vector3(0, 0, 5));
        StubEngine.Frame();
        return string.Join("\n", EpicLootDropsHelper.Dropped.Skip(before).Select(d => "landed " + d.name.Replace("(Clone)", "")
            + string.Concat(d.GetComponentsInChildren<EpicLoot.LootBeams.BeamColorSetter>(true).Select(b => $" beam #{(int)(b.Color.r * 255):X2}{(int)(b.Color.g * 255):X2}{(int)(b.Color.b * 255):X2}"))));
    }

    private string Hit()
    {
        var weapon = Player.GetCurrentWeapon() ?? throw new InvalidOperationException("no weapon equipped");
        var hit = new HitData { m_damage = weapon.m_shared.m_damages };
        string before = hit.m_damage.ToString();
        Player.m_seman.ModifyAttack(weapon.m_shared.m_skillType, ref hit);
        return $"hit {before} -> {hit.m_damage}";
    }

    private string Kill()
    {
        string before = Stats();
        Game.instance.RPC_RegisterKill(0L, "Greydwarf", 1, 1, 10, false);
        return $"kill {before} -> {Stats()}";
    }

    private string Shoot()
    {
        var weapon = Player.GetCurrentWeapon() ?? throw new InvalidOperationException("no weapon equipped");
        var projectile = Object.Instantiate(weapon.m_shared.m_attack.m_attackProjectile ?? throw new InvalidOperationException("no projectile"))
            .GetComponent<Projectile>();
        float before = projectile.m_aoe;
        projectile.Setup(Player, Vector3.up, 1f, new HitData { m_damage = weapon.m_shared.m_damages }, weapon, null);
        return $"projectile area {before:0.###} -> {projectile.m_aoe:0.###}";
    }

    private string Ailment(string[] a)
    {
        var effect = (StatusEffect)Activator.CreateInstance(typeof(StatusEffect).Assembly.GetType(a[1], true));
        Player.m_seman.AddStatusEffect(effect);
        effect.UpdateStatusEffect(F(a[2]));
        Player.m_seman.m_statusEffects.Remove(effect);
        return $"{a[1]} clock moved {effect.m_time:0.###} s in {a[2]} s";
    }

    private static Dictionary<string, EnchantingTableUIPanelBase> Tabs()
    {
        var table = EnchantingTableUI.instance ?? throw new InvalidOperationException("the enchanting table is closed");
        return new Dictionary<string, EnchantingTableUIPanelBase> { ["enchant"] = table.Enchant, ["augment"] = table.Augment, ["rune"] = table.Rune, ["disenchant"] = table.Disenchant };
    }

    private string EnchantingTab(string[] a)
    {
        var tab = Tabs()[a[1]];
        var item = Find(a[2]);
        tab.Refresh();
        if (!tab.Select(item)) return $"{a[1]} does not list {a[2]}";
        tab.DoMainAction();
        return Player.GetInventory().ContainsItem(item) ? Describe(item) : a[2] + " is gone";
    }

    private string Temper(string[] a)
    {
        var panel = new TemperPanel();
        panel.Select(Find(a[1]));
        bool can = panel.CanTemper();
        panel.OnStartTemper();
        return $"can temper: {can}\n{Describe(Find(a[1]))}";
    }

    private string Transfer(string[] a)
    {
        var from = Find(a[1]);
        Give(new[] { "give", a[2] });
        var to = Player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == a[2]);
        TransferMagicalEffects.ConsumedMagicItems = new List<Item> { from };
        TransferMagicalEffects.CraftedItem = to;
        TransferMagicalEffects.TransferMagicToCraftedItem();
        Player.GetInventory().RemoveItem(from);
        return Describe(to);
    }
}
