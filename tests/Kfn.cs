// Test helper: writes .kfn files (KaraFun's format) with a Song.ini of two lyric lines and silent WAV tracks,
// encrypted with AES-128-ECB when a key is given.
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class Kfn
{
    // "Hel/lo my friend" sung from 1 s, "Sing a/long" from 6 s
    public const string SongIni = "[General]\nTitle=x\n[Eff1]\nID=51\nText0=Hel/lo my friend\nText1=\nText2=Sing a/long\nSync0=100,200,300,400\nSync1=600,700,800\n";

    /// <summary>
    /// Builds a silent mono 16-bit PCM WAV at 8000 Hz, so each second is 16000 data bytes; for 1 s
    /// the data size is 16000 and the RIFF size is 36 + 16000.
    /// </summary>
    public static byte[] Wav(float seconds)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        int size = (int)(seconds * 8000) * 2;
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + size);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // fmt chunk: size 16, format 1 (PCM), 1 channel, rate 8000, byte rate 16000, block align
        // 2, 16 bits.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(size);
        w.Write(new byte[size]);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the KFNB header of tagged fields, with FLID carrying the key only when encrypting,
    /// and ENDH closing them. A directory follows of name, type (1 for the ini, 2 for audio), plain
    /// length, offset into the data, stored length and encrypted flag, then all stored data back to
    /// back.
    /// </summary>
    public static string Write(string folder, string title, int tracks = 2, float seconds = 10, byte[] key = null)
    {
        var files = new List<(string name, int type, byte[] data)> { ("Song.ini", 1, Encoding.UTF8.GetBytes(SongIni)) };
        for (int i = 1; i <= tracks; i++) files.Add(($"track{i}.wav", 2, Wav(seconds)));

        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("KFNB"));
        void Field(string tag, byte[] value) { w.Write(Encoding.ASCII.GetBytes(tag)); w.Write((byte)2); w.Write(value.Length); w.Write(value); }
        Field("TITL", Encoding.UTF8.GetBytes(title));
        if (key != null) Field("FLID", key);
        w.Write(Encoding.ASCII.GetBytes("ENDH")); w.Write((byte)1); w.Write(-1);

        w.Write(files.Count);
        var data = new MemoryStream();
        foreach (var (name, type, plain) in files)
        {
            byte[] stored = plain;
            if (key != null)
            {
                using Aes aes = Aes.Create();
                aes.Key = key;
                // ECB without padding needs whole 16-byte blocks, so the data is zero-filled up to
                // the next multiple; a 10 s track of 160044 bytes becomes 160048. The plain length
                // written in the directory tells a reader how much to keep.
                byte[] padded = new byte[(plain.Length + 15) / 16 * 16];
                plain.CopyTo(padded, 0);
                stored = aes.EncryptEcb(padded, PaddingMode.None);
            }
            w.Write(name.Length); w.Write(Encoding.ASCII.GetBytes(name));
            w.Write(type); w.Write(plain.Length); w.Write((int)data.Length); w.Write(stored.Length); w.Write(key == null ? 0 : 1);
            data.Write(stored);
        }
        w.Write(data.ToArray());
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, title + ".kfn");
        File.WriteAllBytes(path, stream.ToArray());
        return path;
    }
}
