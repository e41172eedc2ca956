// Stand-in for Unity's rendering types: renderers whose bounds come from their mesh, meshes with
// bounds only, sprites, textures, the camera and the cursor. Nothing is drawn.
namespace UnityEngine;

public enum ShadowCastingMode { Off, On }
public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum CursorLockMode { None, Locked, Confined }

public class Renderer : Component
{
    public bool enabled = true, receiveShadows = true;
    public Material[] sharedMaterials = [];
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

    /// <summary>The world box around the corners of the mesh's bounds.</summary>
    public Bounds bounds
    {
        get
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            var local = mesh ? mesh.bounds : default;
            var toWorld = transform.localToWorldMatrix;
            var world = new Bounds(toWorld.MultiplyPoint3x4(local.center), Vector3.zero);
            for (var i = 0; i < 8; i++)
                world.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
            return world;
        }
    }
}

public sealed class MeshRenderer : Renderer { }

public sealed class SpriteRenderer : Renderer
{
    public Sprite sprite;
    public Color color;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public sealed class Mesh : Object
{
    public Bounds bounds;
}

public sealed class Material : Object { }

/// <summary>Pixels are not kept: nothing is drawn.</summary>
public sealed class Texture2D : Object
{
    public TextureWrapMode wrapMode;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
    public void SetPixels32(Color32[] colors) { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public sealed class Sprite : Object
{
    public Texture2D texture;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
}

public sealed class Camera : Behaviour { }

public static class Cursor
{
    public static CursorLockMode lockState;
}
