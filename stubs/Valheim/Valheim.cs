// Stand-in for Valheim's own classes (global namespace): items and inventory, the player, status effects, projectiles,
// ObjectDB, the inventory window, the world's biome and the small UI state checks the plug-in makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Each copy gets its own ItemData; a copy of a prefab points back at it.
    internal override void Copied(GameObject source)
    {
        base.Copied(source);
        m_itemData = m_itemData.Clone();
        if (!m_itemData.m_dropPrefab && !source.activeInHierarchy) m_itemData.m_dropPrefab = source;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip() => Localization.instance.Localize(m_shared.m_name) + "\n"
            + Localization.instance.Localize(m_shared.m_description) + $"\nStack: {m_stack}/{m_shared.m_maxStackSize}";
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtt, TwoHandedWeaponLeft, Crossbow
        }

        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public HitData.DamageTypes m_damages;
            public float m_timedBlockBonus, m_weight = 1f;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }
    }
}

public class Attack
{
    public float m_attackEitr;
    public GameObject m_attackProjectile;
}

public class HitData
{
    public DamageTypes m_damage;

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier)
        {
            m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        // The non-zero damages, e.g. "slash 20, fire 4.5".
        public override string ToString()
        {
            object boxed = this;
            string text = string.Join(", ", typeof(DamageTypes).GetFields().Where(f => (float)f.GetValue(boxed) != 0f)
                .Select(f => f.Name.Substring(2) + " " + ((float)f.GetValue(boxed)).ToString("0.##", CultureInfo.InvariantCulture)));
            return text.Length > 0 ? text : "none";
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class Character : MonoBehaviour
{
    public SEMan m_seman;
    public float m_health = 100f, m_maxHealth = 100f;
    protected virtual void Awake() => m_seman = new SEMan(this);
    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// The showText argument is ignored here, so this only raises m_health and caps it at
    /// m_maxHealth; the game's Character.Heal also shows the healed amount as floating text when
    /// showText is true.
    /// </summary>
    public void Heal(float hp, bool showText = true) => m_health = Math.Min(m_maxHealth, m_health + hp);
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_inventory.GetAllItems().FirstOrDefault(i => i.m_equipped && Slot(i) == "hand");

    // Equips an inventory item, taking off whatever held its slot.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored and equipping only flips m_equipped flags; in the game,
        // equipping also attaches the item's visual to the character and can play its equip
        // effects.
        if (item == null || Slot(item) == null || !m_inventory.ContainsItem(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems()) if (other.m_equipped && Slot(other) == Slot(item)) other.m_equipped = false;
        item.m_equipped = true;
        return true;
    }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }

    // Weapons and tools share the hands; each piece of armour, the shield and ammo have a slot of their own.
    private static string Slot(ItemDrop.ItemData item)
    {
        string type = item.m_shared.m_itemType.ToString();
        return type.Contains("Weapon") || type == "Bow" || type == "Crossbow" || type == "Torch" || type == "Tool" ? "hand"
            : new[] { "Shield", "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Ammo" }.Contains(type) ? type : null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<string> Messages = new List<string>(); // stand-in: what Message showed, for the host
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr = 100f, m_maxEitr = 100f;
    public bool m_inCutscene;
    protected override void Awake()
    {
        base.Awake();
        if (!m_localPlayer) m_localPlayer = this;
    }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public bool InCutscene() => m_inCutscene;
    public void AddStamina(float v) => m_stamina = Math.Max(0f, Math.Min(m_maxStamina, m_stamina + v));
    public void AddEitr(float v) => m_eitr = Math.Max(0f, Math.Min(m_maxEitr, m_eitr + v));
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Messages.Add(msg);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    public int m_width, m_height;
    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // Fills stacks of the same prefab first, then takes a free slot; false, and nothing moved, when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.Where(i => i != item && item.m_dropPrefab && i.m_dropPrefab
            && i.m_dropPrefab.name == item.m_dropPrefab.name && i.m_stack < i.m_shared.m_maxStackSize).ToList();
        bool free = FreeSlot(out Vector2i slot);
        if (!free && item.m_stack > stacks.Sum(i => i.m_shared.m_maxStackSize - i.m_stack)) return false;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0) Place(item, slot);
        return true;
    }
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || Occupied(pos.x, pos.y)) return false;
        Place(item, pos);
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    private void Place(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
    }
    private bool Occupied(int x, int y) => m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    private bool FreeSlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!Occupied(x, y)) { slot = new Vector2i(x, y); return true; }
        slot = default;
        return false;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    private bool m_visible;
    private void Awake()
    {
        instance = this;
        m_playerGrid = gameObject.AddComponent<InventoryGrid>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show()
    {
        m_visible = true;
        if (Player.m_localPlayer) m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
    }
    public void Hide() => m_visible = false;

    // Right-click uses the item: equipment is equipped, or taken off when worn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || !player) return;
        if (item.m_equipped) player.UnequipItem(item);
        else player.EquipItem(item);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
}

public class SEMan
{
    private readonly Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) => m_character = character;
    public void AddStatusEffect(StatusEffect effect)
    {
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
    }
    // Each active status effect may change an attack of the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttack(skill, ref hitData);
    }
}

public class StatusEffect
{
    protected Character m_character;
    public float m_time;
    public void Setup(Character character) => m_character = character;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class SE_Burning : StatusEffect { }
public class SE_Poison : StatusEffect { }
public class SE_Frost : StatusEffect { }

public class Projectile : MonoBehaviour
{
    public float m_aoe, m_hitNoise;
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_damage;
    public ItemDrop.ItemData m_weapon, m_ammo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_hitNoise = hitNoise; m_damage = hitData; m_weapon = item; m_ammo = ammo;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public int m_kills; // stand-in: kills registered so far
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RegisterKill(long sender, string victim, int level, int hits, int damage, bool boss) => m_kills++;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

// Stand-in state: the host sets Focused, Visible to play an open chat, menu or console.
public class Chat
{
    public static Chat instance;
    public bool Focused;
    public bool HasFocus() => Focused;
}

public class Menu
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Console
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string Localize(string text) => text; // names are kept as they are
}

public class Heightmap
{
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows; // stand-in: the one biome of the host's world
    /// <summary>
    /// The point is ignored and every position gives m_biome; the game's WorldGenerator.GetBiome
    /// works the biome out from the world coordinates.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
}
