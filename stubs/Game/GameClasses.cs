// Stand-in for the game's own classes (Assembly-CSharp) that the plugin finds by name: a character,
// a weapon trail and the two sky image effects, plain enough for the example's scene.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A character of the game; the plugin attaches a Harmony postfix to its Awake.
/// </summary>
public class Character : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // Nothing to set up in the stand-in; the method exists to be patched.
    }
}

/// <summary>
/// The trail mesh drawn behind a swung weapon; the plugin looks for its MeshFilter.
/// </summary>
public class WeaponTrail : MonoBehaviour
{
}

/// <summary>
/// Sky scattering image effect; it also follows the camera through OnPreCull and OnPostRender.
/// </summary>
public class TOD_Scattering : MonoBehaviour
{
    public float Brightness = 1f;
    public float Density = 0.5f;
    public Color Tint = Color.white;
    public Material Material;

    /// <summary>
    /// Calls of the camera callbacks; not serialized, so they are not copied to a moved copy.
    /// </summary>
    [NonSerialized] public int PreCullCount;
    [NonSerialized] public int PostRenderCount;

    private void Awake()
    {
        Material = new Material(Shader.Find("Hidden/Internal-Colored"));
    }

    private void OnPreCull()
    {
        PreCullCount++;
    }

    private void OnPostRender()
    {
        PostRenderCount++;
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Graphics.Blit(source, destination, Material);
    }
}

/// <summary>
/// Sun rays image effect.
/// </summary>
public class TOD_Rays : MonoBehaviour
{
    public float Intensity = 1f;
    public Color RayColor = Color.white;
    public Material Material;

    private void Awake()
    {
        Material = new Material(Shader.Find("Hidden/Internal-Colored"));
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Graphics.Blit(source, destination, Material);
    }
}
