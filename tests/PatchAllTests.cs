using System.Text.RegularExpressions;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using Newtonsoft.Json.Linq;
using PandemicFriend.Services;
using Xunit;

namespace PandemicFriend.Tests;

// One class: PatchAll extracts the class package to a fixed temp file, so its runs must not overlap.
public class PatchAllTests : IDisposable
{
    /// <summary>
    /// Each entry pairs a font MonoBehaviour path ID with the path ID of its atlas Texture2D. These
    /// are the IDs that MakeGame writes. The entry also holds the prefix of the embedded resources
    /// (Name + "_atlas.raw" and Name + "_data.json") and the atlas size the texture must have after
    /// patching.
    /// </summary>
    private static readonly (long Font, long Texture, string Name, int Width, int Height)[] Mappings =
    {
        (175048, 1962, "NoahBold_Replacement", 2048, 1024),
        (175049, 668, "NoahHeavy_Replacement", 2048, 1024),
        (175050, 1963, "NoahRegular_Replacement", 2048, 1024),
        (175051, 1958, "TupaNova_Replacement", 2048, 1024),
        (175058, 671, "TekoBold_Replacement", 1024, 1024),
        (175059, 673, "TekoLight_Replacement", 1024, 1024),
    };

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("patcher-test").FullName;
    private readonly string game;
    private readonly List<string> log = new();

    public PatchAllTests()
    {
        game = Path.Combine(dir, "resources.assets");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "resources.assets"), game);
    }

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Progress reports are dropped, and messages collect in log so that a failing assert can print
    /// them.
    /// </summary>
    private bool Patch() => new PandemicPatcher().PatchAll(game, log.Add, _ => { });

    private static byte[] Resource(string name)
    {
        // The expected data comes from the patcher's own assembly, so the test compares against
        // the same bytes the patcher embeds.
        using var s = typeof(PandemicPatcher).Assembly.GetManifestResourceStream(name)!;
        var data = new byte[s.Length];
        s.ReadExactly(data);
        return data;
    }

    private static byte[] ObjectBytes(AssetsFile file, AssetFileInfo info)
    {
        // This reads the raw stored bytes without parsing, so byte comparisons don't depend on the
        // type tree.
        file.Reader.Position = info.GetAbsoluteByteOffset(file);
        return file.Reader.ReadBytes((int)info.ByteSize);
    }

    // Reads a font MonoBehaviour in the layout of the stand-in game file: FaceInfo's values, the
    // table counts and the tail bytes.
    private static (float[] Face, int Glyphs, int Chars, byte[] Tail) ReadFont(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data));
        // A string is a 4-byte length plus its bytes, padded to 4; for example, length 9 at
        // position 28 gives 28 + 4 + 9 = 41, which rounds up to 44.
        void SkipString() => r.BaseStream.Position = (r.BaseStream.Position + 4 + r.ReadInt32() + 3) & ~3;
        // The skips follow MakeGame's font layout. The 28 bytes are m_GameObject (12), m_Enabled
        // padded to 4, and m_Script (12). Next come m_Name, then 20 bytes of m_ObjectHideFlags,
        // m_Material and m_DefaultMaterialType. Next are the two atlas strings, then 20 bytes of
        // m_SourceFontFile, m_FaceIndex and m_Id. Last are the family and style names.
        r.ReadBytes(28); SkipString(); r.ReadBytes(20); SkipString(); SkipString(); r.ReadBytes(20); SkipString(); SkipString();
        var face = new float[18];
        // Slot 0 is the int m_PointSize, and slots 1 to 17 are the 17 float FaceInfo fields in
        // their stored order.
        face[0] = r.ReadInt32();
        for (int i = 1; i < face.Length; i++) face[i] = r.ReadSingle();
        int glyphs = r.ReadInt32();
        // A glyph is 52 bytes: the index (4), five metric floats (20), four rect ints (16), the
        // scale (4) and two ints (8). A character is 16 bytes.
        r.ReadBytes(glyphs * 52);
        int chars = r.ReadInt32();
        r.ReadBytes(chars * 16);
        // ReadBytes stops at the end of the stream, so this returns whatever follows the tables:
        // the atlas width, height and padding.
        return (face, glyphs, chars, r.ReadBytes(data.Length));
    }

    [Fact]
    public void PatchesTexturesAndFontsAndKeepsTheRest()
    {
        var original = File.ReadAllBytes(game);

        Assert.True(Patch(), string.Join("\n", log));

        Assert.Equal(original, File.ReadAllBytes(game + ".backup"));
        var am = new AssetsManager();
        var after = am.LoadAssetsFile(game, false);
        var patched = after.file;
        var before = am.LoadAssetsFile(game + ".backup", false);
        foreach (var m in Mappings)
        {
            var tex = am.GetBaseField(after, patched.GetAssetInfo(m.Texture)!);
            Assert.Equal(m.Width, tex["m_Width"].AsInt);
            Assert.Equal(m.Height, tex["m_Height"].AsInt);
            Assert.Equal(4, tex["m_TextureFormat"].AsInt);
            Assert.Equal((uint)Resource(m.Name + "_atlas.raw").Length, tex["m_CompleteImageSize"].AsUInt);
            Assert.Equal(1, tex["m_MipCount"].AsInt);
            Assert.Equal(Resource(m.Name + "_atlas.raw"), tex["image data"].AsByteArray);
            Assert.Equal(0ul, tex["m_StreamData"]["offset"].AsULong);
            Assert.Equal(0u, tex["m_StreamData"]["size"].AsUInt);
            Assert.Equal("", tex["m_StreamData"]["path"].AsString);

            // A comma between two digits becomes a point, so "0,5" parses as 0.5.
            var json = Regex.Replace(new StreamReader(new MemoryStream(Resource(m.Name + "_data.json"))).ReadToEnd(), @"(\d),(\d)", "$1.$2");
            var data = JObject.Parse(json);
            var fi = data["faceInfo"]!;
            var font = ReadFont(ObjectBytes(patched, patched.GetAssetInfo(m.Font)!));
            var old = ReadFont(ObjectBytes(before.file, before.file.GetAssetInfo(m.Font)!));
            Assert.Equal(data["glyphs"]!.Count(), font.Glyphs);
            Assert.Equal(data["characters"]!.Count(), font.Chars);
            // Each slot gets its faceInfo key from the JSON; an empty key (tab multiple, the four
            // superscript and subscript fields, padding) means the slot must keep its value from
            // before the patch.
            string[] keys = ["pointSize", "scale", "", "lineHeight", "ascentLine", "capLine", "meanLine", "baseline", "descentLine",
                "", "", "", "", "underlineOffset", "underlineThickness", "strikethroughOffset", "", "tabWidth"];
            for (int i = 0; i < font.Face.Length; i++)
                Assert.Equal(keys[i] == "" ? old.Face[i] : (float)fi[keys[i]]!, font.Face[i]);
            // The atlas width, height and padding must come through unchanged.
            Assert.Equal(old.Tail, font.Tail);
        }
        // Object 42, the TextAsset that no mapping names, must stay byte-identical.
        Assert.Equal(ObjectBytes(before.file, before.file.GetAssetInfo(42)!), ObjectBytes(patched, patched.GetAssetInfo(42)!));
        am.UnloadAll();
    }

    [Fact]
    public void SecondRunRestoresFromTheBackup()
    {
        Assert.True(Patch());
        var first = File.ReadAllBytes(game);
        // Sixteen zero bytes do not form a valid file, so the second run can succeed only by
        // starting again from the backup.
        File.WriteAllBytes(game, new byte[16]);

        Assert.True(Patch(), string.Join("\n", log));

        Assert.Equal(first, File.ReadAllBytes(game));
    }

    [Fact]
    public void MissingFileFailsWithoutBackup()
    {
        File.Delete(game);

        Assert.False(Patch());

        Assert.Contains(log, line => line.StartsWith("CHYBA:"));
        // A failing run must not leave a backup behind.
        Assert.False(File.Exists(game + ".backup"));
    }
}
