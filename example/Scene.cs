/*
 * Builds a small level for the tests: a hero with a sprite child, two sprites carrying
 * HealthManager, a flea sprite under a parent, a bare projectile sprite, and a game-manager object
 * with two music sources and volume settings. LoadPlugin adds Plugin, whose Awake runs at once.
 * Play steps the engine's Host at 60 frames per second, and Shape reads a sprite's mesh back so
 * tests can compare its height, width and foot line.
 */
using System;
using System.Linq;
using SquashStretchSilksong;
using UnityEngine;

/// <summary>The host's part: a small scene of the game's objects, the plugin loaded as the loader does, and frames.</summary>
public sealed class Scene
{
    public const float FrameTime = 1f / 60f;

    public GameObject Hero, HeroSprite, Enemy1, Enemy2, Flea, FleaProjectile, PluginObject;
    public GameSettings Settings;
    public AudioSource[] GameMusic;

    public static Scene Build()
    {
        var scene = new Scene { Hero = new GameObject("Hero") };
        scene.Hero.AddComponent<HeroController>();
        scene.HeroSprite = Sprite("HeroSprite", scene.Hero.transform);
        scene.HeroSprite.AddComponent<HeroAnimationController>();
        scene.Enemy1 = Sprite("Crawler", null);
        scene.Enemy1.AddComponent<HealthManager>();
        scene.Enemy2 = Sprite("Flyer", null);
        scene.Enemy2.AddComponent<HealthManager>();
        scene.Flea = Sprite("Flea Racer", new GameObject("Race Track").transform);
        scene.FleaProjectile = Sprite("FleaProjectile", null);

        var game = new GameObject("GameManager");
        scene.GameMusic = new[] { game.AddComponent<AudioSource>(), game.AddComponent<AudioSource>() };
        // The second source starts muted so the music tests can see that switching music off gives
        // each source back its own mute state, false and then true.
        scene.GameMusic[1].mute = true;
        game.AddComponent<AudioManager>();
        scene.Settings = game.AddComponent<GameManager>().gameSettings;
        // The music test expects these two values to give a volume of 0.4, and 0.80 once master is
        // raised to 10.
        scene.Settings.musicVolume = 8f;
        scene.Settings.masterVolume = 5f;
        return scene;
    }

    /// <summary>A 1 × 2 sprite whose foot line is at local y = -1.</summary>
    public static GameObject Sprite(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.AddComponent<MeshFilter>();
        var sprite = go.AddComponent<tk2dSprite>();
        // The corners span x from −0.5 to 0.5 and y from −1 to 1, so an unscaled sprite measures
        // height 2, width 1 and foot −1.
        sprite.localVertices = new[] { new Vector3(-0.5f, -1f, 0f), new Vector3(0.5f, -1f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) };
        sprite.UpdateGeometry();
        go.AddComponent<tk2dSpriteAnimator>();
        return go;
    }

    public void LoadPlugin()
    {
        PluginObject = new GameObject("BepInEx_Manager");
        PluginObject.AddComponent<Plugin>();
    }

    /// <summary>
    /// PluginObject is null until LoadPlugin has run, so this property throws before then; after
    /// it, the result is null until an AudioSource is added to that object.
    /// </summary>
    public AudioSource Music => PluginObject.GetComponent<AudioSource>();

    public static void Play(float seconds)
    {
        // The loop runs a whole number of frames: 0.35 s gives 21 frames, so Time.time ends near
        // 0.35.
        for (var i = 0; i < (int)Math.Round(seconds / FrameTime); i++)
        {
            Host.PlayFrame(FrameTime);
        }
    }

    /// <summary>Height, width and foot line of a sprite's mesh.</summary>
    public static (float Height, float Width, float Foot) Shape(GameObject sprite)
    {
        // Height is the highest y minus the lowest, width the widest x minus the narrowest, and
        // the foot is the lowest y.
        var v = sprite.GetComponent<MeshFilter>().sharedMesh.vertices;
        return (v.Max(p => p.y) - v.Min(p => p.y), v.Max(p => p.x) - v.Min(p => p.x), v.Min(p => p.y));
    }
}
