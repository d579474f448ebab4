/*
 * Mutable data holders used by the challenge runtime: icon requests, animated damage popups,
 * per-creature hit tracking, explosive groups and saved field values. Two enums classify each
 * attack and the game call that reported a hit. None of these types contains logic; their meaning
 * comes from the code that fills and reads them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CFChallenge.Plugin.Runtime;

internal sealed class IconRequest
{
    public Texture2D? Texture { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FallbackLabel { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to -1 until a start time is assigned.
    /// </summary>
    public float StartedAt { get; set; } = -1f;
}

internal sealed class DamageEffect
{
    /// <summary>
    /// The four points, together with SpawnTime and Duration, describe the popup's path and
    /// lifetime.
    /// </summary>
    public Texture2D? Texture { get; set; }
    public string Label { get; set; } = string.Empty;
    public Vector2 Start { get; set; }
    public Vector2 OutwardControl { get; set; }
    public Vector2 InertialControl { get; set; }
    public Vector2 End { get; set; }
    public float SpawnTime { get; set; }
    public float Duration { get; set; }
    public Color Color { get; set; }
}

internal sealed class CreatureHitRecord
{
    /// <summary>
    /// The properties named Last hold only the most recent hit on this creature.
    /// </summary>
    public EntityId CreatureId { get; set; }
    public Player? Attacker { get; set; }
    public AttackKind Kind { get; set; }
    public bool FromExplosion { get; set; }
    public HitEventSource LastSource { get; set; }
    public Vector3 LastPoint { get; set; }
    public bool LastRangedHit { get; set; }
    public float LastHitTime { get; set; }
    public int LastDamage { get; set; }
    public int BossDamageRemainder { get; set; }
    public bool IsBoss { get; set; }
    public bool BossStartAnnounced { get; set; }
    public bool BossEndAnnounced { get; set; }
    public bool OfficialHeadshot { get; set; }
    public bool DeathPending { get; set; }
    /// <summary>
    /// Read together with DeathPending.
    /// </summary>
    public int DeathObservedFrame { get; set; }
}

internal sealed class ExplosiveCluster
{
    /// <summary>
    /// Getter-only, so the set instance is never replaced; only its contents change.
    /// </summary>
    public HashSet<EntityId> MemberIds { get; } = new();
    public EntityId Id { get; set; }
    public Vector3 Center { get; set; }
    public bool Active { get; set; }
}

internal sealed class HeldFieldSnapshot
{
    /// <summary>
    /// The object whose values were saved; each nullable field is set only if that value was
    /// captured.
    /// </summary>
    public UnityEngine.Object? Target { get; set; }
    public float? WalkSpeed { get; set; }
    public float? SprintSpeed { get; set; }
    public float? CrouchSpeed { get; set; }
    public int? WeaponAmmo { get; set; }
    public int? MeleeDamage { get; set; }
    public float? CameraFov { get; set; }
    public bool Applied { get; set; }
}

internal enum AttackKind
{
    Normal,
    Headshot,
    Knife,
    Grenade
}

/// <summary>Which game call reported a hit.</summary>
internal enum HitEventSource
{
    /// <summary>
    /// Reported by Server.HitCreature; the other two values come from the Creature observer
    /// callbacks.
    /// </summary>
    LocalHit,
    ObserverHit,
    ObserverExplosionHit
}
