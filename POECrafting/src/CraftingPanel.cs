/*
 * Shows an IMGUI window where the local player spends one currency item on one unequipped piece of
 * equipment. Update runs every frame. It turns deferred open requests from a table or from a
 * currency item into an open window once the native inventory UI has closed, closes the window
 * when the player dies, enters a cutscene or leaves the table, and toggles it with the configured
 * key. RefreshUi runs at most every quarter second unless forced, and rebuilds the equipment list,
 * currency counts and per-currency block reasons that DrawWindow reads. Enchant snapshots the
 * item's JSON, and Execute then revalidates, prepares the craft, consumes one currency and applies
 * the result, restoring the item and refunding the currency if a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using POECrafting.Core;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace POECrafting;

internal sealed class CraftingPanel
{
    /// <summary>
    /// Source of the open key and Vaal settings, the bridge used for enchantment reads and writes,
    /// the guard, and error logging.
    /// </summary>
    private readonly Plugin plugin;
    /// <summary>
    /// One generator shared by every engine that Validate and Execute build.
    /// </summary>
    private readonly System.Random random = new();
    /// <summary>
    /// False when the window was opened from a currency item; then Update and Validate skip the
    /// table-distance check, and the title and hint text change.
    /// </summary>
    private bool requiresTable = true;
    /// <summary>
    /// Selected equipment. Open clears it, and so does RefreshUi once the item no longer qualifies
    /// as equipment. A rollback also clears it.
    /// </summary>
    private ItemDrop.ItemData target;
    /// <summary>
    /// Display order of the currency list, and also the set that RefreshUi counts and validates.
    /// DrawWindow prints section headers before specific members, so reordering moves the headers
    /// with them.
    /// </summary>
    private static readonly Currency[] MenuOrder = {
        Currency.Transmutation, Currency.Augmentation, Currency.Regal,
        Currency.Exalted, Currency.PerfectExalted,
        Currency.Chaos, Currency.Divine, Currency.Annulment,
        Currency.Alchemy, Currency.Vaal,
        Currency.GemcuttersPrism,
        Currency.Physical, Currency.Body, Currency.Caster,
        Currency.GreaterPhysical, Currency.GreaterBody, Currency.GreaterCaster,
        Currency.PerfectPhysical, Currency.PerfectBody, Currency.PerfectCaster
    };
    /// <summary>
    /// Meaningful only while currencySelected is true.
    /// </summary>
    private Currency currency;
    /// <summary>
    /// Serialized state of the target, taken when Enchant is clicked; Execute refuses to craft if a
    /// fresh serialization differs.
    /// </summary>
    private string confirmationJson = "";
    private ItemDrop.ItemData[] equipment = Array.Empty<ItemDrop.ItemData>();
    /// <summary>
    /// Total stack size owned per currency, summed over all matching inventory stacks.
    /// </summary>
    private readonly Dictionary<Currency, int> counts = new();
    /// <summary>
    /// Per currency, null means the craft is allowed, or that something is owned but no item is
    /// selected. Otherwise it holds the reason shown to the player.
    /// </summary>
    private readonly Dictionary<Currency, string> availability = new();
    /// <summary>
    /// Lazily built tooltip text per item, emptied on every refresh.
    /// </summary>
    private readonly Dictionary<ItemDrop.ItemData, string> itemTooltips = new();
    private string message = "";
    private Vector2 itemScroll;
    private Vector2 currencyScroll;
    private Vector2 detailScroll;
    private Vector2 resultScroll;
    private string selectedDetails = "";
    private string selectedSummary = "";
    private string uiError = "";
    /// <summary>
    /// Reset at the start of each repaint, set by DrawRow for the row under the mouse, and drawn
    /// last by DrawTooltip.
    /// </summary>
    private string hoveredTooltip = "";
    private bool currencySelected;
    /// <summary>
    /// Both pending requests are set from outside and consumed by Update on a later frame.
    /// </summary>
    private bool pendingTableOpen;
    private Currency? pendingCurrency;
    private Rect window;
    private GUISkin skin;
    private Texture2D panelBackground;
    private Texture2D buttonBackground;
    private Texture2D hoverBackground;
    private Texture2D selectionBackground;
    private GUIStyle selectedButton;
    private GUIStyle tooltipStyle;
    private GUIStyle rowStyle;
    private GUIStyle rightLabel;
    private GUIStyle smallLabel;
    private GUIStyle cardStyle;
    /// <summary>
    /// Bridge read of the target's enchantment data; null when there is no target or no data.
    /// </summary>
    private JObject selectedMagic;
    /// <summary>
    /// Unscaled time before which a non-forced RefreshUi returns at once; zero makes the next call
    /// refresh.
    /// </summary>
    private float refreshAt;
    private Vector2 tooltipMouse;
    /// <summary>
    /// Screen rectangle of the visible part of the scroll list being drawn, used to ignore rows
    /// scrolled out of view.
    /// </summary>
    private Rect hoverViewport;
    internal bool IsOpen { get; private set; }

    internal CraftingPanel(Plugin plugin) => this.plugin = plugin;

    internal void Update()
    {
        Player player = Player.m_localPlayer;
        // A currency request waits while any inventory or native UI is visible. It is cleared
        // after a single attempt, so a dead, busy or chatting player does not get the window
        // later.
        if (pendingCurrency.HasValue && !InventoryGui.IsVisible() && !CorruptionGuard.NativeUiVisible())
        {
            Currency selected = pendingCurrency.Value;
            pendingCurrency = null;
            if (player && !player.IsDead() && !player.InCutscene() && Chat.instance?.HasFocus() != true && !Menu.IsVisible() && !global::Console.IsVisible())
            {
                Open(false, selected);
                player.Message(MessageHud.MessageType.Center,
                    "Select equipment, then press Enchant. No crafting table needed.");
            }
        }
        // A table request also needs the table to be in reach at the moment the request is
        // consumed.
        if (pendingTableOpen && !InventoryGui.IsVisible() && !CorruptionGuard.NativeUiVisible())
        {
            pendingTableOpen = false;
            if (player && !player.IsDead() && !player.InCutscene() && NearTable(player)
                    && Chat.instance?.HasFocus() != true && !Menu.IsVisible() && !global::Console.IsVisible())
                Open();
        }
        // Runs before the refresh so a closed window never refreshes. A window opened from a
        // currency item ignores distance.
        if (IsOpen && (!player || player.IsDead() || player.InCutscene()
                || (requiresTable && !NearTable(player)))) { Close(); return; }
        if (!player || player.IsDead() || player.InCutscene()) return;
        if (IsOpen) RefreshUi(player);
        // The key closes an open window. Otherwise it opens one only beside a table with no other
        // UI focused.
        if (Input.GetKeyDown(plugin.OpenKey.Value))
        {
            if (IsOpen) Close();
            else if (!NearTable(player)) player.Message(MessageHud.MessageType.Center, "Stand within four metres of an Epic Loot enchanting table.");
            else if (CorruptionGuard.NativeUiVisible() || InventoryGui.IsVisible()
                    || Chat.instance?.HasFocus() == true || Menu.IsVisible() || global::Console.IsVisible())
                player.Message(MessageHud.MessageType.Center, "Close other windows before opening currency crafting.");
            else Open();
        }
        if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
    }

    /// <summary>
    /// Only records the request; Update opens the window once the inventory and native UI have
    /// closed.
    /// </summary>
    internal void OpenFromTable() => pendingTableOpen = true;

    /// <summary>
    /// Cancels any table request, so the currency path wins, and stores the currency in its
    /// canonical form.
    /// </summary>
    internal void OpenFromCurrency(Currency selected)
    {
        pendingTableOpen = false;
        pendingCurrency = EssenceRules.Canonical(selected);
    }

    /// <summary>
    /// Ignored while already open. Each open clears the target, message, tooltips and scroll
    /// positions, and forces a refresh. Without a currency the previous value stays but is unused,
    /// because currencySelected is false.
    /// </summary>
    private void Open(bool tableRequired = true, Currency? selected = null)
    {
        if (IsOpen) return;
        requiresTable = tableRequired;
        target = null;
        currencySelected = selected.HasValue;
        message = "";
        if (selected.HasValue) currency = selected.Value;
        itemTooltips.Clear();
        refreshAt = 0;
        detailScroll = resultScroll = Vector2.zero;
        // Capped at 900×660 with a 12 px margin. For example, on an 800×600 screen the width is
        // 776, the height is 576 and the window sits at (12, 12).
        float width = Math.Min(900, Screen.width - 24), height = Math.Min(660, Screen.height - 24);
        window = new Rect(Math.Max(0, (Screen.width - width) / 2), Math.Max(0, (Screen.height - height) / 2), width, height);
        IsOpen = true;
        // Paired with the unblock in Close.
        GUIManager.BlockInput(true);
    }
    /// <summary>
    /// Pending requests are cleared even when the window is already closed, so a queued open cannot
    /// fire afterwards.
    /// </summary>
    internal void Close()
    {
        pendingTableOpen = false;
        pendingCurrency = null;
        if (!IsOpen) return;
        IsOpen = false;
        hoveredTooltip = "";
        GUIManager.BlockInput(false);
    }

    /// <summary>
    /// Destroys the skin copy and the textures that EnsureSkin created.
    /// </summary>
    internal void Dispose()
    {
        Close();
        if (skin) UnityEngine.Object.Destroy(skin);
        if (panelBackground) UnityEngine.Object.Destroy(panelBackground);
        if (buttonBackground) UnityEngine.Object.Destroy(buttonBackground);
        if (hoverBackground) UnityEngine.Object.Destroy(hoverBackground);
        if (selectionBackground) UnityEngine.Object.Destroy(selectionBackground);
    }

    /// <summary>
    /// Checks every collider within 4 m and walks up its parents, so a collider on a child object
    /// of a table also counts.
    /// </summary>
    private static bool NearTable(Player player)
    {
        foreach (Collider collider in Physics.OverlapSphere(player.transform.position, 4f))
            for (Transform transform = collider.transform; transform; transform = transform.parent)
                if (transform.name.StartsWith("piece_enchantingtable", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Only unequipped single items whose item type name is in the list qualify. The comparison
    /// uses enum names as strings, so a listed name that the enum lacks never matches.
    /// </summary>
    private static bool Equipment(ItemDrop.ItemData item) => !item.m_equipped && item.m_stack == 1 &&
        new[] { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Bows", "Crossbow", "Crossbows", "Shield",
            "Helmet", "Chest", "Legs", "Shoulder" }.Contains(item.m_shared.m_itemType.ToString());

    private static string GuardEffect(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "ModifyBlockPower" : "ModifyArmor";

    /// <summary>
    /// The eitr flag is true if either the primary or the secondary attack costs eitr.
    /// </summary>
    private static string SlotEffect(Currency choice, ItemDrop.ItemData item) => EssenceRules.SlotEffect(
        choice, item.m_shared.m_itemType.ToString(), item.m_shared.m_skillType.ToString(),
        item.m_shared.m_attack?.m_attackEitr > 0 || item.m_shared.m_secondaryAttack?.m_attackEitr > 0);

    /// <summary>
    /// Essences get their slot effect, or "" when none fits. Every other currency gets block power
    /// for shields and armour otherwise.
    /// </summary>
    private static string GuaranteedEffect(Currency choice, ItemDrop.ItemData item) =>
        EssenceRules.IsSlot(choice) ? SlotEffect(choice, item) ?? "" : GuardEffect(item);

    private static bool IsWeapon(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType.ToString().Contains("Weapon") ||
        item.m_shared.m_itemType.ToString().Contains("Bow") ||
        item.m_shared.m_itemType.ToString().Contains("bow");

    internal void Draw()
    {
        if (!IsOpen) return;
        // The previous GUI state is saved and restored in finally, so drawing done elsewhere keeps
        // its skin and colours even if this window throws.
        GUISkin oldSkin = GUI.skin;
        Color oldColor = GUI.color;
        Color oldContent = GUI.contentColor;
        Color oldBackground = GUI.backgroundColor;
        bool oldEnabled = GUI.enabled;
        try
        {
            EnsureSkin();
            GUI.skin = skin;
            GUI.backgroundColor = GUI.contentColor = GUI.color = Color.white;
            GUI.enabled = true;
            window = GUI.Window(738251, window, DrawWindow, requiresTable
                ? "POE Currency Crafting"
                : "POE Currency Crafting · Inventory");
        }
        finally
        {
            GUI.skin = oldSkin;
            GUI.color = oldColor;
            GUI.contentColor = oldContent;
            GUI.backgroundColor = oldBackground;
            GUI.enabled = oldEnabled;
        }
    }

    /// <summary>
    /// Built once, during the first Draw, from a copy of the active skin, so the shared skin stays
    /// unchanged. Dispose destroys it.
    /// </summary>
    private void EnsureSkin()
    {
        if (skin) return;
        skin = UnityEngine.Object.Instantiate(GUI.skin);
        panelBackground = SolidTexture(new Color(0.10f, 0.085f, 0.065f, 1));
        buttonBackground = SolidTexture(new Color(0.22f, 0.19f, 0.14f, 1));
        hoverBackground = SolidTexture(new Color(0.36f, 0.30f, 0.19f, 1));
        // Gold 3×3 frame with a dark centre pixel. With selectedButton's 1 px border the centre
        // stretches and the edges stay gold, and point filtering keeps the edge sharp.
        selectionBackground = new Texture2D(3, 3);
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
                selectionBackground.SetPixel(x, y, x == 1 && y == 1
                    ? new Color(0.18f, 0.15f, 0.10f) : new Color(0.85f, 0.65f, 0.28f));
        selectionBackground.filterMode = FilterMode.Point;
        selectionBackground.Apply();
        foreach (GUIStyleState state in new[] {
            skin.window.normal, skin.window.hover, skin.window.active, skin.window.focused,
            skin.window.onNormal, skin.window.onHover, skin.window.onActive, skin.window.onFocused })
            SetStyleState(state, panelBackground);
        foreach (GUIStyleState state in new[] { skin.button.normal, skin.button.onNormal })
            SetStyleState(state, buttonBackground);
        foreach (GUIStyleState state in new[] { skin.button.hover, skin.button.active, skin.button.focused,
            skin.button.onHover, skin.button.onActive, skin.button.onFocused })
            SetStyleState(state, hoverBackground);
        // A zero border makes the solid 1×1 textures stretch without slicing.
        skin.window.border = skin.button.border = new RectOffset();
        skin.window.padding = new RectOffset(14, 14, 32, 14);
        skin.window.fontSize = 16; skin.label.fontSize = skin.button.fontSize = 14;
        skin.label.normal.textColor = Color.white;
        skin.label.wordWrap = skin.button.wordWrap = true;
        skin.label.richText = true;
        skin.button.padding = new RectOffset(8, 8, 6, 6);
        selectedButton = new GUIStyle(skin.button) { border = new RectOffset(1, 1, 1, 1) };
        foreach (GUIStyleState state in new[] { selectedButton.normal, selectedButton.hover,
            selectedButton.active, selectedButton.focused })
            SetStyleState(state, selectionBackground);
        tooltipStyle = new GUIStyle(skin.label) { padding = new RectOffset(12, 12, 10, 10), wordWrap = true };
        SetStyleState(tooltipStyle.normal, panelBackground);
        rowStyle = new GUIStyle(skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false,
            clipping = TextClipping.Clip };
        rightLabel = new GUIStyle(rowStyle) { alignment = TextAnchor.MiddleRight };
        smallLabel = new GUIStyle(skin.label) { fontSize = 12, wordWrap = false,
            clipping = TextClipping.Clip };
        cardStyle = new GUIStyle(skin.box) { padding = new RectOffset(10, 10, 8, 8), border = new RectOffset() };
        SetStyleState(cardStyle.normal, buttonBackground);
    }

    private static Texture2D SolidTexture(Color color)
    {
        var texture = new Texture2D(1, 1);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }

    private static void SetStyleState(GUIStyleState state, Texture2D background)
    {
        state.background = background;
        state.textColor = Color.white;
    }

    private void DrawWindow(int id)
    {
        tooltipMouse = Event.current.mousePosition;
        // IMGUI calls this for layout and repaint events. Hover is set only during repaint, so it
        // is cleared only then.
        if (Event.current.type == EventType.Repaint) hoveredTooltip = "";
        Player player = Player.m_localPlayer; if (!player) { Close(); return; } RefreshUi(player);
        if (GUI.Button(new Rect(window.width - 80, 27, 66, 24), "Close")) Close();
        // For a 900×660 window: card height is 154, footer height is 88, list height is
        // 660−54−154−88−30 = 334, and column width is (900−40)/2 = 430. The right column starts at
        // x 456, the cards at y 398 and the footer at y 560.
        float cardHeight = Math.Min(154, window.height * .24f), footerHeight = Math.Min(88, window.height * .25f);
        float listHeight = Math.Max(40, window.height - 54 - cardHeight - footerHeight - 30), width = (window.width - 40) / 2;
        GUILayout.BeginArea(new Rect(14, 54, width, listHeight));
        GUILayout.Label("Select an item · unequipped equipment");
        // Called straight after the header label, so the label's last rect marks the top of the
        // visible list.
        SetHoverViewport(width, listHeight); itemScroll = GUILayout.BeginScrollView(itemScroll);
        bool refresh = false;
        foreach (ItemDrop.ItemData item in equipment)
        {
            string name = Localization.instance.Localize(item.m_shared.m_name);
            bool selected = target == item;
            int rarity = plugin.Bridge.Rarity(item);
            // Rarity outside 0–5 is shown as Ordinary, and RarityColor returns white for it.
            string quality = rarity is >= 0 and <= 5 ? CurrencyDropRules.QualityName(rarity) : "Ordinary";
            if (CorruptionGuard.IsCorrupted(item)) quality += " · Corrupted";
            Rect row = GUILayoutUtility.GetRect(0, 44, GUILayout.ExpandWidth(true));
            string tooltip = "";
            // The tooltip is built only for the hovered row and cached. The cache empties on each
            // refresh, so it is rebuilt at most every quarter second.
            if (IsHovered(row) && !itemTooltips.TryGetValue(item, out tooltip))
                itemTooltips[item] = tooltip = name + "\n" + Localization.instance.Localize(item.GetTooltip());
            // A click selects the item, resets the detail scroll and requests a forced refresh
            // after both lists.
            if (DrawRow(row, item.GetIcon(), name, quality, "", tooltip, RarityColor(rarity), selected, false))
            { target = item; detailScroll = Vector2.zero; refresh = true; }
        }
        GUILayout.EndScrollView(); GUILayout.EndArea(); GUILayout.BeginArea(new Rect(26 + width, 54, width, listHeight));
        GUILayout.Label(currencySelected ? "Currency selected · hover for its effect" : "Select a currency · hover for its effect");
        SetHoverViewport(width, listHeight); currencyScroll = GUILayout.BeginScrollView(currencyScroll);
        foreach (Currency choice in MenuOrder)
        {
            if (choice == Currency.Transmutation) GUILayout.Label("Orbs", smallLabel);
            if (choice == Currency.Physical) GUILayout.Label("Essences · Magic tier", smallLabel);
            if (choice == Currency.GemcuttersPrism) GUILayout.Label("Shard crafting", smallLabel);
            if (choice == Currency.GreaterPhysical) GUILayout.Label("Greater essences · Legendary tier", smallLabel);
            if (choice == Currency.PerfectPhysical) GUILayout.Label("Perfect essences · Mythic tier", smallLabel);
            // Missing entries leave owned at 0 and unavailable null.
            counts.TryGetValue(choice, out int owned); availability.TryGetValue(choice, out string unavailable);
            bool selected = currencySelected && currency == choice;
            string currencyTooltip = CurrencyItems.Description(choice);
            if (EssenceRules.IsSlot(choice) && target != null)
                currencyTooltip = "Selected equipment: " + EssenceRules.EffectLabel(SlotEffect(choice, target)) +
                    "\n\n" + currencyTooltip;
            currencyTooltip += "\nMinimum drop tier: " + CurrencyDropRules.MinimumQualityName(choice) + ".";
            if (choice is Currency.Exalted or Currency.PerfectExalted)
                if (selectedMagic != null) currencyTooltip += "\nSelected item limit: " + plugin.Bridge.MaximumEffects((int)selectedMagic["Rarity"]) + " effects.";
            if (unavailable != null) currencyTooltip += "\n\n" + unavailable;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(CurrencyItems.Prefab(choice)) : null;
            Sprite sprite = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            Rect row = GUILayoutUtility.GetRect(0, 44, GUILayout.ExpandWidth(true));
            // Blank when available, "None owned" at zero count, and otherwise the reason. A reason
            // longer than 48 characters keeps its first 45 and an ellipsis.
            string subtitle = unavailable == null ? "" : owned == 0 ? "None owned" :
                (unavailable.Length > 48 ? unavailable.Substring(0, 45) + "…" : unavailable);
            // Unavailable rows are dimmed but stay clickable, so their reason can still be chosen
            // and shown.
            if (DrawRow(row, sprite, CurrencyItems.Name(choice), subtitle, "×" + owned,
                currencyTooltip, RarityColor(CurrencyDropRules.MinimumQuality(choice)), selected, unavailable != null))
            { currency = choice; currencySelected = true; refresh = true; }
        }
        // Forced refresh after both lists, so the footer below reads availability that matches the
        // click.
        GUILayout.EndScrollView(); GUILayout.EndArea(); if (refresh) RefreshUi(player, true);
        float cardY = 64 + listHeight;
        GUILayout.BeginArea(new Rect(14, cardY, width, cardHeight), cardStyle);
        if (target != null)
        { GUILayout.BeginHorizontal(); DrawIcon(GUILayoutUtility.GetRect(38, 38, GUILayout.Width(38)), target.GetIcon());
          GUILayout.BeginVertical(); GUILayout.Label(Localization.instance.Localize(target.m_shared.m_name), rowStyle); GUILayout.Label(selectedSummary, smallLabel); GUILayout.EndVertical(); GUILayout.EndHorizontal();
          detailScroll = GUILayout.BeginScrollView(detailScroll); GUILayout.Label(selectedDetails); GUILayout.EndScrollView(); }
        else GUILayout.Label("Select equipment above to inspect its effects and shard slots.");
        GUILayout.EndArea();
        GUILayout.BeginArea(new Rect(26 + width, cardY, width, cardHeight), cardStyle);
        GUILayout.Label("Last craft"); resultScroll = GUILayout.BeginScrollView(resultScroll);
        if (currencySelected && EssenceRules.IsSlot(currency) && target != null)
            GUILayout.Label("Guaranteed: " + EssenceRules.EffectLabel(SlotEffect(currency, target)));
        GUILayout.Label(string.IsNullOrEmpty(message) ? (requiresTable ? "The changes from your next craft will appear here." :
            "Choose equipment on the left, then click Enchant. Uses one " + CurrencyItems.Name(currency) + ". No crafting table needed. Opening or closing this window costs nothing.") : message);
        GUILayout.EndScrollView(); GUILayout.EndArea();
        // Precedence: a refresh error, then no item, then no currency, then the currency's
        // availability entry. Null enables Enchant.
        string blocked = uiError != "" ? uiError : target == null ? "Select an item." : !currencySelected ? "Select a currency." : availability[currency];
        GUILayout.BeginArea(new Rect(14, window.height - footerHeight - 12, window.width - 28, footerHeight));
        // Empty until both an item and a currency are chosen.
        string status = target != null && currencySelected ? blocked ?? "Uses one " + CurrencyItems.Name(currency) + "." : "";
        if (currencySelected && currency == Currency.Vaal) status = "<color=#e8b85c>Permanent corruption</color> · " + status;
        GUILayout.Label(status, GUILayout.Height(Math.Max(18, footerHeight - 42)));
        GUI.enabled = blocked == null;
        if (GUILayout.Button("Enchant", GUILayout.Height(34)))
        {
            // The snapshot and Execute happen in the same click. Execute compares the snapshot
            // only after Validate has run.
            confirmationJson = plugin.Bridge.Json(target);
            Execute(player);
        }
        GUI.enabled = true;
        GUILayout.EndArea();
        // The drag strip is the top 25 px, excluding the 90 px that holds Close.
        GUI.DragWindow(new Rect(0, 0, window.width - 90, 25));
        // Drawn last so it sits above every row.
        DrawTooltip();
    }

    private void DrawTooltip()
    {
        // Only drawn on repaint, after DrawRow has set the text this frame.
        if (!IsOpen || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(hoveredTooltip)) return;
        float width = Math.Min(420, window.width - 16);
        tooltipStyle.fontSize = 14;
        float height = tooltipStyle.CalcHeight(new GUIContent(hoveredTooltip), width);
        // Shrinks the font from 14 down to 10 until the text fits the window height less 16.
        // Beyond that the label is cut to that height.
        while (height > window.height - 16 && tooltipStyle.fontSize > 10)
        {
            tooltipStyle.fontSize--;
            height = tooltipStyle.CalcHeight(new GUIContent(hoveredTooltip), width);
        }
        height = Math.Min(height, window.height - 16);
        // Offset (16, 20) from the mouse, clamped 8 px inside the window. With a 900 px window, a
        // 420 px tooltip and the mouse at x 700, x becomes min(716, 472) = 472.
        GUI.Label(new Rect(Math.Max(8, Math.Min(tooltipMouse.x + 16, window.width - width - 8)),
            Math.Max(8, Math.Min(tooltipMouse.y + 20, window.height - height - 8)), width, height),
            hoveredTooltip, tooltipStyle);
    }

    private bool DrawRow(Rect row, Sprite icon, string name, string subtitle, string quantity,
        string tooltip, Color rarity, bool selected, bool dim)
    {
        if (IsHovered(row)) hoveredTooltip = tooltip;
        // The button carries no text; the icon, labels and check mark are drawn over it so that
        // everything shares the row's click area.
        bool clicked = GUI.Button(row, "", selected ? selectedButton : skin.button);
        GUI.color = dim ? new Color(1, 1, 1, 0.45f) : Color.white;
        // The rarity stripe is a dark base plus a white texture tinted by rarity. Multiplying by
        // GUI.color keeps the dimmed alpha.
        GUI.DrawTexture(new Rect(row.x + 2, row.y + 3, 3, row.height - 6), buttonBackground);
        Color previous = GUI.color;
        GUI.color *= rarity;
        GUI.DrawTexture(new Rect(row.x + 2, row.y + 3, 3, row.height - 6), Texture2D.whiteTexture);
        GUI.color = previous;
        DrawIcon(new Rect(row.x + 9, row.y + 6, 32, 32), icon);
        // Reserves 68 px for a count such as "×3" and 20 px for the check mark when there is none.
        float quantityWidth = string.IsNullOrEmpty(quantity) ? 20 : 68;
        GUI.Label(new Rect(row.x + 48, row.y + (subtitle.Length == 0 ? 9 : 2),
            Math.Max(10, row.width - 48 - quantityWidth), 24), name, rowStyle);
        if (subtitle.Length > 0)
            GUI.Label(new Rect(row.x + 48, row.y + 25, Math.Max(10, row.width - 48 - quantityWidth), 17), subtitle, smallLabel);
        if (quantity.Length > 0)
            GUI.Label(new Rect(row.xMax - 66, row.y + 9, 44, 24), quantity, rightLabel);
        GUI.color = Color.white;
        if (selected) GUI.Label(new Rect(row.xMax - 20, row.y + 10, 17, 24), "✓", rowStyle);
        return clicked;
    }

    private void SetHoverViewport(float width, float height)
    {
        // Layout events have no final rects, so the viewport is updated only on repaint.
        if (Event.current.type != EventType.Repaint) return;
        Vector2 topLeft = GUIUtility.GUIToScreenPoint(new Vector2(0, GUILayoutUtility.GetLastRect().yMax));
        Vector2 bottomRight = GUIUtility.GUIToScreenPoint(new Vector2(0, height));
        // It spans from below the header to the bottom of the area, less 20 px of width for the
        // scrollbar.
        hoverViewport = new Rect(topLeft.x, topLeft.y, Math.Max(0, width - 20), Math.Max(0, bottomRight.y - topLeft.y));
    }

    /// <summary>
    /// row.Contains tests in scroll-content coordinates, where a row scrolled out of view can still
    /// be under the mouse. The viewport test in screen space rejects those rows.
    /// </summary>
    private bool IsHovered(Rect row) => Event.current.type == EventType.Repaint && row.Contains(Event.current.mousePosition) &&
        hoverViewport.Contains(GUIUtility.GUIToScreenPoint(Event.current.mousePosition));

    private static void DrawIcon(Rect rect, Sprite sprite)
    {
        if (!sprite || Event.current.type != EventType.Repaint) return;
        // The sprite may occupy part of an atlas texture, so the UV bounding box selects just its
        // region.
        Vector2[] uv = sprite.uv; float x = uv.Min(v => v.x), y = uv.Min(v => v.y);
        GUI.DrawTextureWithTexCoords(rect, sprite.texture,
            new Rect(x, y, uv.Max(v => v.x) - x, uv.Max(v => v.y) - y));
    }

    private void RefreshUi(Player player, bool force = false)
    {
        // Non-forced calls run at most every 0.25 s of unscaled time. A call at 10.0 s sets the
        // next allowed time to 10.25 s.
        if (!force && Time.unscaledTime < refreshAt) return; refreshAt = Time.unscaledTime + .25f;
        try
        {
            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            // The target is dropped once it is equipped, stacked or gone from the inventory.
            equipment = items.Where(Equipment).ToArray(); if (target != null && !equipment.Contains(target)) target = null;
            itemTooltips.Clear();
            selectedMagic = target == null ? null : plugin.Bridge.Read(target);
            foreach (Currency choice in MenuOrder)
            {
                counts[choice] = items.Where(i => i.m_dropPrefab &&
                    CurrencyItems.Matches(i.m_dropPrefab.name, choice)).Sum(i => i.m_stack);
                // With nothing owned the reason is always the missing currency. With no target the
                // entry is null, and otherwise Validate decides with that currency passed
                // explicitly.
                availability[choice] = counts[choice] == 0 ? "None owned. You need one " +
                    CurrencyItems.Name(choice) + "." : target == null ? null : Validate(player, choice);
            }
            if (selectedMagic == null)
            {
                selectedSummary = "Ordinary · 0 effects · 0/3 shard slots";
                selectedDetails = "No enchantment effects.";
            }
            else if ((bool?)selectedMagic["IsUnidentified"] == true)
            {
                selectedSummary = "Unidentified";
                selectedDetails = "Identify this equipment to reveal its enchantments.";
            }
            else
            {
                int rarity = (int)selectedMagic["Rarity"];
                var effects = (JArray)selectedMagic["Effects"];
                // For example: Legendary · 2/4 effects · 1/3 shard slots. A missing socket count
                // reads as 0.
                selectedSummary = $"{CurrencyDropRules.QualityName(rarity)} · {effects.Count}/{plugin.Bridge.MaximumEffects(rarity)} effects · {(int?)selectedMagic["SocketCount"] ?? 0}/3 shard slots";
                selectedDetails = effects.Count == 0 ? "No enchantment effects." :
                    string.Join("\n", effects.OfType<JObject>().Select(e => "• " + plugin.Bridge.EffectText(e, selectedMagic)));
                if (CorruptionGuard.IsCorrupted(target)) selectedDetails += "\n<color=#e8b85c>Corrupted · enchantments locked</color>";
            }
            if (target != null && ArmourRules.IsArmour(target.m_shared.m_itemType.ToString()))
            {
                ArmourArchetype kind = plugin.Bridge.ArmourType(target);
                selectedSummary += $" · {kind} armour";
                // Armour archetype adds a one-line hint on which bonuses that kind favours.
                selectedDetails += "\n" + kind switch {
                    ArmourArchetype.Magical => "Favours eitr and casting-cost bonuses.",
                    ArmourArchetype.Defensive => "Favours armour and protection bonuses.",
                    ArmourArchetype.Agile => "Favours stamina and movement-cost bonuses.",
                    _ => "Neutral effect weighting."
                };
                if (target.m_shared.m_itemType.ToString() == "Legs")
                    selectedDetails += "\nMovement-speed rolls are leggings-only, up to 30%.";
            }
            uiError = "";
        }
        catch (Exception exc) { if (uiError.Length == 0) plugin.LogError(exc.ToString()); selectedMagic = null;
            selectedSummary = "Unavailable"; selectedDetails = "Item information unavailable.";
            uiError = "Item information unavailable. See the BepInEx log."; }
    }

    /// <summary>
    /// Colour comes from the bridge as an HTML string; an out-of-range rarity or an unparsable
    /// string gives white.
    /// </summary>
    private Color RarityColor(int rarity) => rarity < 0 || rarity > 5 ? Color.white :
        ColorUtility.TryParseHtmlString(plugin.Bridge.Call<string>("GetRarityColorByIndex", rarity), out Color color) ? color : Color.white;

    /// <summary>
    /// Checks run in order and the first failure returns its message; null means the craft may
    /// proceed. An explicit choice is checked even when no currency is selected, which is how
    /// RefreshUi fills availability.
    /// </summary>
    private string Validate(Player player, Currency? choice = null)
    {
        if (target == null) return "Select an item.";
        if (!choice.HasValue && !currencySelected) return "Select a currency.";
        Currency selected = choice ?? currency;
        if (!player.GetInventory().ContainsItem(target) || !Equipment(target))
            return "The selected item must be unequipped and in your inventory.";
        if (requiresTable && !NearTable(player)) return "Move closer to the enchanting table.";
        if (CorruptionGuard.NativeUiVisible() || InventoryGui.IsVisible()) return "Close other crafting windows.";
        // The item must be able to carry enchantments and must already be identified.
        if (!plugin.Bridge.Call<bool>("CanBeMagicItem", target) || plugin.Bridge.Call<bool>("IsUnidentified", target))
            return "This equipment is not eligible, or must be identified first.";
        if (selected == Currency.Vaal && (!plugin.EnableVaal.Value || !plugin.Guard.Ready))
            return "Experimental Vaal crafting is disabled. See the project playtest guide.";
        if (EssenceRules.IsSlot(selected) && SlotEffect(selected, target) == null)
            return "This essence does not suit this equipment.";
        JObject magic = plugin.Bridge.Read(target);
        // Alchemy is refused on any base whose enchantment data records augment or temper history.
        if (selected == Currency.Alchemy && magic != null && CraftingEngine.HasHistory(magic))
            return "Alchemy requires a base without augment or temper history.";
        // The engine applies the currency's own rules, given current data, corruption state and
        // the guaranteed effect.
        string blocked = plugin.Bridge.Engine(target, random)
            .Validate(magic, CorruptionGuard.IsCorrupted(target), selected, GuaranteedEffect(selected, target));
        if (blocked != null) return blocked;
        return CurrencyStack(player, selected) == null ? "You need one " + CurrencyItems.Name(selected) + " in your inventory." : null;
    }

    /// <summary>
    /// First stack with a positive count whose drop prefab matches the currency; null if none.
    /// </summary>
    private ItemDrop.ItemData CurrencyStack(Player player, Currency? choice = null) => player.GetInventory().GetAllItems().FirstOrDefault(i =>
        i.m_stack > 0 && i.m_dropPrefab &&
        CurrencyItems.Matches(i.m_dropPrefab.name, choice ?? currency));
    private void Execute(Player player)
    {
        // Rollback runs only after the currency has been removed, and uses the clones taken before
        // that.
        bool changed = false;
        ItemDrop.ItemData original = null;
        ItemDrop.ItemData refund = null;
        Inventory inventory = player.GetInventory();
        try
        {
            string blocked = Validate(player);
            if (blocked != null) throw new InvalidOperationException(blocked);
            // Any change to the item since the click, such as another craft or external edit,
            // cancels before anything is spent.
            if (plugin.Bridge.Json(target) != confirmationJson)
                throw new InvalidOperationException("The item changed after confirmation. Select it again.");
            ItemDrop.ItemData baseItem = target;
            JObject before = plugin.Bridge.Read(baseItem);
            // Prepare only computes the outcome; the text is built from the before and after data
            // before the item is touched.
            CraftResult prepared = plugin.Bridge.Engine(baseItem, random)
                .Prepare(before, false, currency, GuaranteedEffect(currency, baseItem));
            string result = CraftFeedback.Describe(before, prepared.ApplyMagic ? prepared.Magic : before,
                plugin.Bridge.EffectText, prepared.Corrupted);
            var stack = CurrencyStack(player);
            // Clones are taken before any change: the item as it was, and a single unit of
            // currency to refund.
            original = baseItem.Clone();
            refund = stack.Clone();
            refund.m_stack = 1;
            if (!inventory.RemoveItem(stack, 1))
                throw new InvalidOperationException("The currency could not be consumed.");
            changed = true;
            // Only outcomes flagged ApplyMagic write enchantment data; a corrupting outcome may
            // also just mark the item.
            if (prepared.ApplyMagic && !plugin.Bridge.Apply(baseItem, prepared.Magic))
                throw new InvalidOperationException("Epic Loot rejected the prepared item.");
            if (prepared.Corrupted) CorruptionGuard.Mark(baseItem);
            // Invalidate runs after the item changes, then a forced refresh updates counts and
            // details at once.
            plugin.Bridge.Invalidate(player);
            message = CurrencyItems.Name(currency) + " · " + Localization.instance.Localize(baseItem.m_shared.m_name) + "\n" + result;
            itemTooltips.Remove(baseItem);
            resultScroll = Vector2.zero;
            RefreshUi(player, true);
        }
        catch (Exception exc)
        {
            // Replaces the target with its pre-craft clone at the same grid position and refunds
            // one currency. Each step that fails is logged, not thrown.
            if (changed && original != null && refund != null)
            {
                if (target != null && inventory.ContainsItem(target) && inventory.RemoveItem(target))
                {
                    if (!inventory.AddItem(original, original.m_gridPos))
                        plugin.LogError("Could not restore the target item: " + original.m_shared.m_name);
                    // The old target object has left the inventory, so the selection is cleared.
                    target = null;
                }
                else plugin.LogError("Craft rollback could not find the target item. Preserve this log and the character backup.");
                if (!inventory.AddItem(refund)) plugin.LogError("Could not refund currency: " + refund.m_shared.m_name);
            }
            plugin.LogError("Currency craft failed: " + exc);
            // The exception text, such as a Validate reason, becomes the result card message.
            message = "Craft cancelled: " + exc.Message;
        }
    }
}
