// The start: builds the scene, loads the plugin, plays 6 s at 60 frames a second and prints the
// shapes and the music a few times a second. F8 is pressed at 2 s and 3 s; an enemy is destroyed at 4 s.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

var scene = Scene.Build();
scene.LoadPlugin();
for (var frame = 1; frame <= 360; frame++)
{
    if (frame == 120 || frame == 180)
    {
        Console.WriteLine("-- F8 pressed");
        Keyboard.current.f8Key.Press();
    }

    if (frame == 240)
    {
        Console.WriteLine("-- enemy Flyer destroyed");
        UnityEngine.Object.Destroy(scene.Enemy2);
    }

    Host.PlayFrame(Scene.FrameTime);
    if (frame % 20 == 0)
    {
        var sprites = new[] { scene.HeroSprite, scene.Enemy1, scene.Enemy2, scene.Flea, scene.FleaProjectile };
        var shapes = sprites.Where(s => s != null).Select(s => { var (h, w, _) = Scene.Shape(s); return $"{s.name} h={h:0.00} w={w:0.00}"; });
        Console.WriteLine($"t={Time.time:0.00}s  {string.Join(" | ", shapes)}");
        Console.WriteLine($"         music playing={scene.Music.isPlaying} volume={scene.Music.volume:0.00}  game music muted: {string.Join(", ", scene.GameMusic.Select(s => s.mute))}");
    }
}
