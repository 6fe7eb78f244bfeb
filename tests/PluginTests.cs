using BepInEx;
using InFalsusTextureSwap;
using UnityEngine;
using Xunit;

// The stand-ins hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    private static readonly string DllDir = Path.GetDirectoryName(typeof(TextureSwapPlugin).Assembly.Location)!;
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _log = new();

    public PluginTests()
    {
        // Clears components added by earlier tests' plug-ins so their scans don't run here.
        PlayerLoop.Reset();
        Paths.GameRootPath = _game;
        Directory.CreateDirectory(_game + "/Mods");
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        // Only these two names are ever written beside the DLL, so deleting them restores that
        // folder.
        File.Delete(DllDir + "/InFalsusTextureSwap.txt");
        File.Delete(DllDir + "/d.rgba");
        Directory.Delete(_game, true);
    }

    /// <summary>
    /// Path.Combine drops _game when dir is absolute, which is how DllDir places the config beside
    /// the DLL.
    /// </summary>
    private void Load(string config, string dir = "Mods")
    {
        File.WriteAllText(Path.Combine(_game, dir, "InFalsusTextureSwap.txt"), config);
        new TextureSwapPlugin().Load();
    }

    /// <summary>
    /// Raw data stays null until something writes it, which the fault tests use to tell "left as it
    /// was".
    /// </summary>
    private static Texture2D Texture(string name, TextureFormat format) => new(4, 4, format, true) { name = name };

    private static void Run(float seconds)
    {
        // Each step is exactly 0.25 in float, so there is no drift: Run(1) gives four frames (t =
        // 0, 0.25, 0.5, 0.75) and Run(0.75) gives three.
        for (var t = 0f; t < seconds; t += 0.25f) PlayerLoop.Frame(0.25f);
    }

    private byte[] DataFile(string path, int length)
    {
        // Bytes count up from 1, so written data never matches the zero bytes a blank produces.
        var data = Enumerable.Range(1, length).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(_game, path), data);
        return data;
    }

    [Fact]
    public void ConfigIsReadBesideTheDllFirstThenInMods()
    {
        Load("mods = #blank");
        Load("beside = #blank", DllDir);
        Assert.Contains("beside  <-  #blank", _log.ToString());
        // Counts occurrences of "mods  <-": only the first Load logs it, proving the second
        // preferred the file beside the DLL.
        Assert.Single(_log.ToString().Split("mods  <-").Skip(1));

        File.Delete(DllDir + "/InFalsusTextureSwap.txt");
        File.Delete(_game + "/Mods/InFalsusTextureSwap.txt");
        new TextureSwapPlugin().Load();
        Assert.Contains("没有配置文件", _log.ToString());
    }

    [Fact]
    public void BlankZeroesTheTextureAtItsOwnFormat()
    {
        var tex = Texture("fx", TextureFormat.DXT5);
        // The commented-out entry and the blank line must be ignored rather than looked up as
        // files.
        Load("# fx = fx.dxt5\n\nfx = #blank");
        Run(1);
        Assert.DoesNotContain("找不到", _log.ToString());
        // 16 bytes is one 4x4 DXT5 block.
        Assert.Equal(new byte[16], tex.GetRawTextureData());
    }

    [Fact]
    public void IllustrationEntryBlanksTheRolesGlowUnlessTheConfigNamesIt()
    {
        DataFile("i.raw", 64);
        var own = DataFile("own.raw", 64);
        var glows = new[] { "bind_white_blur_50", "lyra_bind_glow", "nia_bind_glow" }.Select(n => Texture(n, TextureFormat.RGBA32)).ToArray();
        Load("nia_bind_glow = own.raw\nIris_UIcharacterillust = i.raw\nLyra_UI_characterillust = i.raw\nNia_UIcharacterillust = i.raw");
        Run(1);
        // 64 bytes is 4x4 pixels at 4 bytes each; the two unnamed glows are zeroed and
        // nia_bind_glow keeps its own data.
        Assert.Equal(new[] { new byte[64], new byte[64], own }, glows.Select(t => t.GetRawTextureData()));
    }

    [Fact]
    public void DataFilesAreFoundAndWrittenInTheFormatOfTheirExtension()
    {
        Directory.CreateDirectory(_game + "/x");
        // Sources sit in Mods, the game root, an absolute path and the DLL folder, and "BC7"
        // checks that extensions match regardless of case.
        var data = new[] { DataFile("Mods/a.dxt5", 16), DataFile("b.BC7", 16), DataFile("x/c.png", 64), DataFile(DllDir + "/d.rgba", 64) };
        var targets = new[] { Texture("a", TextureFormat.DXT5), Texture("b", TextureFormat.BC7), Texture("c", TextureFormat.RGBA32), Texture("d", TextureFormat.RGBA32) };
        Load($"a = a.dxt5\nb = b.BC7\nc = {_game}/x/c.png\nd = d.rgba");
        Run(1);
        Assert.Equal(data, targets.Select(t => t.GetRawTextureData()));
    }

    [Theory]
    [InlineData("no equals sign\nt = t.dxt5", TextureFormat.DXT5, "看不懂这一行", true)]
    [InlineData("t = missing.dxt5", TextureFormat.DXT5, "找不到", false)]
    [InlineData("t = #blank", TextureFormat.DXT1, "只支持 DXT5 / BC7 / RGBA32 目标", false)]
    [InlineData("t = #blank", TextureFormat.BC7, "BC7 目标不能用 #blank", false)]
    [InlineData("t = t.raw", TextureFormat.RGBA32, "与 4x4 的 64 不符", false)]
    [InlineData("t = t.dxt5", TextureFormat.RGBA32, "目标格式是 RGBA32，源数据是 DXT5", false)]
    public void FaultsAreLoggedAndLeaveTheTextureAsItWas(string config, TextureFormat format, string message, bool written)
    {
        DataFile("t.dxt5", 16);
        DataFile("t.raw", 16);
        var tex = Texture("t", format);
        Load(config);
        Run(1);
        Assert.Contains(message, _log.ToString());
        Assert.Equal(written, tex.GetRawTextureData() != null);
    }

    [Fact]
    public void ScansOncePerSecondWritingEachTextureOnce()
    {
        var data = DataFile("t.dxt5", 16);
        var first = Texture("t", TextureFormat.DXT5);
        Load("t = t.dxt5");
        // Three frames reach only 0.75 s, so no scan has run yet.
        Run(0.75f);
        Assert.Null(first.GetRawTextureData());

        PlayerLoop.Frame(0.25f);
        Assert.Equal(data, first.GetRawTextureData());
        // A second Texture2D exists for one frame after the write and is gone on the next.
        Assert.Equal(2, Resources.FindObjectsOfTypeAll(typeof(Texture2D)).Count);
        PlayerLoop.Frame(0.25f);
        Assert.Single(Resources.FindObjectsOfTypeAll(typeof(Texture2D)));

        var later = Texture("t", TextureFormat.DXT5);
        Run(1);
        Assert.Equal(data, later.GetRawTextureData());
        // Exactly two write lines: the later texture is written, and the first is not written
        // again.
        Assert.Equal(2, _log.ToString().Split("t: 已写入").Length - 1);
    }
}
