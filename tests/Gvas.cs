/*
 * Builds GVAS Level.sav payloads for tests in the layout that GvasGuidPatcher walks. The helpers
 * nest: Property wraps a value in a tag with an int64 value size, List joins tags and closes them
 * with None, and Level puts a list of world properties inside the header and the worldSaveData
 * struct.
 */
using System.Text;
using PalworldSaveConverter.Core;

namespace PalworldSaveConverter.Tests;

/// <summary>
/// Builds Level.sav payloads in the layout of shared/gvas-format.md.
/// </summary>
internal static class Gvas
{
    /// <summary>
    /// These are 17 zero bytes: a 16-byte struct GUID, then a 0 flag byte meaning no property GUID
    /// follows.
    /// </summary>
    private static readonly byte[] NoGuid = new byte[17];

    /// <summary>
    /// A world whose host entry, guild handle, guild admin and first guild player are
    /// <paramref name="first"/>, and whose second character, handle and guild player are
    /// <paramref name="second"/>; OwnerPlayerUId and a neutral group hold the host outside them.
    /// </summary>
    public static byte[] World(string first, string second) => Level(
        Property("bIsLoaded", "BoolProperty", [1, 0], []),
        StructGuid("OwnerPlayerUId", TestWorld.HostId),
        Map("CharacterSaveParameterMap", 2,
        [
            .. Character(first), .. Character(second)
        ]),
        Map("GroupSaveDataMap", 2,
        [
            .. Guid("0000000A000000000000000000000000"),
            .. List(Enum("GroupType", "EPalGroupType::Neutral"), ByteArray("RawData", Guid(TestWorld.HostId))),
            .. Guid("0000000B000000000000000000000000"),
            .. List(Enum("GroupType", "EPalGroupType::Guild"), ByteArray("RawData",
            [
                .. Guid("0000000B000000000000000000000000"), .. String("Guild"),
                .. Int(2), .. Guid(first), .. Guid("C0000000000000000000000000000001"), .. Guid(second), .. Guid("C0000000000000000000000000000002"),
                0, .. Int(1), .. Guid("BA5E0000000000000000000000000000"), .. Int(3), .. Int(0),
                .. String("Guild"), .. Guid(first),
                .. Int(2), .. Guid(first), .. Int64(0), .. WideString("Höst"), .. Guid(second), .. Int64(0), .. String("New")
            ]))
        ]));

    /// <summary>
    /// Save game version 3 makes the header carry two package versions, and the int32 0 after the
    /// root list's None is never read by the walker.
    /// </summary>
    public static byte[] Level(params byte[][] worldProperties) =>
    [
        .. "GVAS"u8, .. Int(3), .. Int(522), .. Int(1009), 5, 0, 1, 0, 1, 0, .. Int(0), .. String("++UE5+Release-5.1"),
        .. Int(3), .. Int(1), .. new byte[20], .. String("/Script/Pal.PalWorldSaveGame"),
        .. Property("worldSaveData", "StructProperty", [.. String("PalWorldSaveData"), .. NoGuid], List(worldProperties)),
        .. String("None"), .. Int(0)
    ];

    public static byte[] StructGuid(string name, string id) =>
        Property(name, "StructProperty", [.. String("Guid"), .. NoGuid], Guid(id));

    /// <summary>
    /// Builds one CharacterSaveParameterMap entry: the key list holding PlayerUId, then a value
    /// list that the walker only steps through.
    /// </summary>
    private static byte[] Character(string id) =>
    [
        .. List(StructGuid("PlayerUId", id), StructGuid("InstanceId", "1D000000000000000000000000000000"), Property("DebugName", "StrProperty", [0], String("Player"))),
        .. List(ByteArray("RawData", [1, 2, 3]))
    ];

    /// <summary>
    /// The size counts the value alone, matching how ReadPropertyList computes the end after the
    /// tag, so tag must already end with its flag byte.
    /// </summary>
    private static byte[] Property(string name, string type, byte[] tag, byte[] value) =>
        [.. String(name), .. String(type), .. Int64(value.Length), .. tag, .. value];

    /// <summary>
    /// The value begins with an int32 0 and then the entry count, as ReadMap reads them.
    /// </summary>
    private static byte[] Map(string name, int count, byte[] entries) =>
        Property(name, "MapProperty", [.. String("StructProperty"), .. String("StructProperty"), 0], [.. Int(0), .. Int(count), .. entries]);

    private static byte[] Enum(string name, string value) =>
        Property(name, "EnumProperty", [.. String("EPalGroupType"), 0], String(value));

    /// <summary>
    /// The value is an int32 byte count followed by the bytes, and ReadGroup reads that count at
    /// the start of RawData.
    /// </summary>
    private static byte[] ByteArray(string name, byte[] bytes) =>
        Property(name, "ArrayProperty", [.. String("ByteProperty"), 0], [.. Int(bytes.Length), .. bytes]);

    private static byte[] List(params byte[][] properties) => [.. properties.SelectMany(property => property), .. String("None")];

    private static byte[] Guid(string id) => GuidCodec.ToUnrealGuidBytes(id);

    /// <summary>
    /// The length includes the NUL, so "None" is written as 5 followed by five bytes.
    /// </summary>
    private static byte[] String(string text) => [.. Int(text.Length + 1), .. Encoding.ASCII.GetBytes(text), 0];

    /// <summary>
    /// A negative length counts UTF-16 units including the NUL, so "Höst" becomes -5 followed by 10
    /// bytes.
    /// </summary>
    private static byte[] WideString(string text) => [.. Int(-(text.Length + 1)), .. Encoding.Unicode.GetBytes(text), 0, 0];

    private static byte[] Int(int value) => BitConverter.GetBytes(value);

    private static byte[] Int64(long value) => BitConverter.GetBytes(value);
}
