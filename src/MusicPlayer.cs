/*
 * Replaces the game's background music with a looping audio file while the mod and its music
 * option are both on. Update starts the LoadClip coroutine when no clip is loaded, sets the volume
 * from the game's settings, and starts playback once. While the replacement is audible, it also
 * mutes the game's own music sources, which it finds by reflection. Each source's original mute
 * flag is remembered in _muted and _previousMute, and StopMusic restores these flags when either
 * option is turned off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace SquashStretchSilksong;

internal sealed class MusicPlayer : MonoBehaviour
{
    private static readonly FieldInfo GameAudioManagerField =
        typeof(GameManager).GetField("audioManager", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo MusicSourcesField =
        typeof(AudioManager).GetField("musicSources", BindingFlags.Instance | BindingFlags.NonPublic);

    private AudioSource _source;
    private AudioClip _clip;
    private bool _loading;
    private bool _playing;
    private bool _loadFailed;
    private bool _missingLogged;
    /// <summary>
    /// Unscaled time before which no load starts. It is zero at first, so loading begins on the
    /// first enabled frame, and becomes float.MaxValue once the file is found missing.
    /// </summary>
    private float _retryAt;
    /// <summary>
    /// Sources this component has muted, keyed by instance ID. _previousMute holds each one's mute
    /// flag from before it was first muted.
    /// </summary>
    private readonly Dictionary<int, AudioSource> _muted = new();
    private readonly Dictionary<int, bool> _previousMute = new();
    /// <summary>
    /// Reused on every CollectMusicSources call, so a returned list is only valid until the next
    /// call.
    /// </summary>
    private readonly List<AudioSource> _buffer = new();
    private float _lastLoggedVolume = -1f;

    private void Awake()
    {
        _source = gameObject.AddComponent<AudioSource>();
        _source.playOnAwake = false;
        _source.loop = true;
        _source.spatialBlend = 0f;
        _source.volume = 1f;
    }

    private void Update()
    {
        // StopMusic can run every frame while disabled, because after the first restore its unmute
        // loop has nothing left to do.
        if (!Plugin.Enabled.Value || !Plugin.MusicEnabled.Value)
        {
            StopMusic();
            return;
        }

        if (_clip == null && !_loading && Time.unscaledTime >= _retryAt)
        {
            StartCoroutine(LoadClip());
        }

        if (_clip == null)
        {
            return;
        }

        UpdateVolume();

        if (!_playing)
        {
            _source.clip = _clip;
            _source.Play();
            _playing = true;
            Plugin.Log.LogInfo("music playback started");
        }

        // Game music is muted only while the replacement can be heard, and the mute is reapplied
        // every frame in case those sources were unmuted elsewhere.
        if (_source.isPlaying && _source.volume > 0.001f)
        {
            MuteGameMusic();
        }
    }

    private void StopMusic()
    {
        if (_playing)
        {
            _source.Stop();
            _playing = false;
        }

        UnmuteGameMusic();
    }

    private IEnumerator LoadClip()
    {
        _loading = true;
        _loadFailed = false;

        var path = ResolveMusicPath();

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            if (!_missingLogged)
            {
                _missingLogged = true;
                Plugin.Log.LogInfo("music.mp3 not found; BGM replacement disabled");
            }
            _loading = false;
            // Update's retry check can never pass MaxValue, so a missing file is reported once and
            // never looked for again.
            _retryAt = float.MaxValue;
            yield break;
        }

        var uri = new Uri(path).AbsoluteUri;
        using (var request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("music load failed: " + request.error + " (" + path + ")");
                _loadFailed = true;
            }
            else
            {
                _clip = DownloadHandlerAudioClip.GetContent(request);
                if (_clip == null)
                {
                    Plugin.Log.LogWarning("music decode failed: " + path);
                    _loadFailed = true;
                }
                else
                {
                    _clip.name = Path.GetFileNameWithoutExtension(path);
                    Plugin.Log.LogInfo("music loaded: " + _clip.length.ToString("0.0") + "s, " + _clip.frequency + "Hz");
                }
            }
        }

        _loading = false;

        if (_loadFailed)
        {
            // A failed load or decode is retried ten seconds later, in unscaled time, so retries
            // continue while the game is paused.
            _retryAt = Time.unscaledTime + 10f;
        }
    }

    /// <summary>
    /// An empty setting falls back to music.mp3. A rooted path is used as given; otherwise the path
    /// is joined to the plugin assembly's folder, or left relative if that folder is unknown.
    /// </summary>
    private static string ResolveMusicPath()
    {
        var file = Plugin.MusicFile.Value;
        if (string.IsNullOrEmpty(file))
        {
            file = "music.mp3";
        }

        if (Path.IsPathRooted(file))
        {
            return file;
        }

        var assemblyDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        return string.IsNullOrEmpty(assemblyDir) ? file : Path.Combine(assemblyDir, file);
    }

    private void UpdateVolume()
    {
        var gm = GameManager.instance;
        var settings = gm != null ? gm.gameSettings : null;
        // Missing game settings count as full volume. Each setting is divided by ten, clamped to
        // 0–1, and the two are multiplied: music 7 and master 5 give 0.7 × 0.5 = 0.35.
        var bgm = settings != null ? settings.musicVolume : 10f;
        var master = settings != null ? settings.masterVolume : 10f;
        var volume = Mathf.Clamp01(bgm / 10f) * Mathf.Clamp01(master / 10f);
        _source.volume = volume;

        if (Mathf.Abs(volume - _lastLoggedVolume) > 0.001f)
        {
            _lastLoggedVolume = volume;
            Plugin.Log.LogInfo("music volume " + volume.ToString("0.00") + " (bgm=" + bgm.ToString("0.0") + ", master=" + master.ToString("0.0") + ")");
        }
    }

    private void MuteGameMusic()
    {
        var sources = CollectMusicSources();
        var count = 0;

        for (var i = 0; i < sources.Count; i++)
        {
            var source = sources[i];
            if (source == null)
            {
                continue;
            }

            var id = source.GetInstanceID();
            // The pre-mute flag is stored only the first time a source is seen. Later frames just
            // re-mute it, so count and the log cover only newly found sources.
            if (!_muted.ContainsKey(id))
            {
                _muted[id] = source;
                _previousMute[id] = source.mute;
                count++;
            }

            source.mute = true;
        }

        if (count > 0)
        {
            Plugin.Log.LogInfo("muted " + count + " game music source(s)");
        }
    }

    private void UnmuteGameMusic()
    {
        foreach (var kv in _muted)
        {
            var source = kv.Value;
            if (source == null)
            {
                continue;
            }

            // Each source gets back its recorded mute flag, with a missing record counting as
            // unmuted. Destroyed sources are skipped, and both maps are cleared either way.
            source.mute = _previousMute.TryGetValue(kv.Key, out var wasMuted) && wasMuted;
        }

        _muted.Clear();
        _previousMute.Clear();
    }

    /// <summary>
    /// A missing game manager, a failed reflection read or a missing field yields an empty list,
    /// and null array entries are dropped.
    /// </summary>
    private List<AudioSource> CollectMusicSources()
    {
        _buffer.Clear();
        var gm = GameManager.instance;
        if (gm == null)
        {
            return _buffer;
        }

        AudioManager manager = null;
        try
        {
            if (GameAudioManagerField != null)
            {
                manager = GameAudioManagerField.GetValue(gm) as AudioManager;
            }
        }
        catch (Exception) { }

        if (manager == null)
        {
            return _buffer;
        }

        try
        {
            var musicSources = MusicSourcesField != null
                ? MusicSourcesField.GetValue(manager) as AudioSource[]
                : null;

            if (musicSources != null)
            {
                for (var i = 0; i < musicSources.Length; i++)
                {
                    if (musicSources[i] != null)
                    {
                        _buffer.Add(musicSources[i]);
                    }
                }
            }
        }
        catch (Exception) { }

        return _buffer;
    }
}
