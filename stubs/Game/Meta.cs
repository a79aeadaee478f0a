// Stand-in for the climbing game's assets, modes, saves, scores and UI screens (CL_AssetManager,
// WKAssetDatabase, CL_GameManager, M_Gamemode, Trinket, TrinketList, StatManager, CL_ScoreManager,
// OS_Tooltip, App_PerkPage_Card, App_DocumentReader). Plain game rules: databases hold assets found by
// name, the game manager knows its mode and pause, the save holds each mode's chosen trinkets, the session
// score sums named entries, and the screens show their perk or pages.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<GameObject> prefabAssets = new List<GameObject>();
    public List<M_Gamemode> gamemodeAssets = new List<M_Gamemode>();
    public List<Perk> perkAssets = new List<Perk>();
    public List<Trinket> trinketAssets = new List<Trinket>();
    public List<M_Region> regionAssets = new List<M_Region>();
}

public static class CL_AssetManager
{
    private const string BaseId = "base";
    private static readonly Dictionary<string, WKAssetDatabase> databases = new Dictionary<string, WKAssetDatabase>();

    /// <summary>Loads the game's base database; until then there is none.</summary>
    public static void InitializeAssetManager(WKAssetDatabase baseDatabase) => databases[BaseId] = baseDatabase;
    public static void AddNewDatabase(string id, WKAssetDatabase db) => databases[id] = db;
    public static WKAssetDatabase GetBaseAssetDatabase() => databases.TryGetValue(BaseId, out var db) ? db : null;

    private static IEnumerable<WKAssetDatabase> From(string dbId) =>
        string.IsNullOrEmpty(dbId) ? databases.Values : databases.Where(kv => kv.Key == dbId).Select(kv => kv.Value);

    public static GameObject GetAssetGameObject(string name, string dbId) =>
        From(dbId).SelectMany(d => d.prefabAssets).FirstOrDefault(g => g != null && g.name == name);

    public static Perk GetPerkAsset(string name, string dbId) =>
        From(dbId).SelectMany(d => d.perkAssets).FirstOrDefault(p => p != null && (p.name == name || p.id == name));
}

public class M_Gamemode : ScriptableObject
{
    public string gamemodeName;
    public bool competitive;
    public TrinketList availableTrinkets;

    public bool IsCompetitive() => competitive;
    public string GetGamemodeName(bool internalName) => internalName ? name : gamemodeName;
}

public class Trinket : ScriptableObject
{
    public string title, description, flavorText;
    public Sprite icon;
    public List<Item_Object> itemsToGrant = new List<Item_Object>();
    public List<Perk> perksToGrant = new List<Perk>();
    public int pouchesToGrant;
    public ScriptableObject progressionUnlock;
    public float scoreBonus, scoreMultiplierBonus;
    public bool comingSoon;
    public List<string> settingBlacklist = new List<string>();
}

public class TrinketList : ScriptableObject
{
    public List<Trinket> bindings = new List<Trinket>();
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public bool isPaused;
    public M_Gamemode gamemode;

    private void Awake() => gMan = this;
    private void OnDestroy() { if (gMan == this) gMan = null; }

    public static M_Gamemode GetCurrentGamemode() => gMan != null ? gMan.gamemode : null;

    /// <summary>Starts a run: the player gets every perk of the trinkets chosen for this mode.</summary>
    public void StartRun(ENT_Player player)
    {
        List<string> chosen = StatManager.saveData.GetGamemodeTrinkets(gamemode.GetGamemodeName(true));
        foreach (Trinket t in gamemode.availableTrinkets?.bindings ?? new List<Trinket>())
            if (t != null && chosen.Contains(t.name)) foreach (Perk p in t.perksToGrant) player.AddPerk(p);
    }
}

public static class StatManager
{
    [Serializable]
    public class SaveData
    {
        public Dictionary<string, List<string>> gamemodeTrinkets = new Dictionary<string, List<string>>();
        public List<string> GetGamemodeTrinkets(string gamemode) =>
            gamemodeTrinkets.TryGetValue(gamemode, out var l) ? l : gamemodeTrinkets[gamemode] = new List<string>();
    }

    public static SaveData saveData = new SaveData();
}

public static class CL_ScoreManager
{
    public class SessionScore
    {
        public class Score { public string name; public float score; public float multiplier; public int count; }

        public Dictionary<string, Score> scoreDict = new Dictionary<string, Score>();

        /// <summary>Adds to the named entry, creating it on first use.</summary>
        public void AddScore(string id, string name, float score, float multiplier, int count, float scoreScale, float multiplierScale, float countScale)
        {
            if (!scoreDict.TryGetValue(id, out Score s)) scoreDict[id] = s = new Score { name = name };
            s.score += score * scoreScale;
            s.multiplier += multiplier * multiplierScale;
            s.count += (int)(count * countScale);
        }
    }

    public static SessionScore sessionScore = new SessionScore();
}

public class OS_Tooltip : MonoBehaviour
{
    public string tip;
}

public class App_PerkPage_Card : MonoBehaviour
{
    public TMP_Text titleText;
    public Perk perk;

    /// <summary>Shows the perk: its title on the card and its description in the card's tooltip.</summary>
    public void Initialize(Perk p)
    {
        perk = p;
        if (titleText != null) titleText.text = p.GetTitle();
        OS_Tooltip tt = GetComponent<OS_Tooltip>();
        if (tt != null) tt.tip = p.GetDescription();
    }
}

public class App_DocumentReader : MonoBehaviour
{
    public string[] document = new string[0];
    public TMP_Text pageText;
    public int currentPage;
    private List<string> pages;

    private void Start()
    {
        pages = new List<string>(document);
        UpdatePageData();
    }

    public void UpdatePageData()
    {
        if (pageText != null && pages != null && currentPage < pages.Count) pageText.text = pages[currentPage];
    }
}
