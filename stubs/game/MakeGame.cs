// Makes stubs/game/resources.assets, the stand-in for the game's .assets file, which can't be had here:
// a Unity serialized file of format 22 with its type trees (../shared/unity-serialized-file.md) that
// holds the six Texture2D objects and the six font MonoBehaviours that PandemicPatcher maps, and one
// TextAsset that it doesn't. Run: dotnet run stubs/game/MakeGame.cs stubs/game/resources.assets
using System.Buffers.Binary;
using System.Text;

// A type tree, a node a name: "type:name" indented by level, several names by comma; "!" pads after
// the value. A string, a TypelessData and a PPtr get their inner nodes.
const string Texture2D = """
Texture2D:Base
 string:m_Name
 int:m_ForcedFallbackFormat
 bool:m_DownscaleFallback
 bool:m_IsAlphaChannelOptional!
 int:m_Width,m_Height
 unsigned int:m_CompleteImageSize
 int:m_MipsStripped,m_TextureFormat,m_MipCount
 bool:m_IsReadable,m_IsPreProcessed,m_IgnoreMasterTextureLimit
 bool:m_StreamingMipmaps!
 int:m_StreamingMipmapsPriority,m_ImageCount,m_TextureDimension
 GLTextureSettings:m_TextureSettings
  int:m_FilterMode,m_Aniso
  float:m_MipBias
  int:m_WrapU,m_WrapV,m_WrapW
 int:m_LightmapFormat,m_ColorSpace
 vector:m_PlatformBlob
  Array:Array!
   int:size
   UInt8:data
 TypelessData:image data!
 StreamingInfo:m_StreamData
  UInt64:offset
  unsigned int:size
  string:path
""";
const string FontAsset = """
MonoBehaviour:Base
 PPtr<GameObject>:m_GameObject
 UInt8:m_Enabled!
 PPtr<MonoScript>:m_Script
 string:m_Name
 int:m_ObjectHideFlags
 PPtr<Material>:m_Material
 int:m_DefaultMaterialType
 string:m_AtlasPopulationMode,m_CreationSettings
 PPtr<Font>:m_SourceFontFile
 FaceInfo:m_FaceInfo
  int:m_FaceIndex,m_Id
  string:m_FamilyName,m_StyleName
  int:m_PointSize
  float:m_Scale,m_TabMultiple,m_LineHeight,m_AscentLine,m_CapLine,m_MeanLine,m_Baseline,m_DescentLine
  float:m_SuperscriptOffset,m_SuperscriptSize,m_SubscriptOffset,m_SubscriptSize
  float:m_UnderlineOffset,m_UnderlineThickness,m_StrikethroughOffset,m_Padding,m_TabWidth
 vector:m_GlyphTable
  Array:Array
   int:size
   Glyph:data
    unsigned int:m_Index
    GlyphMetrics:m_Metrics
     float:m_Width,m_Height,m_HorizontalBearingX,m_HorizontalBearingY,m_HorizontalAdvance
    GlyphRect:m_GlyphRect
     int:m_X,m_Y,m_Width,m_Height
    float:m_Scale
    int:m_AtlasIndex,m_ClassDefinitionType
 vector:m_CharacterTable
  Array:Array
   int:size
   Character:data
    int:m_ElementType
    unsigned int:m_Unicode,m_GlyphIndex
    float:m_Scale
 int:m_AtlasWidth,m_AtlasHeight,m_AtlasPadding
""";
const string TextAsset = """
TextAsset:Base
 string:m_Name,m_Script
""";

var sizes = new Dictionary<string, int> { ["bool"] = 1, ["UInt8"] = 1, ["char"] = 1, ["int"] = 4, ["unsigned int"] = 4, ["float"] = 4, ["SInt64"] = 8, ["UInt64"] = 8 };

byte[] TypeTree(string text)
{
    var nodes = new List<(int Level, string Type, string Name, bool Align)>();
    foreach (var line in text.Split('\n'))
    {
        int level = line.Length - line.TrimStart().Length;
        var parts = line.Trim().Split(':');
        foreach (var name in parts[1].TrimEnd('!').Split(','))
        {
            nodes.Add((level, parts[0], name, line.EndsWith('!')));
            if (parts[0] == "string")
                nodes.AddRange([(level + 1, "Array", "Array", true), (level + 2, "int", "size", false), (level + 2, "char", "data", false)]);
            if (parts[0] == "TypelessData")
                nodes.AddRange([(level + 1, "int", "size", false), (level + 1, "UInt8", "data", false)]);
            if (parts[0].StartsWith("PPtr<"))
                nodes.AddRange([(level + 1, "int", "m_FileID", false), (level + 1, "SInt64", "m_PathID", false)]);
        }
    }
    var strings = new MemoryStream();
    var offsets = new Dictionary<string, int>();
    int Offset(string s)
    {
        if (!offsets.TryGetValue(s, out int off))
        {
            offsets[s] = off = (int)strings.Length;
            strings.Write(Encoding.UTF8.GetBytes(s + "\0"));
        }
        return off;
    }
    var ms = new MemoryStream();
    var w = new BinaryWriter(ms);
    w.Write(nodes.Count);
    w.Write(0); // string buffer size, set below
    for (int i = 0; i < nodes.Count; i++)
    {
        var n = nodes[i];
        bool leaf = i + 1 == nodes.Count || nodes[i + 1].Level <= n.Level;
        w.Write((ushort)1);
        w.Write((byte)n.Level);
        w.Write((byte)(n.Type == "Array" ? 1 : 0));
        w.Write(Offset(n.Type));
        w.Write(Offset(n.Name));
        // Every node with children gets a byte size of -1 here and only leaves carry a size,
        // whereas Unity gives a fixed-size composite such as a PPtr its total size.
        w.Write(leaf ? sizes[n.Type] : -1);
        w.Write(i);
        w.Write(n.Align ? 0x4000 : 0);
        w.Write(0UL);
    }
    w.Write(strings.ToArray());
    w.Write(0); // dependencies
    var tree = ms.ToArray();
    BinaryPrimitives.WriteInt32LittleEndian(tree.AsSpan(4), (int)strings.Length);
    return tree;
}

// Object data, a BinaryWriter for each object; strings and aligned values pad to 4 from its start.
byte[] Data(Action<BinaryWriter, Action<string>, Action> write)
{
    var ms = new MemoryStream();
    var w = new BinaryWriter(ms);
    void Align() { while (ms.Length % 4 != 0) w.Write((byte)0); }
    write(w, s => { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); Align(); }, Align);
    return ms.ToArray();
}

byte[] Texture(string name, int n) => Data((w, str, align) =>
{
    str(name);
    w.Write(0); w.Write(false); w.Write(false); align();
    w.Write(64); w.Write(32 * n); w.Write(16u); w.Write(0); w.Write(12); w.Write(3);
    w.Write(false); w.Write(false); w.Write(false); w.Write(true); align();
    w.Write(0); w.Write(1); w.Write(2);
    w.Write(1); w.Write(1); w.Write(0f); w.Write(1); w.Write(1); w.Write(1);
    w.Write(0); w.Write(1);
    w.Write(0); align();
    w.Write(16); w.Write(Enumerable.Range(n, 16).Select(i => (byte)i).ToArray()); align();
    w.Write(4096UL * (ulong)n); w.Write(2048u * (uint)n); str("archive:/CAB-stand-in/CAB-stand-in.resS");
});

byte[] Font(string family, string style, int n) => Data((w, str, align) =>
{
    void PPtr(long pathId) { w.Write(0); w.Write(pathId); }
    PPtr(100 + n); w.Write((byte)1); align(); PPtr(200);
    str($"{family}-{style} SDF");
    w.Write(0); PPtr(300 + n); w.Write(0);
    str("Dynamic"); str("{\"pointSizeSamplingMode\":0}"); PPtr(400 + n);
    w.Write(0); w.Write(n); str(family); str(style); w.Write(40 + n);
    foreach (var f in new[] { 1f, 10, 50, 38, 28, 20, 0, -12, 20, 0.5f, -6, 0.5f, -5, 3, 14, 0, 40 }) w.Write(f + n);
    w.Write(3);
    for (uint g = 0; g < 3; g++)
    {
        w.Write(g + 1);
        foreach (var f in new[] { 20f, 30, 1, 28, 22 }) w.Write(f + g);
        foreach (var i in new[] { 10 * (int)g, 5, 20, 30 }) w.Write(i);
        w.Write(1f); w.Write(0); w.Write(0);
    }
    w.Write(4);
    for (uint c = 0; c < 4; c++) { w.Write(1); w.Write(65 + c); w.Write(c % 3 + 1); w.Write(1f); }
    w.Write(512 * n); w.Write(512); w.Write(5 + n);
});

var types = new[] { (28, Texture2D), (114, FontAsset), (49, TextAsset) };
var objects = new List<(long PathId, int Type, byte[] Data)>
{
    (42, 2, Data((w, str, align) => { str("Credits"); str("Stand-in text that no mapping names."); })),
};
string[] fonts = ["Noah Bold", "Noah Heavy", "Noah Regular", "TupaNova Regular", "Teko Bold", "Teko Light"];
long[] textureIds = [1962, 668, 1963, 1958, 671, 673], fontIds = [175048, 175049, 175050, 175051, 175058, 175059];
for (int i = 0; i < 6; i++)
{
    var font = fonts[i].Split(' ');
    objects.Add((textureIds[i], 0, Texture(fonts[i] + " SDF Atlas", i + 1)));
    objects.Add((fontIds[i], 1, Font(font[0], font[1], i + 1)));
}
objects.Sort((a, b) => a.PathId.CompareTo(b.PathId));

var meta = new MemoryStream();
var m = new BinaryWriter(meta);
m.Write(Encoding.UTF8.GetBytes("2020.3.48f1\0"));
m.Write(19u);
m.Write((byte)1);
m.Write(types.Length);
foreach (var (classId, tree) in types)
{
    m.Write(classId); m.Write((byte)0); m.Write((short)-1);
    // These hashes are all written as zero bytes, where Unity stores computed type hashes.
    m.Write(new byte[classId == 114 ? 32 : 16]);
    m.Write(TypeTree(tree));
}
m.Write(objects.Count);
while ((48 + meta.Length) % 4 != 0) m.Write((byte)0);
long start = 0;
var starts = new List<long>();
foreach (var o in objects)
{
    starts.Add(start = (start + 7) & ~7L);
    m.Write(o.PathId); m.Write(start); m.Write((uint)o.Data.Length); m.Write(o.Type);
    start += o.Data.Length;
}
m.Write(0); m.Write(0); m.Write(0); m.Write((byte)0); // scripts, externals, reference types, user information

long dataOffset = (48 + meta.Length + 15) & ~15L;
var header = new byte[48];
BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), 22);
BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), (uint)meta.Length);
BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(24), dataOffset + start);
BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(32), dataOffset);

using var file = new BinaryWriter(File.Create(args[0]));
file.Write(header);
file.Write(meta.ToArray());
for (int i = 0; i < objects.Count; i++)
{
    file.Write(new byte[dataOffset + starts[i] - file.BaseStream.Position]);
    file.Write(objects[i].Data);
}
