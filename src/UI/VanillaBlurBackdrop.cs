/*
 * Builds a hidden copy of a live inventory slot's panel on its own top-sorted canvas. Only images
 * drawn with the game's UIBlur shader stay visible, so the copy shows the game's blurred
 * background. Ensure builds lazily and retries on each call until an active slot exists, tearing
 * down half-built objects on any failure. SetScreenRect places and scales the copy over a
 * GUI-space rectangle with a fade alpha. Hide deactivates it, and Dispose destroys the canvas so
 * the next Ensure starts over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CFChallenge.Plugin.UI;

/// <summary>
/// Clones the exact blurred panel component and ordinary image material that the game already uses
/// for inventory containers. Reusing its backgroundCapture render texture is what blurs the actual
/// scene/world behind this independent overlay, instead of merely drawing a tinted rectangle.
/// </summary>
internal sealed class VanillaBlurBackdrop
{
    /// <summary>
    /// Used only in object names and log messages.
    /// </summary>
    private readonly string _name;
    private readonly ManualLogSource _log;
    private GameObject? _canvasObject;
    private RectTransform? _panel;
    /// <summary>
    /// Blur images left enabled in the clone. Their starting colors are stored so fades scale the
    /// original alpha instead of compounding.
    /// </summary>
    private readonly List<Image> _images = new();
    private readonly Dictionary<Image, Color> _originalColors = new();
    /// <summary>
    /// Limits the success log to once per instance, even across rebuilds after Dispose.
    /// </summary>
    private bool _readyLogged;

    public VanillaBlurBackdrop(string name, ManualLogSource log)
    {
        _name = name;
        _log = log;
    }

    public bool Ensure()
    {
        // Unity's overloaded null check also treats a destroyed panel as missing. A leftover
        // canvas without a panel is cleared before rebuilding.
        if (_panel != null) return true;
        if (_canvasObject != null) Dispose();

        // Only slots in a valid scene that are active in the hierarchy qualify, which skips the
        // assets FindObjectsOfTypeAll also returns. With none, Ensure returns false and later
        // calls try again.
        var slot = Resources.FindObjectsOfTypeAll<InventorySlot>()
            .FirstOrDefault(candidate => candidate != null && candidate.gameObject.scene.IsValid() && candidate.gameObject.activeInHierarchy);
        if (slot == null) return false;

        try
        {
            // The _slot field is read by reflection. If it is missing or not a RectTransform, the
            // catch block disposes and returns false.
            var slotField = AccessTools.Field(typeof(InventorySlot), "_slot");
            if (slotField?.GetValue(slot) is not RectTransform sourcePanel)
                throw new InvalidOperationException("InventorySlot._slot is unavailable.");

            // _transparentBackdrop and _coloredBackdrop on each slot are duplicate quads. Selecting
            // the first UIBlur image directly also keeps us independent of decompiled field names.
            var sourceBlur = sourcePanel.GetComponentsInChildren<Image>(true).FirstOrDefault(IsOriginalBlurImage);
            if (sourceBlur?.material == null)
                throw new InvalidOperationException("The active inventory slot has no UIBlur image.");

            // The source canvas's settings are copied so the overlay renders in the same mode and
            // with the same camera.
            var sourceCanvas = sourcePanel.GetComponentInParent<Canvas>(true);
            _canvasObject = new GameObject($"CFChallenge.{_name}.BlurCanvas", typeof(RectTransform), typeof(Canvas));
            ConfigureCanvas(_canvasObject.GetComponent<Canvas>(), sourceCanvas);

            // With worldPositionStays false, the panel keeps its local layout under the new
            // canvas.
            var clone = UnityEngine.Object.Instantiate(sourcePanel.gameObject, _canvasObject.transform, false);
            clone.name = $"CFChallenge.{_name}.BlurPanel";
            _panel = clone.GetComponent<RectTransform>();
            if (_panel == null)
                throw new InvalidOperationException("The cloned inventory panel has no RectTransform.");
            // Centered anchors and pivot make anchoredPosition measure from the screen center,
            // which SetScreenRect relies on.
            _panel.anchorMin = new Vector2(.5f, .5f);
            _panel.anchorMax = new Vector2(.5f, .5f);
            _panel.pivot = new Vector2(.5f, .5f);
            _panel.localRotation = Quaternion.identity;

            var clonedSlot = clone.GetComponent<InventorySlot>();
            // The cloned slot behaviour is disabled, and raw images and text are hidden, so the
            // copy does not act or draw like a real slot.
            if (clonedSlot != null) clonedSlot.enabled = false;
            foreach (var raw in clone.GetComponentsInChildren<RawImage>(true)) { raw.enabled = false; raw.raycastTarget = false; }
            foreach (var text in clone.GetComponentsInChildren<TextMeshProUGUI>(true)) { text.enabled = false; text.raycastTarget = false; }
            foreach (var graphic in clone.GetComponentsInChildren<Graphic>(true))
            {
                // Every graphic stops catching raycasts, so the overlay never takes mouse input
                // from the game.
                graphic.raycastTarget = false;
                if (graphic is not Image image) continue;
                // Only the original full-size blurred Image may render. Every separate gameplay
                // child draws its own transparent background, and leaving them enabled causes the
                // translucent clone itself to show through the vanilla capture.
                var isOriginalBlur = IsOriginalBlurImage(image);
                image.enabled = isOriginalBlur;
                if (isOriginalBlur)
                {
                    _images.Add(image);
                    _originalColors[image] = image.color;
                }
            }
            // Non-UI renderers in the clone are switched off as well.
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            // Requires at least one kept image, and every kept image must share the source image's
            // material.
            if (_images.Count == 0 || _images.Any(image => image.material != sourceBlur.material))
                throw new InvalidOperationException("The cloned panel did not retain the original UIBlur material.");

            // Built hidden; SetScreenRect activates it.
            clone.SetActive(false);
            if (!_readyLogged)
            {
                _log.LogInfo($"Using original How to Fish UIBlur for {_name}: material={sourceBlur.material.name}, shader={sourceBlur.material.shader?.name ?? "none"}.");
                _readyLogged = true;
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning($"Could not create original UIBlur panel for {_name}: {ex.Message}");
            Dispose();
            return false;
        }
    }

    public void SetScreenRect(Rect rect, float alpha)
    {
        // Each call may trigger a build, so the backdrop appears as soon as an inventory slot
        // becomes available.
        if (!Ensure() || _panel == null) return;
        _panel.gameObject.SetActive(true);
        // GUI coordinates grow downward from the top-left, while the centered anchor grows upward
        // from the middle. Example: on a 1920×1080 screen, a rect centered at (960, 200) gives (0,
        // 340).
        _panel.anchoredPosition = new Vector2(rect.center.x - Screen.width * .5f, Screen.height * .5f - rect.center.y);
        // Scale is the requested size divided by the clone's own size, and the floor of 1 avoids
        // dividing by zero. Example: a 200-wide panel and a 500-wide rect give an x scale of 2.5.
        var sourceWidth = Math.Max(1, _panel.rect.width);
        var sourceHeight = Math.Max(1, _panel.rect.height);
        _panel.localScale = new Vector3(rect.width / sourceWidth, rect.height / sourceHeight, 1f);
        foreach (var image in _images)
        {
            if (image == null) continue;
            // Images missing from the map fall back to white.
            var color = _originalColors.TryGetValue(image, out var original) ? original : Color.white;
            // Alpha is clamped to 0..1 and multiplies the stored original, so repeated calls never
            // accumulate.
            image.color = new Color(color.r, color.g, color.b, color.a * Mathf.Clamp01(alpha));
        }
    }

    public void Hide()
    {
        if (_panel != null) _panel.gameObject.SetActive(false);
    }

    public void Dispose()
    {
        // Destroying the canvas also removes the clone under it. The fields are reset so the next
        // Ensure builds afresh.
        if (_canvasObject != null) UnityEngine.Object.Destroy(_canvasObject);
        _canvasObject = null;
        _panel = null;
        _images.Clear();
        _originalColors.Clear();
    }

    private static void ConfigureCanvas(Canvas target, Canvas? source)
    {
        // A null source falls back to screen-space overlay defaults.
        target.renderMode = source?.renderMode ?? RenderMode.ScreenSpaceOverlay;
        target.worldCamera = source?.worldCamera;
        target.planeDistance = source?.planeDistance ?? 100f;
        target.pixelPerfect = source?.pixelPerfect ?? false;
        target.additionalShaderChannels = source?.additionalShaderChannels ?? AdditionalCanvasShaderChannels.None;
        target.targetDisplay = source?.targetDisplay ?? 0;
        target.overrideSorting = true;
        target.sortingLayerID = source?.sortingLayerID ?? 0;
        // How to Fish borrows this Overlay camera as backgroundCapture while the inventory UI is open.
        // Render after the game's own UI has filled it, then draw our centered translucent card above.
        target.sortingOrder = 32737;
    }

    /// <summary>
    /// Matches the exact shader name. A material or shader that is null yields false, so no blur
    /// images are kept and Ensure fails.
    /// </summary>
    private static bool IsOriginalBlurImage(Image image) =>
        string.Equals(image.material?.shader?.name, "Shader Graphs/UIBlur", StringComparison.Ordinal);
}
