/*
 * Reads a config of name=value lines when the plugin loads and builds a dictionary from texture
 * name to Replacement, which holds raw bytes and a format, or null bytes to blank the texture. It
 * then passes that dictionary to a MonoBehaviour. Configuring a character illustration also queues
 * that character's glow texture to be blanked. Once per second of unscaled time, the behaviour
 * scans every loaded Texture2D and matches each one by name. It writes each match once per native
 * pointer, going through a temporary texture that is destroyed on the next frame.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace InFalsusTextureSwap;

[BepInPlugin("com.infalsus.textureswap", "InFalsusTextureSwap", "1.2.0")]
public class TextureSwapPlugin : BasePlugin
{
    /// <summary>
    /// Assigned at the start of Load, before the behaviour exists, so the behaviour can log through
    /// it.
    /// </summary>
    internal static ManualLogSource LogSource = null!;
    private const string ConfigName = "InFalsusTextureSwap.txt";

    // 角色名（不分大小写）→ 游戏里立绘光效贴图的真实名字。
    // 清单没列到的角色退回 小写+_bind_glow，列到的照着这表写。
    private static readonly Dictionary<string, string> BindGlowNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        { "nia", "nia_bind_glow" },
        { "mei", "mei_bind_glow" },
        { "ayame", "ayame_bind" },
        { "iris", "bind_white_blur_50" },
        { "story", "story_bind" },
    };

    /// <summary>
    /// Keys are matched case-sensitively against tex.name. A later config line for the same name
    /// overwrites an earlier one.
    /// </summary>
    internal readonly Dictionary<string, Replacement> Wanted = new();

    public override void Load()
    {
        LogSource = Log;
        // Falls back to the BepInEx plugin folder if the assembly location has no directory part.
        var dir = Path.GetDirectoryName(typeof(TextureSwapPlugin).Assembly.Location) ?? Paths.PluginPath;
        var configPath = Path.Combine(dir, ConfigName);
        // 按装 Mod 那套习惯，配置也可以放在 Mods 文件夹里；还找不到才报错
        if (!File.Exists(configPath))
        {
            var altPath = Path.Combine(Paths.GameRootPath, "Mods", ConfigName);
            if (File.Exists(altPath)) configPath = altPath;
        }
        if (!File.Exists(configPath))
        {
            Log.LogWarning($"没有配置文件 {configPath}，什么也不换");
            return;
        }

        foreach (var rawLine in File.ReadAllLines(configPath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // The split count of 2 keeps any further '=' characters inside the value.
            var parts = line.Split('=', 2);
            if (parts.Length != 2) { Log.LogWarning($"看不懂这一行，跳过: {line}"); continue; }

            var name = parts[0].Trim();
            var value = parts[1].Trim();

            // #blank = 把这张图置空（全零，同尺寸同格式）。
            // 专门用来把立绘上那些小动态光效贴图关掉。
            if (value == "#blank")
            {
                // Null Data marks a blank entry. The behaviour then uses the target's own format,
                // so this Format is never read.
                Wanted[name] = new Replacement { Data = null, Format = TextureFormat.RGBA32 };
                Log.LogInfo($"{name}  <-  #blank（置空，同尺寸全透明）");
                continue;
            }

            // 先看绝对路径，再依次找插件目录、游戏目录/Mods、游戏目录
            var path = Path.IsPathRooted(value) ? value
                     : File.Exists(Path.Combine(dir, value)) ? Path.Combine(dir, value)
                     : File.Exists(Path.Combine(Paths.GameRootPath, "Mods", value)) ? Path.Combine(Paths.GameRootPath, "Mods", value)
                     : Path.Combine(Paths.GameRootPath, value);
            // A relative value found in no folder resolves to the game-root path, so that is the
            // path reported here.
            if (!File.Exists(path)) { Log.LogError($"{name}: 找不到 {path}"); continue; }

            // The format comes from the extension alone. Any other file, such as a .png, is
            // treated as raw RGBA32 bytes and usually fails the length check later.
            var format = value.EndsWith(".dxt5", System.StringComparison.OrdinalIgnoreCase) ? TextureFormat.DXT5
                       : value.EndsWith(".bc7", System.StringComparison.OrdinalIgnoreCase) ? TextureFormat.BC7
                       : TextureFormat.RGBA32;
            Wanted[name] = new Replacement { Data = File.ReadAllBytes(path), Format = format };
            Log.LogInfo($"{name}  <-  {path}  {format} {Wanted[name].Data!.Length} 字节");

            // If the glow texture gets its own line later in the file, that line overwrites the
            // automatic blank. If it came earlier, ContainsKey keeps it.
            BlankBindGlow(name);
        }

        if (Wanted.Count == 0) Log.LogWarning("配置里没有可换的贴图");
        var behaviour = AddComponent<TextureSwapBehaviour>();
        behaviour.Wanted = Wanted;
    }

    // 换了某个角色的立绘，就顺带把它的光效贴图置空（已单独配置的不动）
    private void BlankBindGlow(string illustName)
    {
        string? roleName = null;
        // For example, "Ayame_UIcharacterillust" gives "Ayame", which the case-insensitive table
        // maps to "ayame_bind". "Foo_UI_characterillust" gives "foo_bind_glow".
        foreach (var s in new[] { "_UIcharacterillust", "_UI_characterillust" })
            if (illustName.EndsWith(s, System.StringComparison.OrdinalIgnoreCase))
            { roleName = illustName[..^s.Length]; break; }
        // A name equal to a bare suffix gives an empty role name and is ignored.
        if (string.IsNullOrEmpty(roleName)) return;

        var glowName = BindGlowNames.TryGetValue(roleName, out var listedName)
            ? listedName
            : roleName.ToLowerInvariant() + "_bind_glow";
        if (Wanted.ContainsKey(glowName)) return;
        Wanted[glowName] = new Replacement { Data = null, Format = TextureFormat.RGBA32 };
        Log.LogInfo($"{glowName}  <-  #blank（随 {illustName} 自动置空）");
    }
}

internal sealed class Replacement
{
    public byte[]? Data;
    public TextureFormat Format;
}

public class TextureSwapBehaviour : MonoBehaviour
{
    internal Dictionary<string, Replacement>? Wanted;
    private float _elapsed;
    private const float Interval = 1f;

    /// <summary>
    /// The pointer is recorded before validation, so a texture that is skipped or fails is not
    /// retried while its native object keeps the same address.
    /// </summary>
    private readonly HashSet<nint> _done = new();
    private readonly List<Texture2D> _pending = new();
    private void Update()
    {
        if (Wanted == null || Wanted.Count == 0) return;

        // 上一轮拷贝用的临时贴图，到这一帧再释放
        if (_pending.Count > 0)
        {
            foreach (var t in _pending) UnityEngine.Object.Destroy(t);
            _pending.Clear();
        }

        // Unscaled time keeps the scan running while Time.timeScale is zero.
        _elapsed += Time.unscaledDeltaTime;
        if (_elapsed < Interval) return;
        _elapsed = 0f;

        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>()))
        {
            var tex = obj.TryCast<Texture2D>();
            if (tex == null) continue;
            if (!Wanted.TryGetValue(tex.name, out var rep)) continue;
            if (!_done.Add(tex.Pointer)) continue;

            var width = tex.width;
            var height = tex.height;
            // null = #blank 置空：format 沿用目标自己的
            var format = rep.Data == null ? tex.format : rep.Format;

            // 只支持 DXT5 / BC7 / RGBA32，且源数据格式必须和目标一致
            switch (format)
            {
                // Blank entries reach this check with the target's own format, so an unsupported
                // target is rejected here too.
                case TextureFormat.DXT5 or TextureFormat.BC7 or TextureFormat.RGBA32:
                    break;
                default:
                    TextureSwapPlugin.LogSource.LogError(
                        $"{tex.name}: 只支持 DXT5 / BC7 / RGBA32 目标，实际是 {format}，跳过");
                    continue;
            }

            var expected = ExpectedLength(format, width, height);
            // #blank：没有真实数据，造一份全零同尺寸的放进去，不额外留文件。
            // BC7 的全零块解出来是不透明黑，所以 BC7 目标不能用 #blank。
            var data = rep.Data;
            if (data == null)
            {
                if (format == TextureFormat.BC7)
                {
                    TextureSwapPlugin.LogSource.LogError(
                        $"{tex.name}: BC7 目标不能用 #blank（全零块是不透明黑），请用 png_to_bc7.py 压一张全透明图");
                    continue;
                }
                // For RGBA32 the zeroed array is fully transparent black, four bytes per pixel.
                data = new byte[expected];
            }
            else if (data.Length != expected)
            {
                TextureSwapPlugin.LogSource.LogError(
                    $"{tex.name}: {format} 数据 {data.Length} 字节，" +
                    $"与 {width}x{height} 的 {expected} 不符，跳过");
                continue;
            }

            try
            {
                // This applies only to file data, because blank data already took tex.format. A
                // length mismatch is reported before a format mismatch.
                if (format != tex.format)
                {
                    TextureSwapPlugin.LogSource.LogError(
                        $"{tex.name}: 目标格式是 {tex.format}，源数据是 {format}。" +
                        "压缩贴图要先用 png_to_dxt5.py / png_to_bc7.py 转成对应格式，放弃");
                    continue;
                }
                // The temporary texture has no mipmaps. CopyTexture copies element 0, mip 0 only,
                // so any other mip levels of the target keep their old pixels.
                var fresh = new Texture2D(width, height, format, false);
                fresh.LoadRawTextureData(data);
                // This uploads the loaded bytes to the GPU without generating mipmaps and leaves
                // the texture readable.
                fresh.Apply(false, false);
                Graphics.CopyTexture(fresh, 0, 0, tex, 0, 0);
                _pending.Add(fresh);
                TextureSwapPlugin.LogSource.LogInfo($"{tex.name}: 已写入 {format}");
            }
            catch (System.Exception e)
            {
                TextureSwapPlugin.LogSource.LogError($"{tex.name}: 替换失败 {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// For example, a 1000x600 texture needs 2,400,000 bytes as RGBA32. For DXT5, partial 4x4
    /// blocks round up: (1003/4)=250 and (603/4)=150, giving 250*150*16 = 600,000 bytes. BC7 uses
    /// the same 16 bytes per block.
    /// </summary>
    private static int ExpectedLength(TextureFormat format, int width, int height)
    {
        if (format == TextureFormat.RGBA32) return width * height * 4;
        // DXT5 / BC7：4x4 块压缩
        return ((width + 3) / 4) * ((height + 3) / 4) * 16;
    }
}
