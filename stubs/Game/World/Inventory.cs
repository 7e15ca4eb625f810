// Stand-in for the game's inventory (not the game's code): item types and their shop categories,
// and InventoryManager with the counts of each item; blowing a bubble (its key) uses one bubblegum,
// painting uses chalk, fishing adds fish.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.StandIn;

public enum ShopItemType
{
    None,
    Fish,
    BubbleGumMint,
    BubbleGumStrawberry,
    ChalkWhite,
    ChalkRed,
    ChalkYellow,
    ChalkGreen,
    ChalkBlue,
    ChalkPink
}

public enum ShopCategoryType
{
    None,
    Fish,
    BubbleGum,
    Chalk
}

public class InventoryManager : MonoSingleton<InventoryManager>
{
    private readonly Dictionary<ShopItemType, int> _itemCounts = new Dictionary<ShopItemType, int>
    {
        { ShopItemType.BubbleGumMint, 3 },
        { ShopItemType.BubbleGumStrawberry, 2 },
        { ShopItemType.ChalkWhite, 20 },
        { ShopItemType.ChalkRed, 20 },
        { ShopItemType.ChalkYellow, 20 },
        { ShopItemType.ChalkGreen, 20 },
        { ShopItemType.ChalkBlue, 20 },
        { ShopItemType.ChalkPink, 20 },
    };

    public ShopCategoryType GetItemCategory(ShopItemType itemType)
    {
        switch (itemType)
        {
            case ShopItemType.Fish: return ShopCategoryType.Fish;
            case ShopItemType.BubbleGumMint:
            case ShopItemType.BubbleGumStrawberry: return ShopCategoryType.BubbleGum;
            case ShopItemType.None: return ShopCategoryType.None;
            default: return ShopCategoryType.Chalk;
        }
    }

    public int GetItemCount(ShopItemType itemType)
    {
        int n;
        return _itemCounts.TryGetValue(itemType, out n) ? n : 0;
    }

    internal void AddItem(ShopItemType itemType, int count)
    {
        _itemCounts[itemType] = GetItemCount(itemType) + count;
    }

    /// <summary>Uses up one of the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseItemCount(ShopItemType itemType)
    {
        int n = GetItemCount(itemType);
        if (n > 0) _itemCounts[itemType] = n - 1;
    }

    private void Update()
    {
        var input = MonoSingleton<InputManager>.I;
        if (input == null || StandInWorld.LocalPlayer == null || !input.KeyDown(InputManager.BubbleGumKey)) return;
        foreach (ShopItemType t in new[] { ShopItemType.BubbleGumMint, ShopItemType.BubbleGumStrawberry })
        {
            if (GetItemCount(t) <= 0) continue;
            DecreaseItemCount(t);
            Engine.Print("[notice] You blow a bubble (" + GetItemCount(t) + " " + t + " left).");
            return;
        }
        Engine.Print("[notice] No bubblegum left.");
    }
}
