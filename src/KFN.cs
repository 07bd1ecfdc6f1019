/*
 * Reads a whole KaraFun file into memory and parses its tagged header and its directory of
 * embedded files. Entries are decrypted on request with the key taken from the header. The header
 * must be read before the directory, and the directory before any Read, since entry offsets count
 * from dataStart, the first byte after the directory. When a Song.ini entry exists, its first
 * effect section is turned into lines of timed syllables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// Файл KaraFun (.kfn): заголовок, каталог файлов, расшифровка AES-128-ECB, текст и синхронизация из Song.ini
public class KFN
{
    public class Entry
    {
        public string name;
        public int type; // 1 Song.ini, 2 аудио, 3 картинка, 4 шрифт, 5 видео
        public int length;
        public int offset;
        public int storedLength;
        public int flags; // 1 = зашифрован
    }

    public class Syllable
    {
        public string text;
        public float time; // секунды
    }

    public string title = "";
    public string artist = "";
    public List<Entry> entries = new List<Entry>();
    public List<List<Syllable>> lines = new List<List<Syllable>>();

    /// <summary>
    /// The whole file is kept so that later Read calls can copy entries out of it.
    /// </summary>
    readonly byte[] bytes;
    readonly int dataStart;
    /// <summary>
    /// Stays null when the header has no FLID tag.
    /// </summary>
    byte[] key;

    public KFN(string path)
    {
        bytes = File.ReadAllBytes(path);
        BinaryReader reader = new BinaryReader(new MemoryStream(bytes));

        // The first four bytes must spell KFNB; otherwise nothing else is read.
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "KFNB")
        {
            throw new InvalidDataException("Файл не является KFN: " + Path.GetFileName(path));
        }

        // Поля заголовка до ENDH: тег, тип (1 число, 2 строка байтов)
        while (true)
        {
            string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
            byte type = reader.ReadByte();
            if (type == 1)
            {
                // Numeric header values are read and discarded; the ENDH tag, which is numeric,
                // ends the header.
                reader.ReadInt32();
                if (tag == "ENDH") break;
            }
            else if (type == 2)
            {
                // String values are length-prefixed; only title, artist and key are kept.
                byte[] value = reader.ReadBytes(reader.ReadInt32());
                if (tag == "TITL") title = Encoding.UTF8.GetString(value);
                else if (tag == "ARTS") artist = Encoding.UTF8.GetString(value);
                else if (tag == "FLID") key = value;
            }
            else
            {
                throw new InvalidDataException("Повреждён заголовок KFN: " + tag);
            }
        }

        // The directory is a count followed by that many records, each a length-prefixed name and
        // five integers.
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            entries.Add(new Entry
            {
                name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())),
                type = reader.ReadInt32(),
                length = reader.ReadInt32(),
                offset = reader.ReadInt32(),
                storedLength = reader.ReadInt32(),
                flags = reader.ReadInt32()
            });
        }
        // Entry offsets are counted from this position.
        dataStart = (int)reader.BaseStream.Position;

        Entry songIni = entries.FirstOrDefault(e => e.type == 1);
        if (songIni != null)
        {
            ParseSongIni(Encoding.UTF8.GetString(Read(songIni)));
        }
    }

    public byte[] Read(Entry entry)
    {
        // Copies storedLength bytes, decrypts them when flag bit 1 is set, then resizes to length.
        // A stored 48 bytes with a length of 37 returns 37 bytes. Decryption uses no padding, so
        // the stored length of an encrypted entry must be a multiple of 16.
        byte[] data = new byte[entry.storedLength];
        Array.Copy(bytes, dataStart + entry.offset, data, 0, entry.storedLength);

        if ((entry.flags & 1) != 0)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                data = aes.DecryptEcb(data, PaddingMode.None);
            }
        }
        Array.Resize(ref data, entry.length);
        return data;
    }

    // [EffN]: строки TextK (слоги через /, слова через пробел, пустая строка - пауза) и SyncK (сотые доли секунды, по одной на слог)
    void ParseSongIni(string ini)
    {
        List<string> texts = new List<string>();
        List<int> syncs = new List<int>();
        bool inEffect = false;

        foreach (string rawLine in ini.Split('\n'))
        {
            string line = rawLine.TrimEnd('\r');
            if (line.StartsWith("["))
            {
                // Reading stops at the first section header met after Text lines were found, so
                // only one effect section is used.
                if (texts.Count > 0) break;
                inEffect = line.StartsWith("[Eff");
                continue;
            }

            int eq = line.IndexOf('=');
            // At least four characters must come before "=" for the Text or Sync prefix plus a
            // number.
            if (!inEffect || eq < 4) continue;

            string name = line.Substring(0, eq);
            string value = line.Substring(eq + 1);
            // The part after the four-letter prefix must be an integer, as in "Text3"; other keys
            // are ignored.
            if (!int.TryParse(name.Substring(4), out _)) continue;

            if (name.StartsWith("Text")) texts.Add(value);
            else if (name.StartsWith("Sync")) syncs.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
        }

        int syllableIndex = 0;
        // Blank Text lines produce no line of lyrics and use up no sync values.
        foreach (string text in texts.Where(t => t.Trim().Length > 0))
        {
            List<Syllable> lyricLine = new List<Syllable>();
            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int w = 0; w < words.Length; w++)
            {
                string[] parts = words[w].Split('/');
                for (int p = 0; p < parts.Length; p++)
                {
                    lyricLine.Add(new Syllable
                    {
                        text = parts[p] + (p == parts.Length - 1 && w < words.Length - 1 ? " " : ""),
                        time = syllableIndex < syncs.Count ? syncs[syllableIndex++] / 100f : float.MaxValue
                    });
                }
            }
            lines.Add(lyricLine);
        }
    }
}
