/*
 * Makes tracked character sprites squash and stretch by rewriting their mesh vertices every frame.
 * Update handles the F8 toggle and runs scans on unscaled timers: the hero and each active
 * HealthManager every half second, flea-named sprites every second. Register adds each transform
 * to _entries at most once. LateUpdate runs Apply, which prunes destroyed entries, rebuilds each
 * sprite's geometry through its reflected UpdateGeometry method and scales the vertices by a sine
 * factor. When disabled, every entry is rebuilt once to undo the scaling.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SquashStretchSilksong;

internal sealed class SquashManager : MonoBehaviour
{
    private static readonly FieldInfo HealthAnimatorField =
        typeof(HealthManager).GetField("animator", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Transform IDs present in _entries. Register rejects duplicates here, and Apply removes
    /// pruned IDs.
    /// </summary>
    private readonly HashSet<int> _ids = new();
    /// <summary>
    /// Caches the UpdateGeometry lookup per sprite type, null results included, so each type is
    /// searched once.
    /// </summary>
    private readonly Dictionary<Type, MethodInfo> _geometryMethods = new();
    private float _scanTimer;
    private float _fleaTimer;
    /// <summary>
    /// Starts true so nothing is restored before scaling ever ran; afterwards RestoreAll runs once
    /// per switch to disabled.
    /// </summary>
    private bool _restored = true;
    private int _lastLoggedCount = -1;

    private void Update()
    {
        HandleToggleKey();

        // Both timers start at zero, so the first scans happen on the first frame, and unscaled
        // time keeps scanning while the game is paused.
        _scanTimer -= Time.unscaledDeltaTime;
        if (_scanTimer <= 0f)
        {
            _scanTimer = 0.5f;
            Scan();
        }

        _fleaTimer -= Time.unscaledDeltaTime;
        if (_fleaTimer <= 0f)
        {
            _fleaTimer = 1f;
            if (Plugin.FleaEnabled.Value)
            {
                ScanFleas();
            }
        }
    }

    private void LateUpdate()
    {
        if (!Plugin.Enabled.Value)
        {
            if (!_restored)
            {
                RestoreAll();
                _restored = true;
            }

            return;
        }

        _restored = false;
        Apply();
    }

    private void HandleToggleKey()
    {
        try
        {
            var kb = Keyboard.current;
            if (kb != null && kb.f8Key.wasPressedThisFrame)
            {
                Plugin.Enabled.Value = !Plugin.Enabled.Value;
                Plugin.Instance.Config.Save();
                Plugin.Log.LogInfo("Squash & Stretch: " + (Plugin.Enabled.Value ? "on" : "off"));
            }
        }
        catch (Exception) { }
    }

    private void Scan()
    {
        try
        {
            var hero = HeroController.instance;
            if (hero != null)
            {
                var heroSprite = GetHeroSprite(hero);
                if (heroSprite != null)
                {
                    Register(heroSprite, Kind.Player);
                }
            }

            var managers = UnityEngine.Object.FindObjectsByType<HealthManager>(FindObjectsSortMode.None);
            for (var i = 0; i < managers.Length; i++)
            {
                var enemySprite = GetEnemySprite(managers[i]);
                if (enemySprite != null)
                {
                    Register(enemySprite, Kind.Enemy);
                }
            }

            if (Plugin.DebugLog.Value && _entries.Count != _lastLoggedCount)
            {
                _lastLoggedCount = _entries.Count;
                Plugin.Log.LogInfo("tracking " + _entries.Count + " sprite(s)");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("scan failed: " + ex.Message);
        }
    }

    private void ScanFleas()
    {
        try
        {
            var sprites = UnityEngine.Object.FindObjectsByType<tk2dSprite>(FindObjectsSortMode.None);
            for (var i = 0; i < sprites.Length; i++)
            {
                var sprite = sprites[i];
                if (sprite == null)
                {
                    continue;
                }

                if (IsFleaObject(sprite.transform))
                {
                    Register(sprite, Kind.Flea);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("flea scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks the sprite and at most seven ancestors. The first name containing flea decides, and
    /// an exclusion word returns false without looking higher, so a FleaProjectile under a Flea
    /// parent is rejected.
    /// </summary>
    private static bool IsFleaObject(Transform t)
    {
        var depth = 0;
        while (t != null && depth++ < 8)
        {
            var name = t.name;
            if (name.IndexOf("flea", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // 跳蚤相关但不是跳蚤本体（投射物、命中特效、计分飘字等）排除
                var lower = name.ToLowerInvariant();
                if (lower.Contains("projectile") || lower.Contains("effect") || lower.Contains("score"))
                {
                    return false;
                }

                return true;
            }

            t = t.parent;
        }

        return false;
    }

    private static tk2dBaseSprite GetHeroSprite(HeroController hero)
    {
        try
        {
            // Prefers the sprite driven by the hero's animation controller. If that chain is
            // missing or throws, it uses the first tk2dSprite under the hero, inactive ones
            // included.
            var animationController = hero.GetComponentInChildren<HeroAnimationController>(true);
            if (animationController != null && animationController.animator != null && animationController.animator.Sprite != null)
            {
                return animationController.animator.Sprite;
            }
        }
        catch (Exception) { }

        return hero.GetComponentInChildren<tk2dSprite>(true);
    }

    private static tk2dBaseSprite GetEnemySprite(HealthManager manager)
    {
        try
        {
            tk2dSpriteAnimator animator = null;
            // Reads HealthManager's private animator field first and falls back to a child search.
            // Any exception yields null, so one enemy cannot stop the scan.
            if (HealthAnimatorField != null)
            {
                animator = HealthAnimatorField.GetValue(manager) as tk2dSpriteAnimator;
            }

            if (animator == null)
            {
                animator = manager.GetComponentInChildren<tk2dSpriteAnimator>(true);
            }

            return animator != null ? animator.Sprite : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void Register(tk2dBaseSprite sprite, Kind kind)
    {
        if (sprite == null)
        {
            return;
        }

        var t = sprite.transform;
        if (t == null)
        {
            return;
        }

        // 只处理顶点网格渲染的 tk2d 贴图
        var meshFilter = sprite.GetComponent<MeshFilter>();
        if (meshFilter == null)
        {
            return;
        }

        // Deduplication is by transform, so a transform keeps the kind it was first registered
        // with.
        var id = t.GetInstanceID();
        if (!_ids.Add(id))
        {
            return;
        }

        // With SyncPhase off, id & 1023 gives 0–1023, which is scaled to 0–2π; an ID of 512 starts
        // about half a cycle (≈π) ahead.
        var entry = new Entry
        {
            Id = id,
            Transform = t,
            Sprite = sprite,
            MeshFilter = meshFilter,
            Kind = kind,
            Phase = Plugin.SyncPhase.Value ? 0f : ((id & 1023) / 1023f) * Mathf.PI * 2f
        };

        try
        {
            // FootY is the lowest y of the sprite's bounds, captured once at registration, and
            // ScaleMesh scales around this line.
            entry.FootY = sprite.GetBounds().min.y;
        }
        catch (Exception)
        {
            entry.FootY = 0f;
        }

        _entries.Add(entry);

        if (Plugin.DebugLog.Value)
        {
            Plugin.Log.LogInfo("registered " + kind.ToString().ToLowerInvariant() + " " + t.name + " footY=" + entry.FootY.ToString("0.000"));
        }
    }

    private void Apply()
    {
        // Scaled game time drives the wave, so sprites stop pulsing when the time scale is zero.
        var now = Time.time;

        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            var entry = _entries[i];

            if (entry.Transform == null)
            {
                _ids.Remove(entry.Id);
                _entries.RemoveAt(i);
                continue;
            }

            if (entry.Broken)
            {
                continue;
            }

            var enabled = entry.Kind == Kind.Player
                ? Plugin.AffectPlayer.Value
                : entry.Kind == Kind.Enemy ? Plugin.AffectEnemies.Value : Plugin.FleaEnabled.Value;

            // A disabled kind is rebuilt every frame instead of scaled, the same step RestoreEntry
            // uses to undo scaling.
            if (!enabled)
            {
                RestoreEntry(entry);
                continue;
            }

            var amplitude = Mathf.Clamp(
                entry.Kind == Kind.Flea ? Plugin.FleaAmplitude.Value : Plugin.Amplitude.Value,
                0f, 1f);
            var frequency = Mathf.Clamp(
                entry.Kind == Kind.Flea ? Plugin.FleaFrequency.Value : Plugin.Frequency.Value,
                0f, 5f);
            var omega = Mathf.PI * 2f * frequency;

            var factor = 1f;
            // A frequency near zero gives a constant factor of 1. Otherwise, at amplitude 0.6 the
            // factor swings from 0.4 to 1.6.
            if (omega > 0.0001f)
            {
                factor = 1f + amplitude * Mathf.Sin(now * omega + entry.Phase);
            }

            // Only amplitude 1 reaches zero; the floor keeps height positive and 1/√factor finite.
            if (factor < 0.02f)
            {
                factor = 0.02f;
            }

            // Width is 1/√factor clamped to 0.35–3: factor 1.6 gives 0.79, 0.4 gives 1.58, and
            // 0.02 gives 7.07, clamped to 3.
            var widthFactor = Plugin.VolumePreserve.Value
                ? Mathf.Clamp(1f / Mathf.Sqrt(factor), 0.35f, 3f)
                : 1f;

            ScaleMesh(entry, factor, widthFactor);
        }
    }

    private void ScaleMesh(Entry entry, float factor, float widthFactor)
    {
        try
        {
            // Vertices are read right after the sprite's own UpdateGeometry call, so each frame
            // scales freshly written geometry instead of last frame's result.
            var method = GetGeometryMethod(entry.Sprite.GetType());
            if (method == null)
            {
                return;
            }

            method.Invoke(entry.Sprite, null);

            var mesh = entry.MeshFilter.sharedMesh;
            if (mesh == null)
            {
                return;
            }

            if (entry.Buffer == null)
            {
                entry.Buffer = new List<Vector3>(8);
            }

            entry.Buffer.Clear();
            mesh.GetVertices(entry.Buffer);
            if (entry.Buffer.Count == 0)
            {
                return;
            }

            var keepFeet = Plugin.KeepFeetPlanted.Value;
            // The offset pins the foot line: a vertex at FootY maps to FootY × factor + FootY × (1
            // − factor) = FootY. With FootY −0.5 and factor 1.6, the offset is 0.3, and −0.8 + 0.3
            // = −0.5.
            var offsetY = keepFeet ? entry.FootY * (1f - factor) : 0f;

            for (var i = 0; i < entry.Buffer.Count; i++)
            {
                var v = entry.Buffer[i];
                v.x *= widthFactor;
                v.y = v.y * factor + offsetY;
                entry.Buffer[i] = v;
            }

            mesh.SetVertices(entry.Buffer);
            mesh.RecalculateBounds();
        }
        catch (Exception ex)
        {
            // A failure marks the entry Broken, so Apply and RestoreEntry skip it and the warning
            // is not repeated every frame.
            entry.Broken = true;
            Plugin.Log.LogWarning("mesh scale failed: " + ex.Message);
        }
    }

    private MethodInfo GetGeometryMethod(Type type)
    {
        if (_geometryMethods.TryGetValue(type, out var cached))
        {
            return cached;
        }

        var method = type.GetMethod("UpdateGeometry", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        _geometryMethods[type] = method;
        return method;
    }

    private void RestoreAll()
    {
        for (var i = 0; i < _entries.Count; i++)
        {
            RestoreEntry(_entries[i]);
        }
    }

    private void RestoreEntry(Entry entry)
    {
        if (entry.Transform == null || entry.Broken)
        {
            return;
        }

        // 重建一次顶点数据即可回到未缩放状态
        try
        {
            var method = GetGeometryMethod(entry.Sprite.GetType());
            if (method != null)
            {
                method.Invoke(entry.Sprite, null);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Per-sprite state. Id is the transform's instance ID, FootY and Phase are fixed at
    /// registration, and Buffer is the reused vertex list.
    /// </summary>
    private sealed class Entry
    {
        public int Id;
        public Transform Transform;
        public tk2dBaseSprite Sprite;
        public MeshFilter MeshFilter;
        public List<Vector3> Buffer;
        public bool Broken;
        public float FootY;
        public float Phase;
        public Kind Kind;
    }

    private enum Kind
    {
        Player,
        Enemy,
        Flea
    }
}
