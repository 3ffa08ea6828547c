// Stand-in for Epic Loot's public API, its magic item data and effect table, loot rolling and drops.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic, Ancient }

    public static class API
    {
        // Magic data is kept as JSON under this m_customData key.
        public const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
        static readonly string[] Colors = { "#3D9BFF", "#FFD83D", "#B04DFF", "#2EE6C8", "#FF5AB4", "#FF7A2E" };
        static readonly string[] Equipment = { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow",
            "Crossbow", "Shield", "Helmet", "Chest", "Legs", "Shoulder" };
        internal static readonly Dictionary<string, JObject> Effects = new Dictionary<string, JObject>();
        internal static readonly List<JObject> Sacrifices = new List<JObject>();
        internal static readonly Dictionary<string, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>> Checks =
            new Dictionary<string, Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>>();

        public static string GetPluginVersion() => "0.15.6";
        public static string GetMagicItemJson(ItemDrop.ItemData item) =>
            item != null && item.m_customData.TryGetValue(Key, out var json) ? json : null;
        internal static JObject Magic(ItemDrop.ItemData item) => GetMagicItemJson(item) is string json ? JObject.Parse(json) : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ApplyMagicItemJson(ItemDrop.ItemData item, string json)
        {
            if (json == null) return false;
            // Stored as a whole magic item: fields the JSON leaves out take their defaults.
            try
            {
                var magic = new JObject { ["Version"] = 3, ["Rarity"] = 0, ["Effects"] = new JArray(), ["AugmentedEffectIndex"] = -1,
                    ["AugmentedEffectIndices"] = new JArray(), ["TemperedEffectIndices"] = new JArray(), ["SocketCount"] = 0,
                    ["Sockets"] = new JArray(), ["IsUnidentified"] = false };
                magic.Merge(JObject.Parse(json));
                item.m_customData[Key] = magic.ToString(Formatting.None);
                return true;
            }
            catch (JsonException) { return false; }
        }

        public static List<string> GetAvailableEffectTypes(ItemDrop.ItemData item, string magicJson, int rarity)
        {
            var magic = string.IsNullOrEmpty(magicJson) ? null : JObject.Parse(magicJson);
            var present = (magic?["Effects"] as JArray ?? new JArray()).Select(e => (string)e["EffectType"]).ToList();
            var shared = item.m_shared;
            bool eitr = shared.m_attack?.m_attackEitr > 0 || shared.m_secondaryAttack?.m_attackEitr > 0;
            return Effects.Values.Where(d =>
            {
                var type = (string)d["Type"];
                var r = d["Requirements"] as JObject ?? new JObject();
                var allowed = r["AllowedItemTypes"]?.Values<string>().ToList();
                return (bool?)r["NoRoll"] != true
                    && (allowed == null || allowed.Count == 0 || allowed.Contains(shared.m_itemType.ToString()))
                    && !present.Contains(type)
                    && r["ExclusiveEffectTypes"]?.Values<string>().Any(present.Contains) != true
                    && ((bool?)r["ItemUsesEitrOnAttack"] != true || eitr)
                    && r["ExternalRequirements"]?.Values<string>().All(k =>
                        Checks.TryGetValue(k, out var check) && check(item, magic, type, false, false, false)) != false
                    && (!(d["ValuesPerRarity"] is JObject) || Values(d, rarity) != null);
            }).Select(d => (string)d["Type"]).ToList();
        }
        // The definition's values for a rarity 0..5, or null.
        internal static JObject Values(JObject definition, int rarity) =>
            rarity >= 0 && rarity < 6 ? definition?["ValuesPerRarity"]?[((ItemRarity)rarity).ToString()] as JObject : null;

        // Rolls one new effect for the magic data, by SelectionWeight among the available types; null when none is.
        internal static JObject Roll(ItemDrop.ItemData item, JObject magic)
        {
            int rarity = (int)magic["Rarity"];
            var types = GetAvailableEffectTypes(item, magic.ToString(Formatting.None), rarity);
            if (types.Count == 0) return null;
            float Weight(string t) => (float?)Effects[t]["SelectionWeight"] ?? 1f;
            float pick = Random.value * types.Sum(Weight);
            var type = types.FirstOrDefault(t => (pick -= Weight(t)) < 0) ?? types.Last();
            float value = 1f;
            if (Values(Effects[type], rarity) is JObject v)
            {
                float min = (float)v["MinValue"], max = (float?)v["MaxValue"] ?? min, step = (float?)v["Increment"] ?? 0f;
                value = step > 0 ? min + step * Random.Range(0, (int)((max - min) / step) + 1) : min + Random.value * (max - min);
            }
            return new JObject { ["Version"] = 1, ["EffectType"] = type, ["EffectValue"] = value };
        }

        public static string GetMagicItemEffectDefinition(string type) =>
            Effects.TryGetValue(type, out var definition) ? definition.ToString(Formatting.None) : null;
        public static bool CanBeMagicItem(ItemDrop.ItemData item) =>
            item != null && Equipment.Contains(item.m_shared.m_itemType.ToString());
        public static bool IsUnidentified(ItemDrop.ItemData item) => (bool?)Magic(item)?["IsUnidentified"] == true;
        // No effect cache is kept, so there is nothing to clear.
        public static void InvalidatePlayerEffectCache(Player player) { }
        public static bool TryGetRarity(ItemDrop.ItemData item, out int rarity)
        {
            rarity = (int?)Magic(item)?["Rarity"] ?? -1;
            return rarity >= 0;
        }
        /// <summary>
        /// The colours are fixed here, whereas Epic Loot takes rarity colours from its settings.
        /// </summary>
        public static string GetRarityColorByIndex(int index) => Colors[index];

        public static string AddSacrifice(string json)
        {
            try { Sacrifices.Add(JObject.Parse(json)); return "sacrifice" + Sacrifices.Count; }
            catch (JsonException) { return null; }
        }
        // The first sacrifice definition naming the item and one suffix of its ammo type, or null.
        internal static JObject Sacrifice(ItemDrop.ItemData item) => Sacrifices.FirstOrDefault(s =>
            s["ItemNames"]?.Values<string>().Contains(item.m_shared.m_name) == true
            && s["AmmoTypeSuffixes"]?.Values<string>().Any(x => item.m_shared.m_ammoType?.EndsWith(x, StringComparison.Ordinal) == true) == true);

        public static string AddMagicEffect(string json)
        {
            JObject definition;
            try { definition = JObject.Parse(json); }
            catch (JsonException) { return null; }
            var type = (string)definition["Type"];
            if (string.IsNullOrEmpty(type)) return null;
            Effects[type] = definition;
            return type;
        }
        public static bool RegisterMagicEffectRequirement(string key,
            Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool> check)
        {
            if (key == null || check == null) return false;
            Checks[key] = check;
            return true;
        }
        public static float GetTotalPlayerActiveMagicEffectValue(Player player, string effectType, float scale,
            ItemDrop.ItemData ignoreThisItem) =>
            player.GetInventory().GetAllItems().Where(i => i.m_equipped && i != ignoreThisItem)
                .SelectMany(i => Magic(i)?["Effects"] as JArray ?? new JArray())
                .Where(e => (string)e["EffectType"] == effectType).Sum(e => (float?)e["EffectValue"] ?? 0f) * scale;
    }

    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
        public MagicItemEffect(string type, float value) { EffectType = type; EffectValue = value; }
    }

    public class MagicItem
    {
        // showRange and legendaryID change nothing here.
        public static string GetEffectText(MagicItemEffect effect, ItemRarity rarity, bool showRange, string legendaryID) =>
            API.Effects.TryGetValue(effect.EffectType, out var definition)
                ? string.Format((string)definition["DisplayText"], effect.EffectValue)
                : effect.EffectType + ": " + effect.EffectValue;
    }

    public static class LootRoller
    {
        // Magic 1-2 effects, Rare 2-4, ... Ancient 6-8; fewer effects weigh more.
        public static List<KeyValuePair<int, float>> GetEffectCountsPerRarity(ItemRarity rarity, bool useEnchantingUpgrades)
        {
            int low = (int)rarity + 1, high = rarity == ItemRarity.Magic ? 2 : low + 2;
            return Enumerable.Range(low, high - low + 1).Select(n => new KeyValuePair<int, float>(n, high - n + 1f)).ToList();
        }
        public static GameObject SpawnLootForDrop(GameObject prefab, Vector3 position, bool dropHasRarity)
        {
            var loot = Object.Instantiate(prefab);
            loot.transform.position = position;
            return loot;
        }
    }

    public static class EpicLootDropsHelper
    {
        // Every object dropped so far, for the host to print.
        public static readonly List<GameObject> Dropped = new List<GameObject>();

        // Places the batch on a ring around centerPos.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DropItems(List<GameObject> loot, Vector3 centerPos, float dropHemisphereRadius = 0.5f)
        {
            for (int i = 0; i < loot.Count; i++)
            {
                double angle = 2 * Math.PI * i / loot.Count;
                loot[i].transform.position = centerPos + new Vector3((float)Math.Cos(angle) * dropHemisphereRadius, 0f,
                    (float)Math.Sin(angle) * dropHemisphereRadius);
                Dropped.Add(loot[i]);
            }
        }
    }
}
