// Data for the host's ObjectDB: the few game prefabs that the plug-in, its recipes and the
// commands use, with real item types, skills and damage. Names are kept as they are.
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

internal static class Catalogue
{
    internal static IEnumerable<GameObject> Prefabs()
    {
        foreach (string material in new[] { "Crystal", "AmberPearl", "Bronze", "Iron", "Obsidian", "Silver", "BlackMetal", "Bloodbag", "Honey", "Eitr" })
            yield return Prefab(material, material, Type.Material, Skill.None, default, 50);
        yield return Prefab("SwordIron", "Iron sword", Type.OneHandedWeapon, Skill.Swords, new HitData.DamageTypes { m_slash = 55 });
        yield return Prefab("AxeBronze", "Bronze axe", Type.OneHandedWeapon, Skill.Axes, new HitData.DamageTypes { m_slash = 20, m_chop = 25 });
        var bow = Prefab("Bow", "Crude bow", Type.Bow, Skill.Bows, new HitData.DamageTypes { m_pierce = 22 });
        Weapon(bow).m_attack.m_attackProjectile = Projectile("bow_projectile", 0f);
        yield return bow;
        var staff = Prefab("StaffFireball", "Staff of embers", Type.TwoHandedWeapon, Skill.ElementalMagic, new HitData.DamageTypes { m_fire = 60 });
        Weapon(staff).m_attack.m_attackEitr = 35f;
        Weapon(staff).m_attack.m_attackProjectile = Projectile("staff_fireball_projectile", 3f);
        yield return staff;
        var shield = Prefab("ShieldBronzeBuckler", "Bronze buckler", Type.Shield, Skill.Blocking, default);
        Weapon(shield).m_timedBlockBonus = 2f;
        yield return shield;
        yield return Prefab("HelmetLeather", "Leather helmet", Type.Helmet, Skill.None, default);
        yield return Prefab("ArmorIronChest", "Iron scale mail", Type.Chest, Skill.None, default);
        yield return Prefab("ArmorLeatherLegs", "Leather pants", Type.Legs, Skill.None, default);
        yield return Prefab("HelmetMage", "Eitr-weave hood", Type.Helmet, Skill.None, default);
        yield return Prefab("CapeDeerHide", "Deer hide cape", Type.Shoulder, Skill.None, default);
    }

    private static ItemDrop.ItemData.SharedData Weapon(GameObject prefab) => prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

    private static GameObject Prefab(string name, string itemName, Type type, Skill skill, HitData.DamageTypes damage, int stack = 1)
    {
        var prefab = new GameObject(name);
        prefab.transform.parent = StubEngine.PrefabRoot.transform;
        var data = prefab.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = prefab;
        // Names and descriptions are plain English here, whereas Valheim's item prefabs hold
        // $-prefixed localization tokens that the game translates for display.
        data.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = itemName, m_description = itemName + ".", m_itemType = type, m_skillType = skill, m_damages = damage, m_maxStackSize = stack
        };
        return prefab;
    }

    private static GameObject Projectile(string name, float area)
    {
        var prefab = new GameObject(name);
        prefab.transform.parent = StubEngine.PrefabRoot.transform;
        prefab.AddComponent<Projectile>().m_aoe = area;
        return prefab;
    }
}
