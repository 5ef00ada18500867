// Stand-in for the AssetsTools.NET library, which no package registry here serves. It has only the
// members that PandemicPatcher calls, and does their work on Unity serialized files of format 22 that
// store their type trees (../shared/unity-serialized-file.md). It reads no class package: a file
// without type trees fails plainly in GetBaseField.
using System.Buffers.Binary;
using System.Text;
using AssetsTools.NET.Extra;

namespace AssetsTools.NET
{
    public class AssetsFileReader : BinaryReader
    {
        public AssetsFileReader(Stream stream) : base(stream) { }

        public long Position { get => BaseStream.Position; set => BaseStream.Position = value; }
    }

    public class AssetsFileWriter : BinaryWriter
    {
        public AssetsFileWriter(string path) : base(File.Create(path)) { }
    }

    public class AssetsFileMetadata
    {
        public string UnityVersion = "";
    }

    internal class TypeTreeNode
    {
        public string Type = "", Name = "";
        public int ByteSize;
        public bool IsArray, Align;
        public List<TypeTreeNode> Children = new();
    }

    public class AssetFileInfo
    {
        internal long PathId, ByteOffset;
        internal int TypeIndex;
        internal byte[]? NewData;

        public uint ByteSize { get; internal set; }

        public long GetAbsoluteByteOffset(AssetsFile file) => file.DataOffset + ByteOffset;

        public void SetNewData(byte[] data) => NewData = data;

        public void SetNewData(AssetTypeValueField baseField)
        {
            var ms = new MemoryStream();
            baseField.Write(new BinaryWriter(ms));
            NewData = ms.ToArray();
        }
    }

    public class AssetsFile
    {
        public AssetsFileMetadata Metadata { get; } = new();
        public AssetsFileReader Reader { get; }
        internal long DataOffset;
        internal List<TypeTreeNode?> Types = new();
        private readonly List<AssetFileInfo> infos = new();
        private readonly long objectTablePos;

        internal AssetsFile(Stream stream)
        {
            var r = Reader = new AssetsFileReader(stream);
            var header = r.ReadBytes(48);
            // Only little-endian files of format 22 pass here, and any other format or a
            // big-endian file throws; AssetsTools.NET reads other formats and big-endian files
            // too.
            if (BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8)) != 22 || header[16] != 0)
                throw new NotSupportedException("Only little-endian serialized files of format 22 are read");
            DataOffset = BinaryPrimitives.ReadInt64BigEndian(header.AsSpan(32));

            var version = new List<byte>();
            for (byte b; (b = r.ReadByte()) != 0;) version.Add(b);
            Metadata.UnityVersion = Encoding.UTF8.GetString(version.ToArray());
            r.ReadUInt32(); // target platform
            bool hasTypeTrees = r.ReadByte() == 1;
            int typeCount = r.ReadInt32();
            for (int i = 0; i < typeCount; i++)
            {
                int classId = r.ReadInt32();
                r.ReadBytes(3 + (classId == 114 ? 32 : 16)); // stripped, script index, hashes
                Types.Add(hasTypeTrees ? ReadTypeTree(r) : null);
            }

            int objectCount = r.ReadInt32();
            r.Position = (r.Position + 3) & ~3;
            objectTablePos = r.Position;
            for (int i = 0; i < objectCount; i++)
                infos.Add(new AssetFileInfo { PathId = r.ReadInt64(), ByteOffset = r.ReadInt64(), ByteSize = r.ReadUInt32(), TypeIndex = r.ReadInt32() });
        }

        private static TypeTreeNode ReadTypeTree(BinaryReader r)
        {
            int nodeCount = r.ReadInt32(), stringSize = r.ReadInt32();
            var nodes = r.ReadBytes(nodeCount * 32);
            var strings = r.ReadBytes(stringSize);
            r.ReadBytes(4 * r.ReadInt32()); // dependencies

            string Str(int pos)
            {
                uint off = BitConverter.ToUInt32(nodes, pos);
                if ((off & 0x80000000) != 0) throw new NotSupportedException("Unity's built-in string table is not read");
                return Encoding.UTF8.GetString(strings, (int)off, Array.IndexOf(strings, (byte)0, (int)off) - (int)off);
            }

            var path = new List<TypeTreeNode>();
            for (int i = 0; i < nodeCount; i++)
            {
                int p = i * 32, level = nodes[p + 2];
                var node = new TypeTreeNode
                {
                    IsArray = (nodes[p + 3] & 1) != 0,
                    Type = Str(p + 4),
                    Name = Str(p + 8),
                    ByteSize = BitConverter.ToInt32(nodes, p + 12),
                    Align = (BitConverter.ToUInt32(nodes, p + 20) & 0x4000) != 0,
                };
                path.RemoveRange(level, path.Count - level);
                if (level > 0) path[level - 1].Children.Add(node);
                path.Add(node);
            }
            return path[0];
        }

        public AssetFileInfo? GetAssetInfo(long pathId) => infos.Find(i => i.PathId == pathId);

        internal byte[] ReadObject(AssetFileInfo info)
        {
            Reader.Position = info.GetAbsoluteByteOffset(this);
            return Reader.ReadBytes((int)info.ByteSize);
        }

        /// <summary>
        /// Writes the file anew: the metadata as it stands but for each object's start and size, then
        /// each object's new or original bytes, each start aligned to 8.
        /// </summary>
        public void Write(AssetsFileWriter writer, long filePos)
        {
            var datas = infos.Select(i => i.NewData ?? ReadObject(i)).ToList();
            Reader.Position = 0;
            var head = Reader.ReadBytes((int)DataOffset);
            var starts = new long[datas.Count];
            long end = 0;
            for (int i = 0; i < datas.Count; i++)
            {
                starts[i] = (end + 7) & ~7L;
                end = starts[i] + datas[i].Length;
                var entry = head.AsSpan((int)objectTablePos + i * 24);
                BinaryPrimitives.WriteInt64LittleEndian(entry[8..], starts[i]);
                BinaryPrimitives.WriteUInt32LittleEndian(entry[16..], (uint)datas[i].Length);
            }
            BinaryPrimitives.WriteInt64BigEndian(head.AsSpan(24), DataOffset + end);

            writer.BaseStream.Position = filePos;
            writer.Write(head);
            for (int i = 0; i < datas.Count; i++)
            {
                writer.Write(new byte[filePos + DataOffset + starts[i] - writer.BaseStream.Position]);
                writer.Write(datas[i]);
            }
        }
    }

    public class AssetTypeValueField
    {
        internal TypeTreeNode Template = null!;
        internal List<AssetTypeValueField> Children = new();
        private ulong number;
        private object? value;

        /// <summary>
        /// A name that no child has throws here, unlike AssetsTools.NET, which returns a dummy
        /// field whose IsDummy is true.
        /// </summary>
        public AssetTypeValueField this[string name] =>
            Children.Find(c => c.Template.Name == name) ?? throw new KeyNotFoundException($"No field '{name}' in '{Template.Name}'");

        public string AsString { get => (string)value!; set => this.value = value; }
        public byte[] AsByteArray { get => (byte[])value!; set => this.value = value; }
        public int AsInt { get => (int)number; set => number = (uint)value; }
        public uint AsUInt { get => (uint)number; set => number = value; }
        public ulong AsULong { get => number; set => number = value; }

        // Pads after a value whose node, or for a string or TypelessData an inner node, asks for it.
        private static bool AlignsAfter(TypeTreeNode t) =>
            t.Align || (t.Type is "string" or "TypelessData" && t.Children.Exists(c => c.Align));

        internal static AssetTypeValueField Read(TypeTreeNode t, BinaryReader r)
        {
            var field = new AssetTypeValueField { Template = t };
            if (t.Type == "string")
                field.value = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
            else if (t.Type == "TypelessData")
                field.value = r.ReadBytes(r.ReadInt32());
            else if (t.IsArray)
                for (int i = r.ReadInt32(); i > 0; i--) field.Children.Add(Read(t.Children[1], r));
            else if (t.Children.Count > 0)
                foreach (var c in t.Children) field.Children.Add(Read(c, r));
            else
            {
                var bytes = new byte[8];
                r.ReadBytes(t.ByteSize).CopyTo(bytes, 0);
                field.number = BitConverter.ToUInt64(bytes);
            }
            if (AlignsAfter(t)) r.BaseStream.Position = (r.BaseStream.Position + 3) & ~3;
            return field;
        }

        internal void Write(BinaryWriter w)
        {
            var t = Template;
            if (t.Type == "string" || t.Type == "TypelessData")
            {
                var bytes = value as byte[] ?? Encoding.UTF8.GetBytes((string)value!);
                w.Write(bytes.Length);
                w.Write(bytes);
            }
            else if (t.IsArray || t.Children.Count > 0)
            {
                if (t.IsArray) w.Write(Children.Count);
                foreach (var c in Children) c.Write(w);
            }
            else
                w.Write(BitConverter.GetBytes(number), 0, t.ByteSize);
            if (AlignsAfter(t)) while (w.BaseStream.Position % 4 != 0) w.Write((byte)0);
        }
    }
}

namespace AssetsTools.NET.Extra
{
    public class AssetsFileInstance
    {
        public AssetsFile file = null!;
    }

    public class AssetsManager
    {
        private readonly List<Stream> opened = new();
        private byte[]? classPackage;

        public void LoadClassPackage(string path) => classPackage = File.ReadAllBytes(path);

        /// <summary>Opens the file; it loads no dependencies, whatever loadDeps says.</summary>
        public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps)
        {
            var stream = File.OpenRead(path);
            opened.Add(stream);
            return new AssetsFileInstance { file = new AssetsFile(stream) };
        }

        // The type trees come from the assets file itself, so only the package must be there.
        public void LoadClassDatabaseFromPackage(string unityVersion)
        {
            if (classPackage == null) throw new InvalidOperationException("No class package is loaded");
        }

        public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info)
        {
            var tree = inst.file.Types[info.TypeIndex]
                ?? throw new NotSupportedException("The file holds no type trees, and this stand-in reads no class database");
            return AssetTypeValueField.Read(tree, new BinaryReader(new MemoryStream(inst.file.ReadObject(info))));
        }

        public void UnloadAll()
        {
            foreach (var s in opened) s.Dispose();
            opened.Clear();
            classPackage = null;
        }
    }
}
