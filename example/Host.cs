/*
 * Drives the plug-in from text lines, acting as the game. The constructor sets the loader paths,
 * makes a camera and two players, and then adds the plug-in. Run turns each line into one event on
 * creatures, explosives, keys, inventory or time, keeping creatures by the name given in the line.
 * Time moves only in Frame, which the key and wait lines call, so events on the lines between two
 * frames share one Time.time and one frame number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using CFChallenge.Plugin;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CFChallenge.Example;

/// <summary>
/// The host's part: the loader adds the plug-in, the game runs frames and fires its events, one
/// event a line.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Each Frame advances Time.time by this much, and wait converts seconds into frames with it.
    /// </summary>
    public const float FrameSeconds = .1f;

    private readonly GameObject _loader = new("BepInEx_Manager");
    private readonly Dictionary<string, Creature> _creatures = new();
    private readonly List<Explosive> _explosives = new();
    private readonly Player _localPlayer;
    private readonly Player _otherPlayer;
    private readonly Item _gun = new GameObject("Gun").AddComponent<Item>();
    private readonly Melee _knife = new GameObject("Knife").AddComponent<Melee>();

    public Host(string folder)
    {
        // The paths are set before the plug-in is added, because its base constructor builds the
        // settings file under ConfigPath.
        Paths.PluginPath = Path.Combine(folder, "plugins");
        Paths.ConfigPath = Path.Combine(folder, "config");
        new GameObject("Main Camera", typeof(Camera));
        _localPlayer = new GameObject("LocalPlayer", typeof(Player), typeof(PlayerVitals)).GetComponent<Player>();
        _otherPlayer = new GameObject("OtherPlayer", typeof(Player), typeof(PlayerVitals)).GetComponent<Player>();
        Player.LocalPlayer = _localPlayer;
        // The camera and LocalPlayer already exist when this line runs. Adding the component runs
        // the plug-in's Awake at once, so they are in place when it starts.
        _loader.AddComponent<CfChallengePlugin>();
    }

    /// <summary>Destroys the plug-in, then everything else the game had.</summary>
    public void Stop()
    {
        // The plug-in is destroyed first, so its teardown runs while the other objects still
        // exist.
        Object.Destroy(_loader);
        foreach (var gameObject in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(gameObject);
    }

    public void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return;
        if (!TryRun(words)) Console.WriteLine($"Unreadable line skipped: {line}");
    }

    private bool TryRun(string[] words)
    {
        // A trailing "other" makes the second player the attacker for hit, stab, seen and blast.
        // Any other last word keeps the local player.
        var attacker = words[^1] == "other" ? _otherPlayer : _localPlayer;
        // This is the third word as an integer, or null. A case that needs it fails when the word
        // is missing or is not a number.
        var number = words.Length > 2 && int.TryParse(words[2], out var value) ? value : (int?)null;
        var creature = words.Length > 1 ? _creatures.GetValueOrDefault(words[1]) : null;
        switch (words[0])
        {
            case "spawn" when words.Length > 1:
                creature = new GameObject($"Creature {words[1]}", typeof(Creature)).GetComponent<Creature>();
                creature.IsBoss = words.Length > 2 && words[2] == "boss";
                // Creatures are spread over x = -2..2 at z 10, in front of the camera. The first
                // gets x -2, and the sixth wraps back to -2.
                creature.transform.position = new Vector3(_creatures.Count % 5 - 2, 1f, 10f);
                _creatures[words[1]] = creature;
                creature.OnStartServer();
                creature.OnStartClient();
                return true;
            case "hit" or "stab" when creature != null && number != null:
                // The weapon in hand is set before the hit: the knife for stab and the gun for
                // hit.
                attacker.Holding.HeldItem = words[0] == "stab" ? _knife : _gun;
                Server.HitCreature(creature, attacker, number.Value, creature.transform.position);
                return true;
            case "seen" when creature != null && number != null:
                // This is the client side of a hit. "hit a 50" and "seen a 50" with no frame
                // between them share one Time.time, and the runtime counts them as one hit.
                creature.ObserverHit(attacker, creature.transform.position, new Vector3(0f, 0f, 1f), number.Value);
                return true;
            case "blast" when creature != null && number != null:
                creature.ObserverExplosionHit(attacker, new Vector3(0f, 0f, 1f), number.Value);
                return true;
            case "die" when creature != null:
                creature.OnDeath();
                // The headshot report comes after OnDeath on the same frame. A last word
                // "headshot" marks the kill as one.
                KillScoreCalculator.CheckHeadshot(creature, words[^1] == "headshot");
                return true;
            case "stop" when creature != null:
                creature.OnStopClient();
                _creatures.Remove(words[1]);
                Object.Destroy(creature.gameObject);
                return true;
            case "drop" when words.Length == 3 && float.TryParse(words[1], out var x) && float.TryParse(words[2], out var z):
                var explosive = new GameObject("Explosive", typeof(Explosive)).GetComponent<Explosive>();
                explosive.transform.position = new Vector3(x, 0f, z);
                _explosives.Add(explosive);
                // The local player is made to hold the explosive first, so the drop counts as the
                // local player's.
                _localPlayer.Holding.HeldItem = explosive;
                explosive.OnDrop();
                return true;
            case "explode":
                foreach (var loose in _explosives) loose.DestroyItem();
                _explosives.Clear();
                return true;
            case "key" when words.Length == 2 && Enum.TryParse<KeyCode>(words[1], out var key):
                // The key is down for exactly one frame and is cleared after it, so GetKeyDown
                // sees it only once.
                Input.KeysDown.Add(key);
                Frame();
                Input.KeysDown.Clear();
                Console.WriteLine($"[Vitals] health {_localPlayer.Vitals.Health} fullness {_localPlayer.Vitals.Fullness}");
                return true;
            case "inventory":
                AddInventorySlot();
                return true;
            case "wait" when words.Length == 2 && float.TryParse(words[1], out var seconds):
                // Seconds become a rounded number of frames: wait 1 runs 10 frames, and wait 0.04
                // runs none.
                for (var i = 0; i < Math.Round(seconds / FrameSeconds); i++) Frame();
                return true;
            default:
                return false;
        }
    }

    /// <summary>One frame: Update, then OnGUI, on every active object.</summary>
    private static void Frame()
    {
        Time.frameCount++;
        Time.time += FrameSeconds;
        AudioSettings.dspTime = Time.time;
        // The active set is taken once, so objects made during Update get no Update or OnGUI until
        // the next frame. Every Update runs before any OnGUI.
        var active = Resources.FindObjectsOfTypeAll<GameObject>().Where(gameObject => gameObject.activeInHierarchy).ToList();
        foreach (var gameObject in active) gameObject.SendMessage("Update");
        foreach (var gameObject in active) gameObject.SendMessage("OnGUI");
    }

    /// <summary>An active inventory slot whose panel holds the game's UIBlur image and a count.</summary>
    private static void AddInventorySlot()
    {
        var canvas = new GameObject("InventoryCanvas", typeof(RectTransform), typeof(Canvas));
        var slot = new GameObject("Slot", typeof(RectTransform), typeof(InventorySlot));
        slot.transform.SetParent(canvas.transform);
        ((RectTransform)slot.transform).sizeDelta = new Vector2(200f, 100f);
        var blur = new GameObject("Backdrop", typeof(RectTransform), typeof(Image));
        blur.transform.SetParent(slot.transform);
        var image = blur.GetComponent<Image>();
        image.material = new Material(Shader.Find("Shader Graphs/UIBlur")) { name = "UIBlur" };
        image.color = new Color(1f, 1f, 1f, .8f);
        new GameObject("Count", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).transform.SetParent(slot.transform);
    }
}
