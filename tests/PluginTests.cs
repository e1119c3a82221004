/*
 * Runs the plugin end to end in the example Scene. Reset clears the Host and Time, forces
 * invariant culture, deletes the settings file and captures the console into _log; Load writes an
 * optional settings file, then builds the scene and adds the plugin, which binds its settings from
 * that file. Tests play frames and check meshes through AssertScaled, saved values through Stored
 * and log text through Count. Parallel runs are off because all of this state is process-wide:
 * Host lists, Time, Console.Out, Plugin's entries and one file path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SquashStretchSilksong;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from an empty scene and a fresh settings file, loads the plugin as the host does and plays frames.</summary>
public sealed class PluginTests : IDisposable
{
    private static readonly string ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"));
    private static readonly string Tone = Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3");
    private readonly TextWriter _console = Console.Out;
    private StringWriter _log;

    public PluginTests() => Reset();

    public void Dispose() => Console.SetOut(_console);

    private void Reset()
    {
        Host.Clear();
        // CultureInfo.CurrentCulture persists on the thread, so without this a test that switches
        // to de-DE would change number formatting for the tests after it.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.Delete(ConfigPath);
        Console.SetOut(_log = new StringWriter());
    }

    private static Scene Load(string settings = null)
    {
        if (settings != null)
        {
            // The file is written before the plugin is added because the stub's ConfigFile reads
            // it only once, in its constructor.
            File.WriteAllText(ConfigPath, settings);
        }

        var scene = Scene.Build();
        scene.LoadPlugin();
        return scene;
    }

    /// <summary>
    /// Lazily skips text without a '[' after the section header up to the "key = value" line, so a
    /// match cannot run into the next section; the result is empty when nothing matches. Example:
    /// under [Flea] with "Amplitude = 0.25" it gives 0.25.
    /// </summary>
    private static string Stored(string section, string key) =>
        Regex.Match(File.ReadAllText(ConfigPath), $@"\[{section}\][^\[]*?\n{key} = (.*)\n").Groups[1].Value;

    /// <summary>The vertical factor at the current game time.</summary>
    private static float F(float amplitude = 0.6f, float frequency = 2f) => 1f + amplitude * MathF.Sin(2f * MathF.PI * frequency * Time.time);

    /// <summary>
    /// Expects the 1 × 2 sprite at height 2f and width 1/√f, with its foot line at foot, to three
    /// decimals. Example: after 0.35 s, F() is about 1 + 0.6·sin(1.4π) ≈ 0.429, so height ≈ 0.858,
    /// width ≈ 1.527 and foot −1.
    /// </summary>
    private static void AssertScaled(GameObject sprite, float f, float foot = -1f)
    {
        var (height, width, actualFoot) = Scene.Shape(sprite);
        Assert.Equal(2f * f, height, 3);
        Assert.Equal(1f / MathF.Sqrt(f), width, 3);
        Assert.Equal(foot, actualFoot, 3);
    }

    private static void AssertUnscaled(GameObject sprite) => AssertScaled(sprite, 1f);

    private int Count(string text) => Regex.Matches(_log.ToString(), Regex.Escape(text)).Count;

    [Fact]
    public void LoadWritesEveryEntryAndAddsBothParts()
    {
        var scene = Load();

        Assert.Contains("Squash & Stretch (Silksong) 1.1.1 loaded", _log.ToString());
        var file = File.ReadAllText(ConfigPath);
        Assert.Equal(14, Regex.Matches(file, @"(?m)^\w+ = ").Count);
        Assert.Equal(4, Regex.Matches(file, @"(?m)^\[(General|Music|Shape|Flea)\]").Count);
        Assert.Contains("## 每秒循环次数。\n# Setting type: Single\n# Default value: 2\n# Acceptable value range: From 0 to 5\nFrequency = 2", file);
        Assert.NotNull(scene.PluginObject.GetComponent<SquashManager>());
        Assert.NotNull(scene.PluginObject.GetComponent<MusicPlayer>());
    }

    [Fact]
    public void EditedSettingsAreUsedClampedAndKeptOnSave()
    {
        // Under de-DE the decimal mark is a comma, so reading 0.25 and writing it back with a dot
        // shows that parsing and saving ignore the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Load("[Shape]\nAmplitude = 3\nFrequency = 9\n[Flea]\nAmplitude = 0.25\n");

        // 3 and 9 lie outside their ranges and are clamped to 1 and 5 on load; −2, set later, is
        // clamped to 0.
        Assert.Equal(1f, Plugin.Amplitude.Value);
        Assert.Equal(5f, Plugin.Frequency.Value);
        Assert.Equal(0.25f, Plugin.FleaAmplitude.Value);
        Plugin.Amplitude.Value = -2f;
        Assert.Equal(0f, Plugin.Amplitude.Value);

        Plugin.Enabled.Value = false;
        Plugin.Instance.Config.Save();
        Assert.Equal("false", Stored("General", "Enabled"));
        Assert.Equal("0.25", Stored("Flea", "Amplitude"));
        Assert.Equal("5", Stored("Shape", "Frequency"));
    }

    [Fact]
    public void F8SwitchesOffRestoringShapesAndBackOn()
    {
        var scene = Load();
        Scene.Play(0.35f);
        Assert.NotEqual(2f, Scene.Shape(scene.HeroSprite).Height, 3);

        Keyboard.current.f8Key.Press();
        // After F8, 15 frames play. The switch must be logged and saved to the file, and every
        // sprite must be back at 2 × 1 with its foot at −1.
        Scene.Play(0.25f);
        Assert.Contains("Squash & Stretch: off", _log.ToString());
        Assert.Equal("false", Stored("General", "Enabled"));
        foreach (var sprite in new[] { scene.HeroSprite, scene.Enemy1, scene.Flea })
        {
            AssertUnscaled(sprite);
        }

        Keyboard.current.f8Key.Press();
        Scene.Play(0.1f);
        Assert.Equal("true", Stored("General", "Enabled"));
        // The shape is checked against F at the current game time, so scaling resumes at the
        // game-time phase rather than starting again from zero.
        AssertScaled(scene.HeroSprite, F());
    }

    [Fact]
    public void HeroScalesAboutItsFootLineAndHoldsWhilePaused()
    {
        var scene = Load();
        Scene.Play(0.35f);
        AssertScaled(scene.HeroSprite, F());

        // Game time stops at timeScale 0, so F() stays fixed; a sprite registered during the pause
        // must take that same held factor.
        Time.timeScale = 0f;
        var held = F();
        var newcomer = Scene.Sprite("Late Enemy", null);
        newcomer.AddComponent<HealthManager>();
        Scene.Play(0.6f);
        AssertScaled(scene.HeroSprite, held);
        AssertScaled(newcomer, held);
    }

    [Fact]
    public void HeroWithoutAnimationControllerIsFoundThroughItsSprite()
    {
        var scene = Scene.Build();
        // The stub removes the component at once, so the plugin is left with HeroController and
        // its child sprite to find the hero.
        UnityEngine.Object.Destroy(scene.HeroSprite.GetComponent<HeroAnimationController>());
        scene.LoadPlugin();
        Scene.Play(0.35f);
        AssertScaled(scene.HeroSprite, F());
    }

    [Fact]
    public void EnemiesScaleFromTheirAnimatorOrChildAndDestroyedOnesAreDropped()
    {
        var scene = Load();
        // Both objects are created after the plugin loaded; the HealthManager sits on a parent
        // that has no sprite of its own.
        var boss = new GameObject("Boss");
        var body = Scene.Sprite("Boss Body", boss.transform);
        boss.AddComponent<HealthManager>();
        Scene.Play(0.35f);
        AssertScaled(scene.Enemy1, F());
        AssertScaled(body, F());

        UnityEngine.Object.Destroy(scene.Enemy2);
        Scene.Play(0.6f);
        AssertScaled(scene.Enemy1, F());
        Assert.DoesNotContain("Warning", _log.ToString());
    }

    [Fact]
    public void FleasUpToSevenAncestorsDownScaleWithTheirOwnSettings()
    {
        var scene = Load("[Flea]\nAmplitude = 0.3\nFrequency = 1\n");
        var parent = new GameObject("Flea Nest").transform;
        GameObject deepest = null;
        // Builds Part 1 to Part 8 nested under Flea Nest. Part 7 reaches Flea Nest as its seventh
        // ancestor and is scaled; Part 8 reaches it only as its eighth and is not.
        for (var depth = 1; depth <= 8; depth++)
        {
            deepest = Scene.Sprite("Part " + depth, parent);
            parent = deepest.transform;
        }

        Scene.Play(1.2f);
        // At t = 1.2 s, after 72 frames, the flea factor is 1 + 0.3·sin(2.4π) ≈ 1.285.
        // FleaProjectile stays at 2 × 1 although its name contains Flea.
        AssertScaled(scene.Flea, F(0.3f, 1f));
        AssertScaled(parent.parent.gameObject, F(0.3f, 1f));
        AssertUnscaled(deepest);
        AssertUnscaled(scene.FleaProjectile);
    }

    [Fact]
    public void ShapeSettingsChangeTheScaling()
    {
        var cases = new (string Settings, Action<Scene> Check)[]
        {
            ("[Shape]\nVolumePreserve = false", s => { Assert.Equal(2f * F(), Scene.Shape(s.HeroSprite).Height, 3); Assert.Equal(1f, Scene.Shape(s.HeroSprite).Width, 3); }),
            ("[Shape]\nKeepFeetPlanted = false", s => Assert.Equal(-F(), Scene.Shape(s.HeroSprite).Foot, 3)),
            ("[Shape]\nSyncPhase = false", s => Assert.NotEqual(Scene.Shape(s.HeroSprite).Height, Scene.Shape(s.Enemy1).Height, 3)),
            ("[Shape]\nAffectPlayer = false", s => { AssertUnscaled(s.HeroSprite); AssertScaled(s.Enemy1, F()); }),
            ("[Shape]\nAffectEnemies = false", s => { AssertUnscaled(s.Enemy1); AssertScaled(s.HeroSprite, F()); }),
            ("[Shape]\nFrequency = 0", s => { AssertUnscaled(s.HeroSprite); AssertUnscaled(s.Enemy1); }),
            ("[Flea]\nEnabled = false", s => { AssertUnscaled(s.Flea); AssertScaled(s.HeroSprite, F()); }),
        };
        // At t = 1.1 s, after 66 frames, F() = 1 + 0.6·sin(4.4π) ≈ 1.571. Without KeepFeetPlanted
        // the foot is expected at −1.571, with the sprite scaled about its centre; with Frequency
        // 0 the sine stays 0.
        foreach (var (settings, check) in cases)
        {
            Reset();
            var scene = Load(settings);
            Scene.Play(1.1f);
            check(scene);
        }
    }

    [Fact]
    public void DebugLogTellsRegistrationsAndCountChanges()
    {
        var scene = Load("[General]\nDebugLog = true\n");
        Scene.Play(0.6f);
        UnityEngine.Object.Destroy(scene.Enemy2);
        Scene.Play(0.6f);

        Assert.Contains("registered player HeroSprite footY=-1.000", _log.ToString());
        Assert.Contains("registered enemy Flyer", _log.ToString());
        Assert.Contains("registered flea Flea Racer", _log.ToString());
        Assert.Matches(@"(?s)tracking 3 sprite\(s\).*tracking 4 sprite\(s\).*tracking 3 sprite\(s\)", _log.ToString());
    }

    [Fact]
    public void MusicBesideThePluginLoopsAtGameVolumeWithGameMusicMuted()
    {
        // music.mp3 beside the plugin assembly is used when File is empty. It is deleted in
        // finally so later tests do not pick it up.
        var beside = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "music.mp3");
        File.Copy(Tone, beside, true);
        try
        {
            var scene = Load("[Music]\nFile = \n");
            Scene.Play(0.1f);
            Assert.Contains("music loaded: 1.6s, 22050Hz", _log.ToString());
            Assert.True(scene.Music.isPlaying && scene.Music.loop);
            Assert.Equal(0.4f, scene.Music.volume, 3);
            Assert.All(scene.GameMusic, s => Assert.True(s.mute));

            scene.Settings.masterVolume = 10f;
            Scene.Play(0.1f);
            Assert.Contains("music volume 0.80 (bgm=8.0, master=10.0)", _log.ToString());
        }
        finally
        {
            File.Delete(beside);
        }
    }

    [Fact]
    public void MissingFileIsLoggedOnceAndUndecodableOneRetriedAfterTenSeconds()
    {
        // A missing file is reported once across 12 s of frames. An undecodable one fails once
        // through 9.9 s and a second time by 10.1 s.
        Load("[Music]\nFile = " + Path.Combine(AppContext.BaseDirectory, "none.mp3"));
        Scene.Play(12f);
        Assert.Equal(1, Count("music.mp3 not found"));

        Reset();
        var bad = Path.Combine(AppContext.BaseDirectory, "bad.mp3");
        File.WriteAllText(bad, "not an mp3");
        Load("[Music]\nFile = " + bad);
        Scene.Play(9.9f);
        Assert.Equal(1, Count("music decode failed"));
        Scene.Play(0.2f);
        Assert.Equal(2, Count("music decode failed"));
    }

    [Fact]
    public void MusicOffStopsTheTrackAndRestoresEachGameSource()
    {
        var scene = Load("[Music]\nFile = " + Tone);
        Scene.Play(0.1f);

        Keyboard.current.f8Key.Press();
        Scene.Play(0.1f);
        Assert.False(scene.Music.isPlaying);
        // Each game source gets back its own earlier mute state, and the second stays muted as
        // Scene.Build left it.
        Assert.Equal(new[] { false, true }, Array.ConvertAll(scene.GameMusic, s => s.mute));

        Keyboard.current.f8Key.Press();
        Scene.Play(0.1f);
        Assert.True(scene.Music.isPlaying);
        Plugin.MusicEnabled.Value = false;
        Scene.Play(0.1f);
        Assert.False(scene.Music.isPlaying);
        Assert.Equal(new[] { false, true }, Array.ConvertAll(scene.GameMusic, s => s.mute));
    }
}
