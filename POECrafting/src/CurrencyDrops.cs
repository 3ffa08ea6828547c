/*
 * Adds bonus currency to Epic Loot drops through a Harmony prefix on its DropItems method, and
 * gives currency items an Epic Loot loot-beam glow. The CurrencyDrops constructor binds the config
 * entries, finds SpawnLootForDrop by reflection and installs the patch. The static prefix reaches
 * that instance through Plugin.Instance.Drops. It finds the highest quality in the batch, then
 * rolls each eligible currency independently and appends any spawned objects to the same loot list
 * before DropItems runs. CurrencyGlow builds its beam in Start, copies the beam's materials so it
 * owns them, and destroys those copies when setup fails or the component is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using POECrafting.Core;
using UnityEngine;

namespace POECrafting
{
    internal sealed class CurrencyDrops
    {
        private readonly ConfigEntry<bool> enabled;
        /// <summary>
        /// Holds entries only for currencies where EssenceRules.IsActive is true. The prefix
        /// indexes it under that same check, so every lookup has a key.
        /// </summary>
        private readonly Dictionary<Currency, ConfigEntry<float>> chances = new Dictionary<Currency, ConfigEntry<float>>();
        private readonly ConfigEntry<float> chaosTierStep;
        /// <summary>
        /// Static Epic Loot spawner, invoked with the prefab, the drop position and true. Its
        /// result is cast to GameObject and added to the loot list.
        /// </summary>
        private readonly MethodInfo spawn;
        private readonly Plugin plugin;

        internal CurrencyDrops(Plugin plugin, Harmony harmony)
        {
            this.plugin = plugin;
            enabled = plugin.Config.Bind("Drops", "Enabled", true,
                new ConfigDescription("Add currencies alongside Epic Loot equipment and material drops.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            chaosTierStep = plugin.Config.Bind("Drops", "ChaosRarityStepMultiplier", 1f, new ConfigDescription(
                "Chaos chance = ChaosChancePercent * (1 + highest native loot quality index * this value), capped at 100%. Magic index is 0; Ancient is 5. Default base 5 gives 5/10/15/20/25/30%. Set 0 for flat chances. A zero base still disables Chaos.",
                new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Binds one "<Currency>ChancePercent" entry per active currency, limited to 0–100. The
            // Chaos and Caster branches only append extra description text.
            foreach (Currency currency in Enum.GetValues(typeof(Currency))) if (EssenceRules.IsActive(currency)) chances[currency] = plugin.Config.Bind("Drops",
                currency + "ChancePercent", CurrencyDropRules.DefaultChance(currency), new ConfigDescription("Independent percent chance for one " + CurrencyItems.Name(currency)
                + " when an Epic Loot drop batch contains " + CurrencyDropRules.MinimumQualityName(currency) + " or higher-quality equipment or crafting materials. Rolled once per eligible batch, regardless of stack size or number of items. 0 disables this drop; 100 guarantees it on eligible batches. Vaal also requires EnableVaal."
                + (currency == Currency.Chaos ? " This is the Magic-tier base; ChaosRarityStepMultiplier increases higher-tier chances." : "")
                + (EssenceRules.Base(currency) == Currency.Caster ? " Caster essences only drop in Mistlands, Ashlands and Deep North." : ""), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The throwOnError flag makes a missing Epic Loot type throw here in the constructor,
            // so a null type is never used later.
            Type roller = Type.GetType("EpicLoot.LootRoller, EpicLoot", true);
            spawn = roller.GetMethod("SpawnLootForDrop", BindingFlags.Static | BindingFlags.Public);
            Type drops = Type.GetType("EpicLoot.EpicLootDropsHelper, EpicLoot", true);
            harmony.Patch(drops.GetMethod("DropItems", BindingFlags.Static | BindingFlags.Public),
                prefix: new HarmonyMethod(typeof(CurrencyDrops), nameof(BeforeDropItems)));
        }

        /// <summary>
        /// Harmony fills the parameters by name from DropItems' own loot and centerPos. The method
        /// returns void, so the original always runs afterwards with the list as modified here.
        /// </summary>
        private static void BeforeDropItems(List<GameObject> loot, Vector3 centerPos)
        {
            CurrencyDrops drops = Plugin.Instance.Drops;
            // Exits without effect when the instance is not yet built, drops are disabled, there
            // is no list, or ObjectDB is not loaded yet (GetItemPrefab needs it).
            if (drops == null || !drops.enabled.Value || loot == null || !ObjectDB.instance) return;
            try
            {
                // A value of -1 means no item in the batch qualified, and Eligible receives -1.
                int quality = -1;
                foreach (GameObject item in loot)
                {
                    ItemDrop.ItemData data = item
                        ? item.GetComponent<ItemDrop>()?.m_itemData : null;
                    // Skips empty or broken entries and any prefab starting with "POEC_", so those
                    // items never raise the batch quality.
                    if (data == null || !data.m_dropPrefab || data.m_stack <= 0
                        || data.m_dropPrefab.name.StartsWith(
                            "POEC_", StringComparison.Ordinal)) continue;
                    // A material tier read from the prefab name wins. When it is negative, the
                    // bridge's rarity for the item is used instead. Only levels 0–5 count. For
                    // example, a level-1 material plus level-3 equipment gives quality 3.
                    int level = CurrencyDropRules.MaterialQuality(data.m_dropPrefab.name);
                    if (level < 0) level = drops.plugin.Bridge.Rarity(data);
                    if (level >= 0 && level <= 5)
                        quality = Math.Max(quality, level);
                }
                // Each currency is rolled separately, so one batch can yield several different
                // currencies.
                foreach (Currency currency in Enum.GetValues(typeof(Currency)))
                    if (EssenceRules.IsActive(currency)
                        && CurrencyDropRules.Eligible(currency, quality))
                {
                    if (currency == Currency.Vaal
                        && (!drops.plugin.EnableVaal.Value || !drops.plugin.Guard.Ready)) continue;
                    // Caster-based currencies also need a WorldGenerator and a biome at centerPos
                    // whose enum name passes CasterBiome.
                    if (EssenceRules.Base(currency) == Currency.Caster
                        && (WorldGenerator.instance == null
                        || !EssenceRules.CasterBiome(WorldGenerator.instance
                            .GetBiome(centerPos).ToString()))) continue;
                    float chance = drops.chances[currency].Value;
                    // Per the setting's description, a base of 5 with step 1 at quality 3 gives 5
                    // × (1 + 3 × 1) = 20%.
                    if (currency == Currency.Chaos) chance = CurrencyDropRules.ChaosChance(
                        chance, quality, drops.chaosTierStep.Value);
                    if (chance <= 0f) continue;
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(
                        CurrencyItems.Prefab(currency));
                    // The integer Range excludes its upper bound, so the roll lies in [0, 1). A
                    // missing prefab skips the currency silently.
                    if (!prefab || !CurrencyDropRules.ShouldDrop(chance,
                        UnityEngine.Random.Range(0, int.MaxValue) / (double)int.MaxValue)) continue;
                    loot.Add((GameObject)drops.spawn.Invoke(null, new object[] { prefab, centerPos, true }));
                }
            }
            catch (Exception error)
            {
                // Currencies added before the exception stay in the list, and DropItems still runs
                // because the prefix returns normally.
                drops.plugin.LogError("Currency bonus drops failed; original Epic Loot drops retained: " + error);
            }
        }
    }

    /// <summary>
    /// Attached to a currency item's object. It spawns an Epic Loot beam as a child, tinted by the
    /// beam quality of the Currency.
    /// </summary>
    public sealed class CurrencyGlow : MonoBehaviour
    {
        [SerializeField] internal Currency Currency;
        private readonly List<Material> ownedMaterials = new List<Material>();
        private GameObject beam;
        /// <summary>
        /// Static, so the failure warning is logged once per process across all instances.
        /// </summary>
        private static bool warned;

        private void Start()
        {
            // A Null graphics device means nothing is rendered, so no beam is built.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            try
            {
                FieldInfo field = Type.GetType("EpicLoot.EpicAssets, EpicLoot", true)
                    .GetField("MagicItemLootBeamPrefabs", BindingFlags.Static | BindingFlags.Public);
                GameObject[] prefabs = (GameObject[])field.GetValue(null);
                int quality = CurrencyDropRules.VisualQuality(Currency);
                // Throwing sends control to the catch, which undoes any partial setup.
                if (quality >= prefabs.Length || !prefabs[quality])
                    throw new InvalidOperationException("Epic Loot material beam is unavailable.");

                beam = Instantiate(prefabs[quality], transform);
                beam.transform.localPosition = Vector3.up * 0.01f;
                foreach (Renderer renderer in beam.GetComponentsInChildren<Renderer>(true))
                {
                    // Each non-null shared material is replaced with a copy that this component
                    // owns. Changes to this beam's materials therefore don't reach the prefab's
                    // materials, and ReleaseMaterials can destroy the copies.
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++) if (materials[i])
                    {
                        materials[i] = new Material(materials[i]);
                        ownedMaterials.Add(materials[i]);
                    }
                    renderer.sharedMaterials = materials;
                }

                Type setter = Type.GetType("EpicLoot.LootBeams.BeamColorSetter, EpicLoot", true);
                Component colors = beam.GetComponent(setter) ?? beam.AddComponent(setter);
                // Beam quality 0 is blue, 2 is red, 3 is orange, and every other value, such as 1,
                // is gold.
                Color color = quality == 3 ? new Color(1f, .55f, .15f) : quality == 0 ? new Color(.3f, .65f, 1f)
                    : quality == 2 ? new Color(.9f, .2f, .3f) : new Color(1f, .85f, .25f);
                setter.GetMethod("SetColor").Invoke(colors, new object[] { color });

                // Stops and disables every audio source so the beam stays silent.
                foreach (AudioSource audio in beam.GetComponentsInChildren<AudioSource>(true))
                {
                    audio.Stop();
                    audio.enabled = false;
                }
                Animator animator = beam.GetComponent<Animator>();
                if (animator) animator.Play("Show");
            }
            catch (Exception error)
            {
                if (beam) Destroy(beam);
                ReleaseMaterials();
                if (!warned)
                {
                    warned = true;
                    Jotunn.Logger.LogWarning("Currency glow unavailable: " + error.Message);
                }
            }
        }

        private void LateUpdate()
        {
            // Runs after Update each frame and resets any inherited rotation, so the beam stays
            // upright while the item tumbles.
            if (beam) beam.transform.rotation = Quaternion.identity;
        }

        private void OnDestroy() { ReleaseMaterials(); }

        /// <summary>
        /// Destroys only the material copies made in Start, and clears the list so a second call
        /// does nothing.
        /// </summary>
        private void ReleaseMaterials()
        {
            foreach (Material material in ownedMaterials) if (material) Destroy(material);
            ownedMaterials.Clear();
        }
    }
}
