// Stand-in for the Epic Loot mod's BepInEx plug-in, its loot beam assets and its crafting materials.
using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.15.6")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        static readonly string[] Materials = { "Dust", "Essence", "Reagent", "Shard", "Runestone", "EtchedRunestone" };

        // Loads the effect table, makes the loot beams and adds the materials (e.g. "DustLegendary") to ObjectDB.
        private void Awake()
        {
            API.Effects.Clear();
            API.Sacrifices.Clear();
            API.Checks.Clear();
            EpicLootDropsHelper.Dropped.Clear();
            using (var reader = new StreamReader(typeof(API).Assembly.GetManifestResourceStream("EpicLoot.effects.json")))
                foreach (JObject effect in JArray.Parse(reader.ReadToEnd())) API.Effects[(string)effect["Type"]] = effect;
            EpicAssets.MagicItemLootBeamPrefabs = new GameObject[6];
            for (int quality = 0; quality < 6; quality++)
            {
                var rarity = (ItemRarity)quality;
                var beam = Prefab("LootBeam" + rarity);
                beam.AddComponent<Renderer>().sharedMaterials = new[] { new Material() };
                beam.AddComponent<AudioSource>();
                beam.AddComponent<Animator>();
                ColorUtility.TryParseHtmlString(API.GetRarityColorByIndex(quality), out var color);
                beam.AddComponent<LootBeams.BeamColorSetter>().SetColor(color);
                EpicAssets.MagicItemLootBeamPrefabs[quality] = beam;
                foreach (var material in Materials)
                {
                    var prefab = Prefab(material + rarity);
                    prefab.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData
                    {
                        m_dropPrefab = prefab, m_stack = 1,
                        m_shared = new ItemDrop.ItemData.SharedData
                        {
                            m_name = rarity + " " + (material == "EtchedRunestone" ? "Etched Runestone" : material),
                            m_itemType = ItemDrop.ItemData.ItemType.Material, m_maxStackSize = 100, m_weight = 0.1f
                        }
                    };
                    ObjectDB.instance.m_items.Add(prefab);
                }
            }
        }

        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.parent = StubEngine.PrefabRoot.transform;
            return prefab;
        }
    }

    public static class EpicAssets
    {
        // One loot beam per quality, Magic (0) to Ancient (5).
        public static GameObject[] MagicItemLootBeamPrefabs;
    }
}

namespace EpicLoot.LootBeams
{
    public class BeamColorSetter : MonoBehaviour
    {
        public Color Color;
        public void SetColor(Color color) => Color = color;
    }
}
