/*
 * Keeps the song collections behind the UI Toolkit collection list, plus a separate playlist list.
 * The shown collection is filtered by the search field. A double click on a row appends its track
 * to the playlist, and a right click adds it to or removes it from Favourites, which is written
 * back through PlaylistStatic. Awake registers the controller in ApplicationData and selects the
 * all-tracks collection. Start needs InitUIToolkit.Instance to exist; it loads every saved
 * collection and the favourites, then asks InitUIToolkit to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQL;
using UnityEngine;
using UnityEngine.UIElements;

public class CollectionController : MonoBehaviour
{
    /// <summary>
    /// The playlist in order; the same track may appear more than once.
    /// </summary>
    public List<(string name, string path)> _allTracksPlaylist = new List<(string name, string path)>();
    public Playlist _currentCollection;
    public ListView _listViewPlaylist;

    /// <summary>
    /// Its list is rebuilt from every loaded collection each time this collection is shown.
    /// </summary>
    private Playlist allTracks = new Playlist("Tracks") { list = new List<(string name, string path)>() };
    private Playlist favourites = new Playlist("Favourites") { list = new List<(string name, string path)>() };
    /// <summary>
    /// The filtered tracks bound to the rows; each row's userData is an index into this list, not
    /// into the source collection.
    /// </summary>
    private List<(string name, string path)> shownTracks = new List<(string name, string path)>();

    /// <summary>
    /// Shared by every row, so two clicks are timed together even when they land on different rows.
    /// </summary>
    float lastClickTime = float.NegativeInfinity;
    const float doubleClickThreshold = 0.35f;

    void Awake()
    {
        ApplicationData.collectionController = this;
        _currentCollection = allTracks;
    }

    async void Start()
    {
        _listViewPlaylist = InitUIToolkit.Instance.playlistList;
        InitUIToolkit.Instance.searchField.RegisterValueChangedCallback(evt => InitializeListViewCollection());
        InitializeListViewPlaylist(false);

        // Сохранённые коллекции и избранное
        List<Playlist> savedCollections = new List<Playlist>();
        // Collections are loaded one after another and published to ApplicationData only once all
        // of them are ready.
        foreach (PlaylistsInfo info in await PlaylistsInfo.GetPlaylistsInfo())
        {
            Playlist playlist = new Playlist(info.Name);
            await playlist.InitializePlaylistAsync();
            savedCollections.Add(playlist);
        }
        ApplicationData.globalKaraokeLists = savedCollections;
        favourites.list = await PlaylistStatic.GetTracksAsync("Favourites");

        InitUIToolkit.Instance.UpdateViewFromExternalCollections();
    }

    public void LoadLocalCollection()
    {
        _currentCollection = allTracks;
        InitializeListViewCollection();
    }

    public void LoadFavouriteCollection()
    {
        _currentCollection = favourites;
        InitializeListViewCollection();
    }

    public void UpdateViewFromExternalCollections(string name)
    {
        // An unknown name leaves the current collection and the list unchanged.
        Playlist collection = ApplicationData.globalKaraokeLists.FirstOrDefault(p => p.playlistInfo.Name == name);
        if (collection == null) return;

        _currentCollection = collection;
        InitializeListViewCollection();
    }

    // Текущая коллекция с учётом поиска: все слова запроса есть в названии, диакритика не важна
    public void InitializeListViewCollection()
    {
        if (_currentCollection == allTracks)
        {
            // Tracks that appear in several collections appear that many times here.
            allTracks.list = ApplicationData.globalKaraokeLists.Where(p => p.list != null).SelectMany(p => p.list).ToList();
        }

        // The query is lower-cased, passed through FileServer.RemoveDiacritics and split on spaces
        // with empty parts dropped. A track is kept when every word is a substring of its name
        // treated the same way, so "love me" keeps "Me and My Love". An empty query keeps every
        // track, because All over no words is true.
        string[] words = FileServer.RemoveDiacritics(InitUIToolkit.Instance.searchField.value.ToLowerInvariant())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        shownTracks = (_currentCollection.list ?? new List<(string name, string path)>())
            .Where(track => words.All(word => FileServer.RemoveDiacritics(track.name.ToLowerInvariant()).Contains(word)))
            .ToList();

        ListView listView = InitUIToolkit.Instance.collectionList;
        listView.itemsSource = shownTracks;
        listView.makeItem = MakeCollectionItem;
        listView.bindItem = (element, i) =>
        {
            // The row index is stored so the click handlers can find the track behind the row.
            element.userData = i;
            ((Label)element).text = shownTracks[i].name;
        };
        listView.Rebuild();
    }

    VisualElement MakeCollectionItem()
    {
        Label item = new Label();
        item.AddToClassList("collection-list-item");

        // Двойной клик - в плейлист
        item.RegisterCallback<ClickEvent>(evt =>
        {
            float now = Time.realtimeSinceStartup;
            // Two clicks less than 0.35 s apart count as a double click.
            if (now - lastClickTime < doubleClickThreshold)
            {
                var track = shownTracks[(int)item.userData];
                AddToPlaylist(track.name, track.path);
                // Resetting the time makes a third quick click start a new pair instead of adding
                // the track again.
                lastClickTime = float.NegativeInfinity;
            }
            else
            {
                lastClickTime = now;
            }
        });

        // Правый клик - в избранное или из избранного
        item.RegisterCallback<MouseDownEvent>(evt =>
        {
            // Button 1 is the right mouse button.
            if (evt.button == 1)
            {
                ToggleFavourite(shownTracks[(int)item.userData]);
            }
        });
        return item;
    }

    async void ToggleFavourite((string name, string path) track)
    {
        // Tuple equality compares both name and path. The list changes before the save is awaited,
        // and removal passes the whole remaining list while adding passes only the new track.
        if (favourites.list.Contains(track))
        {
            favourites.list.Remove(track);
            await PlaylistStatic.UpdateTable("Favourites", favourites.list, false);
            ApplicationData.StringInfo.text = "Удалено из избранного: " + track.name;
        }
        else
        {
            favourites.list.Add(track);
            await PlaylistStatic.UpdateTable("Favourites", new List<(string name, string path)> { track }, true);
            ApplicationData.StringInfo.text = "Добавлено в избранное: " + track.name;
        }

        // Only the favourites view needs a refresh, since the other collections do not change
        // here.
        if (_currentCollection == favourites)
        {
            InitializeListViewCollection();
        }
    }

    public void AddToPlaylist(string name, string path)
    {
        _allTracksPlaylist.Add((name, path));
        InitializeListViewPlaylist(true);
        ApplicationData.StringInfo.text = "Добавлено в плейлист: " + name;
    }

    public void ClearPlaylist()
    {
        _allTracksPlaylist.Clear();
        InitializeListViewPlaylist(false);
    }

    public void InitializeListViewPlaylist(bool scrollToLast)
    {
        _listViewPlaylist.itemsSource = _allTracksPlaylist;
        _listViewPlaylist.makeItem = () => new Label();
        // Rows are numbered from 1 before the track name.
        _listViewPlaylist.bindItem = (element, i) =>
        {
            ((Label)element).text = $"{i + 1}. {_allTracksPlaylist[i].name}";
        };
        _listViewPlaylist.Rebuild();

        // Scrolling happens only after an addition, and never on an empty list.
        if (scrollToLast && _allTracksPlaylist.Count > 0)
        {
            _listViewPlaylist.ScrollToItem(_allTracksPlaylist.Count - 1);
        }
    }

    public void FlagOpenSettings()
    {
        ApplicationData.nowInSettings = true;
    }

    // Координаты панели UI Toolkit в координаты экрана, ось Y не переворачивается
    public Vector2 PanelToScreenWithoutInverse(Vector2 panelPosition)
    {
        // Each axis is scaled by the ratio of screen size to panel size. With a root 1280 wide on
        // a 1920-pixel screen, x = 640 becomes 960.
        VisualElement root = InitUIToolkit.Instance.root;
        return new Vector2(panelPosition.x * Screen.width / root.resolvedStyle.width,
            panelPosition.y * Screen.height / root.resolvedStyle.height);
    }
}
