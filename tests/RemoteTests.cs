/*
 * Drives the built-in HTTP remote control with a real HttpClient and checks that its endpoints
 * find, queue, play and steer songs, background media, volumes and settings. The port is read from
 * the address shown in UrlText and requests go to localhost on it. Post waits and then runs
 * frames, so actions the server hands to the main loop have taken effect before the test checks
 * them. The second test also decodes the QR texture with ZXing and compares it with the shown
 * address.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using TMPro;
using UnityEngine;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using Object = UnityEngine.Object;

public class RemoteTests
{
    static readonly HttpClient http = new HttpClient { DefaultRequestHeaders = { ConnectionClose = true } };

    static string Address => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(t => t.name == "UrlText").text;
    static string Url => $"http://localhost:{new Uri(Address).Port}/";
    static string Get(string path) => http.GetStringAsync(Url + path).Result;

    public static string Post(Game game, string path, string json = "{}")
    {
        string answer = http.PostAsync(Url + path, new StringContent(json)).Result.Content.ReadAsStringAsync().Result;
        System.Threading.Thread.Sleep(20); // some answers go out before their action is queued
        game.Run(0.05f);
        return answer;
    }

    /// <summary>
    /// JSON body naming a song and its .kfn path in the game's Songs folder.
    /// </summary>
    static string Song(Game game, string name) => $"{{\"name\":\"{name}\",\"path\":\"{Path.Combine(game.data, "Songs", name + ".kfn")}\"}}";

    [Fact]
    public void RemoteFindsQueuesPlaysAndControlsSongs()
    {
        using var game = new Game();
        string folder = Path.Combine(game.data, "Songs");
        foreach (string song in new[] { "Alpha", "Beta", "Gamma" }) Kfn.Write(folder, song, tracks: 1, seconds: 3);
        CollectionTests.AddFolder(game, folder);

        Assert.Contains("<title>Vocalize Karaoke</title>", Get(""));
        // The remote's list has Favourites and Tracks before the added collection, unlike the UI
        // tab names.
        Assert.Contains("[\"Favourites\",\"Tracks\",\"Songs\"]", Get("getCollections"));
        // Alpha, Beta and Gamma all contain "a", and offset 1 with limit 1 keeps only the second
        // match, Beta.
        Assert.Equal("{\"results\":[{\"name\":\"Beta\",\"path\":\"" + Path.Combine(folder, "Beta.kfn") + "\"}]}", Get("search?q=A&offset=1&limit=1"));
        Post(game, "setCollection", "{\"name\":\"Favourites\"}");
        Assert.Equal("{\"results\":[]}", Get("search?q="));
        string many = Directory.CreateDirectory(Path.Combine(game.data, "Many")).FullName;
        // 101 songs, so offset 100 still leaves one result.
        for (int i = 0; i < 101; i++) File.WriteAllBytes(Path.Combine(many, $"Song{i}.kfn"), new byte[0]);
        CollectionTests.AddFolder(game, many);
        Post(game, "setCollection", "{\"name\":\"Many\"}");
        Assert.Contains("Song", Get("search?q=song&offset=100&limit=20"));
        Post(game, "setCollection", "{\"name\":\"Songs\"}");
        Assert.Contains("Gamma", Get("search?q=gam"));

        Post(game, "addToPlaylist", Song(game, "Alpha"));
        Post(game, "addToPlaylist", Song(game, "Beta"));
        // Removing Alpha leaves only Beta in the queue.
        Post(game, "removeFromPlaylist", Song(game, "Alpha"));
        Assert.Equal(new[] { "1. Beta" }, Game.Rows("playlist-list"));
        Assert.Contains("\"playlist\":[{\"name\":\"Beta\"", Get("getPlaylist"));

        // playNow plays Gamma at once and leaves the queued Beta in place.
        Post(game, "playNow", Song(game, "Gamma"));
        Assert.Equal("{\"trackName\":\"Gamma\",\"isPlaying\":true}", Get("getCurrentTrack"));
        Post(game, "controlPlayer", "{\"action\":\"pause\"}");
        Assert.Contains("active", InitUIToolkit.Instance.karaokePlaypauseBtn.GetClasses());
        game.Run(1f);
        // Restart after a second of play sets the time back to 0:00.
        Post(game, "controlPlayer", "{\"action\":\"restart\"}");
        Assert.Equal("0:00", InitUIToolkit.Instance.currentTime.text);
        // Next takes Beta from the queue.
        Post(game, "controlPlayer", "{\"action\":\"next\"}");
        Assert.Equal("Beta", ApplicationData.tittleKaraoke.text);
        Post(game, "controlPlayer", "{\"action\":\"stop\"}");
        Assert.Contains("\"isPlaying\":false", Get("getCurrentTrack"));
        Post(game, "controlPlayer", "{\"action\":\"play\"}");
        // Play after stop with an empty queue shows the empty-playlist dialog.
        Assert.Equal("Плейлист пуст!", Object.FindObjectsByType<Dialog>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single().messageText.text);

        // An unknown action answers success false with the error, and an unknown path answers 404.
        Assert.Equal("{\"success\":false,\"error\":\"Unknown command: dance\"}", Post(game, "controlPlayer", "{\"action\":\"dance\"}"));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync(Url + "nothing").Result.StatusCode);
    }

    [Fact]
    public void RemoteSteersBackgroundVolumesAndPlaylistAndShowsItsAddressAsQrCode()
    {
        using var game = new Game();
        game.Do("click remote-btn");
        Texture2D qr = (Texture2D)Object.FindObjectsByType<UnityEngine.UI.RawImage>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single().texture;
        byte[] gray = new byte[qr.width * qr.height];
        // Texture rows count up from the bottom and the decoder's from the top, so row i / width
        // is read from height - 1 - that; the red channel serves as the grey value.
        for (int i = 0; i < gray.Length; i++) gray[i] = (byte)(qr.GetPixel(i % qr.width, qr.height - 1 - i / qr.width).r * 255);
        var image = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(gray, qr.width, qr.height, RGBLuminanceSource.BitmapFormat.Gray8)));
        // The code holds the machine's IPv4 address with the remote's port, and the same text is
        // shown on screen.
        Assert.Equal($"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{new Uri(Address).Port}/", new QRCodeReader().decode(image).Text);
        Assert.Equal(Address, new QRCodeReader().decode(image).Text);

        BackgroundTests.Choose(game, "AudioFolderBtn", BackgroundTests.Folder(game, "Music", ".wav"));
        BackgroundTests.Choose(game, "VideoFolderBtn", BackgroundTests.Folder(game, "Video", ".mp4"));
        // The default settings, before any update.
        Assert.Equal("{\"playlistDelay\":5000,\"showNextTrackTittle\":true,\"scrollSens\":18,\"audioPhoneCoffeeBreake\":true,\"videoPhoneAudio\":true}", Get("getSettings"));
        // A body that is not JSON is refused.
        Assert.Contains("\"success\":false", Post(game, "updateSettings", "not json"));
        string settings = "{\"playlistDelay\":2500,\"showNextTrackTittle\":false,\"scrollSens\":30,\"audioPhoneCoffeeBreake\":false,\"videoPhoneAudio\":true}";
        Post(game, "updateSettings", settings);
        Assert.Equal(settings, Get("getSettings"));
        // The update reaches the settings panel's field and toggle and PlayerPrefs, and the music
        // afterwards reads muted.
        Assert.Equal("2500", Object.FindObjectsByType<TMP_InputField>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(f => f.name == "PlaylistDelayInput").text);
        Assert.False(ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn);
        Assert.True(BackgroundTests.Music.mute);
        Assert.Equal(2500, PlayerPrefs.GetInt("PlaylistDelay", 0));
        ApplicationData.KARAOKECONTROLLER.StartKFN(Kfn.Write(game.data, "Song", tracks: 2));
        Post(game, "audioBgControl", "{\"action\":\"next\"}");
        Post(game, "audioBgControl", "{\"action\":\"mode\",\"value\":\"0\"}");
        Post(game, "audioBgControl", "{\"action\":\"volume\",\"value\":\"40\"}");
        Post(game, "videoBgControl", "{\"action\":\"next\"}");
        Post(game, "videoBgControl", "{\"action\":\"mode\",\"value\":\"1\"}");
        Post(game, "videoBgControl", "{\"action\":\"mute\"}");
        // Channel value 30 sets the track 2 slider to 0.3, and master value 50 reads back as 50.
        Post(game, "channelVolume", "{\"channel\":2,\"value\":30}");
        Post(game, "setMasterVolume", "{\"value\":50}");
        Post(game, "setPlaylistEnabled", "{\"enabled\":true}");
        ApplicationData.KARAOKECONTROLLER.StopBtn(false, true);
        Post(game, "audioBgControl", "{\"action\":\"mute\"}");

        Assert.Equal(1, InitUIToolkit.Instance.audioCollectionList.selectedIndex);
        Assert.Equal("b", InitUIToolkit.Instance.videoTittleLabel.text);
        // Audio next moved the music from index 0 to 1 and video next moved the title to b; after
        // the song is stopped, ch1 to ch3 read 0.
        Assert.Equal("{\"audioBgMode\":0,\"audioBgVolume\":40,\"audioBgMute\":false,\"videoBgMode\":1,\"videoBgMute\":true,\"ch1Volume\":0,\"ch2Volume\":0,\"ch3Volume\":0,\"masterVolume\":50,\"playlistEnabled\":true}", Get("getMediaStatus"));
        Assert.Equal(0.3f, InitUIToolkit.Instance.track2VolumeSlider.value);

        Post(game, "audioBgControl", "{\"action\":\"stop\"}");
        Post(game, "videoBgControl", "{\"action\":\"stop\"}");
        // Stop ends the music and clears the video title.
        Assert.False(ApplicationData.audioSourceBackground.isPlaying);
        Assert.Equal("", InitUIToolkit.Instance.videoTittleLabel.text);
    }
}
