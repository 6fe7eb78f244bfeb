// The start: plays the host's part over the stand-ins in stubs/, BepInEx loading the plug-in and
// the game running frames.
// dotnet run --project example -- GAME_DIR name:WIDTHxHEIGHT:FORMAT ...
using System.Security.Cryptography;
using BepInEx;
using InFalsusTextureSwap;
using UnityEngine;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: GAME_DIR name:WIDTHxHEIGHT:FORMAT ...");
    return 2;
}
Paths.GameRootPath = Path.GetFullPath(args[0]);
Paths.PluginPath = Path.Combine(Paths.GameRootPath, "BepInEx", "plugins");

// The game's textures, loaded before the plug-in.
var textures = args[1..].Select(arg =>
{
    var parts = arg.Split(':');
    var size = parts[1].Split('x');
    return new Texture2D(int.Parse(size[0]), int.Parse(size[1]), Enum.Parse<TextureFormat>(parts[2]), true) { name = parts[0] };
}).ToList();

new TextureSwapPlugin().Load();
for (var frame = 0; frame < 180; frame++) PlayerLoop.Frame(1f / 60);

foreach (var tex in textures)
{
    var data = tex.GetRawTextureData();
    var content = data == null ? "untouched"
                : data.All(b => b == 0) ? "all zero"
                : $"{data.Length} bytes, SHA-256 {Convert.ToHexString(SHA256.HashData(data))}";
    Console.WriteLine($"{tex.name} {tex.width}x{tex.height} {tex.format}: {content}");
}
return 0;
