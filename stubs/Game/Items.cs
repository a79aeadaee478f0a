// Stand-in for the climbing game's items and bag (Item, Item_Object, Inventory with its pouches and hands,
// HandItem_Food/Buff/Note, ENV_VendingMachine, UT_AudioClipHandler). Plain game rules: items move between
// the bag screen, pouches, hands and the world; food and pills are used up; a vendor spends and dispenses;
// a named sound plays on an audio source.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

[Serializable]
public class Item
{
    public string itemGUID = Guid.NewGuid().ToString("N");
    public string prefabName;
    public List<string> itemTags = new List<string>();
    public float weight = 1f;
    public Vector3 bagPosition;
    public bool inBag;
    [NonSerialized] public Inventory inventory;
    [NonSerialized] private Item_Object dropObject;

    public bool HasTag(string tag) => itemTags != null && itemTags.Contains(tag);
    /// <summary>True for an item that is busy (for instance a lit or running tool), which the bag must not move.</summary>
    public bool HasInUseTag() => HasTag("inuse");

    /// <summary>The item's world object; with spawn set, one is made from the prefab when it has none.</summary>
    public Item_Object GetDropObject(bool spawn = true)
    {
        if (dropObject == null && spawn)
        {
            GameObject prefab = CL_AssetManager.GetAssetGameObject(prefabName, "");
            if (prefab != null) Link(UnityEngine.Object.Instantiate(prefab).GetComponent<Item_Object>());
        }
        return dropObject != null ? dropObject : null;
    }

    internal void Link(Item_Object o) { dropObject = o; if (o != null) o.itemData = this; }

    /// <summary>A fresh copy with its own GUID, outside any bag and without a world object.</summary>
    public Item GetClone(Item_Object drop, bool keepGUID)
    {
        var c = (Item)MemberwiseClone();
        c.itemTags = new List<string>(itemTags ?? new List<string>());
        if (!keepGUID) c.itemGUID = Guid.NewGuid().ToString("N");
        c.inventory = null; c.inBag = false; c.dropObject = null;
        c.Link(drop);
        return c;
    }

    public void Destroy(bool keepObject)
    {
        inventory?.RemoveItem(this);
        if (!keepObject && dropObject != null) UnityEngine.Object.Destroy(dropObject.gameObject);
    }
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;

    private void Awake() { itemData?.Link(this); }

    public void OnPickup()
    {
        if (Inventory.instance != null && itemData != null)
            Inventory.instance.AddItemToInventoryScreen(itemData.bagPosition, itemData, false, false, true);
    }
}

public class Inventory : MonoBehaviour
{
    [Serializable]
    public class Pouch
    {
        public int capacity = 1;
        public List<Item> pouchItems = new List<Item>();
        public bool CanAddItemToPouch(Item item) => item != null && pouchItems.Count < capacity && !pouchItems.Contains(item);
        public void AddItemToPouch(Item item)
        {
            pouchItems.Add(item);
            Item_Object o = item.GetDropObject(false);
            if (o != null) o.gameObject.SetActive(false);
        }
        public void RemoveItemFromPouch(Item item) => pouchItems.Remove(item);
    }

    [Serializable] public class ItemHand { public Item currentItem; }

    public static Inventory instance;
    public List<Item> bagItems = new List<Item>();
    public ItemHand[] itemHands = { new ItemHand(), new ItemHand() };
    public List<Pouch> pouches = new List<Pouch>();
    public Transform playerInventoryRoot;
    public float unencumberedWeight = 10f;
    public bool encumbered;
    public bool showingInventory;

    private void Awake()
    {
        instance = this;
        if (playerInventoryRoot == null) playerInventoryRoot = transform;
    }

    public static bool IsShowingInventory() => instance != null && instance.showingInventory;
    public List<Pouch> GetAllPouches() => pouches;
    public float GetInventoryWeight() => bagItems.Where(i => i != null).Sum(i => i.weight);
    public float GetUnencumberanceAmount() => unencumberedWeight;
    public void CalculateEncumberance() => encumbered = GetInventoryWeight() > GetUnencumberanceAmount();
    public void HideInventory() => showingInventory = false;

    /// <summary>Puts an item on the bag screen at a local position, its world object under the bag root.</summary>
    public void AddItemToInventoryScreen(Vector3 position, Item item, bool setPosition, bool fromHand, bool playSound)
    {
        if (item == null) return;
        RemoveItem(item);
        bagItems.Add(item);
        item.inventory = this; item.inBag = true;
        if (setPosition) item.bagPosition = position;
        Item_Object o = item.GetDropObject();
        if (o != null)
        {
            o.transform.SetParent(playerInventoryRoot, false);
            o.transform.localPosition = item.bagPosition;
            o.gameObject.SetActive(true);
        }
        CalculateEncumberance();
    }

    public void AddItemToHand(Item i, ENT_Player.Hand hand)
    {
        if (i == null) return;
        RemoveItem(i);
        i.inventory = this;
        itemHands[(int)hand].currentItem = i;
        Item_Object o = i.GetDropObject(false);
        if (o != null) o.gameObject.SetActive(false);
        CalculateEncumberance();
    }

    /// <summary>Lets go of an item: it leaves the bag and hands, and its object lies in front of the player.</summary>
    public void DropItemIntoWorld(Item item)
    {
        if (item == null) return;
        RemoveItem(item);
        Item_Object o = item.GetDropObject();
        if (o != null)
        {
            o.transform.SetParent(null, false);
            Transform p = ENT_Player.GetPlayer() != null ? ENT_Player.GetPlayer().transform : transform;
            o.transform.position = p.position + p.forward;
            o.gameObject.SetActive(true);
        }
        CalculateEncumberance();
    }

    internal void RemoveItem(Item item)
    {
        bagItems.Remove(item);
        foreach (Pouch p in pouches) p.pouchItems.Remove(item);
        foreach (ItemHand h in itemHands) if (h.currentItem == item) h.currentItem = null;
        item.inventory = null; item.inBag = false;
    }
}

public class HandItem_Food : MonoBehaviour
{
    public Item item;
    public float healAmount = 10f;

    public void Eat()
    {
        ENT_Player.GetPlayer()?.Heal(healAmount);
        item?.Destroy(false);
    }
}

public class HandItem_Buff : MonoBehaviour
{
    public Item item;
    public string buffId = "pilled";
    public float amount = 1f;
    public float duration = 60f;

    public void StartBuff()
    {
        ENT_Player.GetPlayer()?.curBuffs.AddBuff(buffId, amount, duration);
        item?.Destroy(false);
    }
}

public class HandItem_Note : MonoBehaviour
{
    public TMP_Text text;
    public string noteText;

    public void Initialize() { if (text != null) text.text = noteText; }
}

public class ENV_VendingMachine : MonoBehaviour
{
    [Serializable]
    public class VendingButton
    {
        public bool available = true;
        public GameObject purchase;
        public int price;
        public GameObject stockLight;
    }

    public VendingButton[] buttons = new VendingButton[0];
    public Transform dispensePoint;

    /// <summary>Spends the slot's price from the player's roaches (unless free) and dispenses its purchase.</summary>
    public void Buy(int i, bool free, bool silent)
    {
        if (i < 0 || i >= buttons.Length || !buttons[i].available) return;
        ENT_Player player = ENT_Player.GetPlayer();
        if (!free && (player == null || player.roaches < buttons[i].price)) return;
        if (!free) player.roaches -= buttons[i].price;
        buttons[i].available = false;
        Transform at = dispensePoint != null ? dispensePoint : transform;
        if (buttons[i].purchase != null) Instantiate(buttons[i].purchase, at.position, at.rotation);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        foreach (VendingButton b in buttons) if (b.stockLight != null) b.stockLight.SetActive(b.available);
    }
}

public class UT_AudioClipHandler : MonoBehaviour
{
    public List<AudioClip> clips = new List<AudioClip>();

    private AudioClip Find(string sound) => clips.FirstOrDefault(c => c != null && c.name == sound);

    public void PlaySound(string sound) => PlaySound(sound, 1f);

    public void PlaySound(string sound, float volume)
    {
        AudioClip clip = Find(sound);
        if (clip == null) return;
        AudioSource src = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        src.clip = clip; src.volume = volume; src.Play();
    }

    /// <summary>Plays the sound once from a point in the world.</summary>
    public void PlaySound(string sound, Vector3 position)
    {
        AudioClip clip = Find(sound);
        if (clip == null) return;
        var go = new GameObject("OneShot_" + sound);
        go.transform.position = position;
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip; src.Play();
    }
}
