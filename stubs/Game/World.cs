// Stand-in for the climbing game's world (WorldLoader, M_Region, M_Subregion, M_Level, CL_Handhold,
// UT_SoftParent, ENV_ArtifactDevice, FXManager). Plain game rules: a subregion deals its levels, the loader
// builds each from its prefab with a seed and a flip, levels keep their placed objects, holds can be held,
// an artifact device spawns from its pool by chance, and the effects manager renders its fog data.
using System;
using System.Collections.Generic;
using UnityEngine;

public class M_Region : ScriptableObject
{
    [Serializable] public class SubregionGroup { public List<M_Subregion> subregions = new List<M_Subregion>(); }
    public string regionName;
    public List<SubregionGroup> subregionGroups = new List<SubregionGroup>();
}

public class M_Subregion : ScriptableObject
{
    public class GenerationLevelsOutput
    {
        public List<M_Level.LevelAssetHolder> midLevels = new List<M_Level.LevelAssetHolder>();
        public List<M_Level.LevelAssetHolder> fullList = new List<M_Level.LevelAssetHolder>();
    }

    public string subregionName;
    public M_Level.LevelAssetHolder startLevel;
    public List<M_Level.LevelAssetHolder> levels = new List<M_Level.LevelAssetHolder>();

    /// <summary>The levels to build, in order: the middle levels, and the full list with the start level first.</summary>
    public GenerationLevelsOutput GetGenerationLevels()
    {
        var o = new GenerationLevelsOutput { midLevels = new List<M_Level.LevelAssetHolder>(levels) };
        if (startLevel != null) o.fullList.Add(startLevel);
        o.fullList.AddRange(levels);
        return o;
    }
}

public class M_Level : MonoBehaviour
{
    [Serializable]
    public class LevelAssetHolder
    {
        public string id;
        public M_Level level;
        public bool pauseGeneration;
        public bool isPausingGeneration;
    }

    public int levelSeed;
    public bool canFlip = true;
    public bool flipped;
    public M_Subregion subRegion;
    public List<GameObject> placedObjects = new List<GameObject>();

    public int GetLevelSeed() => levelSeed;
    public void Initialize(int seed) => levelSeed = seed;
    public void AddPlacedObject(GameObject o) { if (o != null) placedObjects.Add(o); }
    public void OnEnter() { if (WorldLoader.instance != null) WorldLoader.instance.currentLevel = this; }

    public void SetFlipped(bool b)
    {
        flipped = b;
        Vector3 s = transform.localScale;
        transform.localScale = new Vector3(b ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), s.y, s.z);
    }
}

public class WorldLoader : MonoBehaviour
{
    public sealed class LoadedLevel { public M_Level level; public M_Level GetLevel() => level; }

    public static WorldLoader instance;
    public static bool initialized;
    public int seed;
    public M_Level currentLevel;
    public GameObject activeChamber;
    public List<M_Level> levels = new List<M_Level>();
    private bool loading;

    private void Awake() { instance = this; initialized = true; }
    private void OnDestroy() { if (instance == this) { instance = null; initialized = false; } }

    public LoadedLevel GetCurrentLevel() => currentLevel != null ? new LoadedLevel { level = currentLevel } : null;
    public GameObject GetActiveChamber() => activeChamber != null ? activeChamber : null;

    /// <summary>Builds a subregion's levels one above the other, each with its own seed and a random flip where it can flip.</summary>
    public List<M_Level> GenerateSubregion(M_Subregion sub)
    {
        var rng = new System.Random(seed ^ levels.Count);
        var built = new List<M_Level>();
        loading = true;
        try
        {
            foreach (M_Level.LevelAssetHolder h in sub.GetGenerationLevels().fullList)
            {
                if (h?.level == null) continue;
                M_Level l = Instantiate(h.level, Vector3.up * (20f * levels.Count), Quaternion.identity);
                l.subRegion = sub;
                l.Initialize(rng.Next());
                l.SetFlipped(l.canFlip && rng.Next(2) == 1);
                levels.Add(l);
                built.Add(l);
            }
        }
        finally { loading = false; }
        return built;
    }
}

public class CL_Handhold : MonoBehaviour
{
    public bool active = true;
    public bool holding;
    public Renderer handholdRenderer;

    private void Start() => Initialize();
    public void Initialize() { if (handholdRenderer == null) handholdRenderer = GetComponentInChildren<Renderer>(); }
    public bool GetHolding() => holding;
}

public class UT_SoftParent : MonoBehaviour
{
    public Transform softParent;
    private Vector3 offset;

    /// <summary>Follows the given transform from now on, keeping the current offset to it.</summary>
    public void Initialize(Transform parent)
    {
        softParent = parent;
        if (parent != null) offset = transform.position - parent.position;
    }

    private void Update() { if (softParent != null) transform.position = softParent.position + offset; }
}

public class ENV_ArtifactDevice : MonoBehaviour
{
    [Serializable]
    public class SpawnTable
    {
        public float spawnChance = 1f;
        public float multiplier = 1f;
        public float GetEffectiveSpawnChance() => Mathf.Clamp01(spawnChance * multiplier);
    }

    [Serializable] public class Artifact { public Item_Object artifact; public SpawnTable table = new SpawnTable(); }

    public List<Artifact> artifacts = new List<Artifact>();

    /// <summary>Spawns the first artifact of the pool whose roll succeeds, inside the device.</summary>
    public void Start()
    {
        int s = WorldLoader.instance != null ? WorldLoader.instance.seed : 0;
        var rng = new System.Random(s ^ transform.position.GetHashCode());
        foreach (Artifact a in artifacts)
            if (a?.artifact != null && rng.NextDouble() < a.table.GetEffectiveSpawnChance())
            {
                Instantiate(a.artifact.gameObject, transform);
                return;
            }
    }
}

public class FXManager : MonoBehaviour
{
    [Serializable]
    public class FXData
    {
        public float fogDensity = 0.02f;
        public float fogMultiplier = 1f;
        public float gamma = 1f;
        public Color fog = Color.grey;
    }

    public static FXData fxData;
    /// <summary>What the last render drew: fog density and gamma.</summary>
    public float renderedFog, renderedGamma;

    private void Awake() { if (fxData == null) fxData = new FXData(); }
    private void Update() => FXRender();

    private void FXRender()
    {
        if (fxData == null) return;
        renderedFog = fxData.fogDensity * fxData.fogMultiplier;
        renderedGamma = fxData.gamma;
    }
}
