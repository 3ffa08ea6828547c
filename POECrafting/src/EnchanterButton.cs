/*
 * Adds a "POE Crafting" button to Epic Loot's enchanting table UI. The constructor resolves the
 * table's members by reflection and throws if any is missing. Update is meant to be called
 * repeatedly: it creates the button when the table root is active and the button is missing or
 * under a different root, and it disables the button while the tab scrim is shown. Clicking the
 * button hides the table and opens the crafting panel.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace POECrafting
{
    internal sealed class EnchanterButton
    {
        private readonly PropertyInfo instance;
        private readonly FieldInfo root, tabScrim;
        private readonly MethodInfo hide;
        private GameObject buttonObject;
        private Button button;

        internal EnchanterButton(EpicLootBridge bridge)
        {
            var type = bridge.ApiType.Assembly.GetType("EpicLoot_UnityLib.EnchantingTableUI", true);
            instance = AccessTools.Property(type, "instance") ?? throw new MissingMemberException(type.FullName, "instance");
            root = AccessTools.Field(type, "Root") ?? throw new MissingFieldException(type.FullName, "Root");
            tabScrim = AccessTools.Field(type, "TabScrim") ?? throw new MissingFieldException(type.FullName, "TabScrim");
            hide = AccessTools.Method(type, "Hide") ?? throw new MissingMethodException(type.FullName, "Hide");
        }

        internal void Update()
        {
            // The static instance property returns null when no table exists. In that case, or
            // when the root is inactive, nothing is touched.
            object table = instance.GetValue(null, null);
            GameObject uiRoot = table == null ? null : root.GetValue(table) as GameObject;
            if (uiRoot?.activeInHierarchy != true) return;

            // Rebuilds the button when Unity has destroyed it or when the table's root object has
            // changed.
            if (!buttonObject || buttonObject.transform.parent != uiRoot.transform)
            {
                Dispose();
                // Creates the button anchored to the root's bottom-left corner at offset (106,
                // 24), with a size of 180 by 34.
                buttonObject = GUIManager.Instance.CreateButton("POE Crafting", uiRoot.transform,
                    new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(106f, 24f), 180f, 34f);
                buttonObject.name = "POECraftingButton";
                button = buttonObject.GetComponent<Button>();
                button.onClick.AddListener(Open);
            }

            // A missing scrim counts as inactive, which leaves the button usable.
            button.interactable = (tabScrim.GetValue(table) as GameObject)?.activeSelf != true;
        }

        private void Open()
        {
            object table = instance.GetValue(null, null);
            // Rechecks the scrim at click time, because it may have appeared since the last
            // Update.
            if (table == null || (tabScrim.GetValue(table) as GameObject)?.activeSelf == true) return;
            // Hide is invoked without a target, as a static method.
            hide.Invoke(null, null);
            Plugin.Instance.Panel.OpenFromTable();
        }

        internal void Dispose()
        {
            if (buttonObject) Object.Destroy(buttonObject);
            buttonObject = null;
            button = null;
        }
    }
}
