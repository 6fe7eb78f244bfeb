// Stand-in for the game's Unity engine, which is not rebuilt: objects live in a list, a texture is
// its raw bytes, and PlayerLoop runs the frames for the example and the tests.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12, BC7 = 25 }

public class Object : Il2CppObjectBase
{
    internal static readonly List<Object> Live = new();
    public Object() => Live.Add(this);
    public string name { get; set; } = "";
    public static void Destroy(Object obj) => Live.Remove(obj);
}

public class MonoBehaviour : Object { }

public class Texture2D : Object
{
    private byte[]? _data;
    internal readonly bool MipChain;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        format = textureFormat;
        MipChain = mipChain;
    }

    public int width { get; }
    public int height { get; }
    public TextureFormat format { get; }
    // null: nothing written since the game loaded it.
    public byte[]? GetRawTextureData() => _data;
    public void LoadRawTextureData(byte[] data) => _data = (byte[])data.Clone();
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public static class Graphics
{
    // Whole textures: Unity only logs mismatching mip counts and copies nothing.
    public static void CopyTexture(Texture2D src, Texture2D dst)
    {
        if (src.MipChain == dst.MipChain) CopyTexture(src, 0, 0, dst, 0, 0);
    }

    public static void CopyTexture(Texture2D src, int srcElement, int srcMip, Texture2D dst, int dstElement, int dstMip)
    {
        if (src.width != dst.width || src.height != dst.height || src.format != dst.format)
            throw new System.ArgumentException("CopyTexture: size or format differ");
        dst.LoadRawTextureData(src.GetRawTextureData()!);
    }
}

public static class Resources
{
    // A snapshot: the plug-in creates textures while it walks the result.
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(System.Type type) =>
        new(Object.Live.Where(type.IsInstanceOfType).ToArray());
}

public static class Time
{
    public static float unscaledDeltaTime { get; internal set; }
}

public static class PlayerLoop
{
    private static readonly List<MonoBehaviour> Components = new();

    internal static T Add<T>(T component) where T : MonoBehaviour
    {
        Components.Add(component);
        return component;
    }

    // One frame: Unity calls Update by its name, private or not.
    public static void Frame(float unscaledDeltaTime)
    {
        Time.unscaledDeltaTime = unscaledDeltaTime;
        foreach (var c in Components.ToArray())
            c.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(c, null);
    }

    // An empty game again, for the tests.
    public static void Reset()
    {
        Components.Clear();
        Object.Live.Clear();
    }
}
