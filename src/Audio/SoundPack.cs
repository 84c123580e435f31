/*
 * Loads the mod's sound pack from the mod folder on first request and hands out each sound's wav
 * bytes by case-insensitive name. A missing, unrecognised or unlockable file leaves the table
 * empty rather than throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace p5r.accessibility.Audio;

/// <summary>
/// The mod's own sounds, out of the pack next to the mod.
/// <para>
/// The pack is a header, a 16-byte salt and a payload XORed with a SHA-256 keystream of the key,
/// the salt and the block number. Unlocked, the payload lists each sound by name with its wav bytes.
/// </para>
/// </summary>
internal static class SoundPack
{
    const string FileName = "sounds.pak";

    static readonly byte[] Key = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");

    static Dictionary<string, byte[]>? _sounds;
    static readonly object _lock = new();

    internal static bool TryGet(string name, out byte[]? wav)
    {
        lock (_lock)
        {
            // Loaded at most once: even an empty table is kept, so a missing pack is not looked
            // for again.
            _sounds ??= Load();
            return _sounds.TryGetValue(name, out wav);
        }
    }

    static Dictionary<string, byte[]> Load()
    {
        var sounds = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = Path.Combine(Utils.ModDir, FileName);
            if (!File.Exists(path)) return sounds;
            var data = File.ReadAllBytes(path);
            // 21 bytes are the four-byte tag, one version byte and the 16-byte salt, so the
            // payload starts at offset 21.
            if (data.Length < 21 || Encoding.ASCII.GetString(data, 0, 4) != "UDSP" || data[4] != 1)
            {
                Utils.LogError("[SoundPack] not a sound pack");
                return sounds;
            }
            var salt = data.AsSpan(5, 16).ToArray();
            var payload = data.AsSpan(21).ToArray();
            Unlock(payload, salt);
            // A wrong key still yields bytes, so this tag is the only sign that unlocking worked.
            if (Encoding.ASCII.GetString(payload, 0, 4) != "SNDS")
            {
                Utils.LogError("[SoundPack] the pack does not unlock");
                return sounds;
            }
            int p = 4;
            uint count = BitConverter.ToUInt32(payload, p); p += 4;
            for (uint i = 0; i < count; i++)
            {
                // Each entry is a 16-bit name length, the UTF-8 name, a 32-bit size and that many
                // wav bytes; a later duplicate name replaces the earlier one.
                int nameLen = BitConverter.ToUInt16(payload, p); p += 2;
                var name = Encoding.UTF8.GetString(payload, p, nameLen); p += nameLen;
                int size = (int)BitConverter.ToUInt32(payload, p); p += 4;
                sounds[name] = payload.AsSpan(p, size).ToArray(); p += size;
            }
            Utils.Log($"[SoundPack] {sounds.Count} sounds");
        }
        catch (Exception e) { Utils.LogError($"[SoundPack] {e.GetType().Name}: {e.Message}"); }
        // A failure partway through the entries keeps the ones read before it.
        return sounds;
    }

    static void Unlock(byte[] data, byte[] salt)
    {
        var pad = new byte[Key.Length + salt.Length + 4];
        Key.CopyTo(pad, 0); salt.CopyTo(pad, Key.Length);
        int block = 0;
        // Each 32-byte stretch gets its own hash: block 1 covers payload bytes 32 to 63, and the
        // last stretch may be shorter.
        for (int i = 0; i < data.Length; i += 32)
        {
            BitConverter.TryWriteBytes(pad.AsSpan(Key.Length + salt.Length), (uint)block++);
            var stream = SHA256.HashData(pad);
            for (int k = 0; k < 32 && i + k < data.Length; k++) data[i + k] ^= stream[k];
        }
    }
}
