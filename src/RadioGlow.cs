/*
 * Shows a soft gold halo sprite behind the radio while it plays. Awake creates the halo as a
 * disabled child and also disables this component. SetPlaying turns both on or off, and while the
 * component is enabled, LateUpdate places the halo just past the grab-bounds box on the side away
 * from the camera, facing the camera. The halo texture is built once and shared by every radio.
 */
using UnityEngine;

namespace IxviZo;

[DefaultExecutionOrder(100)]
internal sealed class RadioGlow : MonoBehaviour
{
    private static Sprite haloSprite;
    private SpriteRenderer halo;
    private BoxCollider body;

    private void Awake()
    {
        body = transform.Find("Radio grab bounds").GetComponent<BoxCollider>();
        var haloObject = new GameObject("Radio gold glow");
        haloObject.transform.SetParent(transform, false);
        // The halo scales with the box diagonal, with a floor of 0.48. For a size of (0.2, 0.3,
        // 0.1), the diagonal is about 0.374, giving about 0.531.
        haloObject.transform.localScale = Vector3.one
            * Mathf.Max(0.48f, body.size.magnitude * 1.42f);
        halo = haloObject.AddComponent<SpriteRenderer>();
        halo.sprite = GetHaloSprite();
        halo.color = new Color(1f, 0.72f, 0.24f, 0.62f);
        halo.enabled = false;
        // With the component disabled, LateUpdate does not run until SetPlaying(true).
        enabled = false;
    }

    internal void SetPlaying(bool playing)
    {
        if (enabled == playing) return;

        enabled = playing;
        if (!playing)
        {
            halo.enabled = false;
            return;
        }

        // Called directly so the halo is positioned and visible in the same frame, instead of
        // waiting for the next LateUpdate.
        LateUpdate();
    }

    private void LateUpdate()
    {
        var camera = GameDirector.instance ? GameDirector.instance.MainCamera : null;
        halo.enabled = camera;
        if (!camera) return;

        var worldCenter = body.transform.TransformPoint(body.center);
        var lookDirection = (camera.transform.position - worldCenter).normalized;
        var localDirection = body.transform.InverseTransformDirection(lookDirection);
        var localHalf = body.size * 0.5f;
        // This is how far the box reaches toward the camera in world units: each local direction
        // component times the half-extent times the lossy scale, summed.
        var surfaceDistance =
            Mathf.Abs(localDirection.x) * localHalf.x * body.transform.lossyScale.x
            + Mathf.Abs(localDirection.y) * localHalf.y * body.transform.lossyScale.y
            + Mathf.Abs(localDirection.z) * localHalf.z * body.transform.lossyScale.z;
        // Subtracting the look direction pushes the halo 1.5 cm beyond the far face, and copying
        // the camera rotation keeps it facing the viewer.
        halo.transform.SetPositionAndRotation(
            worldCenter - lookDirection * (surfaceDistance + 0.015f),
            camera.transform.rotation);
    }

    private static Sprite GetHaloSprite()
    {
        if (haloSprite) return haloSprite;

        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "Radio gold glow",
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Maps each pixel centre into the range -1 to 1. For x = 0, the value is 1/64 - 1
                // ≈ -0.984.
                var offset = new Vector2(
                    (2f * x + 1f) / size - 1f,
                    (2f * y + 1f) / size - 1f);
                // Alpha fades with squared distance. It is about 1 at the centre and 0 at radius
                // 1; corners beyond radius 1 clamp to 0.
                var alpha = 1f - Mathf.SmoothStep(0f, 1f, offset.sqrMagnitude);
                pixels[y * size + x] = new Color32(255, 255, 255,
                    (byte)Mathf.RoundToInt(255f * alpha));
            }

        texture.SetPixels32(pixels);
        // Passing true makes the texture non-readable, which frees its CPU-side pixel copy.
        texture.Apply(false, true);
        // With pixels-per-unit equal to size, the sprite is one unit wide and the object's
        // localScale sets its real size.
        haloSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f), size);
        return haloSprite;
    }
}
