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
    private static readonly string[] IconNames =
        { "Headshot", "KnifeKill", "GrenadeKill", "Kill1", "Kill2", "Kill3", "Kill4", "Kill5", "Kill6", "Kill7", "Kill8" };

    private readonly CfChallengeConfiguration _configuration;
    private readonly ManualLogSource _log;
    private readonly Dictionary<string, Texture2D> _iconTextures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<IconRequest> _icons = new();
    private readonly List<DamageEffect> _damageEffects = new();
    private readonly Dictionary<EntityId, CreatureHitRecord> _records = new();
    private readonly Dictionary<EntityId, Explosive> _looseExplosives = new();
    private readonly List<ExplosiveCluster> _clusters = new();
    private CfChallengeAudioLibrary? _audio;
    private VanillaBlurBackdrop? _backdrop;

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
    }

    public void OnGUI()
    {
    }

    public void RegisterBossCreature(Creature creature)
    {
    }

    public void HandleBossStopped(Creature creature)
    {
    }

    public void RecordCreatureHit(Creature creature, Player? attacker, Vector3 point, bool rangedHit, int damage, bool fromExplosion, bool headshot, HitEventSource source)
    {
    }

    public void HandleCreatureDeath(Creature creature)
    {
    }

    public void RecordOfficialHeadshot(Creature creature)
    {
    }

    public bool PrepareExplosiveDrop(Explosive explosive) => false;

    public void RegisterExplosiveDrop(Explosive explosive, bool droppedByLocalPlayer)
    {
    }

    public void RegisterExplosiveDestroyed(Explosive explosive)
    {
    }

    /// <summary>Loads icons/&lt;name&gt;.png from the pack; a missing or unreadable one leaves the icon to its label.</summary>
    private void LoadIcon(string packRoot, string name)
    {
        var path = CfChallengeAudioLibrary.ResolvePackFile(packRoot, $"icons/{name}.png", ".png");
        if (path == null || !File.Exists(path)) return;
        var texture = new Texture2D(2, 2) { name = name };
        if (texture.LoadImage(File.ReadAllBytes(path))) _iconTextures[name] = texture;
        else
        {
            _log.LogWarning($"Could not load icon '{path}'.");
            Object.Destroy(texture);
        }
    }
}
