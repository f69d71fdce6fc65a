// Stand-in for the game's classes Hud, Menu, MessageHud, InventoryGui, SkillsDialog and UITooltip,
// written for Saga: the game's screens as plain objects in the UI stand-in's tree; nothing renders.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class GuiParts
{
    internal static RectTransform Rect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    internal static T Part<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>();
    }
}

/// <summary>The in-game HUD with its guardian power block and radial menu.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    public Image m_gpIcon;
    public RectTransform m_radialMenu;

    private void Awake()
    {
        instance = this;
        m_rootObject = GuiParts.Rect("hudroot", transform).gameObject;
        m_gpRoot = GuiParts.Rect("GuardianPower", m_rootObject.transform);
        m_gpIcon = GuiParts.Part<Image>("Icon", m_gpRoot);
        m_gpName = GuiParts.Part<TextMeshProUGUI>("Name", m_gpRoot);
        m_gpCooldown = GuiParts.Part<TextMeshProUGUI>("TimeText", m_gpRoot);
        m_radialMenu = GuiParts.Rect("RadialMenu", m_rootObject.transform);
        m_radialMenu.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool InRadial() => m_radialMenu != null && m_radialMenu.gameObject.activeSelf;

    /// <summary>Shows the player's guardian power: its name and icon, and its recharge time or that it is ready.</summary>
    public void UpdateGuardianPower(Player player)
    {
        player.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
        m_gpRoot.gameObject.SetActive(se != null);
        if (se == null) return;
        m_gpName.text = Localization.instance.Localize(se.m_name);
        m_gpIcon.sprite = se.m_icon;
        m_gpCooldown.text = cooldown > 0f ? Mathf.CeilToInt(cooldown) + "s" : Localization.instance.Localize("$hud_ready");
    }
}

/// <summary>The pause menu: Escape shows and hides it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public RectTransform m_root;

    private void Awake()
    {
        instance = this;
        m_root = GuiParts.Rect("Menu", transform);
        m_root.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_root.gameObject.SetActive(!m_root.gameObject.activeSelf);
    }

    public static bool IsVisible() => instance != null && instance.m_root.gameObject.activeSelf;
}

/// <summary>Messages shown to the local player, kept in the order shown.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        m_messages.Add(Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));
}

/// <summary>The inventory screen's crafting part.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    /// <summary>The template of a recipe row: a button with a name, an icon, durability, quality and selection mark.</summary>
    public GameObject m_recipeElementPrefab;
    /// <summary>The inventory screen, shown while active.</summary>
    public RectTransform m_inventoryRoot;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = GuiParts.Rect("root", transform);
        m_inventoryRoot.gameObject.SetActive(false);
        m_recipeElementPrefab = new GameObject("RecipeElement", typeof(RectTransform), typeof(Image), typeof(Button));
        m_recipeElementPrefab.transform.SetParent(transform, false);
        GuiParts.Part<TextMeshProUGUI>("name", m_recipeElementPrefab.transform);
        GuiParts.Part<Image>("icon", m_recipeElementPrefab.transform);
        GuiParts.Part<Image>("Durability", m_recipeElementPrefab.transform);
        GuiParts.Part<TextMeshProUGUI>("QualityLevel", m_recipeElementPrefab.transform);
        GuiParts.Part<Image>("selected", m_recipeElementPrefab.transform);
        m_recipeElementPrefab.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;

    /// <summary>
    /// Crafts the chosen recipe once, or as many times as multi-crafting asks: each time the
    /// materials are paid, the item goes into the inventory and the station's skill is trained.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null) return;
        int batches = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        CraftingStation station = player.GetCurrentCraftingStation();
        for (int i = 0; i < batches; i++)
        {
            if (!player.HaveRequirements(recipe, 1)) break;
            player.ConsumeResources(recipe.m_resources, -1);
            if (player.GetInventory().AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName()) == null)
                ItemDrop.DropItem(recipe.m_item.m_itemData, recipe.m_amount, player.transform.position + player.transform.forward, Quaternion.identity);
            if (station != null) player.RaiseSkill(station.m_craftingSkill);
        }
    }
}

/// <summary>The skills window: one row per skill the player has, and the selected row.</summary>
public class SkillsDialog : MonoBehaviour
{
    public ScrollRect skillListScrollRect;
    public List<GameObject> m_elements = new List<GameObject>();
    public int m_selectionIndex;

    private void Awake()
    {
        RectTransform frame = GuiParts.Rect("Frame", transform);
        RectTransform list = GuiParts.Rect("SkillList", frame);
        skillListScrollRect = GuiParts.Part<ScrollRect>("Scroll", list);
        skillListScrollRect.content = GuiParts.Rect("Content", skillListScrollRect.transform);
    }

    /// <summary>Opens the window and lists the player's skills with their levels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (GameObject element in m_elements) Destroy(element);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            TMP_Text row = GuiParts.Part<TextMeshProUGUI>("Skill_" + skill.m_info.m_skill, skillListScrollRect.content);
            row.text = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant()) + " " + (int)skill.m_level;
            m_elements.Add(row.gameObject);
        }
        m_selectionIndex = Mathf.Clamp(m_selectionIndex, 0, Mathf.Max(0, m_elements.Count - 1));
    }

    public void SkillClicked(GameObject selectedObject) => m_selectionIndex = m_elements.IndexOf(selectedObject);

    /// <summary>Keeps the selection on a listed row.</summary>
    public void Update() => m_selectionIndex = Mathf.Clamp(m_selectionIndex, 0, Mathf.Max(0, m_elements.Count - 1));
}

/// <summary>The tooltip a UI element shows.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
    }
}
