/*
 * Plays generated .kfn songs through KARAOKECONTROLLER and checks lyric timing, the transport
 * buttons, tempo, tone, track volumes, and the refusal of files that cannot be played. Songs come
 * from Kfn.Write, a Song.ini plus silent WAV tracks of 10 s by default. One test reads a plain
 * file and one encrypted with Key, and compares their parsed lyrics and track bytes.
 */
using System;
using System.IO;
using System.Linq;
using FMOD;
using UnityEngine.UIElements;
using Xunit;

public class KaraokeTests
{
    /// <summary>
    /// Sixteen bytes, the AES-128 key length Kfn.Write encrypts with.
    /// </summary>
    static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    static string Text(string name) => InitUIToolkit.Instance.root.Q<TextElement>(name).text;

    [Fact]
    public void OpenedSongShowsLyricsAtSyncTimesAndObeysTheControls()
    {
        using var game = new Game();
        game.Do("click karaoke-openfile-btn");
        // The default song has two tracks, which gives two audio objects.
        game.Do(Kfn.Write(game.data, "Song", key: Key));
        KARAOKECONTROLLER karaoke = ApplicationData.KARAOKECONTROLLER;

        Assert.True(karaoke.isPlaying);
        Assert.Equal("Song", ApplicationData.tittleKaraoke.text);
        Assert.Equal(2, karaoke._allAudioObjects.Count);
        Assert.Equal("1", ApplicationData.textCountdown.text);
        game.Run(1.5f);
        // Sync values count hundredths of a second: "Hel" starts at 100 (1 s) and "lo" at 200 (2
        // s), so at 1.5 s only "Hel" is coloured. The empty Text1 line is not shown as the next
        // line.
        Assert.Equal("<color=#FFD700>Hel</color>lo my friend", ApplicationData.tmp1KaraokeLine.text);
        Assert.Equal("Sing along", ApplicationData.tmp2KaraokeLine.text);
        Assert.Equal("", ApplicationData.textCountdown.text);
        game.Run(5f);
        // At 6.5 s "Sing " (600) is coloured and "a" (700) is not yet, and no next line is left.
        Assert.Equal("<color=#FFD700>Sing </color>along", ApplicationData.tmp1KaraokeLine.text);
        Assert.Equal("", ApplicationData.tmp2KaraokeLine.text);
        // The total of 0:10 comes from the 10 s WAV tracks.
        Assert.Equal("0:06", Text("currentTime"));
        Assert.Equal("0:10", Text("totalTime"));

        game.Do("click karaoke-playpause-btn");
        game.Run(1f);
        Assert.Equal("0:06", Text("currentTime"));
        game.Do("click karaoke-playpause-btn");
        // A click at 0.2 of the bar seeks to 20% of 10 s, shown as 0:02.
        game.Do("click ProgressBar 0.2");
        Assert.Equal("0:02", Text("currentTime"));

        game.Do("click karaoke-stop-btn");
        Assert.False(karaoke.isPlaying);
        Assert.Equal("", ApplicationData.tmp1KaraokeLine.text);
        Assert.Equal("0:00", Text("totalTime"));
        game.Do("click karaoke-replay-btn");
        Assert.True(karaoke.isPlaying);
        // After the replay there are two DSPs, as many as the tracks, so the first play's DSPs are
        // not left in the system.
        Assert.Equal(2, FMODUnity.RuntimeManager.CoreSystem.data.dsps.Count);
        Assert.Equal("0:10", Text("totalTime"));
    }

    [Fact]
    public void EncryptedKfnReadsAsThePlainOne()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var plain = new KFN(Kfn.Write(folder, "Plain"));
        var encrypted = new KFN(Kfn.Write(folder, "Secret", key: Key));

        Assert.Equal(plain.lines.SelectMany(l => l).Select(s => (s.text, s.time)), encrypted.lines.SelectMany(l => l).Select(s => (s.text, s.time)));
        Assert.Equal(Kfn.Wav(10), encrypted.Read(encrypted.entries[1]));
        Assert.Equal(2, encrypted.lines.Count);
    }

    [Fact]
    public void TempoToneAndVolumesFollowTheirRules()
    {
        using var game = new Game();
        KARAOKECONTROLLER karaoke = ApplicationData.KARAOKECONTROLLER;
        karaoke.StartKFN(Kfn.Write(game.data, "Song", tracks: 3));
        for (int i = 0; i < 8; i++)
        {
            game.Do("click tempo-plus-btn");
            game.Do("click tone-minus-btn");
        }
        // After eight clicks of each button the shown values are 125% and -6.
        Assert.Equal("125%", Text("tempo-value"));
        Assert.Equal("-6", Text("tone-value"));
        Channel channel = karaoke._allAudioObjects[0].channel;
        channel.getPitch(out float speed);
        karaoke._allAudioObjects[0].pitchShift.getParameterFloat((int)DSP_PITCHSHIFT.PITCH, out float shift);
        Assert.Equal(1.25f, speed);
        // -6 semitones is 2^(-6/12) ≈ 0.7071, and dividing by the speed of 1.25 takes away the
        // pitch rise from faster play, giving ≈ 0.5657.
        Assert.Equal(Math.Pow(2, -0.5) / 1.25, shift, 3);
        channel.getPosition(out uint before, TIMEUNIT.MS);
        game.Run(1f);
        channel.getPosition(out uint after, TIMEUNIT.MS);
        // At 1.25 speed, 1 s adds about 1250 ms. Run adds 1/60 in float steps, which can give 60
        // or 61 frames (up to about 1271 ms), hence the range.
        Assert.InRange(after - before, 1240u, 1280u);

        game.Do("double-click TempoShow");
        game.Do("double-click ToneShow");
        Assert.Equal("100%", Text("tempo-value"));
        Assert.Equal("0", Text("tone-value"));

        game.Do("set track2-volume-slider 0.5");
        game.Do("set MainVolume 0.4");
        float Volume(int i) { karaoke._allAudioObjects[i].channel.getVolume(out float v); return v; }
        // Track 2 plays at its slider times the main volume, 0.5 × 0.4 = 0.2; the other tracks get
        // 0.4.
        Assert.Equal(new[] { 0.4f, 0.2f, 0.4f }, new[] { Volume(0), Volume(1), Volume(2) });
        game.Do("click track3-volume-pic");
        // Clicking track 3's picture silences tracks 1 and 2 and leaves track 3 at the main
        // volume.
        Assert.Equal(new[] { 0f, 0f, 0.4f }, new[] { Volume(0), Volume(1), Volume(2) });
    }

    [Fact]
    public void FileThatCannotBePlayedIsRefusedAndTheSongGoesOn()
    {
        using var game = new Game();
        KARAOKECONTROLLER karaoke = ApplicationData.KARAOKECONTROLLER;
        karaoke.StartKFN(Kfn.Write(game.data, "Song"));
        string broken = Path.Combine(game.data, "broken.kfn");
        File.WriteAllText(broken, "not a karaoke file");

        game.Do("click karaoke-openfile-btn");
        game.Do(broken);
        // The text file is refused with a message naming it, and a song with zero tracks throws;
        // either way Song keeps playing.
        Assert.Equal("Не удалось открыть файл broken.kfn", ApplicationData.StringInfo.text);
        Assert.Throws<InvalidDataException>(() => karaoke.StartKFN(Kfn.Write(game.data, "Silent", tracks: 0)));
        Assert.True(karaoke.isPlaying);
        Assert.Equal("Song", ApplicationData.tittleKaraoke.text);
    }
}
