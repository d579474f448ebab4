// Stand-ins for the game's own types: the members that the plug-in's patches bind, with the parameter
// names they bind, and what the host needs to drive them. NoInlining keeps each patched method a real
// call, so that Harmony's patch runs wherever it is called from.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyItem() => Destroy(gameObject);
}

public sealed class Melee : Item { }

public sealed class Explosive : Item
{
    /// <summary>Lets go of the explosive: no player holds it any more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDrop()
    {
        foreach (var player in Resources.FindObjectsOfTypeAll<Player>())
            if (player.Holding.HeldItem == this) player.Holding.HeldItem = null;
    }
}

public sealed class PlayerHolding
{
    public Item? HeldItem { get; set; }
}

public sealed class Player : MonoBehaviour
{
    public static Player? LocalPlayer { get; set; }
    public PlayerHolding Holding { get; } = new();
    public PlayerVitals Vitals => GetComponent<PlayerVitals>();
}

/// <summary>On the frame G is down, Update takes the testing damage and fullness loss off the player.</summary>
public sealed class PlayerVitals : MonoBehaviour
{
    private int _testingDamage = 10;
    private int _testingFullnessLost = 5;

    public int Health { get; private set; } = 100;
    public int Fullness { get; private set; } = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Input.GetKeyDown(KeyCode.G)) return;
        Health -= _testingDamage;
        Fullness -= _testingFullnessLost;
    }
}

/// <summary>The network callbacks the game calls; their game-side work is not part of this stand-in.</summary>
public sealed class Creature : MonoBehaviour
{
    public bool IsBoss { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnStartServer() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnStartClient() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnStopClient() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ObserverHit(Player playerWhoHit, Vector3 pos, Vector3 dir, int damage) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ObserverExplosionHit(Player player, Vector3 dir, int damage) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeath() { }
}

public static class Server
{
    /// <summary>The server's side of a player's hit on a creature.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HitCreature(Creature creature, Player playerWhoHit, int damage, Vector3 hitPoint) { }
}

public sealed class Bonus(string name)
{
    public string Name { get; } = name;
}

/// <summary>Counts the bonuses of kills; CheckHeadshot adds one for a headshot.</summary>
public static class KillScoreCalculator
{
    private static readonly List<Bonus> _bonuses = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckHeadshot(Creature creature, bool headshot)
    {
        if (headshot) _bonuses.Add(new Bonus("Headshot"));
    }
}

/// <summary>An inventory slot; its panel is the slot's own RectTransform.</summary>
public sealed class InventorySlot : MonoBehaviour
{
    private RectTransform? _slot;

    private void Awake() => _slot = transform as RectTransform;
}
