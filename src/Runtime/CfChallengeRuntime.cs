/*
 * Keeps per-creature hit records, loose explosives and C4 clusters, and turns them into voices,
 * kill icons and floating damage numbers. Hooks feed it through the Current instance that
 * Initialize sets. Hits fill a record, a death is marked and then resolved on a later Update, and
 * drops and destroys maintain the clusters. Update advances pending deaths, damage-number expiry
 * and the icon queue, and OnGUI draws what remains. Until Initialize runs there is no audio
 * library and Play returns false. Shutdown clears Current and releases textures, audio and the
 * backdrop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using CFChallenge.Plugin.Configuration;
using CFChallenge.Plugin.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CFChallenge.Plugin.Runtime;

/// <summary>
/// Owns the plug-in's state while it is loaded. The hooks reach it only through Current.
/// </summary>
internal sealed class CfChallengeRuntime
{
    /// <summary>
    /// A kill no more than 5 seconds after the previous one adds to the streak.
    /// </summary>
    private const float ComboWindow = 5f;
    private const float IconFadeIn = .2f;
    private const float IconHold = 1.2f;
    /// <summary>
    /// One icon lasts 0.2 + 1.2 + 0.4 = 1.8 seconds from when it starts.
    /// </summary>
    private const float IconFadeOut = .4f;
    private const float IconWidth = 256f;
    private const float IconHeight = 128f;
    private const float DamageNumberLife = .8f;
    private const float C4Radius = 3f;
    private static readonly string[] IconNames =
        { "Headshot", "KnifeKill", "GrenadeKill", "Kill1", "Kill2", "Kill3", "Kill4", "Kill5", "Kill6", "Kill7", "Kill8" };

    private readonly CfChallengeConfiguration _configuration;
    private readonly ManualLogSource _log;
    private readonly Dictionary<string, Texture2D> _iconTextures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the head icon is shown. A head whose StartedAt is negative has not started, and Update
    /// stamps it with the current time.
    /// </summary>
    private readonly Queue<IconRequest> _icons = new();
    private readonly List<DamageEffect> _damageEffects = new();
    private readonly Dictionary<EntityId, CreatureHitRecord> _records = new();
    private readonly Dictionary<EntityId, Explosive> _looseExplosives = new();
    private readonly List<ExplosiveCluster> _clusters = new();
    private CfChallengeAudioLibrary? _audio;
    private VanillaBlurBackdrop? _backdrop;
    private int _streak;
    /// <summary>
    /// This starts at negative infinity, so the first kill can never fall inside the combo window.
    /// </summary>
    private float _lastKillTime = float.NegativeInfinity;
    private int _bossStarts;
    /// <summary>
    /// The side flips before each number, so the first number goes left and the next goes right.
    /// </summary>
    private float _damageSide = 1f;

    public CfChallengeRuntime(CfChallengeConfiguration configuration, ManualLogSource log)
    {
        _configuration = configuration;
        _log = log;
    }

    public static CfChallengeRuntime? Current { get; private set; }

    public void Initialize()
    {
        Current = this;
        var packRoot = Path.Combine(Paths.PluginPath, BuildVariant.ResourceFolder, _configuration.Pack.Value);
        _audio = new CfChallengeAudioLibrary(_log);
        _audio.LoadPack(packRoot);
        if (BuildVariant.SupportsIcons)
            foreach (var name in IconNames) LoadIcon(packRoot, name);
        _backdrop = new VanillaBlurBackdrop("KillIcon", _log);
    }

    public void Shutdown()
    {
        if (Current == this) Current = null;
        _audio?.Dispose();
        _backdrop?.Dispose();
        foreach (var texture in _iconTextures.Values) Object.Destroy(texture);
        _iconTextures.Clear();
        _icons.Clear();
        _damageEffects.Clear();
        _records.Clear();
        _looseExplosives.Clear();
        _clusters.Clear();
    }

    public void Update()
    {
        // The records are copied to a list because ResolveDeath removes records while the loop
        // runs. Only deaths marked on an earlier frame are taken.
        foreach (var record in _records.Values.Where(record => record.DeathPending && record.DeathObservedFrame < Time.frameCount).ToList())
            ResolveDeath(record);
        _damageEffects.RemoveAll(effect => Time.time - effect.SpawnTime >= effect.Duration);
        // A finished head is dropped and the next icon is started in the same Update, so icons
        // follow each other with no gap.
        if (_icons.Count > 0 && _icons.Peek().StartedAt >= 0f && Time.time - _icons.Peek().StartedAt >= IconFadeIn + IconHold + IconFadeOut)
            _icons.Dequeue();
        if (_icons.Count > 0 && _icons.Peek().StartedAt < 0f) _icons.Peek().StartedAt = Time.time;
    }

    public void OnGUI()
    {
        var previousColor = GUI.color;
        foreach (var effect in _damageEffects) DrawDamageEffect(effect);
        DrawIcon();
        // GUI.color is put back because both draw steps change it.
        GUI.color = previousColor;
    }

    /// <summary>Boss calls take Round_start_1..5 in turn; a boss registered again is not called again.</summary>
    public void RegisterBossCreature(Creature creature)
    {
        if (!creature.IsBoss) return;
        var record = GetRecord(creature);
        record.IsBoss = true;
        if (record.BossStartAnnounced) return;
        record.BossStartAnnounced = true;
        // The counter picks 1..5 in turn. The sixth boss, with the counter at 5, gets
        // Round_start_1 again.
        Play($"Round_start_{_bossStarts++ % 5 + 1}", 1f, true);
    }

    /// <summary>A boss that leaves with no end called and no death pending is a lost round.</summary>
    public void HandleBossStopped(Creature creature)
    {
        // When a death is pending, ResolveDeath will announce the round as won instead.
        if (!_records.TryGetValue(creature.GetEntityId(), out var record) || record.DeathPending) return;
        _records.Remove(record.CreatureId);
        AnnounceBossEnd(record, "Round_End_Lose");
    }

    public void RecordCreatureHit(Creature creature, Player? attacker, Vector3 point, bool rangedHit, int damage, bool fromExplosion, bool headshot, HitEventSource source)
    {
        var record = GetRecord(creature);
        // The server's HitCreature and the client's ObserverHit both report one hit on the same frame.
        if (record.LastSource != source && record.LastHitTime == Time.time && record.LastDamage == damage) return;
        record.Attacker = attacker;
        // The kind is the first that holds: headshot, then explosion, then ranged, else knife.
        record.Kind = headshot ? AttackKind.Headshot : fromExplosion ? AttackKind.Grenade : rangedHit ? AttackKind.Normal : AttackKind.Knife;
        record.FromExplosion = fromExplosion;
        record.LastPoint = point;
        record.LastRangedHit = rangedHit;
        record.LastHitTime = Time.time;
        record.LastDamage = damage;
        record.LastSource = source;
        // Hits by others still update the record, so the last hitter is credited at death. Only
        // the local player gets damage numbers and boss kills.
        if (attacker == null || attacker != Player.LocalPlayer) return;
        AddDamageEffect(record);
        if (!record.IsBoss) return;
        var remainder = record.BossDamageRemainder;
        // The remainder is passed by reference and stored back, so it carries across hits. Every
        // kill returned gives feedback, all of them counted at once.
        var kills = CfChallengeBehavior.AddBossDamage(ref remainder, damage, _configuration.DamageChunk.Value);
        record.BossDamageRemainder = remainder;
        if (kills > 0) GiveKillFeedback(record.Kind, kills);
    }

    /// <summary>The death is resolved by a later frame's Update, so that a headshot counted after it still counts.</summary>
    public void HandleCreatureDeath(Creature creature)
    {
        var record = GetRecord(creature);
        record.DeathPending = true;
        record.DeathObservedFrame = Time.frameCount;
    }

    public void RecordOfficialHeadshot(Creature creature) => GetRecord(creature).OfficialHeadshot = true;

    public bool PrepareExplosiveDrop(Explosive explosive) =>
        Player.LocalPlayer != null && Player.LocalPlayer.Holding.HeldItem == explosive;

    /// <summary>Loose explosives within C4Radius of the dropped one become a C4 unless an active one is near.</summary>
    public void RegisterExplosiveDrop(Explosive explosive, bool droppedByLocalPlayer)
    {
        var id = explosive.GetEntityId();
        var position = explosive.transform.position;
        _looseExplosives[id] = explosive;
        if (droppedByLocalPlayer) Play("GrenadeThrow", 1f, false);
        // The dropped explosive is in the map itself, at distance 0, so it counts toward the
        // threshold. Destroyed ones compare equal to null and are left out.
        var nearby = _looseExplosives.Where(pair => pair.Value != null && Vector3.Distance(pair.Value.transform.position, position) <= C4Radius).ToList();
        var hasNearbyActiveC4 = _clusters.Any(cluster => cluster.Active && Vector3.Distance(cluster.Center, position) <= C4Radius);
        if (!CfChallengeBehavior.ShouldStartC4(nearby.Count, _configuration.C4Threshold.Value, hasNearbyActiveC4)) return;
        var center = new Vector3(0f, 0f, 0f);
        foreach (var pair in nearby) center += pair.Value.transform.position;
        // The C4 takes the dropped explosive's id and sits at the mean position of its members.
        var cluster = new ExplosiveCluster { Id = id, Center = center / nearby.Count, Active = true };
        foreach (var pair in nearby) cluster.MemberIds.Add(pair.Key);
        _clusters.Add(cluster);
        Play("Bomb_Plant", 1f, true);
    }

    /// <summary>A C4 left with no members is over.</summary>
    public void RegisterExplosiveDestroyed(Explosive explosive)
    {
        var id = explosive.GetEntityId();
        _looseExplosives.Remove(id);
        foreach (var cluster in _clusters)
            if (cluster.MemberIds.Remove(id) && cluster.MemberIds.Count == 0) cluster.Active = false;
        _clusters.RemoveAll(cluster => !cluster.Active);
    }

    private CreatureHitRecord GetRecord(Creature creature)
    {
        var id = creature.GetEntityId();
        // A record is created on first use, so any event may be the first one for a creature.
        if (!_records.TryGetValue(id, out var record)) _records[id] = record = new CreatureHitRecord { CreatureId = id };
        return record;
    }

    /// <summary>The last hitter is credited; a boss's death is a won round whoever killed it.</summary>
    private void ResolveDeath(CreatureHitRecord record)
    {
        // The record is removed first, so a hit after the death starts a new record.
        _records.Remove(record.CreatureId);
        AnnounceBossEnd(record, "Round_End_Win");
        if (record.Attacker != null && record.Attacker == Player.LocalPlayer)
            GiveKillFeedback(record.OfficialHeadshot ? AttackKind.Headshot : record.Kind, 1);
    }

    /// <summary>A boss's round ends once, won or lost.</summary>
    private void AnnounceBossEnd(CreatureHitRecord record, string clipName)
    {
        if (!record.IsBoss || record.BossEndAnnounced) return;
        record.BossEndAnnounced = true;
        Play(clipName, 1f, true);
    }

    /// <summary>
    /// Kills within ComboWindow of the last one add to the streak. The special voice of the kind, else
    /// MultiKill_&lt;streak&gt;, plays with Combo_Kill, and the kill icon is queued.
    /// </summary>
    private void GiveKillFeedback(AttackKind kind, int kills)
    {
        // For example, kills at 10 s and 14 s give a streak of 2. A kill at 20 s, 6 s later,
        // starts over at its own count.
        _streak = Time.time - _lastKillTime <= ComboWindow ? _streak + kills : kills;
        _lastKillTime = Time.time;
        var specialVoice = kind switch
        {
            AttackKind.Headshot => "Headshot",
            AttackKind.Knife => "Knifekill",
            AttackKind.Grenade => "Grenadekill",
            _ => null
        };
        var playsSpecialVoice = specialVoice != null && Play(specialVoice, 1f, false);
        // The multi-kill voice plays only when the kind has no special voice, and it is capped at
        // MultiKill_8.
        var playsMultiKillVoice = specialVoice == null && Play($"MultiKill_{Math.Min(_streak, 8)}", 1f, false);
        // Combo_Kill always plays, at a volume that depends on whether either voice actually
        // played.
        Play("Combo_Kill", CfChallengeBehavior.GetComboKillVolume(playsSpecialVoice, playsMultiKillVoice), false);
        if (!BuildVariant.SupportsIcons) return;
        var iconName = CfChallengeBehavior.GetKillIconName(kind, _streak);
        var texture = _iconTextures.GetValueOrDefault(iconName);
        // When no texture was loaded, the icon name itself is drawn as a label.
        _icons.Enqueue(new IconRequest { Name = iconName, Texture = texture, FallbackLabel = texture == null ? iconName : string.Empty });
    }

    private bool Play(string clipName, float volume, bool global) =>
        _audio?.TryPlay(clipName, volume * _configuration.Volume.Value, global, _configuration.MaxSimultaneousPerClip.Value) ?? false;

    /// <summary>The number is thrown out to one side, drifts on and ends above its hit point.</summary>
    private void AddDamageEffect(CreatureHitRecord record)
    {
        var camera = Camera.main;
        if (camera == null) return;
        var screen = camera.WorldToScreenPoint(record.LastPoint);
        // A point behind the camera gives a negative z and no number.
        if (screen.z < 0f) return;
        // Screen y counts up from the bottom and GUI y counts down from the top, so y is flipped.
        var start = new Vector2(screen.x, Screen.height - screen.y);
        _damageSide = -_damageSide;
        _damageEffects.Add(new DamageEffect
        {
            Label = record.LastDamage.ToString(),
            Start = start,
            OutwardControl = start + new Vector2(70f * _damageSide, -40f),
            InertialControl = start + new Vector2(100f * _damageSide, -100f),
            End = start + new Vector2(110f * _damageSide, -160f),
            SpawnTime = Time.time,
            Duration = DamageNumberLife,
            Color = record.Kind switch
            {
                AttackKind.Headshot => new Color(1f, .2f, .2f),
                AttackKind.Knife => new Color(1f, .6f, .1f),
                AttackKind.Grenade => new Color(1f, .9f, .2f),
                _ => Color.white
            }
        });
    }

    /// <summary>Draws the number along its cubic Bézier, fading out.</summary>
    private static void DrawDamageEffect(DamageEffect effect)
    {
        var t = Mathf.Clamp01((Time.time - effect.SpawnTime) / effect.Duration);
        var u = 1f - t;
        // At t = 0.5 the weights are 1/8, 3/8, 3/8 and 1/8, and alpha is 0.5. The 80 by 30 label
        // is centred on the point.
        var position = u * u * u * effect.Start + 3f * u * u * t * effect.OutwardControl + 3f * u * t * t * effect.InertialControl + t * t * t * effect.End;
        GUI.color = new Color(effect.Color.r, effect.Color.g, effect.Color.b, u);
        GUI.Label(new Rect(position.x - 40f, position.y - 15f, 80f, 30f), effect.Label);
    }

    /// <summary>The shown icon, centred across the upper part of the screen over the game's blurred panel.</summary>
    private void DrawIcon()
    {
        // Having nothing to draw also hides the backdrop, so it does not linger after the last
        // icon.
        if (_icons.Count == 0 || _icons.Peek().StartedAt < 0f)
        {
            _backdrop?.Hide();
            return;
        }
        var icon = _icons.Peek();
        var frame = CfChallengeBehavior.EvaluateIconAnimation(Time.time - icon.StartedAt, IconFadeIn, IconHold, IconFadeOut);
        var width = IconWidth * frame.Scale;
        var height = IconHeight * frame.Scale;
        // The icon is centred horizontally, with its middle at 20% of the screen height. At scale
        // 1 on 1920 by 1080 the rect is (832, 152, 256, 128).
        var rect = new Rect((Screen.width - width) / 2f, Screen.height * .2f - height / 2f, width, height);
        _backdrop?.SetScreenRect(rect, frame.Alpha);
        GUI.color = new Color(frame.Brightness, frame.Brightness, frame.Brightness, frame.Alpha);
        if (icon.Texture != null) GUI.DrawTexture(rect, icon.Texture);
        else GUI.Label(rect, icon.FallbackLabel);
    }

    /// <summary>Loads icons/&lt;name&gt;.png from the pack; a missing or unreadable one leaves the icon to its label.</summary>
    private void LoadIcon(string packRoot, string name)
    {
        var path = CfChallengeAudioLibrary.ResolvePackFile(packRoot, $"icons/{name}.png", ".png");
        if (path == null || !File.Exists(path)) return;
        // This is a 2 by 2 texture to load into. LoadImage sets the real size, and a texture that
        // fails to load is destroyed.
        var texture = new Texture2D(2, 2) { name = name };
        if (texture.LoadImage(File.ReadAllBytes(path))) _iconTextures[name] = texture;
        else
        {
            _log.LogWarning($"Could not load icon '{path}'.");
            Object.Destroy(texture);
        }
    }
}
