// Stand-in for the game's own classes that the plugin reads: the tk2d sprites and animator, the
// hero, the enemies' HealthManager, and the GameManager with its settings and audio manager. Each
// fills its fields from the objects that the scene gives it.
using System.Linq;
using UnityEngine;

public class tk2dBaseSprite : MonoBehaviour
{
    /// <summary>Host side: the local vertex positions that the sprite's definition holds.</summary>
    public Vector3[] localVertices = new Vector3[0];

    public Bounds GetBounds() => new(localVertices);

    /// <summary>Writes the unscaled vertices into this object's MeshFilter mesh, making the mesh where there is none.</summary>
    public void UpdateGeometry()
    {
        var filter = GetComponent<MeshFilter>();
        if (filter == null)
        {
            return;
        }

        filter.sharedMesh ??= new Mesh();
        filter.sharedMesh.vertices = localVertices;
    }
}

public class tk2dSprite : tk2dBaseSprite { }

public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dBaseSprite Sprite => GetComponent<tk2dBaseSprite>();
}

public class HeroAnimationController : MonoBehaviour
{
    public tk2dSpriteAnimator animator;

    private void Awake() => animator = GetComponent<tk2dSpriteAnimator>();
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance;

    private void Awake() => instance = this;
}

public class HealthManager : MonoBehaviour
{
#pragma warning disable CS0414 // read by the plugin through reflection
    private tk2dSpriteAnimator animator;
#pragma warning restore CS0414

    private void Awake() => animator = GetComponent<tk2dSpriteAnimator>();
}

public class GameSettings
{
    /// <summary>On the game's 0–10 scale.</summary>
    public float musicVolume = 10f;
    public float masterVolume = 10f;
}

public class AudioManager : MonoBehaviour
{
#pragma warning disable CS0414 // read by the plugin through reflection
    private AudioSource[] musicSources;
#pragma warning restore CS0414

    /// <summary>The music sources are the AudioSources already on its object.</summary>
    private void Awake() => musicSources = gameObject.Components.OfType<AudioSource>().ToArray();
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public GameSettings gameSettings = new();
#pragma warning disable CS0414 // read by the plugin through reflection
    private AudioManager audioManager;
#pragma warning restore CS0414

    private void Awake()
    {
        instance = this;
        audioManager = FindObjectsByType<AudioManager>(FindObjectsSortMode.None).FirstOrDefault();
    }
}
