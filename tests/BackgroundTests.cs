/*
 * Drives the background music and video players through their buttons and lists, and checks track
 * order, loop, pause, mute, stop and the settings that survive a restart. Folder writes three
 * one-second silent files named a, b and c with the given extension, and Choose picks that folder
 * through the settings panel; RemoteTests reuses both. Music finds the background music among all
 * FMOD channels by its sound length of 1000 ms, which only those one-second files have here.
 */
using System.IO;
using System.Linq;
using FMODUnity;
using UnityEngine.UIElements;
using Xunit;

public class BackgroundTests
{
    public static string Folder(Game game, string name, string extension)
    {
        string folder = Path.Combine(game.data, name);
        Directory.CreateDirectory(folder);
        // Each file holds Kfn.Wav(1), one second of silent audio, whatever the extension, so the
        // .mp4 files only supply names to the video list.
        foreach (string file in new[] { "a", "b", "c" }) File.WriteAllBytes(Path.Combine(folder, file + extension), Kfn.Wav(1));
        return folder;
    }

    public static void Choose(Game game, string button, string folder)
    {
        game.Do("click settings-btn");
        game.Do("click " + button);
        // The path typed as the next command answers the folder dialog that the button opened.
        game.Do(folder);
        game.Do("click SettingsCloseBtn");
    }

    /// <summary>
    /// Single throws unless exactly one channel has a 1000 ms sound, so this fails when no music
    /// plays or when two of these files sound at once.
    /// </summary>
    internal static FMOD.ChannelData Music => RuntimeManager.Channels.Single(c => c.sound.length == 1000);
    /// <summary>
    /// The selected row of the music list is the track that plays.
    /// </summary>
    static int Playing => InitUIToolkit.Instance.audioCollectionList.selectedIndex;

    [Fact]
    public void MusicPlaysOnObeysItsControlsAndIsSilentWhileSinging()
    {
        using var game = new Game();
        Choose(game, "AudioFolderBtn", Folder(game, "Music", ".wav"));
        Assert.Equal(new[] { "a.wav", "b.wav", "c.wav" }, Game.Rows("audioCollectionList"));
        Assert.Equal(0, Playing);
        // 1.1 s is past the end of the one-second track a, so play has moved on to b at index 1.
        game.Run(1.1f);
        Assert.Equal(1, Playing);
        game.Do("click audiophone-next-btn");
        Assert.Equal(2, Playing);
        // With loop on, track c at index 2 starts again after its end instead of moving on.
        game.Do("click audiophone-loop-btn");
        game.Run(1.1f);
        Assert.Equal(2, Playing);
        Assert.Equal("loop", InitUIToolkit.Instance.audiophoneLoopBtn.style.backgroundImage.texture.name);
        game.Do("double-click audioCollectionList 0");
        Assert.Equal(0, Playing);
        ApplicationData.audioSourceBackground.PlayPauseAudioSource();
        Assert.True(Music.paused);
        ApplicationData.audioSourceBackground.PlayPauseAudioSource();
        Assert.False(Music.paused);

        game.Do("click audiophone-mute-btn");
        Assert.True(Music.mute);
        game.Do("click audiophone-mute-btn");
        Assert.False(Music.mute);

        // The song lasts 2.5 s, and the loop click turns looping off again, so after 1.5 s the
        // music has moved from a to b but stays muted while singing; by 3 s the song is over and
        // the music sounds again.
        ApplicationData.KARAOKECONTROLLER.StartKFN(Kfn.Write(game.data, "Song", tracks: 1, seconds: 2.5f));
        game.Do("click audiophone-loop-btn");
        game.Run(1.5f);
        Assert.Equal(1, Playing);
        Assert.True(Music.mute);
        game.Run(1.5f);
        Assert.False(Music.mute);

        game.Do("click audiophone-stop-btn");
        game.Run(1.1f);
        // After stop and another second, no channel of any kind is left.
        Assert.Empty(RuntimeManager.Channels);
    }

    [Fact]
    public void VideoTurnsWithNextAndModesAndSettingsComeBackAtStart()
    {
        // The data folder is kept so that the second Game opens the same settings and folders.
        string data;
        using (var game = new Game())
        {
            data = game.data;
            Choose(game, "VideoFolderBtn", Folder(game, "Video", ".mp4"));
            Label title = InitUIToolkit.Instance.videoTittleLabel;
            Assert.Equal("a", title.text);
            game.Do("click videophone-next-btn");
            Assert.Equal("b", title.text);
            // With loop mode on, next keeps b, and the mode reads 0; after SetMode(2), next moves
            // on to c.
            game.Do("click videophone-loop-btn");
            game.Do("click videophone-next-btn");
            Assert.Equal("b", title.text);
            Assert.Equal(0, ApplicationData.videoPlayerBackground.GetVideoPhoneModePlaying());
            ApplicationData.videoPlayerBackground.SetMode(2);
            game.Do("click videophone-next-btn");
            Assert.Equal("c", title.text);
            game.Do("click videophone-mute-btn");
            Assert.Contains("active", InitUIToolkit.Instance.videophoneMuteBtn.GetClasses());
            game.Do("click videophone-stop-btn");
            Assert.Equal("", title.text);

            Choose(game, "AudioFolderBtn", Folder(game, "Music", ".wav"));
            game.Do("click settings-btn");
            game.Do("set PlaylistDelayInput 2500");
            game.Do("set ScrollSensInput 40");
            game.Do("set NextTrackTitleToggle off");
            game.Do("set CoffeeBreakToggle off");
            game.Do("set SliderVolume 0.3");
        }
        // The restart reads back every value set in the first run, including the chosen folders,
        // since the video title shows a again.
        using (var game = new Game(data))
        {
            Assert.Equal(2500, ApplicationData.playlistDelay);
            Assert.False(ApplicationData.showNextTrackTittle);
            Assert.Equal(40f, InitUIToolkit.Instance.collectionList.Q<ScrollView>().mouseWheelScrollSize);
            Assert.Equal(0.3f, InitUIToolkit.Instance.audioPhoneSliderVolume.value);
            Assert.True(Music.mute);
            Assert.Equal(0.3f, Music.volume);
            Assert.Equal("a", InitUIToolkit.Instance.videoTittleLabel.text);
            Assert.Contains("active", InitUIToolkit.Instance.videophoneMuteBtn.GetClasses());
        }
    }
}
