/*
 * Provides a JSON serializer built on System.Text.Json and an AES-GCM data protector whose key is
 * kept in a file. JavaScriptSerializer sends every call through one shared options object. In that
 * object, PlainObjectConverter reads values declared as object into strings, booleans, numbers,
 * lists and string-keyed dictionaries, and writes values back by their runtime type. Both
 * directions check the text length against MaxJsonLength, and parse errors surface as
 * ArgumentException. ProtectedData loads its key before each encrypt or decrypt, creating the key
 * file on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace ObsaVia
{
    public sealed class JavaScriptSerializer
    {
        /// <summary>
        /// Built once and shared by every instance, so MaxJsonLength can differ per instance while
        /// these settings cannot.
        /// </summary>
        private static readonly JsonSerializerOptions Options = CreateOptions();
        private static JsonSerializerOptions CreateOptions()
        {
            // IncludeFields lets public fields, as in MediaJob, round-trip. Strict number handling
            // rejects numbers written as quoted strings. The relaxed encoder leaves characters
            // such as < and non-ASCII text unescaped.
            return new JsonSerializerOptions
            {
                IncludeFields = true, PropertyNameCaseInsensitive = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                NumberHandling = JsonNumberHandling.Strict,
                Converters = { new PlainObjectConverter() }
            };
        }
        /// <summary>
        /// Counted in UTF-16 chars of the JSON text, not in bytes; 2097152 is 2 × 1024 × 1024.
        /// </summary>
        public int MaxJsonLength { get; set; } = 2097152;
        public string Serialize(object value)
        {
            // A null value is serialized as object, which yields the text null. Otherwise the
            // runtime type is used, so members of derived types are written too.
            string text = JsonSerializer.Serialize(value, value == null ? typeof(object) : value.GetType(), Options);
            if (text.Length > MaxJsonLength) throw new InvalidOperationException("JSON_TOO_LARGE");
            return text;
        }
        public T Deserialize<T>(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            // Checked before parsing, so oversized input costs no parse work.
            if (text.Length > MaxJsonLength) throw new InvalidOperationException("JSON_TOO_LARGE");
            // Only JsonException is wrapped; other exception types pass through unchanged.
            try { return JsonSerializer.Deserialize<T>(text, Options); }
            catch (JsonException ex) { throw new ArgumentException("JSON_INVALID", ex); }
        }
        public object DeserializeObject(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            if (text.Length > MaxJsonLength) throw new InvalidOperationException("JSON_TOO_LARGE");
            try
            {
                // The document is disposed on return, which is why Convert copies everything into
                // plain objects. Passing true makes arrays come back as object[] instead of
                // ArrayList.
                using (var document = JsonDocument.Parse(text))
                    return PlainObjectConverter.Convert(document.RootElement, true);
            }
            catch (JsonException ex) { throw new ArgumentException("JSON_INVALID", ex); }
        }
    }
    /// <summary>
    /// Registered for the type object, so it handles members and elements declared as object.
    /// </summary>
    internal sealed class PlainObjectConverter : JsonConverter<object>
    {
        public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Arrays read this way stay ArrayList, unlike the arrays from DeserializeObject.
            using (var document = JsonDocument.ParseValue(ref reader)) return Convert(document.RootElement, false);
        }
        internal static object Convert(JsonElement element, bool arraysAsObjects)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String: return element.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Null: case JsonValueKind.Undefined: return null;
                // Picks the first type that fits. For example, 42 gives int, 3000000000 gives long
                // because it exceeds Int32.MaxValue, 1.5 gives decimal, and 1e30, beyond decimal's
                // range, falls through to double.
                case JsonValueKind.Number:
                    int i; long l; decimal d;
                    if (element.TryGetInt32(out i)) return i;
                    if (element.TryGetInt64(out l)) return l;
                    if (element.TryGetDecimal(out d)) return d;
                    return element.GetDouble();
                case JsonValueKind.Array:
                    var list = new ArrayList();
                    foreach (var item in element.EnumerateArray()) list.Add(Convert(item, arraysAsObjects));
                    return arraysAsObjects ? (object)list.ToArray() : list;
                // Anything not matched above is a JSON object. A repeated property name keeps its
                // last value because the indexer overwrites.
                default:
                    var dictionary = new Dictionary<string, object>();
                    foreach (var property in element.EnumerateObject()) dictionary[property.Name] = Convert(property.Value, arraysAsObjects);
                    return dictionary;
            }
        }
        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            if (value == null) { writer.WriteNullValue(); return; }
            // A bare new object() would otherwise be dispatched back to this converter, so it is
            // written as {} here.
            if (value.GetType() == typeof(object)) { writer.WriteStartObject(); writer.WriteEndObject(); return; }
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
    public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }
    /// <summary>
    /// AES-GCM under a random 256-bit key kept in a file that only its owner reads: the machine's key
    /// in the base root's private folder, or the user's own. The entropy is authenticated with the
    /// data. The result is the nonce (12 bytes), the tag (16) and the cipher text.
    /// </summary>
    public static class ProtectedData
    {
        public static byte[] Protect(byte[] data, byte[] entropy, DataProtectionScope scope)
        {
            // Layout: bytes 0-11 hold the nonce, 12-27 the tag, and 28 onward the cipher text,
            // which is as long as data.
            var result = new byte[28 + data.Length];
            // A fresh random nonce on each call keeps nonces under one key from repeating in
            // practice.
            RandomNumberGenerator.Fill(result.AsSpan(0, 12));
            // Unprotect must pass the same scope and identical entropy, or its tag check fails.
            using (var aes = new AesGcm(Key(scope), 16)) aes.Encrypt(result.AsSpan(0, 12), data, result.AsSpan(28), result.AsSpan(12, 16), entropy);
            return result;
        }
        public static byte[] Unprotect(byte[] data, byte[] entropy, DataProtectionScope scope)
        {
            // Input shorter than 28 bytes gives a negative length, and the allocation throws.
            var result = new byte[data.Length - 28];
            // A wrong key, wrong entropy or any altered byte makes Decrypt throw a
            // CryptographicException instead of returning data.
            using (var aes = new AesGcm(Key(scope), 16)) aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), result, entropy);
            return result;
        }
        private static byte[] Key(DataProtectionScope scope)
        {
            var path = scope == DataProtectionScope.LocalMachine ? Path.Combine(Collector.BaseRoot, "private", "machine.key") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObsaVia", "user.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew fails, rather than overwriting, if another process created the file
                // after the Exists check. UnixCreateMode gives the new file mode 0600 on Unix.
                using (var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            // The whole file is the key. AesGcm takes 16, 24 or 32 byte keys, so a file of any
            // other length makes its constructor throw.
            return File.ReadAllBytes(path);
        }
    }
}
