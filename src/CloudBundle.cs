/*
 * Parses and checks a JSON configuration bundle of up to five named files, then rebuilds it as
 * canonical JSON and hashes it. Parse reads the root object, requires schemaVersion 1 and an
 * actions.json entry, and sends actions.json to ValidateActions and every other file to
 * ValidateOptional. Encode and Canonical write object keys in ordinal order, so bundles with equal
 * content give the same Text and the same SHA-256 Hash. Every broken rule throws the shared
 * InvalidDataException from Invalid, and any other exception inside Parse's try block is wrapped
 * in one. IsPristine compares a bundle's actions with the defaults, ignoring action Ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Fingertip
{
    /// <summary>
    /// Parse fills Files, Text and Hash together, and their private setters keep them read-only
    /// outside this class.
    /// </summary>
    internal sealed class CloudBundle
    {
        /// <summary>
        /// The 16 MiB cap applies to the incoming text (both UTF-16 length and UTF-8 bytes), to the
        /// normalized bundle, and to the summed local file sizes in CloudFiles.ReadSnapshot.
        /// </summary>
        internal const int MaxBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Order matters: CloudFiles.Capture skips the first entry because it expects it to be
        /// actions.json, and CloudFiles.Apply writes files in this order and rolls them back in
        /// reverse.
        /// </summary>
        internal static readonly string[] Names =
            { "actions.json", "radial.json", "hotkeys.json", "gesture.json", "floating.json" };
        /// <summary>
        /// No BOM is emitted, and throwOnInvalid is true, so invalid UTF-8 bytes or lone surrogates
        /// throw instead of being silently replaced.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Maps a file name to its validated object tree; for actions.json, ValidateActions may
        /// have added an Unsupported note to some actions.
        /// </summary>
        public Dictionary<string, object> Files { get; private set; }
        /// <summary>
        /// Text is the canonical encoding that Hash is computed from.
        /// </summary>
        public string Text { get; private set; }
        /// <summary>
        /// Uppercase hex SHA-256 of Text's UTF-8 bytes, with BitConverter's dashes removed.
        /// </summary>
        public string Hash { get; private set; }
        /// <summary>
        /// A new serializer on each call; the length limit leaves 64 KiB of slack above MaxBytes,
        /// and the recursion limit matches Canonical's depth limit of 64.
        /// </summary>
        internal static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 + 64 * 1024, RecursionLimit = 64 }; }
        /// <summary>
        /// All format failures share this exception type, so Parse's first catch rethrows them
        /// unchanged instead of wrapping them.
        /// </summary>
        internal static InvalidDataException Invalid() { return new InvalidDataException("配置包格式无效或包含不支持的配置；本地内容已保留。"); }

        /// <summary>
        /// DeserializeObject turns JSON objects into string-keyed dictionaries, so anything else
        /// here (array, scalar, null) is rejected.
        /// </summary>
        internal static IDictionary<string, object> ObjectValue(object value)
        {
            var dictionary = value as IDictionary<string, object>;
            if (dictionary == null) throw Invalid();
            return dictionary;
        }
        /// <summary>
        /// The key must exist; a null value is still accepted and returned.
        /// </summary>
        internal static object Required(IDictionary<string, object> d, string name)
        {
            object value; if (!d.TryGetValue(name, out value)) throw Invalid(); return value;
        }
        /// <summary>
        /// A missing or null value returns null when optional and throws when required; a present
        /// value must be a string, and a required one must not be blank, so "  " fails only in the
        /// required case.
        /// </summary>
        static string TextValue(IDictionary<string, object> d, string name, bool required)
        {
            object value; if (!d.TryGetValue(name, out value) || value == null)
            {
                if (required) throw Invalid(); return null;
            }
            string text = value as string;
            if (text == null || required && string.IsNullOrWhiteSpace(text)) throw Invalid();
            return text;
        }
        /// <summary>
        /// JSON arrays deserialize to object[], so a null or any other type fails.
        /// </summary>
        static object[] ArrayValue(IDictionary<string, object> d, string name)
        {
            var value = Required(d, name) as object[];
            if (value == null) throw Invalid(); return value;
        }
        /// <summary>
        /// Only an int equal to 1 passes; a string "1" or any other number fails.
        /// </summary>
        static void Version(IDictionary<string, object> d)
        {
            object value = Required(d, "Version"); if (!(value is int) || (int)value != 1) throw Invalid();
        }
        /// <summary>
        /// Acts as a whitelist: any key outside the list fails, compared ordinally, so "version"
        /// does not match "Version". Keys that are missing are not checked here.
        /// </summary>
        static void Keys(IDictionary<string, object> d, params string[] keys)
        {
            if (d.Keys.Any(k => !keys.Contains(k, StringComparer.Ordinal))) throw Invalid();
        }
        /// <summary>
        /// Checks the type only when the key is present; a present null fails because
        /// IsInstanceOfType(null) is false.
        /// </summary>
        static void OptionalType(IDictionary<string, object> d, string key, Type type)
        {
            object value; if (d.TryGetValue(key, out value) && !type.IsInstanceOfType(value)) throw Invalid();
        }
        /// <summary>
        /// At most max entries, each null or a non-blank string of up to 256 characters; duplicates
        /// are not rejected.
        /// </summary>
        static void IDs(object[] rows, int max)
        {
            if (rows.Length > max || rows.Any(v => v != null && (!(v is string) || string.IsNullOrWhiteSpace((string)v) || ((string)v).Length > 256))) throw Invalid();
        }
        /// <summary>
        /// Runs a structural pass over the raw dictionary first, then re-encodes it and runs the
        /// typed checks in Store and Executor on a Settings copy.
        /// </summary>
        static void ValidateActions(IDictionary<string, object> d)
        {
            Keys(d,
                "Version", "MiddleMouse", "Scenes", "TriggerVersion", "MouseTrigger", "CtrlTap", "BlockedProcesses", "Actions");
            Version(d);
            var scenes = ArrayValue(d, "Scenes"); var actions = ArrayValue(d, "Actions");
            foreach (object item in scenes)
            {
                var scene = ObjectValue(item);
                Keys(scene, "Name", "Processes");
                TextValue(scene, "Name", true); TextValue(scene, "Processes", false);
            }
            OptionalType(d, "MiddleMouse", typeof(bool));
            OptionalType(d, "CtrlTap", typeof(bool));
            OptionalType(d, "TriggerVersion", typeof(int));
            TextValue(d, "MouseTrigger", false); TextValue(d, "BlockedProcesses", false);
            foreach (object item in actions)
            {
                var action = ObjectValue(item);
                Keys(action, "Id", "Title", "Description", "Scene", "Glyph", "Color", "Steps", "Unsupported", "OriginalJson", "Runs");
                TextValue(action, "Id", true); TextValue(action, "Title", true); TextValue(action, "Scene", true);
                foreach (string key in new[] { "Description", "Glyph", "Color", "Unsupported", "OriginalJson" })
                    TextValue(action, key, false);
                OptionalType(action, "Runs", typeof(int));
                bool unsupported = false;
                foreach (object step in ArrayValue(action, "Steps"))
                {
                    var value = ObjectValue(step);
                    Keys(value, "Kind", "Value", "Args");
                    string kind = TextValue(value, "Kind", true);
                    // An unknown step kind does not reject the bundle; it only flags the action so
                    // it is kept but disabled.
                    if (!Executor.Kinds.Contains(kind)) unsupported = true;
                    TextValue(value, "Value", false); TextValue(value, "Args", false);
                }
                // The note is written into the dictionary itself, so it ends up in Files, Text and
                // Hash; an existing non-empty Unsupported value is left as it is.
                if (unsupported && String.IsNullOrEmpty(TextValue(action, "Unsupported", false)))
                    action["Unsupported"] = "含本版本不支持的步骤，已保留并禁用。";
            }

            // The limit is checked after the notes are added, and it covers both UTF-16 length and
            // UTF-8 bytes at 4 MiB.
            string normalized = Encode(d);
            if (Utf8.GetByteCount(normalized) > 4 * 1024 * 1024 || normalized.Length > 4 * 1024 * 1024)
                throw Invalid();
            // The typed Settings copy is used only for these checks and is then discarded; the
            // dictionary d is what gets kept.
            var settings = Store.Json().Deserialize<Settings>(normalized);
            Store.UpgradeTriggers(settings);
            Store.Validate(settings);
            // Actions that carry Unsupported text skip Executor.Validate, so a preserved but
            // disabled action cannot fail the whole bundle.
            foreach (ActionSpec action in settings.Actions)
                if (String.IsNullOrEmpty(action.Unsupported)) Executor.Validate(action);
        }
        /// <summary>
        /// Chooses the rules by file name, and an unknown name throws; every file must first carry
        /// Version 1.
        /// </summary>
        static void ValidateOptional(string name, IDictionary<string, object> d)
        {
            Version(d);
            if (name == "radial.json")
            { Keys(d, "Version", "Slots"); IDs(ArrayValue(d, "Slots"), 8); }
            else if (name == "floating.json")
            {
                Keys(d, "Version", "ActionIds", "HasPosition", "Left", "Top");
                IDs(ArrayValue(d, "ActionIds"), 8);
                OptionalType(d, "HasPosition", typeof(bool));
                foreach (string key in new[] { "Left", "Top" })
                {
                    object value;
                    if (!d.TryGetValue(key, out value)) continue;
                    // The type is checked before conversion, so a string such as "12" is rejected
                    // instead of being parsed.
                    if (!(value is int) && !(value is long) && !(value is decimal) && !(value is double) && !(value is float)) throw Invalid();
                    double number = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                    if (Double.IsNaN(number) || Double.IsInfinity(number)) throw Invalid();
                }
                object hasPosition;
                // HasPosition true requires both Left and Top; false or missing requires neither.
                if (d.TryGetValue("HasPosition", out hasPosition) && hasPosition is bool && (bool)hasPosition
                    && (!d.ContainsKey("Left") || !d.ContainsKey("Top"))) throw Invalid();
            }
            else if (name == "gesture.json")
            {
                Keys(d, "Version", "Enabled", "Threshold", "Bindings");
                if (!(Required(d, "Enabled") is bool)) throw Invalid();
                // Threshold must be an int from 20 to 160 inclusive: 20 and 160 pass, 19 and 161
                // fail.
                var threshold = Required(d, "Threshold"); if (!(threshold is int) || (int)threshold < 20 || (int)threshold > 160) throw Invalid();
                var bindings = ObjectValue(Required(d, "Bindings"));
                // There can be no more bindings than GestureRules.Sequences has entries; each key
                // must pass GestureRules.ValidSequence, and each value must be null or a string.
                if (bindings.Count > GestureRules.Sequences.Length) throw Invalid();
                foreach (KeyValuePair<string, object> binding in bindings)
                    if (!GestureRules.ValidSequence(binding.Key) || (binding.Value != null && !(binding.Value is string))) throw Invalid();
            }
            else if (name == "hotkeys.json")
            {
                Keys(d, "Version", "Bindings");
                // Up to 5000 rows, and each ActionId may appear only once (ordinal comparison);
                // whatever the ActionHotkeyRules calls throw is wrapped by Parse.
                var rows = ArrayValue(d, "Bindings"); if (rows.Length > 5000) throw Invalid();
                var actions = new HashSet<string>(StringComparer.Ordinal);
                foreach (object row in rows)
                {
                    var item = ObjectValue(row); Keys(item, "ActionId", "Shortcut", "AllowedProcesses", "BlockedProcesses");
                    if (!actions.Add(TextValue(item, "ActionId", true))) throw Invalid();
                    ActionHotkeyRules.Parse(TextValue(item, "Shortcut", true));
                    ActionHotkeyRules.ValidateScope(TextValue(item, "AllowedProcesses", false));
                    ActionHotkeyRules.ValidateScope(TextValue(item, "BlockedProcesses", false));
                }
            }
            else throw Invalid();
            // Caps the canonical text at 4 MiB for hotkeys.json and at 64 KiB for the other
            // optional files.
            if (Utf8.GetByteCount(Encode(d)) > (name == "hotkeys.json" ? 4 * 1024 * 1024 : 64 * 1024)) throw Invalid();
        }
        public static CloudBundle Parse(string text)
        {
            // Runs before the try block, so these failures throw Invalid directly.
            if (text == null || text.Length > MaxBytes || Utf8.GetByteCount(text) > MaxBytes) throw Invalid();
            try
            {
                // A leading BOM is stripped before parsing.
                var root = ObjectValue(Json().DeserializeObject(text.TrimStart('\uFEFF')));
                Keys(root, "schemaVersion", "files");
                object schema = Required(root, "schemaVersion");
                if (!(schema is int) || (int)schema != 1) throw Invalid();
                var files = ObjectValue(Required(root, "files"));
                // actions.json is required; the other files are optional but must appear in Names.
                if (!files.ContainsKey("actions.json") || files.Keys.Any(k => !Names.Contains(k, StringComparer.Ordinal)))
                    throw Invalid();
                var copy = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> pair in files)
                {
                    var value = ObjectValue(pair.Value);
                    if (pair.Key == "actions.json") ValidateActions(value);
                    else ValidateOptional(pair.Key, value);
                    copy.Add(pair.Key, value);
                }
                // Re-encoding drops the input's whitespace and key order, so two inputs that
                // differ only in layout or key order get the same Text and Hash.
                string normalized = Encode(new Dictionary<string, object> { { "schemaVersion", 1 }, { "files", copy } });
                if (Utf8.GetByteCount(normalized) > MaxBytes) throw Invalid();
                string hash;
                using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(normalized))).Replace("-", "");
                return new CloudBundle { Files = copy, Text = normalized, Hash = hash };
            }
            catch (InvalidDataException) { throw; }
            catch (Exception exception) { throw new InvalidDataException("配置包校验失败；本地内容已保留。", exception); }
        }
        /// <summary>
        /// Returns canonical JSON: object keys sorted ordinally, no whitespace, array order kept.
        /// </summary>
        internal static string Encode(object value)
        {
            var builder = new StringBuilder(); Canonical(builder, value, 0); return builder.ToString();
        }
        /// <summary>
        /// Example: {"b":1,"a":[true]} becomes {"a":[true],"b":1}. Nesting deeper than 64 levels
        /// throws.
        /// </summary>
        static void Canonical(StringBuilder b, object value, int depth)
        {
            if (depth > 64) throw Invalid();
            var dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
            {
                b.Append('{'); bool first = true;
                foreach (string key in dictionary.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    if (!first) b.Append(','); first = false;
                    b.Append(Json().Serialize(key)); b.Append(':'); Canonical(b, dictionary[key], depth + 1);
                }
                b.Append('}'); return;
            }
            var enumerable = value as IEnumerable;
            // A string is IEnumerable of chars, so it is excluded here and serialized as a scalar.
            if (enumerable != null && !(value is string))
            {
                b.Append('['); bool first = true;
                foreach (object item in enumerable)
                {
                    if (!first) b.Append(','); first = false; Canonical(b, item, depth + 1);
                }
                b.Append(']'); return;
            }
            b.Append(Json().Serialize(value));
        }
        /// <summary>
        /// True only when the bundle holds just actions.json and it matches Store.Defaults() once
        /// Ids are masked.
        /// </summary>
        public static bool IsPristine(CloudBundle bundle)
        {
            if (bundle.Files.Count != 1) return false;
            // Encoding and parsing again creates a fresh object tree, so overwriting Ids below
            // does not change bundle.Files.
            var value = ObjectValue(Json().DeserializeObject(Encode(bundle.Files["actions.json"])));
            // The defaults go through the same serialize-then-parse path, so both sides have the
            // same dictionary and array shapes.
            var defaults = ObjectValue(Json().DeserializeObject(Store.Json().Serialize(Store.Defaults())));
            // Compare semantics, not action IDs.
            foreach (object item in ArrayValue(value, "Actions")) ObjectValue(item)["Id"] = "default-id";
            foreach (object item in ArrayValue(defaults, "Actions")) ObjectValue(item)["Id"] = "default-id";
            // Both sides are canonical, so key order does not matter, but array order and every
            // other value do.
            return Encode(value) == Encode(defaults);
        }
    }
}
