// Stand-in for the host game's own classes and its TeamCherry.Localization library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerData
{
    public static PlayerData instance;
    public int health, maxHealth;
    public bool HasWhiteFlower;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeHealth(int amount) => health = Math.Max(0, health - amount);
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance;
    public event Action OnTakenDamage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    public void TakeDamage(int amount)
    {
        PlayerData.instance.TakeHealth(amount);
        OnTakenDamage?.Invoke();
    }

    public void AddHealth(int amount)
    {
        var data = PlayerData.instance;
        data.health = Math.Min(data.maxHealth, data.health + amount);
        EventRegister.SendEvent("HERO HEALED");
    }
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        public static ToolItem FracturedMaskTool = ScriptableObject.CreateInstance<ToolItem>();
        public static CollectableItemPickup CollectableItemPickupPrefab = Prefab("Collectable Item Pickup");
        public static CollectableItemPickup CollectableItemPickupInstantPrefab = Prefab("Collectable Item Pickup Instant");

        static CollectableItemPickup Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab.AddComponent<CollectableItemPickup>();
        }
    }
}

public enum ToolItemType { Blue }

public class ToolItem : ScriptableObject
{
    public class Data
    {
        public int AmountLeft;
    }

    public bool IsUnlocked, IsEquipped;
    public Data SavedData = new();
    public void Unlock() => IsUnlocked = true;
}

public enum ToolsActiveStates { Active, InMenu }

public static class ToolItemManager
{
    public static ToolsActiveStates ActiveState;
}

public class EventRegister : MonoBehaviour
{
    public string EventName;
    public event Action ReceivedEvent;

    public static EventRegister GetRegisterGuaranteed(GameObject gameObject, string eventName)
    {
        var register = gameObject.components.OfType<EventRegister>().FirstOrDefault(r => r.EventName == eventName);
        if (register == null)
        {
            register = gameObject.AddComponent<EventRegister>();
            register.EventName = eventName;
        }
        return register;
    }

    public static void SendEvent(string eventName)
    {
        foreach (var register in GameObject.all.SelectMany(o => o.components.OfType<EventRegister>()).Where(r => r.EventName == eventName).ToList())
            register.ReceivedEvent?.Invoke();
    }
}

public interface IUIMsgPopupItem
{
    UnityEngine.Object GetRepresentingObject();
}

public interface ICollectableUIMsgItem : IUIMsgPopupItem
{
    float GetUIMsgIconScale();
    string GetUIMsgName();
    bool HasUpgradeIcon();
    Sprite GetUIMsgSprite();
}

public abstract class SavedItem : ScriptableObject
{
    public abstract bool CanGetMore();
    public abstract void Get(bool showPopup = true);
}

public class CollectableItemPickup : MonoBehaviour
{
    public SavedItem Item;
    public bool ignoreCanExist;

    public void SetItem(SavedItem item, bool keepPersistence) => Item = item;

    // The hero touches the pickup: returns the popup's name, or null when the item can't be had.
    public string PickUp()
    {
        if (!Item.CanGetMore())
            return null;
        Item.Get();
        Destroy(gameObject);
        return (Item as ICollectableUIMsgItem)?.GetUIMsgName();
    }
}

namespace TeamCherry.Localization
{
    public readonly record struct LocalisedString(string Sheet, string Key)
    {
        public static readonly Dictionary<string, Dictionary<string, string>> Sheets = [];
        public override string ToString() => Sheets.GetValueOrDefault(Sheet)?.GetValueOrDefault(Key) ?? $"!!{Sheet}/{Key}!!";
    }
}
