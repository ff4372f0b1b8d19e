/*
 * Swaps the old and new player GUIDs in a copy of a Level.sav payload and counts the swaps made in
 * each direction. Patch builds a Walker, which moves one cursor, _position, forward through the
 * header and then the nested property lists. Each list reads a tag and hands the value to a
 * callback, which reads only as much as it needs. The list then jumps to the end of the value. A
 * read past the end, or an overflowing count, is reported as InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace PalworldSaveConverter.Core;

public sealed record GvasPatchResult(byte[] Payload, int OldToNew, int NewToOld);

/// <summary>
/// Walks a Level.sav payload only as far as the player references need: the host player in
/// CharacterSaveParameterMap, and the player handles and guild links of each guild in
/// GroupSaveDataMap. Every other property is skipped by its size.
/// </summary>
public static class GvasGuidPatcher
{
    public static GvasPatchResult Patch(byte[] payload, string oldPlayerId, string newPlayerId)
    {
        // ToArray gives the walker its own copy, so the caller's array stays unchanged even when
        // parsing fails partway.
        var walker = new Walker(payload.ToArray(), GuidCodec.ToUnrealGuidBytes(oldPlayerId), GuidCodec.ToUnrealGuidBytes(newPlayerId));
        try
        {
            walker.ReadHeader();
            walker.ReadPropertyList(walker.ReadRoot);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            // Take slicing past the end, or with a negative length from a corrupt count, raises
            // ArgumentOutOfRangeException, and the checked arithmetic raises OverflowException; a
            // payload cut in half lands here.
            throw new InvalidDataException("Level.sav payload ended inside a value.", ex);
        }

        return new GvasPatchResult(walker.Data, walker.OldToNew, walker.NewToOld);
    }

    private sealed class Walker(byte[] data, byte[] oldGuid, byte[] newGuid)
    {
        private int _position;

        public byte[] Data { get; } = data;
        public int OldToNew { get; private set; }
        public int NewToOld { get; private set; }

        public void ReadHeader()
        {
            if (!Take(4).SequenceEqual("GVAS"u8)) throw new InvalidDataException("Level.sav payload does not start with GVAS.");
            var saveGameVersion = ReadInt32();
            // PackageFileVersionUE4, then PackageFileVersionUE5 from save game version 3 on.
            Take(saveGameVersion >= 3 ? 8 : 4);
            // Engine major, minor and patch, then the changelist.
            Take(10);
            ReadString();
            ReadInt32();
            var customVersions = ReadInt32();
            Take(checked(customVersions * 20));
            ReadString();
        }

        /// <summary>
        /// Reads tags until "None"; onValue gets each tag and may read the value, which is then
        /// skipped to its end either way.
        /// </summary>
        public void ReadPropertyList(Action<string, string, string> onValue)
        {
            for (var name = ReadString(); name != "None"; name = ReadString())
            {
                var type = ReadString();
                // The size covers only the value after the tag, so the type-specific fields and
                // the GUID flag below are read before end is computed.
                var size = ReadInt64();
                var detail = string.Empty;
                switch (type)
                {
                    case "StructProperty":
                        detail = ReadString();
                        Take(16);
                        break;
                    case "ArrayProperty" or "SetProperty" or "ByteProperty" or "EnumProperty":
                        detail = ReadString();
                        break;
                    case "MapProperty":
                        detail = ReadString() + "," + ReadString();
                        break;
                    case "BoolProperty":
                        Take(1);
                        break;
                }

                if (Take(1)[0] == 1) Take(16);
                // This bound also keeps the int cast below from wrapping; for example, a size of
                // 100 with 40 bytes left is rejected here.
                if (size < 0 || size > Data.Length - _position) throw new InvalidDataException($"Property {name} has an invalid size {size}.");
                var end = _position + (int)size;
                // The callback may stop partway through the value or read nothing, and setting
                // _position to end afterwards keeps the cursor on the next tag.
                onValue(name, type, detail);
                if (_position > end) throw new InvalidDataException($"Property {name} is longer than its size.");
                _position = end;
            }
        }

        public void ReadRoot(string name, string type, string detail)
        {
            if (name == "worldSaveData" && type == "StructProperty") ReadPropertyList(ReadWorldSaveData);
        }

        private void ReadWorldSaveData(string name, string type, string detail)
        {
            if (type != "MapProperty") return;
            if (name == "CharacterSaveParameterMap")
            {
                // Map entries carry no sizes, so both key and value are walked as property lists
                // to find where the next entry starts; only a key's Guid-typed PlayerUId is
                // swapped.
                ReadMap(detail, () => ReadPropertyList((keyName, _, structType) =>
                {
                    if (keyName == "PlayerUId" && structType == "Guid") PatchGuid();
                }), () => ReadPropertyList((_, _, _) => { }));
            }
            else if (name == "GroupSaveDataMap")
            {
                ReadMap(detail, () => Take(16), ReadGroup);
            }
        }

        private void ReadMap(string types, Action readKey, Action readValue)
        {
            if (types != "StructProperty,StructProperty") throw new InvalidDataException($"Unexpected map types {types}.");
            // The first int32 is skipped and the second is the entry count; each entry is a key
            // followed directly by its value.
            ReadInt32();
            var count = ReadInt32();
            for (var i = 0; i < count; i++)
            {
                readKey();
                readValue();
            }
        }

        private void ReadGroup()
        {
            var groupType = string.Empty;
            var rawDataStart = -1;
            ReadPropertyList((name, type, detail) =>
            {
                if (name == "GroupType" && type == "EnumProperty") groupType = ReadString();
                // Only the start of RawData is kept, and it is parsed after the list, once
                // GroupType is known, whichever of the two comes first.
                if (name == "RawData" && type == "ArrayProperty" && detail == "ByteProperty") rawDataStart = _position;
            });
            if (groupType != "EPalGroupType::Guild" || rawDataStart < 0) return;

            var end = _position;
            _position = rawDataStart;
            // rawEnd covers the int32 byte count plus that many bytes, and the guild parse below
            // must not run past it.
            var rawEnd = checked(_position + 4 + ReadInt32());
            Take(16);
            ReadString();
            // Each handle is a player GUID, which is swapped, followed by 16 bytes that are not
            // touched.
            var handles = ReadInt32();
            for (var i = 0; i < handles; i++)
            {
                PatchGuid();
                Take(16);
            }

            // The fields before the admin GUID are skipped by their counts; in the test world
            // these are a 0 byte, one 16-byte entry, an int32, zero entries and the guild name.
            Take(1);
            Take(checked(ReadInt32() * 16));
            ReadInt32();
            Take(checked(ReadInt32() * 16));
            ReadString();
            PatchGuid();
            var players = ReadInt32();
            // Each guild player entry is a GUID, an int64 and a string, which may be UTF-16.
            for (var i = 0; i < players; i++)
            {
                PatchGuid();
                ReadInt64();
                ReadString();
            }

            if (_position > rawEnd) throw new InvalidDataException("Guild RawData is longer than its byte count.");
            _position = end;
        }

        private void PatchGuid()
        {
            var guid = Data.AsSpan(_position, 16);
            // Testing both IDs lets them trade places in one pass, and a GUID that matches neither
            // is passed over unchanged.
            if (guid.SequenceEqual(oldGuid))
            {
                newGuid.CopyTo(guid);
                OldToNew++;
            }
            else if (guid.SequenceEqual(newGuid))
            {
                oldGuid.CopyTo(guid);
                NewToOld++;
            }

            _position += 16;
        }

        private ReadOnlySpan<byte> Take(int length)
        {
            var span = Data.AsSpan(_position, length);
            _position += length;
            return span;
        }

        private int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        private long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));

        private string ReadString()
        {
            // For example, a length of -5 reads 10 bytes of UTF-16, and a length of 6 reads six
            // Latin-1 bytes; either way the trailing NUL is trimmed.
            var length = ReadInt32();
            if (length == 0) return string.Empty;
            // A negative length counts UTF-16 code units; either form ends with a NUL.
            return length > 0
                ? Encoding.Latin1.GetString(Take(length)).TrimEnd('\0')
                : Encoding.Unicode.GetString(Take(checked(-length * 2))).TrimEnd('\0');
        }
    }
}
