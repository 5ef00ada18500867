/*
 * Patches a game assets file in place. It first creates a .backup copy, or restores from an
 * existing one. It then runs the embedded i2_repack tool to insert translations, uses
 * AssetsTools.NET to replace font atlas textures and rewrite the font face, glyph and character
 * tables from embedded resources, and saves through a temporary file. PatchAll drives the whole
 * sequence and reports through the log and progress callbacks, while the helpers extract
 * resources, step over aligned strings, write binary values and turn decimal commas into dots in
 * the font JSON. Each step reads the file left by the one before, and any failure is logged and
 * returned as false instead of thrown.
 */
using System.IO;
using System.Reflection;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using Newtonsoft.Json.Linq;

namespace PandemicFriend.Services;

public class PandemicPatcher
{
    /// <summary>
    /// Links one font's MonoBehaviour path ID to its atlas texture path ID, the prefix of its
    /// embedded resources, and the atlas size written into the texture header.
    /// </summary>
    private struct FontMapping
    {
        public long MonoBehaviourPathId;
        public long TexturePathId;
        public string ReplacementName;
        public int AtlasWidth;
        public int AtlasHeight;
    }

    /// <summary>
    /// Each entry is looked up by path ID in the loaded file; an ID that is not found is logged and
    /// only that font is skipped. ReplacementName is combined with "_atlas.raw" in step 2 and
    /// "_data.json" in step 3.
    /// </summary>
    private static readonly FontMapping[] Mappings = new[]
    {
        new FontMapping { MonoBehaviourPathId = 175048, TexturePathId = 1962, ReplacementName = "NoahBold_Replacement", AtlasWidth = 2048, AtlasHeight = 1024 },
        new FontMapping { MonoBehaviourPathId = 175049, TexturePathId = 668,  ReplacementName = "NoahHeavy_Replacement", AtlasWidth = 2048, AtlasHeight = 1024 },
        new FontMapping { MonoBehaviourPathId = 175050, TexturePathId = 1963, ReplacementName = "NoahRegular_Replacement", AtlasWidth = 2048, AtlasHeight = 1024 },
        new FontMapping { MonoBehaviourPathId = 175051, TexturePathId = 1958, ReplacementName = "TupaNova_Replacement", AtlasWidth = 2048, AtlasHeight = 1024 },
        new FontMapping { MonoBehaviourPathId = 175058, TexturePathId = 671,  ReplacementName = "TekoBold_Replacement", AtlasWidth = 1024, AtlasHeight = 1024 },
        new FontMapping { MonoBehaviourPathId = 175059, TexturePathId = 673,  ReplacementName = "TekoLight_Replacement", AtlasWidth = 1024, AtlasHeight = 1024 },
    };

    /// <summary>
    /// One glyph record as built in step 3 is thirteen four-byte values: index, five metric floats,
    /// four rect ints, scale, atlas index and a trailing zero.
    /// </summary>
    private const int GLYPH_STRUCT_SIZE = 52;
    /// <summary>
    /// One character record is four four-byte values: a constant 1, the code point, the glyph index
    /// and a 1.0 scale.
    /// </summary>
    private const int CHAR_STRUCT_SIZE = 16;

    /// <summary>
    /// Hlavní patching: i2_repack (překlady) + font atlas/glyph/character replacement.
    /// Embedded resources: i2_repack.exe, translations.json, classdata.tpk, *_atlas.raw, *_data.json
    /// </summary>
    public bool PatchAll(string assetsPath, Action<string> log, Action<double> progress)
    {
        var asm = Assembly.GetExecutingAssembly();
        // Declared outside the try so the catch block can release loaded files after a failure.
        AssetsManager? am = null;

        try
        {
            log("=== INSTALACE ===");
            log("");

            progress(5);

            // === Záloha ===
            var backupPath = assetsPath + ".backup";
            // On the first run the untouched file is saved. Every later run copies it back first,
            // so the patch is always applied to the same base and never stacked on an earlier
            // result.
            if (!File.Exists(backupPath))
            {
                log("Vytvarim zalohu...");
                File.Copy(assetsPath, backupPath);
                log($"Zaloha: {Path.GetFileName(backupPath)}");
            }
            else
            {
                // Vždy obnov ze zálohy — zajistí čistý základ pro deterministický patch
                log("Obnovuji ze zalohy (pro cisty patch)...");
                File.Copy(backupPath, assetsPath, true);
            }

            progress(10);

            // === KROK 1: I2 překlady přes i2_repack ===
            log("");
            log("--- Krok 1: I2 Localization preklady ---");

            // Extrahuj embedded resources do temp
            var tempDir = Path.Combine(Path.GetTempPath(), "PandemicFriend_" + Guid.NewGuid().ToString("N")[..8]);
            // Eight hex characters of a new GUID give each run its own folder, and the finally
            // below removes it even when this step returns false.
            Directory.CreateDirectory(tempDir);

            try
            {
                var repackExe = Path.Combine(tempDir, "i2_repack.exe");
                ExtractResource(asm, "i2_repack.exe", repackExe);
                // On non-Windows systems the extracted file has no execute bit, and Process.Start
                // would fail without it.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(repackExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

                var translationsJson = Path.Combine(tempDir, "translations.json");
                ExtractResource(asm, "translations.json", translationsJson);

                log("Spoustim i2_repack...");
                progress(15);

                // i2_repack: <translations.json> --template <original.assets> -o <output.assets>
                var i2Output = assetsPath + ".i2patched";
                // Every path is wrapped in quotes so that paths containing spaces reach the tool
                // as single arguments.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = repackExe,
                    Arguments = $"\"{translationsJson}\" --template \"{assetsPath}\" -o \"{i2Output}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var proc = System.Diagnostics.Process.Start(psi)!)
                {
                    // stderr is drained asynchronously while stdout is read synchronously; reading
                    // both one after another could block if the tool fills the pipe that is not
                    // being read.
                    var stderrTask = proc.StandardError.ReadToEndAsync();
                    var stdout = proc.StandardOutput.ReadToEnd();
                    var stderr = stderrTask.Result;
                    proc.WaitForExit();

                    if (proc.ExitCode != 0)
                    {
                        log($"ERROR i2_repack (exit {proc.ExitCode}): {stderr}");
                        return false;
                    }

                    if (!File.Exists(i2Output))
                    {
                        log("ERROR: i2_repack nevytvoril vystupni soubor");
                        return false;
                    }

                    // Ověř velikost
                    var originalSize = new FileInfo(assetsPath).Length;
                    var i2Size = new FileInfo(i2Output).Length;
                    // A sanity limit of half the original size: with a 200,000 KB original, any
                    // output under 100,000 KB is rejected and the original stays untouched.
                    if (i2Size < originalSize * 0.5)
                    {
                        log($"ERROR: Vystup prilis maly ({i2Size} vs {originalSize})");
                        return false;
                    }

                    // Nahraď original patched verzí
                    File.Delete(assetsPath);
                    // The original is deleted first because File.Move without the overwrite flag
                    // fails when the target exists.
                    File.Move(i2Output, assetsPath);
                    log($"I2 patch OK ({i2Size / 1024}KB, preklady vlozeny)");
                    progress(40);
                }
            }
            finally
            {
                // Cleanup errors are swallowed so a locked temp folder cannot turn a successful
                // step into a failure.
                try { Directory.Delete(tempDir, true); } catch { }
            }

            // === KROK 2: Font atlas patching (AssetsTools.NET + classdata.tpk) ===
            log("");
            log("--- Krok 2: Font atlas patching ---");

            // classdata.tpk — Unity class database pro AssetsTools.NET
            var classdataPath = Path.Combine(Path.GetTempPath(), "PF_classdata.tpk");
            // Written under a fixed name in the temp folder. It is deleted after saving, but not
            // when the catch path is taken.
            ExtractResource(asm, "classdata.tpk", classdataPath);

            am = new AssetsManager();
            am.LoadClassPackage(classdataPath);

            var afile = am.LoadAssetsFile(assetsPath, true);
            var file = afile.file;
            // The class database must match the Unity version in the file's metadata, because
            // GetBaseField uses it to read typed fields such as m_Width.
            am.LoadClassDatabaseFromPackage(file.Metadata.UnityVersion);

            int fontIdx = 0;
            foreach (var m in Mappings)
            {
                fontIdx++;
                // With six mappings this reports 45, 50 … 70, ending where step 3 starts.
                var progressPct = 40 + fontIdx * 5;

                // Embedded atlas (RGBA32 raw data)
                var atlasResName = m.ReplacementName + "_atlas.raw";
                byte[] atlasData;
                using (var s = asm.GetManifestResourceStream(atlasResName))
                {
                    // A missing atlas skips only this font's texture; its glyph data is still
                    // handled in step 3.
                    if (s == null) { log($"  SKIP {m.ReplacementName} (atlas chybi)"); continue; }
                    atlasData = new byte[s.Length];
                    // The byte length is not checked against the mapped size; for RGBA32 a 2048 by
                    // 1024 atlas is 2048 × 1024 × 4 = 8,388,608 bytes.
                    s.ReadExactly(atlasData);
                }

                // Texture2D
                var texInfo = file.GetAssetInfo(m.TexturePathId);
                if (texInfo == null) { log($"  ERROR: texture pathID {m.TexturePathId} nenalezeno"); continue; }

                var texBase = am.GetBaseField(afile, texInfo);
                var texName = texBase["m_Name"].AsString;

                texBase["m_Width"].AsInt = m.AtlasWidth;
                texBase["m_Height"].AsInt = m.AtlasHeight;
                texBase["m_TextureFormat"].AsInt = 4; // RGBA32
                // A single mip level and a complete size equal to the raw length describe the
                // replacement data as one uncompressed image.
                texBase["m_MipCount"].AsInt = 1;
                texBase["m_CompleteImageSize"].AsUInt = (uint)atlasData.Length;
                texBase["image data"].AsByteArray = atlasData;

                try
                {
                    // Empties the external stream reference so the texture uses the inline image
                    // data. Any exception here is ignored, so a texture that lacks these fields is
                    // still updated.
                    var sd = texBase["m_StreamData"];
                    sd["offset"].AsULong = 0;
                    sd["size"].AsUInt = 0;
                    sd["path"].AsString = "";
                }
                catch { }

                // The change is only queued on the asset info; it reaches disk when the whole file
                // is written at the save step.
                texInfo.SetNewData(texBase);
                log($"  Atlas: {texName} ({atlasData.Length} bytes)");
                progress(progressPct);
            }

            // === KROK 3: Font glyph/character patching ===
            log("");
            log("--- Krok 3: Font glyph/character patching ---");

            fontIdx = 0;
            foreach (var m in Mappings)
            {
                fontIdx++;
                // Reports 74, 78 … 94 for the six mappings, just below the 95 used for saving.
                var progressPct = 70 + fontIdx * 4;

                // Embedded data JSON — extrahuj z embedded resource
                var dataResName = m.ReplacementName + "_data.json";
                string dataJsonStr;
                using (var s = asm.GetManifestResourceStream(dataResName))
                {
                    if (s == null) { log($"  SKIP {m.ReplacementName} (data chybi)"); continue; }
                    using var reader = new StreamReader(s);
                    dataJsonStr = reader.ReadToEnd();
                }

                // Must run before JObject.Parse, which would reject a number written with a
                // decimal comma.
                dataJsonStr = FixDecimalSeparators(dataJsonStr);
                var fontData = JObject.Parse(dataJsonStr);

                // MonoBehaviour
                var mbInfo = file.GetAssetInfo(m.MonoBehaviourPathId);
                if (mbInfo == null) { log($"  ERROR: MB pathID {m.MonoBehaviourPathId} nenalezeno"); continue; }

                var fileReader = file.Reader;
                // Reads the asset's serialized bytes straight from the file, so the header parse
                // below works on the original layout.
                fileReader.Position = mbInfo.GetAbsoluteByteOffset(file);
                var rawBytes = fileReader.ReadBytes((int)mbInfo.ByteSize);

                // Parsuj header
                int off = 0;
                // The header is walked by fixed sizes and aligned strings. These offsets assume
                // this exact field order, and any difference would shift every later read and
                // write.
                off += 12; // Component PPtr
                off += 4;  // Enabled
                off += 12; // MonoScript PPtr
                SkipString(rawBytes, ref off); // m_Name
                off += 4;  // m_ObjectHideFlags
                off += 12; // m_Material PPtr
                off += 4;  // m_DefaultMaterialType
                SkipString(rawBytes, ref off); // AtlasPopulationMode
                SkipString(rawBytes, ref off); // FontAssetCreationSettings literal
                off += 12; // m_SourceFontFile PPtr

                // FaceInfo
                int faceInfoStart = off;
                // The FaceInfo values are overwritten in place inside rawBytes and reach the
                // output through the prefix copy below. Fields with no JSON value are stepped over
                // unchanged.
                off += 4;
                off += 4;  // faceInfo_Id
                SkipString(rawBytes, ref off); // m_FamilyName
                SkipString(rawBytes, ref off); // m_StyleName
                var fi = fontData["faceInfo"]!;
                // If a key is missing, the token is null and the cast throws, which ends the whole
                // run through the outer catch.
                WriteInt32(rawBytes, off, (int)fi["pointSize"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["scale"]);
                off += 4;
                off += 4; // m_TabMultiple
                WriteFloat(rawBytes, off, (float)fi["lineHeight"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["ascentLine"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["capLine"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["meanLine"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["baseline"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["descentLine"]);
                off += 4;
                // Skips 16 bytes between descentLine and underlineOffset.
                off += 16; // Strikethrough
                WriteFloat(rawBytes, off, (float)fi["underlineOffset"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["underlineThickness"]);
                off += 4;
                WriteFloat(rawBytes, off, (float)fi["strikethroughOffset"]);
                off += 4;
                off += 4; // m_Padding
                WriteFloat(rawBytes, off, (float)fi["tabWidth"]);
                off += 4;

                int glyphArrayStart = off;
                int oldGlyphCount = BitConverter.ToInt32(rawBytes, off);
                // The old table is a count followed by fixed records: 100 glyphs take 4 + 100 × 52
                // = 5,204 bytes. The next table is found by stepping over exactly this size.
                int oldGlyphArraySize = 4 + oldGlyphCount * GLYPH_STRUCT_SIZE;

                var glyphs = fontData["glyphs"] as JArray;
                int newGlyphCount = glyphs!.Count;
                byte[] newGlyphs = new byte[4 + newGlyphCount * GLYPH_STRUCT_SIZE];
                BitConverter.GetBytes(newGlyphCount).CopyTo(newGlyphs, 0);

                // Width and height are written twice: as floats in the metrics at +4 and +8, and
                // as ints in the atlas rect at +32 and +36.
                for (int gi = 0; gi < newGlyphCount; gi++)
                {
                    var g = glyphs[gi];
                    int base_ = 4 + gi * GLYPH_STRUCT_SIZE;
                    BitConverter.GetBytes((uint)g["index"]).CopyTo(newGlyphs, base_);
                    BitConverter.GetBytes((float)g["w"]).CopyTo(newGlyphs, base_ + 4);
                    BitConverter.GetBytes((float)g["h"]).CopyTo(newGlyphs, base_ + 8);
                    BitConverter.GetBytes((float)g["bearingX"]).CopyTo(newGlyphs, base_ + 12);
                    BitConverter.GetBytes((float)g["bearingY"]).CopyTo(newGlyphs, base_ + 16);
                    BitConverter.GetBytes((float)g["advance"]).CopyTo(newGlyphs, base_ + 20);
                    BitConverter.GetBytes((int)g["x"]).CopyTo(newGlyphs, base_ + 24);
                    BitConverter.GetBytes((int)g["y"]).CopyTo(newGlyphs, base_ + 28);
                    BitConverter.GetBytes((int)g["w"]).CopyTo(newGlyphs, base_ + 32);
                    BitConverter.GetBytes((int)g["h"]).CopyTo(newGlyphs, base_ + 36);
                    BitConverter.GetBytes((float)g["scale"]).CopyTo(newGlyphs, base_ + 40);
                    BitConverter.GetBytes((int)g["atlasIndex"]).CopyTo(newGlyphs, base_ + 44);
                    BitConverter.GetBytes(0).CopyTo(newGlyphs, base_ + 48);
                }

                // The character table begins immediately after the old glyph table, so its
                // position relies on oldGlyphCount being read correctly.
                int charTablePos = glyphArrayStart + oldGlyphArraySize;
                int oldCharCount = BitConverter.ToInt32(rawBytes, charTablePos);
                int oldCharArraySize = 4 + oldCharCount * CHAR_STRUCT_SIZE;

                var chars = fontData["characters"] as JArray;
                int newCharCount = chars!.Count;
                byte[] newChars = new byte[4 + newCharCount * CHAR_STRUCT_SIZE];
                BitConverter.GetBytes(newCharCount).CopyTo(newChars, 0);

                for (int ci = 0; ci < newCharCount; ci++)
                {
                    var c = chars[ci];
                    int base_ = 4 + ci * CHAR_STRUCT_SIZE;
                    // Every character record gets the same constant 1 and a 1.0 scale; only the
                    // code point and glyph index come from the JSON.
                    BitConverter.GetBytes(1).CopyTo(newChars, base_);
                    BitConverter.GetBytes((uint)c["unicode"]).CopyTo(newChars, base_ + 4);
                    BitConverter.GetBytes((uint)c["glyphIndex"]).CopyTo(newChars, base_ + 8);
                    BitConverter.GetBytes(1.0f).CopyTo(newChars, base_ + 12);
                }

                // Everything after the old character table is kept byte for byte as the tail.
                int afterCharsPos = charTablePos + oldCharArraySize;
                int tailSize = rawBytes.Length - afterCharsPos;

                // The first two terms add up to glyphArrayStart, so the new size is the edited
                // prefix plus both rebuilt tables plus the tail. Its length changes whenever the
                // glyph or character counts change.
                byte[] newData = new byte[
                    faceInfoStart +
                    (glyphArrayStart - faceInfoStart) +
                    newGlyphs.Length +
                    newChars.Length +
                    tailSize];

                int dpos = 0;
                // The copies must follow the same order as the size sum above, and dpos advances
                // by each piece so the pieces sit back to back.
                Array.Copy(rawBytes, 0, newData, dpos, faceInfoStart);
                dpos = faceInfoStart;
                Array.Copy(rawBytes, faceInfoStart, newData, dpos, glyphArrayStart - faceInfoStart);
                dpos += glyphArrayStart - faceInfoStart;
                Array.Copy(newGlyphs, 0, newData, dpos, newGlyphs.Length);
                dpos += newGlyphs.Length;
                Array.Copy(newChars, 0, newData, dpos, newChars.Length);
                dpos += newChars.Length;
                Array.Copy(rawBytes, afterCharsPos, newData, dpos, tailSize);

                mbInfo.SetNewData(newData);
                log($"  Font: {m.ReplacementName} ({oldGlyphCount}->{newGlyphCount} glyphs, {oldCharCount}->{newCharCount} chars)");
                progress(progressPct);
            }

            // === Ulož ===
            log("");
            log("--- Ukladam ---");
            progress(95);

            // The result is written to a side file first, so the current file stays intact if
            // writing throws.
            var tempSavePath = assetsPath + ".new";
            using (var writer = new AssetsFileWriter(tempSavePath))
            {
                file.Write(writer, 0);
            }

            // Releases the loaded assets file, which was opened from assetsPath, before that path
            // is deleted and replaced.
            am.UnloadAll();

            // Smaž classdata temp
            try { File.Delete(classdataPath); } catch { }

            File.Delete(assetsPath);
            File.Move(tempSavePath, assetsPath);

            var finalSize = new FileInfo(assetsPath).Length;
            log($"Ulozeno: {assetsPath} ({finalSize / 1024}KB)");

            progress(100);
            return true;
        }
        catch (Exception ex)
        {
            // Releases any loaded files before reporting. The .backup copy created or reused
            // earlier is left in place for the next run.
            am?.UnloadAll();
            log($"CHYBA: {ex.Message}");
            log($"Stack: {ex.StackTrace}");
            return false;
        }
    }

    /// <summary>
    /// Throws when the resource name is missing, and overwrites any existing file at outputPath. In
    /// PatchAll the exception reaches the outer catch, and the result is false.
    /// </summary>
    private static void ExtractResource(Assembly asm, string name, string outputPath)
    {
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new Exception($"Embedded resource '{name}' nenalezen");
        using var output = File.Create(outputPath);
        stream.CopyTo(output);
    }

    /// <summary>
    /// Steps over a length-prefixed string padded to a four-byte boundary: a length of 5 at pos 0
    /// gives 4 + 5 = 9, then (9 + 3) &amp; ~3 = 12.
    /// </summary>
    private static void SkipString(byte[] data, ref int pos)
    {
        int len = BitConverter.ToInt32(data, pos);
        pos += 4;
        pos += len;
        pos = (pos + 3) & ~3;
    }

    private static void WriteInt32(byte[] data, int pos, int value) =>
        BitConverter.GetBytes(value).CopyTo(data, pos);

    private static void WriteFloat(byte[] data, int pos, float value) =>
        BitConverter.GetBytes(value).CopyTo(data, pos);

    /// <summary>
    /// Replaces each comma that has a digit on both sides and lies outside a quoted string with a
    /// dot, so "0,75" becomes "0.75". Quote and escape state are tracked character by character, so
    /// commas inside string values are kept.
    /// </summary>
    private static string FixDecimalSeparators(string json)
    {
        var sb = new System.Text.StringBuilder(json.Length);
        bool inString = false;
        bool escaped = false;

        for (int i = 0; i < json.Length; i++)
        {
            var c = json[i];

            // The character after a backslash inside a string is copied unchanged, so an escaped
            // quote does not end the string.
            if (escaped)
            {
                sb.Append(c);
                escaped = false;
                continue;
            }

            if (c == '\\' && inString)
            {
                sb.Append(c);
                escaped = true;
                continue;
            }

            if (c == '"')
            {
                inString = !inString;
                sb.Append(c);
                continue;
            }

            // The bounds checks keep json[i - 1] and json[i + 1] inside the string for a comma at
            // either end.
            if (!inString && c == ',' && i > 0 && i < json.Length - 1
                && char.IsDigit(json[i - 1]) && char.IsDigit(json[i + 1]))
            {
                sb.Append('.');
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }
}
