using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RenneVio
{
    internal sealed class BetterMapMapData
    {
        internal bool HasMetadata { get; private set; }

        private const int Magic = 0x444E4D50;
        private const int MetadataVersion = 2;
        internal sealed class Row
        {
            internal Vector3 Position;
            internal int Type;
            internal int TypeOffset;
            internal long Owner;
            internal bool Checked;
            internal string Name = "";
            internal string Author = "";
            internal Identity Identity = new Identity(-1, false);
            internal bool Matches(Minimap.PinData pin, string author, int slots) {
                // A stored type outside the valid slot range is accepted against Icon3, the type
                // it is shown as in game, so such pins still match their row.
                return pin.m_pos == Position
                    && ((int)pin.m_type == Type
                        || ((Type < 0 || Type >= slots)
                            && pin.m_type == Minimap.PinType.Icon3))
                    && pin.m_ownerID == Owner
                    && pin.m_checked == Checked
                    && pin.m_name == Name
                    && author == Author; }
        }
        internal sealed class Identity
        {
            internal int Category;
            internal bool Automatic, Legacy;
            internal Identity(int category, bool automatic)
                : this(category, automatic, false) {}
            internal Identity(int category, bool automatic, bool legacy)
            { Category = category; Automatic = automatic; Legacy = legacy; }
        }
        private readonly byte[] input, body;
        private readonly int version, nativeLength, tailStart;
        private readonly bool shared;
        internal readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// With ignoreMetadata the appended block is treated as native bytes and HasMetadata stays
        /// false.
        /// </summary>
        internal BetterMapMapData(byte[] input, bool shared, bool ignoreMetadata = false)
        {
            this.input = input; this.shared = shared; nativeLength = input.Length;
            var identities = ignoreMetadata ? null : ReadMetadata(input, out nativeLength);
            HasMetadata = identities != null;
            var p = new ZPackage(input);
            version = p.ReadInt();
            if (version < 1 || version > (shared ? 3 : 8))
                throw new NotSupportedException(
                    "Unsupported native map version " + version.ToString());
            // Shared data is parsed in place; version 7 and later hold a compressed inner package,
            // and older versions hold a length-prefixed byte array.
            var inner = shared ? p : version >= 7 ? p.ReadCompressedPackage()
                : new ZPackage(p.ReadByteArray(nativeLength - 4));
            body = shared ? input : inner.GetArray();
            // For version 7 and later, bytes after the compressed block are kept and copied back
            // unchanged on rewrite.
            tailStart = p.GetPos();
            int end = shared ? nativeLength : inner.Size();
            int res = inner.ReadInt();
            // Checked arithmetic turns an oversized resolution into an OverflowException instead
            // of a wrapped length that could pass the bounds test.
            int texels = shared ? res : checked(res * res);
            int channels = shared ? 1 : version >= 5 ? 2 : 1;
            int expect = checked(inner.GetPos() + texels * channels);
            if (texels < 0 || expect > end)
                throw new InvalidDataException("Map exploration length exceeds its body.");
            inner.SetPos(expect);
            if (version >= 2) {
                int count = inner.ReadInt();
                // 17 bytes is the smallest possible pin record (Vector3 12 + type 4 + bool 1),
                // which caps count before any allocation; for example, 170 remaining bytes allow
                // at most 10 pins.
                if (count < 0 || count > (end - inner.GetPos()) / 17)
                    throw new InvalidDataException("Invalid native pin count.");
                for (int i = 0; i < count; i++) {
                    var row = new Row();
                    if (shared) row.Owner = inner.ReadLong();
                    row.Name = inner.ReadString();
                    row.Position = inner.ReadVector3();
                    // The offset of the type field is recorded so Translate can overwrite those 4
                    // bytes in place without reserializing the pin.
                    row.TypeOffset = inner.GetPos();
                    row.Type = inner.ReadInt();
                    if (shared || version >= 3) row.Checked = inner.ReadBool();
                    if (!shared && version >= 6) row.Owner = inner.ReadLong();
                    if (shared ? version >= 3 : version >= 8) row.Author = inner.ReadString();
                    Rows.Add(row);
                }
            }
            if (identities != null) {
                // Metadata is matched to pins by index, so a count mismatch means the pairing
                // cannot be trusted.
                if (identities.Length != Rows.Count)
                    throw new InvalidDataException("BetterMap metadata pin count disagrees with the native body.");
                for (int i = 0; i < Rows.Count; i++) Rows[i].Identity = identities[i];
            }
        }
        internal byte[] Translate(Func<int, Minimap.PinType?> typeFor)
        {
            // The copy is made only on the first change, so input is returned as the same array
            // when no type differs.
            byte[] translated = null;
            foreach (var row in Rows) {
                if (row.Identity.Category < 0) continue;
                var type = typeFor(row.Identity.Category);
                int code;
                if (type == null || (code = (int)type.Value) == row.Type) continue;
                // Shared data is cut off at nativeLength so the old metadata trailer is not
                // copied; NativeWithMetadata appends a fresh one.
                if (translated == null) translated = Slice(body, 0, shared ? nativeLength : body.Length);
                // BitConverter uses machine byte order, assumed to match the little-endian int
                // written by ZPackage.
                Array.Copy(BitConverter.GetBytes(code), 0, translated, row.TypeOffset, 4);
                row.Type = code;
            }
            return translated == null ? input : NativeWithMetadata(translated);
        }
        private byte[] NativeWithMetadata(byte[] payload)
        {
            byte[] native;
            if (shared) native = payload;
            else {
                var header = new ZPackage(); header.Write(version);
                if (version >= 7) {
                    header.WriteCompressed(new ZPackage(payload));
                    native = Join(header.GetArray(),
                        Slice(input, tailStart, nativeLength - tailStart));
                } else native = Join(header.GetArray(), payload);
            }
            // A trailer is written only when one was read, so data without metadata keeps its
            // original form.
            return !HasMetadata ? native : Append(native, Rows.Select(r => r.Identity).ToArray());
        }
        internal static byte[] Append(byte[] native, Identity[] identities)
        {
            var data = new ZPackage();
            data.Write(MetadataVersion);
            data.Write(identities.Length);
            foreach (var id in identities) {
                // Rules: -1 means no category; automatic pins need a category; legacy pins must
                // have neither a category nor the automatic flag.
                if ((id.Category != -1 && !BetterMapAccess.SerializableCategory(id.Category))
                    || (id.Automatic && id.Category < 0)
                    || (id.Legacy && (id.Category >= 0 || id.Automatic)))
                    throw new InvalidDataException("Invalid category metadata.");
                data.Write(id.Category); data.Write(id.Automatic); data.Write(id.Legacy);
            }
            var blob = data.GetArray();
            // The trailer is the blob length followed by the magic, both at the very end, so a
            // reader can find the block from the end of the file.
            var trailer = new ZPackage(); trailer.Write(blob.Length); trailer.Write(Magic);
            return Join(native, blob, trailer.GetArray());
        }
        private static Identity[] ReadMetadata(byte[] input, out int nativeLength)
        {
            nativeLength = input.Length;
            if (input.Length < 8
                || BitConverter.ToInt32(input, input.Length - 4) != Magic) return null;
            int length = BitConverter.ToInt32(input, input.Length - 8);
            // The blob holds at least version and count (8 bytes), and the 8-byte trailer plus at
            // least a 4-byte native version must lie before it.
            if (length < 8 || length > input.Length - 12)
                throw new InvalidDataException("Invalid BetterMap metadata length.");
            var p = new ZPackage(Slice(input, input.Length - 8 - length, length));
            int version = p.ReadInt();
            if (version != 1 && version != MetadataVersion)
                throw new NotSupportedException("Unsupported BetterMap pin metadata version.");
            int count = p.ReadInt();
            // Each entry is 5 bytes in version 1 (int + bool) and 6 in version 2 (plus the legacy
            // bool); for example, 3 entries in version 2 give 8 + 18 = 26.
            if (count < 0 || 8L + (version == 1 ? 5L : 6L) * count != length)
                throw new InvalidDataException("Invalid BetterMap metadata count.");
            var values = new Identity[count];
            for (int i = 0; i < count; i++) {
                int category = p.ReadInt();
                // Version 1 entries have no legacy flag, which defaults to false.
                bool automatic = p.ReadBool(), legacy = version >= 2 && p.ReadBool();
                if ((category != -1 && !BetterMapAccess.SerializableCategory(category))
                    || (automatic && category < 0) || (legacy && (category >= 0 || automatic)))
                    throw new InvalidDataException("Invalid BetterMap category metadata.");
                values[i] = new Identity(category, automatic, legacy);
            }
            nativeLength = input.Length - 8 - length;
            return values;
        }
        private static byte[] Slice(byte[] source, int start, int length) {
            var result = new byte[length]; Buffer.BlockCopy(source, start, result, 0, length);
            return result; }
        private static byte[] Join(params byte[][] parts) {
            var result = new byte[parts.Sum(p => p.Length)]; int at = 0;
            foreach (var part in parts) { Array.Copy(part, 0, result, at, part.Length);
                at += part.Length; } return result; }
    }
}
