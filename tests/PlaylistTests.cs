/*
 * Queues songs from a collection into the playlist and checks that they play in order with a delay
 * between them, and that next, stop and clear work. An empty, ended or broken playlist must show a
 * single dialog and stop. Start writes one-track songs of 2 s into a Songs folder, sets the delay
 * to 500 ms before adding the folder, and opens its tab. Dialogs reads the messages of the dialogs
 * that are active now.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PlaylistTests
{
    static string[] Dialogs() => Object.FindObjectsByType<Dialog>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Select(d => d.messageText.text).ToArray();

    // Songs of 2 s in a collection, the playlist's delay 0.5 s
    static Game Start(params string[] songs)
    {
        var game = new Game();
        string folder = Path.Combine(game.data, "Songs");
        foreach (string song in songs) Kfn.Write(folder, song, tracks: 1, seconds: 2);
        game.Do("click settings-btn");
        game.Do("set PlaylistDelayInput 500");
        game.Do("click SettingsCloseBtn");
        game.Do("click collection-plus-btn");
        game.Do("click FolderBtn");
        game.Do(folder);
        game.Do("click AddBtn");
        game.Do("click Songs");
        return game;
    }

    [Fact]
    public void QueuedSongsPlayOneAfterAnother()
    {
        using Game game = Start("A", "B", "C");
        game.Do("double-click collection-list 1");
        game.Do("double-click collection-list 0");
        game.Do("double-click collection-list 2");
        // Rows are numbered in the order of the double-clicks, not in list order.
        Assert.Equal(new[] { "1. B", "2. A", "3. C" }, Game.Rows("playlist-list"));

        // Starting takes B off the queue and plays it, leaving A and C.
        game.Do("click playlist-start-btn");
        Assert.Equal("B", ApplicationData.tittleKaraoke.text);
        Assert.Equal(new[] { "1. A", "2. C" }, Game.Rows("playlist-list"));
        Assert.Equal("ВКЛ", InitUIToolkit.Instance.playlistToggleBtn.text);
        game.Run(2.2f);
        Assert.False(ApplicationData.KARAOKECONTROLLER.isPlaying);
        // At 2.2 s the 2 s song B is over and the 0.5 s delay is running; the next-track text
        // shows A with about no time left.
        Assert.StartsWith("Следующий трек: A; через 0:00", GameObject.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single(t => t.name == "NextTrackName").text);
        game.Run(0.5f);
        // By 2.7 s the delay has passed and A plays.
        Assert.True(ApplicationData.KARAOKECONTROLLER.isPlaying);
        Assert.Equal("A", ApplicationData.tittleKaraoke.text);

        game.Do("click playlist-next-btn");
        // Next skips straight to C, which empties the queue.
        Assert.Equal("C", ApplicationData.tittleKaraoke.text);
        Assert.Empty(Game.Rows("playlist-list"));
        game.Do("click playlist-stop-btn");
        Assert.False(ApplicationData.KARAOKECONTROLLER.isPlaying);
        Assert.False(ApplicationData.playPlaylist);
        game.Do("double-click collection-list 0");
        game.Do("click playlist-clear-btn");
        Assert.Empty(Game.Rows("playlist-list"));
    }

    [Fact]
    public void EmptyAndEndedPlaylistSayOneDialogAtATime()
    {
        using Game game = Start("A", "B");
        game.Do("click playlist-start-btn");
        game.Do("click playlist-next-btn");
        // Starting and then pressing next on an empty queue leave just one dialog.
        Assert.Equal(new[] { "Плейлист пуст!" }, Dialogs());
        game.Do("drag DialogMovingPanel 100 50");
        // Dragging the dialog's title panel moves the dialog to the dragged point.
        Assert.Equal(new Vector2(100, 50), (Vector2)Object.FindObjectsByType<Dialog>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)[0].transform.position);
        game.Do("click DialogOkBtn");
        Assert.Empty(Dialogs());

        game.Do("double-click collection-list 0");
        game.Do("double-click collection-list 1");
        game.Do("click playlist-start-btn");
        game.Run(2.2f);
        game.Do("click playlist-clear-btn");
        game.Run(0.5f);
        // A ends at 2 s with B still queued; clearing during the delay means nothing is left when
        // the delay ends, so the playlist stops with the ended message.
        Assert.Equal(new[] { "Плейлист закончился!" }, Dialogs());
        Assert.False(ApplicationData.playPlaylist);
        game.Run(3f);
        // Within 3 s the dialog has closed without any click.
        Assert.Empty(Dialogs());
    }

    [Fact]
    public void SongThatCannotBeLoadedStopsThePlaylist()
    {
        using Game game = Start("A");
        File.WriteAllText(Path.Combine(game.data, "Songs", "Broken.kfn"), "broken");
        // AddToPlaylist queues directly by name and path; Broken.kfn holds plain text.
        ApplicationData.collectionController.AddToPlaylist("A", Path.Combine(game.data, "Songs", "A.kfn"));
        ApplicationData.collectionController.AddToPlaylist("Broken", Path.Combine(game.data, "Songs", "Broken.kfn"));
        game.Do("click playlist-start-btn");
        game.Run(2.7f);
        // By 2.7 s A (2 s) and the 0.5 s delay are over, and loading Broken fails with a dialog
        // naming the file; the playlist and playback both stop.
        Assert.Equal(new[] { "Не удалось загрузить трек:\nBroken.kfn" }, Dialogs());
        Assert.False(ApplicationData.playPlaylist);
        Assert.False(ApplicationData.KARAOKECONTROLLER.isPlaying);
    }
}
