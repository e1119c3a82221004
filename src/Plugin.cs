/*
 * Plugin entry point: binds every configuration entry into static fields that the other two
 * components read each frame, then adds the squash and music components to the plugin's own
 * GameObject.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SquashStretchSilksong;

[BepInPlugin(Guid, "Squash & Stretch (Silksong)", "1.1.1")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.zaltaria.squashstretch.silksong";
    /// <summary>
    /// Set in Awake. SquashManager uses Instance to save the config after the F8 toggle, and both
    /// components log through Log.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Amplitude;
    internal static ConfigEntry<float> Frequency;
    internal static ConfigEntry<bool> VolumePreserve;
    internal static ConfigEntry<bool> SyncPhase;
    internal static ConfigEntry<bool> AffectPlayer;
    internal static ConfigEntry<bool> AffectEnemies;
    internal static ConfigEntry<bool> KeepFeetPlanted;
    internal static ConfigEntry<bool> FleaEnabled;
    internal static ConfigEntry<float> FleaAmplitude;
    internal static ConfigEntry<float> FleaFrequency;
    internal static ConfigEntry<bool> MusicEnabled;
    internal static ConfigEntry<string> MusicFile;
    internal static ConfigEntry<bool> DebugLog;

    void Awake()
    {
        Instance = this;
        Log = Logger;

        // Every entry is bound before the components are added below, because their Update methods
        // read these statics without null checks.
        Enabled = Config.Bind("General", "Enabled", true, "总开关。游戏内按 F8 也可以切换。");

        MusicEnabled = Config.Bind("Music", "Enabled", true, "开启时静音游戏 BGM，循环播放插件目录下的 music.mp3。");
        MusicFile = Config.Bind("Music", "File", "music.mp3", "音乐文件名；相对于插件目录。");
        DebugLog = Config.Bind("General", "DebugLog", false, "排查用：输出贴图注册信息。");

        // Amplitude and frequency are clamped again by SquashManager when applied, to the same 0–1
        // and 0–5 ranges. A factor then swings between 1 − amplitude and 1 + amplitude.
        Amplitude = Config.Bind("Shape", "Amplitude", 0.6f, new ConfigDescription("纵向缩放幅度，0-1。0.6 = 0.4~1.6 倍。", new AcceptableValueRange<float>(0f, 1f)));
        Frequency = Config.Bind("Shape", "Frequency", 2f, new ConfigDescription("每秒循环次数。", new AcceptableValueRange<float>(0f, 5f)));
        VolumePreserve = Config.Bind("Shape", "VolumePreserve", true, "横向反向缩放，保持视觉体积。");
        SyncPhase = Config.Bind("Shape", "SyncPhase", true, "所有角色同相位；false 时每个角色随机相位。");
        KeepFeetPlanted = Config.Bind("Shape", "KeepFeetPlanted", true, "缩放时保持脚底不动。");
        AffectPlayer = Config.Bind("Shape", "AffectPlayer", true, "作用于玩家。");
        AffectEnemies = Config.Bind("Shape", "AffectEnemies", true, "作用于敌人 / 召唤物。");
        FleaEnabled = Config.Bind("Flea", "Enabled", true, "作用于跳蚤节小游戏里的跳蚤贴图（名字里带 Flea 的对象）。");
        FleaAmplitude = Config.Bind("Flea", "Amplitude", 0.6f, new ConfigDescription("跳蚤的纵向缩放幅度，0-1。", new AcceptableValueRange<float>(0f, 1f)));
        FleaFrequency = Config.Bind("Flea", "Frequency", 2f, new ConfigDescription("跳蚤的每秒循环次数。", new AcceptableValueRange<float>(0f, 5f)));

        // AddComponent runs MusicPlayer's Awake at once, so its looping AudioSource is created on
        // this same GameObject.
        gameObject.AddComponent<SquashManager>();
        gameObject.AddComponent<MusicPlayer>();
        Logger.LogInfo("Squash & Stretch (Silksong) 1.1.1 loaded");
    }
}
