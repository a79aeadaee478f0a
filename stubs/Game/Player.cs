// Stand-in for the climbing game's player, entities, perks and buffs (ENT_Player, GameEntity, AIGameEntity,
// Denizen and its kinds, Damageable, Perk, PerkModule, UI_Perk_Icon, BuffContainer). Plain game rules:
// damage takes health, heal gives it back up to the maximum, perks are added with an icon, buffs wear off.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public interface Damageable
{
    [Serializable]
    public class DamageInfo
    {
        public float amount;
        public GameEntity sourceEntity;
        public GameObject sourceObject;
    }
}

public class GameEntity : MonoBehaviour, Damageable
{
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public Action<GameEntity> _OnDeath;

    public virtual void Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return;
        health = Mathf.Max(0f, health - info.amount);
        if (health <= 0f) { dead = true; _OnDeath?.Invoke(this); }
    }

    public void Heal(float amount) { if (!dead) health = Mathf.Min(maxHealth, health + amount); }
}

public class AIGameEntity : GameEntity
{
    public interface Grappler { }
}

public class Denizen : AIGameEntity { }
public class DEN_Crawler : Denizen { }
public class DEN_Hopper : Denizen, AIGameEntity.Grappler { }
public class DEN_Tracker : Denizen { public bool alwaysTargetPlayer; }

[Serializable]
public class BuffContainer
{
    [Serializable] public class Buff { public string id; public float amount; public float duration; public float left; }
    public List<Buff> buffs = new List<Buff>();
    public void AddBuff(string id, float amount, float duration) => buffs.Add(new Buff { id = id, amount = amount, duration = duration, left = duration });
    /// <summary>The buff's current strength: its amount, falling linearly to zero as it wears off.</summary>
    public float GetBuff(string id) => buffs.Where(b => b.id == id).Sum(b => b.amount * (b.duration > 0 ? b.left / b.duration : 0f));
    public void Tick(float dt) { foreach (Buff b in buffs) b.left -= dt; buffs.RemoveAll(b => b.left <= 0f); }
}

public class ENT_Player : GameEntity
{
    public enum Hand { Left, Right }
    private static ENT_Player instance;
    public BuffContainer curBuffs = new BuffContainer();
    public List<Perk> perks = new List<Perk>();
    public int roaches;
    public AIGameEntity.Grappler grappledBy;
    private Dictionary<Perk, UI_Perk_Icon> perkIcons = new Dictionary<Perk, UI_Perk_Icon>();

    public static ENT_Player GetPlayer() => instance != null ? instance : null;
    private void Awake() { instance = this; }
    private void Update() { curBuffs.Tick(Time.deltaTime); }
    private void OnDestroy() { if (instance == this) instance = null; }

    public override void Damage(Damageable.DamageInfo info) => base.Damage(info);

    public bool HasPerk(string id) => perks.Any(p => p != null && p.id == id);

    public void AddPerk(Perk perk)
    {
        if (perk == null) return;
        perks.Add(perk);
        var go = new GameObject("PerkIcon_" + perk.id);
        go.transform.SetParent(transform, false);
        go.AddComponent<Image>().sprite = perk.icon;
        UI_Perk_Icon icon = go.AddComponent<UI_Perk_Icon>();
        icon.perk = perk;
        perkIcons[perk] = icon;
    }

    public void SetGrappled(bool on, AIGameEntity.Grappler by) => grappledBy = on ? by : null;
}

public class UI_Perk_Icon : MonoBehaviour
{
    public Perk perk;
    public GameObject imageObject;
}

[Serializable] public class PerkModule { }

public class Perk : ScriptableObject
{
    public string id;
    public string title;
    public string description;
    public string flavorText;
    public Sprite icon;
    public List<PerkModule> modules = new List<PerkModule>();
    public bool useBuff, useBaseBuff, canStack;
    public int stackMax = 1;
    public List<string> tags = new List<string>();

    public string GetTitle() => title;
    public string GetDescription() => description;
}
