/*
 * Converts a clipboard payload in the .NET binary object format into a JSON string, and accepts
 * only a graph whose root is a Quicker.Common.ActionItem class record. DecodeJson strips an
 * optional fixed 16-byte prefix and hands the whole buffer to a Parser. The Parser reads every
 * record into an id-keyed table of ClassData, ArrayData and string objects, and leaves links
 * between objects as Reference placeholders. After the end record, the Parser checks declared
 * member kinds, cycles and nesting across all stored objects; JsonWriter then walks from the root
 * and resolves references as it goes. Every stage enforces fixed budgets, and detected failures,
 * truncation, bad UTF-8 and numeric overflow all surface as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Fingertip
{
    /// <summary>
    /// Stateless entry point. Each DecodeJson call builds its own Parser and JsonWriter, so calls
    /// share no mutable state.
    /// </summary>
    public static class QuickerClipboardCodec
    {
        /// <summary>
        /// Budgets: input bytes and output JSON characters share MaxInput. MaxNodes is counted
        /// separately by the Parser (records read) and by JsonWriter (values written after
        /// references are expanded). MaxDepth caps class nesting, array nesting, dimension count
        /// and JSON nesting.
        /// </summary>
        const int MaxInput = 4194304, MaxNodes = 10000, MaxMembers = 256, MaxClasses = 512, MaxDepth = 64;
        const int MaxArrayItems = 10000, MaxStringBytes = 1048576;
        const string ActionName = "Quicker.Common.ActionItem";
        /// <summary>
        /// Compared byte by byte against the payload start; on a match, parsing begins right after
        /// these 16 bytes.
        /// </summary>
        static readonly byte[] WpfPrefix = { 0x96, 0xA7, 0x9E, 0xFD, 0x13, 0x3B, 0x70, 0x43, 0xA6, 0x79, 0x56, 0x10, 0x6B, 0xB2, 0x88, 0xFB };
        /// <summary>
        /// No byte-order mark, and throwOnInvalid is true, so malformed UTF-8 raises
        /// DecoderFallbackException instead of producing replacement characters; DecodeJson
        /// converts that exception.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Kind is the member or element kind byte from the metadata; Primitive is only meaningful
        /// when Kind is 0 or 7.
        /// </summary>
        sealed class TypeInfo { internal byte Kind, Primitive; }
        /// <summary>
        /// Names and Types are parallel arrays in declaration order; Names already hold the trimmed
        /// property names from PropertyName.
        /// </summary>
        sealed class Metadata { internal string Name; internal string[] Names; internal TypeInfo[] Types; }
        abstract class DataNode { }
        /// <summary>
        /// Fields are keyed by trimmed member name. A value is a boxed primitive, string, null,
        /// Reference or nested DataNode.
        /// </summary>
        sealed class ClassData : DataNode { internal Metadata Metadata; internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>(StringComparer.Ordinal); }
        sealed class ArrayData : DataNode
        {
            internal int[] Lengths, LowerBounds;
            internal readonly List<object> Items = new List<object>();
            internal TypeInfo ItemType;
            /// <summary>
            /// True only for a one-dimensional, zero-based array. Only these arrays become plain
            /// JSON arrays or satisfy array-typed member slots.
            /// </summary>
            internal bool Vector { get { return Lengths.Length == 1 && LowerBounds[0] == 0; } }
        }
        /// <summary>
        /// Placeholder for a by-id link. It is resolved only after the whole stream is read, so
        /// forward references work.
        /// </summary>
        sealed class Reference { internal int Id; }
        /// <summary>
        /// Transient result of ReadValue for a run of nulls. ReadArray expands it and never stores
        /// it.
        /// </summary>
        sealed class NullRun { internal int Count; }
        /// <summary>
        /// Single-use reader over the payload. Decode must be called once, since the counters and
        /// tables accumulate and are never reset.
        /// </summary>
        sealed class Parser
        {
            readonly byte[] bytes; readonly BinaryReader reader;
            int nodes, classes, stringBytes;
            /// <summary>
            /// Every identified object (class, array or string record), keyed by its record id;
            /// Resolve looks references up here.
            /// </summary>
            readonly Dictionary<int, object> objects = new Dictionary<int, object>();
            /// <summary>
            /// Class metadata keyed by the id of the object that first declared it, reused by later
            /// records of type 1.
            /// </summary>
            readonly Dictionary<int, Metadata> metadata = new Dictionary<int, Metadata>();
            readonly Dictionary<int, string> libraries = new Dictionary<int, string>();
            /// <summary>
            /// Memoised subtree height per node from Validate, so shared subtrees are walked once.
            /// </summary>
            readonly Dictionary<DataNode, int> heights = new Dictionary<DataNode, int>();
            /// <summary>
            /// Nodes on the current Validate path; meeting one again means a cycle.
            /// </summary>
            readonly HashSet<DataNode> visiting = new HashSet<DataNode>();

            internal Parser(byte[] bytes, BinaryReader reader) { this.bytes = bytes; this.reader = reader; }

            internal string Decode()
            {
                // The header must be record 0 followed by root id, a header id of -1 and version
                // 1.0; the prefix has already been skipped by the stream position.
                if (reader.ReadByte() != 0) throw Bad("仅支持原始 NRBF 或指定的 WPF GUID 数据头。");
                int rootId = reader.ReadInt32();
                int unused = reader.ReadInt32();
                int major = reader.ReadInt32();
                int minor = reader.ReadInt32();
                if (rootId <= 0 || unused != -1 || major != 1 || minor != 0) throw Bad("NRBF 数据头无效或不是受支持的对象数据流。");
                // Top-level records are read until record 11. Library records (12) may appear
                // anywhere, and only the listed object or array records are accepted as standalone
                // values.
                for (;;)
                {
                    byte type = Peek();
                    if (type == 11) { reader.ReadByte(); break; }
                    if (type == 12) { reader.ReadByte(); ReadLibrary(); continue; }
                    if (type != 1 && type != 4 && type != 5 && type != 6 && type != 7 && type != 15 && type != 16 && type != 17)
                        throw Bad("数据流中含有不支持的顶层记录（" + type + "）。");
                    ReadValue(1, false);
                }
                // Position must land exactly on the buffer end, so trailing bytes after the end
                // record are rejected.
                if (reader.BaseStream.Position != bytes.Length) throw Bad("结束记录后仍有多余数据。");
                object root;
                if (!objects.TryGetValue(rootId, out root)) throw Bad("缺少根对象。");
                ClassData rootClass = root as ClassData;
                // The root is looked up only after all records are read, because it may be defined
                // after other top-level objects.
                if (rootClass == null || rootClass.Metadata.Name != ActionName) throw Bad("根对象必须是 Quicker.Common.ActionItem。");
                // Every stored object is validated, including objects unreachable from the root,
                // so no record escapes the type and cycle checks.
                foreach (object candidate in objects.Values) Validate(candidate, 1);
                return new JsonWriter(this).Write(rootClass);
            }
            /// <summary>
            /// Reads the next record type from the array without advancing; this relies on the
            /// stream and the array being the same buffer with absolute positions.
            /// </summary>
            byte Peek() { if (reader.BaseStream.Position >= bytes.Length) throw new EndOfStreamException(); return bytes[(int)reader.BaseStream.Position]; }
            /// <summary>
            /// Written as count &gt; MaxNodes - nodes so the check cannot overflow; negative counts
            /// are rejected too.
            /// </summary>
            void Count(int count) { if (count < 0 || count > MaxNodes - nodes) throw Limit("数据节点不能超过 10000 个。"); nodes += count; }
            void Strings(int count) { if (count < 0 || count > MaxStringBytes - stringBytes) throw Limit("字符串累计 UTF-8 大小不能超过 1 MiB。"); stringBytes += count; }
            string ReadString()
            {
                // Length prefix in 7-bit groups, low bits first, with the high bit meaning another
                // byte follows. For example, bytes 0xAC 0x02 give 0x2C + (2 << 7) = 300.
                uint length = 0; int shift = 0; byte next;
                for (;;)
                {
                    next = reader.ReadByte();
                    // The fifth byte may carry only three bits, so lengths stay below 2^31 and the
                    // later int casts are exact.
                    if (shift == 28 && next > 7) throw Bad("字符串长度无效。");
                    length |= (uint)(next & 0x7f) << shift;
                    if ((next & 0x80) == 0)
                    {
                        // A zero final byte after a continuation is a non-minimal encoding and is
                        // rejected.
                        if (shift > 0 && next == 0) throw Bad("字符串长度编码无效。");
                        break;
                    }
                    if (shift == 28) throw Bad("字符串长度无效。");
                    shift += 7;
                }
                // The single-string cap is checked before the cumulative Strings budget and before
                // the bounds check, so oversized prefixes fail as a limit.
                if (length > MaxStringBytes) throw Limit("单个字符串不能超过 1 MiB。");
                Strings((int)length);
                long start = reader.BaseStream.Position;
                // Compared in unsigned form against the remaining bytes, so a claimed length past
                // the buffer end reports truncation instead of reading out of range.
                if (length > (uint)(bytes.Length - start)) throw new EndOfStreamException();
                string text = Utf8.GetString(bytes, (int)start, (int)length);
                reader.BaseStream.Position = start + length;
                return text;
            }
            /// <summary>
            /// Registers a library id and name. Ids must be positive and unique, and type records
            /// may refer only to ids already registered.
            /// </summary>
            void ReadLibrary()
            {
                Count(1);
                int id = reader.ReadInt32();
                if (id <= 0 || libraries.ContainsKey(id)) throw Bad("程序集元数据 ID 无效或重复。");
                string name = ReadString();
                if (name.Length == 0) throw Bad("程序集元数据名称为空。");
                libraries.Add(id, name);
            }
            void RequireLibrary(int id) { if (!libraries.ContainsKey(id)) throw Bad("缺少程序集元数据引用。"); }
            /// <summary>
            /// Class records pass signed = true and so may use negative ids; string and array ids
            /// must be positive. Zero and repeated ids are always rejected.
            /// </summary>
            void AddObject(int id, object value, bool signed)
            {
                if (id == 0 || (!signed && id < 0) || objects.ContainsKey(id)) throw Bad("对象 ID 无效或重复。");
                objects.Add(id, value);
            }
            /// <summary>
            /// Accepts primitive codes 1 to 16 except 4.
            /// </summary>
            static void CheckPrimitive(byte type) { if (type < 1 || type > 16 || type == 4) throw Bad("不支持的原始值类型（" + type + "）。"); }
            /// <summary>
            /// Reads the extra metadata for one member kind. Only kinds 0 and 7 keep data (the
            /// primitive code); names read for kinds 3 and 4 are checked for being non-empty and
            /// then discarded.
            /// </summary>
            TypeInfo ReadType(byte kind)
            {
                TypeInfo t = new TypeInfo { Kind = kind };
                switch (kind)
                {
                    // Kinds 0 and 7 are followed by one primitive type byte.
                    case 0: case 7: t.Primitive = reader.ReadByte(); CheckPrimitive(t.Primitive); break;
                    case 1: case 2: break;
                    case 3: if (ReadString().Length == 0) throw Bad("系统类型元数据为空。"); break;
                    case 4:
                        if (ReadString().Length == 0) throw Bad("类类型元数据为空。");
                        RequireLibrary(reader.ReadInt32()); break;
                    case 5: case 6: break;
                    default: throw Bad("不支持的成员类型元数据（" + kind + "）。");
                }
                return t;
            }
            /// <summary>
            /// Reads one complete record and returns its value. allowRun is true only for array
            /// elements, the only place a null run is legal.
            /// </summary>
            object ReadValue(int depth, bool allowRun)
            {
                byte type = reader.ReadByte();
                // Library records may sit in front of any value and are consumed here without
                // counting as a value.
                while (type == 12) { ReadLibrary(); type = reader.ReadByte(); }
                // Record 13 carries a one-byte count and record 14 a four-byte count. Null runs
                // are counted against the node budget later, per expanded null, in ReadArray.
                if (type == 13 || type == 14)
                {
                    if (!allowRun) throw Bad("连续空值记录只能位于数组中。");
                    int count = type == 13 ? reader.ReadByte() : reader.ReadInt32();
                    if (count <= 0) throw Bad("数组连续空值数量无效。");
                    return new NullRun { Count = count };
                }
                // Runs and library records are excluded from this count; each other record costs
                // one node before it is parsed.
                Count(1);
                switch (type)
                {
                    case 1: case 4: case 5: return ReadClass(type, depth);
                    case 6: { int id = reader.ReadInt32(); string text = ReadString(); AddObject(id, text, false); return text; }
                    case 7: case 15: case 16: case 17: return ReadArray(type, depth);
                    case 8: return ReadPrimitive(reader.ReadByte());
                    case 9: { int id = reader.ReadInt32(); if (id <= 0) throw Bad("对象引用 ID 必须为正数。"); return new Reference { Id = id }; }
                    case 10: return null;
                    default: throw Bad("不支持的 NRBF 记录（" + type + "），仅能读取动作数据。");
                }
            }
            /// <summary>
            /// Record 1 reuses metadata declared by an earlier object id; records 4 and 5 declare
            /// it inline, and record 5 also names a library.
            /// </summary>
            ClassData ReadClass(byte record, int depth)
            {
                if (depth > MaxDepth) throw Limit("对象嵌套不能超过 64 层。");
                if (++classes > MaxClasses) throw Limit("类对象不能超过 512 个。");
                int id = reader.ReadInt32();
                Metadata m;
                if (record == 1)
                {
                    if (!metadata.TryGetValue(reader.ReadInt32(), out m)) throw Bad("ClassWithId 缺少已定义的类元数据。");
                }
                else
                {
                    // Inline metadata layout is the class name, member count, all member names,
                    // then all kind bytes, then each kind's extra data; the kind bytes must be
                    // read as a block before ReadType runs.
                    string name = ReadString();
                    if (name.Length == 0) throw Bad("类名称为空。");
                    int count = reader.ReadInt32();
                    if (count < 0) throw Bad("类成员数量不能为负数。");
                    if (count > MaxMembers) throw Limit("每个类的成员不能超过 256 个。");
                    string[] names = new string[count];
                    HashSet<string> unique = new HashSet<string>(StringComparer.Ordinal);
                    // Uniqueness is checked after backing-field trimming, so "<A>k__BackingField"
                    // and "A" in one class collide.
                    for (int i = 0; i < count; i++) { names[i] = PropertyName(ReadString()); if (!unique.Add(names[i])) throw Bad("类成员名称重复或转换后的属性名冲突。"); }
                    byte[] records = new byte[count];
                    for (int i = 0; i < count; i++) records[i] = reader.ReadByte();
                    TypeInfo[] types = new TypeInfo[count];
                    for (int i = 0; i < count; i++) types[i] = ReadType(records[i]);
                    if (record == 5) RequireLibrary(reader.ReadInt32());
                    m = new Metadata { Name = name, Names = names, Types = types };
                }
                ClassData result = new ClassData { Metadata = m };
                // The object is registered before its members are read, so a member reference back
                // to it resolves; Validate later rejects such cycles.
                AddObject(id, result, true);
                // Only inline declarations are stored for reuse; record 1 objects add no new
                // metadata.
                if (record != 1) metadata.Add(id, m);
                for (int i = 0; i < m.Names.Length; i++)
                {
                    object value;
                    // Primitive members have no record header of their own and are read raw, but
                    // still cost one node.
                    if (m.Types[i].Kind == 0) { Count(1); value = ReadPrimitive(m.Types[i].Primitive); }
                    else value = ReadValue(depth + 1, false);
                    result.Fields.Add(m.Names[i], value);
                }
                return result;
            }
            /// <summary>
            /// Records 15, 16 and 17 are zero-based single-dimension arrays with one length. Record
            /// 7 adds a shape byte, a dimension count, optional lower bounds and an element kind.
            /// </summary>
            ArrayData ReadArray(byte record, int depth)
            {
                if (depth > MaxDepth) throw Limit("数组嵌套不能超过 64 层。");
                int id = reader.ReadInt32();
                int dimensions = 1;
                int shape = 0;
                if (record == 7)
                {
                    shape = reader.ReadByte();
                    dimensions = reader.ReadInt32();
                    if (shape > 5 || dimensions <= 0) throw Bad("数组形状或维度无效。");
                    if (dimensions > MaxDepth) throw Limit("数组维度不能超过 64。");
                    // Only shapes 2 and 5 may have several dimensions; every other shape must have
                    // exactly one.
                    if (shape != 2 && shape != 5 && dimensions != 1) throw Bad("单维或交错数组的维度无效。");
                }
                int[] lengths = new int[dimensions];
                int[] lowerBounds = new int[dimensions];
                long total = 1; bool zero = false;
                // Each dimension is capped on its own before the product is formed, so the running
                // product stays small.
                for (int i = 0; i < dimensions; i++) { int length = reader.ReadInt32(); if (length < 0) throw Bad("数组长度不能为负数。"); if (length > MaxArrayItems) throw Limit("数组元素不能超过 10000 个。"); lengths[i] = length; if (length == 0) zero = true; }
                // Any zero dimension makes the array empty and skips the product check; for
                // example, lengths [0, 10000, 10000] pass with total 0.
                if (zero) total = 0;
                else foreach (int length in lengths) { total *= length; if (total > MaxArrayItems) throw Limit("数组元素不能超过 10000 个。"); }
                // Shapes 3 and above carry one lower bound per dimension, and the highest index
                // lowerBound + length - 1 must fit in an int.
                if (record == 7 && shape >= 3)
                    for (int i = 0; i < dimensions; i++)
                    { lowerBounds[i] = reader.ReadInt32(); if (lengths[i] > 0 && (long)lowerBounds[i] + lengths[i] - 1 > int.MaxValue) throw Bad("数组下标范围溢出。"); }
                // Record 15 has a primitive element code, record 7 reads its own kind byte, record
                // 17 means string elements (kind 1) and record 16 kind 2.
                TypeInfo itemType = record == 15 ? ReadType(0) : (record == 7 ? ReadType(reader.ReadByte()) : new TypeInfo { Kind = (byte)(record == 17 ? 1 : 2) });
                ArrayData result = new ArrayData { Lengths = lengths, LowerBounds = lowerBounds, ItemType = itemType };
                // Registered before elements are read, as in ReadClass, so elements may refer back
                // to the array.
                AddObject(id, result, false);
                while (result.Items.Count < total)
                {
                    if (itemType.Kind == 0)
                    {
                        // Char elements are read one UTF-8 sequence at a time and stored as int
                        // code units; a four-byte sequence yields two units and must fit in the
                        // slots left.
                        if (itemType.Primitive == 3)
                        {
                            string text = ReadCharacters();
                            if (text.Length > total - result.Items.Count) throw Bad("字符数组长度无效。");
                            Count(text.Length);
                            foreach (char value in text) result.Items.Add((int)value);
                        }
                        else { Count(1); result.Items.Add(ReadPrimitive(itemType.Primitive)); }
                    }
                    else
                    {
                        // Non-primitive elements are full records and may be null runs; a run must
                        // not exceed the remaining slot count.
                        object item = ReadValue(depth + 1, true);
                        NullRun run = item as NullRun;
                        if (run == null) result.Items.Add(item);
                        else
                        {
                            if (run.Count > total - result.Items.Count) throw Bad("连续空值数量超过数组剩余长度。");
                            Count(run.Count);
                            for (int i = 0; i < run.Count; i++) result.Items.Add(null);
                        }
                    }
                }
                return result;
            }
            /// <summary>
            /// Reads exactly one UTF-8 sequence whose length comes from the lead byte; continuation
            /// bytes are checked by the strict decoder when the text is built.
            /// </summary>
            string ReadCharacters()
            {
                long start = reader.BaseStream.Position;
                byte lead = reader.ReadByte();
                // Lead bytes 0x80 to 0xC1 and above 0xF4 give length 0 and are rejected.
                int length = lead < 0x80 ? 1 : (lead >= 0xc2 && lead <= 0xdf ? 2 : (lead >= 0xe0 && lead <= 0xef ? 3 : (lead >= 0xf0 && lead <= 0xf4 ? 4 : 0)));
                if (length == 0) throw Bad("字符包含无效的 UTF-8 编码。");
                for (int i = 1; i < length; i++) reader.ReadByte();
                Strings(length);
                // Strings(length) charges the raw bytes to the cumulative string budget before
                // decoding.
                return Utf8.GetString(bytes, (int)start, length);
            }
            object ReadPrimitive(byte type)
            {
                CheckPrimitive(type);
                switch (type)
                {
                    case 1: { byte b = reader.ReadByte(); if (b > 1) throw Bad("布尔值编码无效。"); return b != 0; }
                    case 2: return reader.ReadByte();
                    // A single char must decode to one UTF-16 unit, so four-byte sequences are
                    // rejected here.
                    case 3: { string text = ReadCharacters(); if (text.Length != 1) throw Bad("单个字符的编码长度无效。"); return text; }
                    case 5:
                    {
                        string text = ReadString();
                        // Decimal values arrive as text. Allowed is an optional leading minus,
                        // digits, and at most one dot with digits on both sides; for example,
                        // "-12.5" passes, while ".5", "1." and "1e3" fail.
                        int start = text.StartsWith("-", StringComparison.Ordinal) ? 1 : 0;
                        bool dot = false;
                        for (int i = start; i < text.Length; i++)
                        {
                            if (text[i] == '.' && !dot && i > start && i < text.Length - 1) dot = true;
                            else if (text[i] < '0' || text[i] > '9') throw Bad("Decimal 数值格式无效。");
                        }
                        decimal d;
                        // An empty or minus-only text is rejected here, and TryParse with
                        // invariant culture catches values outside the decimal range.
                        if (text.Length == start || !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d))
                            throw Bad("Decimal 数值无效或溢出。");
                        return d;
                    }
                    case 6: { double d = reader.ReadDouble(); if (double.IsNaN(d) || double.IsInfinity(d)) throw Bad("JSON 不支持非有限浮点数。"); return d; }
                    case 7: return reader.ReadInt16();
                    case 8: return reader.ReadInt32();
                    // Codes 9 and 12 are both read as signed 64-bit values, and codes 13 and 16 as
                    // unsigned 64-bit values.
                    case 9: case 12: return reader.ReadInt64();
                    case 10: return reader.ReadSByte();
                    case 11: { float f = reader.ReadSingle(); if (float.IsNaN(f) || float.IsInfinity(f)) throw Bad("JSON 不支持非有限浮点数。"); return f; }
                    case 13: return reader.ReadUInt64();
                    case 14: return reader.ReadUInt16();
                    case 15: return reader.ReadUInt32();
                    case 16: return reader.ReadUInt64();
                    default: throw Bad("原始值类型无效。");
                }
            }
            /// <summary>
            /// Follows one Reference to its object; other values pass through unchanged. One step
            /// suffices because the object table holds only strings, classes and arrays.
            /// </summary>
            internal object Resolve(object value)
            {
                Reference reference = value as Reference;
                if (reference != null && !objects.TryGetValue(reference.Id, out value)) throw Bad("对象引用不存在。");
                return value;
            }
            /// <summary>
            /// Checks that a stored value fits its declared kind: kind 1 must be a string, and
            /// kinds 5, 6 and 7 must be vector arrays. Null always fits, and other kinds are not
            /// checked.
            /// </summary>
            void ValidateSlot(TypeInfo type, object value)
            {
                value = Resolve(value);
                if (value == null) return;
                if (type.Kind == 1 && !(value is string))
                    throw Bad("字符串成员或数组元素的记录类型不匹配。");
                if (type.Kind == 5 || type.Kind == 6 || type.Kind == 7)
                {
                    ArrayData array = value as ArrayData;
                    if (array == null || !array.Vector) throw Bad("数组成员或元素的记录类型不匹配。");
                    // Kind 5 rejects primitive elements, kind 6 requires string elements, and kind
                    // 7 requires primitive elements with the same primitive code.
                    if (type.Kind == 5 && array.ItemType.Kind == 0 || (type.Kind == 6 && array.ItemType.Kind != 1) ||
                        (type.Kind == 7 && (array.ItemType.Kind != 0 || array.ItemType.Primitive != type.Primitive)))
                        throw Bad("数组元素的声明类型与实际类型不匹配。");
                }
            }
            /// <summary>
            /// Depth-first check that returns the height of the subtree of nodes below a value (0
            /// for non-nodes). The visiting set catches cycles, and depth plus height is kept
            /// within MaxDepth.
            /// </summary>
            int Validate(object value, int depth)
            {
                DataNode node = Resolve(value) as DataNode;
                if (node == null) return 0;
                if (depth > MaxDepth) throw Limit("对象引用的嵌套不能超过 64 层。");
                if (visiting.Contains(node)) throw Bad("对象图存在循环引用。");
                int height;
                // A memoised node is not walked again, but its stored height is applied at the new
                // depth. For example, height 3 reached at depth 63 gives 63 + 3 - 1 = 65 > 64 and
                // fails.
                if (heights.TryGetValue(node, out height)) { if (depth + height - 1 > MaxDepth) throw Limit("对象引用的嵌套不能超过 64 层。"); return height; }
                visiting.Add(node); height = 1;
                ClassData instance = node as ClassData;
                if (instance != null)
                {
                    for (int i = 0; i < instance.Metadata.Names.Length; i++)
                    {
                        object item = instance.Fields[instance.Metadata.Names[i]];
                        ValidateSlot(instance.Metadata.Types[i], item);
                        height = Math.Max(height, 1 + Validate(item, depth + 1));
                    }
                }
                else
                {
                    ArrayData array = (ArrayData)node;
                    foreach (object item in array.Items) { ValidateSlot(array.ItemType, item); height = Math.Max(height, 1 + Validate(item, depth + 1)); }
                }
                // Height is stored only after every child finished, so a node inside a cycle is
                // never memoised.
                visiting.Remove(node); heights.Add(node, height); return height;
            }
        }
        /// <summary>
        /// Every decoding error uses one fixed message prefix; the overload with an inner exception
        /// keeps the original cause.
        /// </summary>
        static InvalidDataException Bad(string message) { return new InvalidDataException("无法读取 Quicker 动作：" + message); }
        static InvalidDataException Bad(string message, Exception inner) { return new InvalidDataException("无法读取 Quicker 动作：" + message, inner); }
        /// <summary>
        /// Limit errors are ordinary InvalidDataException values with an extra limit prefix, so
        /// callers cannot tell them apart by type.
        /// </summary>
        static InvalidDataException Limit(string message) { return Bad("超过安全限额，" + message); }
        /// <summary>
        /// Trims compiler backing-field names to the property name, for example
        /// "&lt;Title&gt;k__BackingField" becomes "Title"; "&lt;&gt;k__BackingField" trims to empty
        /// and is rejected.
        /// </summary>
        static string PropertyName(string name)
        {
            if (name.StartsWith("<", StringComparison.Ordinal) && name.EndsWith(">k__BackingField", StringComparison.Ordinal)) name = name.Substring(1, name.Length - ">k__BackingField".Length - 1);
            if (name.Length == 0) throw Bad("类成员名称为空。");
            return name;
        }
        /// <summary>
        /// Writes the validated graph as JSON. Referenced objects are written again at each
        /// reference, so its own node counter bounds the expanded size.
        /// </summary>
        sealed class JsonWriter
        {
            readonly Parser parser; int nodes;
            readonly StringBuilder output = new StringBuilder();
            internal JsonWriter(Parser parser) { this.parser = parser; }
            internal string Write(ClassData root) { Value(root, 1); return output.ToString(); }
            /// <summary>
            /// Output length is checked before each append and capped at MaxInput characters.
            /// </summary>
            void Add(string value) { if (value.Length > MaxInput - output.Length) throw Limit("转换后的 JSON 不能超过 4 MiB 字符。"); output.Append(value); }
            void Quoted(string text)
            {
                Add("\""); int start = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i]; string escaped = null;
                    switch (c)
                    {
                        case '"': escaped = "\\\""; break;
                        case '\\': escaped = "\\\\"; break;
                        case '\b': escaped = "\\b"; break;
                        case '\f': escaped = "\\f"; break;
                        case '\n': escaped = "\\n"; break;
                        case '\r': escaped = "\\r"; break;
                        case '\t': escaped = "\\t"; break;
                        default: if (c < 0x20 || char.IsSurrogate(c) || c == (char)0x2028 || c == (char)0x2029) escaped = "\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture); break;
                    }
                    if (escaped != null) { if (i > start) Add(text.Substring(start, i - start)); Add(escaped); start = i + 1; }
                }
                if (start < text.Length) Add(text.Substring(start)); Add("\"");
            }
            static bool Integer(object value)
            {
                return value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong;
            }
            static bool KnownEnum(string name) { return name == "Quicker.Common.ActionType" || name == "Quicker.Common.Entities.ActionUserLimitation"; }
            /// <summary>
            /// Matches List&lt;ActionItem&gt; type names, either bare or assembly-qualified, where
            /// the qualified tail must be a comma plus text without brackets; for example, a tail
            /// of "," alone is rejected.
            /// </summary>
            static bool ActionList(string name)
            {
                if (name == "System.Collections.Generic.List`1[Quicker.Common.ActionItem]") return true;
                const string prefix = "System.Collections.Generic.List`1[[Quicker.Common.ActionItem";
                if (!name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith("]]", StringComparison.Ordinal)) return false;
                string tail = name.Substring(prefix.Length, name.Length - prefix.Length - 2);
                return tail.Length == 0 || (tail.Length > 1 && tail[0] == ',' && tail.IndexOf('[') < 0 && tail.IndexOf(']') < 0);
            }
            /// <summary>
            /// Reads a list's backing array and its element count; items beyond size are ignored by
            /// callers.
            /// </summary>
            ArrayData ListItems(ClassData list, out int size)
            {
                object items, length;
                if (!list.Fields.TryGetValue("_items", out items) || !list.Fields.TryGetValue("_size", out length)) throw Bad("动作列表缺少 _items 或 _size。");
                ArrayData array = parser.Resolve(items) as ArrayData; length = parser.Resolve(length);
                if (array == null || !array.Vector || !(length is int)) throw Bad("动作列表的内部数组或长度格式无效。");
                size = (int)length;
                // size must lie within the backing array, so callers can index the first size
                // items directly.
                if (size < 0 || size > array.Items.Count) throw Bad("动作列表的有效长度超出内部数组范围。");
                return array;
            }
            /// <summary>
            /// Only checks an ActionItem's Children value, writing nothing. The value must be null,
            /// an action list or a vector array, and each item in use must be null or an
            /// ActionItem.
            /// </summary>
            void Children(object value)
            {
                value = parser.Resolve(value);
                if (value == null) return;
                ClassData list = value as ClassData;
                ArrayData source = value as ArrayData;
                int index;
                if (list != null && ActionList(list.Metadata.Name)) source = ListItems(list, out index);
                else if (source == null || !source.Vector) throw Bad("Children 必须是动作列表或动作数组。");
                else index = source.Items.Count;
                for (int i = 0; i < index; i++)
                {
                    object item = parser.Resolve(source.Items[i]);
                    ClassData child = item as ClassData;
                    if (item != null && (child == null || child.Metadata.Name != ActionName)) throw Bad("Children 中含有非 ActionItem 对象。");
                }
            }
            /// <summary>
            /// Writes the first size elements as a JSON array, each one level deeper.
            /// </summary>
            void Items(ArrayData array, int size, int depth)
            {
                Add("[");
                for (int i = 0; i < size; i++) { if (i != 0) Add(","); Value(array.Items[i], depth + 1); }
                Add("]");
            }
            /// <summary>
            /// Writes an int array of lengths or lower bounds as JSON, counting the array itself
            /// plus one node per value.
            /// </summary>
            void Dimensions(int[] values, int depth)
            {
                Count(depth);
                Add("[");
                for (int i = 0; i < values.Length; i++) { if (i != 0) Add(","); Value(values[i], depth + 1); }
                Add("]");
            }
            /// <summary>
            /// Shared by every written value: depth above MaxDepth fails, and the total written
            /// nodes may not exceed MaxNodes.
            /// </summary>
            void Count(int depth) { if (depth > MaxDepth) throw Limit("转换后的 JSON 嵌套不能超过 64 层。"); if (++nodes > MaxNodes) throw Limit("展开后的 JSON 节点不能超过 10000 个。"); }
            /// <summary>
            /// Members are written in metadata order; Children of an ActionItem is checked before
            /// it is written.
            /// </summary>
            void Fields(ClassData instance, int depth)
            {
                Add("{"); bool first = true;
                foreach (string name in instance.Metadata.Names)
                {
                    if (!first) Add(",");
                    first = false; Quoted(name); Add(":");
                    object value = instance.Fields[name];
                    if (instance.Metadata.Name == ActionName && name == "Children") Children(value);
                    Value(value, depth + 1);
                }
                Add("}");
            }
            /// <summary>
            /// Each value costs one node. Its form follows this order: null, string, bool, class
            /// forms, arrays, then numbers.
            /// </summary>
            void Value(object value, int depth)
            {
                Count(depth);
                value = parser.Resolve(value);
                if (value == null) { Add("null"); return; }
                if (value is string) { Quoted((string)value); return; }
                if (value is bool) { Add((bool)value ? "true" : "false"); return; }
                ClassData instance = value as ClassData;
                if (instance != null)
                {
                    object stored;
                    // The two listed enum types with only a value__ field are written as their
                    // bare integer, and ActionType must be an Int32.
                    if (KnownEnum(instance.Metadata.Name) && instance.Fields.Count == 1 && instance.Fields.TryGetValue("value__", out stored))
                    {
                        stored = parser.Resolve(stored);
                        if (!Integer(stored)) throw Bad("枚举 value__ 必须是整数。");
                        if (instance.Metadata.Name == "Quicker.Common.ActionType" && !(stored is int)) throw Bad("ActionType 必须是 Int32 枚举。");
                        Add(Convert.ToString(stored, CultureInfo.InvariantCulture));
                        return;
                    }
                    // Any other class with a value__ field, except ActionItem, is wrapped as an
                    // object with NrbfType and Fields, and the inner object costs its own node.
                    if (instance.Metadata.Name != ActionName && instance.Fields.ContainsKey("value__"))
                    {
                        Add("{\"NrbfType\":"); Value(instance.Metadata.Name, depth + 1); Add(",\"Fields\":"); Count(depth + 1); Fields(instance, depth + 1); Add("}");
                        return;
                    }
                    // Action lists are flattened to a JSON array of their used items, hiding the
                    // list's internal fields.
                    if (ActionList(instance.Metadata.Name))
                    {
                        int size; ArrayData array = ListItems(instance, out size);
                        Items(array, size, depth); return;
                    }
                    Fields(instance, depth); return;
                }
                ArrayData array2 = value as ArrayData;
                if (array2 != null)
                {
                    // Only vector arrays become plain JSON arrays. Other arrays become an object
                    // with Lengths, LowerBounds and Items, with the items flattened in stored
                    // order.
                    if (array2.Vector) { Items(array2, array2.Items.Count, depth); return; }
                    Add("{\"Lengths\":"); Dimensions(array2.Lengths, depth + 1); Add(",\"LowerBounds\":"); Dimensions(array2.LowerBounds, depth + 1);
                    Add(",\"Items\":"); Count(depth + 1); Items(array2, array2.Items.Count, depth + 1); Add("}");
                    return;
                }
                // "R" keeps round-trip precision; non-finite values were already rejected during
                // parsing.
                if (value is double) { Add(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
                if (value is float) { Add(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
                if (Integer(value) || value is decimal) { Add(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
                // Reached only for values outside the cases above.
                throw Bad("对象图含有不支持的数据值。");
            }
        }
        /// <summary>
        /// Public entry point. It checks emptiness and size, skips the prefix when present,
        /// decodes, and maps stream errors to InvalidDataException.
        /// </summary>
        public static string DecodeJson(byte[] payload)
        {
            if (payload == null || payload.Length == 0) throw Bad("剪贴板动作数据为空。");
            if (payload.Length > MaxInput) throw Limit("输入数据不能超过 4 MiB。");
            int offset = 0;
            // A payload shorter than the prefix or not matching it is parsed from offset 0.
            if (payload.Length >= WpfPrefix.Length)
            {
                bool match = true;
                for (int i = 0; i < WpfPrefix.Length; i++) if (payload[i] != WpfPrefix[i]) { match = false; break; }
                if (match) offset = WpfPrefix.Length;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(payload, false))
                {
                    // The Parser gets the whole payload array, so positions stay absolute and the
                    // prefix bytes are simply never read.
                    stream.Position = offset;
                    using (BinaryReader reader = new BinaryReader(stream, Utf8))
                        return new Parser(payload, reader).Decode();
                }
            }
            catch (EndOfStreamException ex) { throw Bad("剪贴板动作数据被截断或缺少结束记录。", ex); }
            catch (DecoderFallbackException decodeFailure) { throw Bad("剪贴板动作包含无效的 UTF-8 字符。", decodeFailure); }
            catch (OverflowException oversized) { throw Bad("剪贴板动作中的数值或长度溢出。", oversized); }
        }
    }
}
