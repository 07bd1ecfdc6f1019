/*
 * Runs an embedded HTTP server inside a Unity scene so a browser on the local network can view and
 * control karaoke playback, playlists, collections, background media and settings. Start loads an
 * HTML page from Resources and binds an HttpListener on the first port, counting up from port,
 * that starts, then shows the URL as text and as a QR image. A background thread accepts
 * connections and hands each one to the thread pool, where ProcessRequest routes it by method and
 * path to a handler that writes JSON or plain text. Handlers that change scene objects enqueue a
 * closure under actionQueueLock, and Update runs those closures on the main thread, often after
 * the reply has gone out. StopServer, run from OnDestroy and OnApplicationQuit, aborts in-flight
 * responses, closes the listener and joins the accept thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using TMPro;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using SQL;
using UnityEngine.UI;

public class FileServer : MonoBehaviour
{
    /// <summary>
    /// First port tried; StartServer moves up one port per failed attempt, so with 8080 the server
    /// ends up on one of 8080 to 8089.
    /// </summary>
    public int port = 8080; 
    /// <summary>
    /// Recreated on each start attempt and set to null by StopServer; Listen exits its loop once
    /// this is null or no longer listening.
    /// </summary>
    private HttpListener listener;
    /// <summary>
    /// Background thread running Listen. Being a background thread, it does not keep the process
    /// alive by itself.
    /// </summary>
    private Thread serverThread;
    /// <summary>
    /// Contexts whose requests are still being handled on pool threads, kept so StopServer can
    /// abort them. Always read or changed under activeContextsLock, because pool threads and the
    /// main thread both touch it.
    /// </summary>
    private readonly List<HttpListenerContext> activeContexts = new List<HttpListenerContext>();
    private readonly object activeContextsLock = new object();
    /// <summary>
    /// Page text served for GET /. SendHtmlPage answers 500 while this is null or empty.
    /// </summary>
    private string htmlContent;
    /// <summary>
    /// Set before StartServer and cleared first in StopServer. Listen and ProcessRequest check it
    /// so that late requests and errors raised during shutdown are dropped quietly.
    /// </summary>
    private bool isRunning = false;
    /// <summary>
    /// Work that has to run on the Unity main thread, filled by request handlers on pool threads
    /// and emptied by Update. Every access goes through actionQueueLock.
    /// </summary>
    Queue<Action> mainThreadActions = new Queue<Action>();

    [SerializeField]
    private CollectionController collectionController;
    [SerializeField]
    private RawImage rawImageQR;
    [SerializeField]
    private TextMeshProUGUI textUtl;

    private object actionQueueLock = new object();


    void Start()
    {
        // The server starts once, when the component starts. Nothing here restarts it after
        // StopServer.
        InitializeServer();
    }

    private void InitializeServer()
    {
        try
        {
            // Load HTML from Resources
            TextAsset htmlAsset = Resources.Load<TextAsset>("index");
            // If the page asset is missing, the method returns before isRunning is set, so no
            // listener is ever created and the UI keeps whatever text it had.
            if (htmlAsset == null)
            {
                Debug.LogError("Failed to load HTML: index file not found in Resources");
                return;
            }
            htmlContent = htmlAsset.text;

            // Start server
            isRunning = true;
            // StartServer writes the chosen URL into textUtl, and the log line below reads it back
            // from there.
            StartServer();

            Debug.Log($"Server initialized on {textUtl.text}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Initialization failed: {ex}");
        }
    }

    /// <summary>
    /// Tries up to ten consecutive ports. Each attempt builds a fresh listener, and it stops at the
    /// first one whose Start succeeds. Example: if 8080 and 8081 fail to bind, the loop ends with
    /// attempts at 2 and serves on 8082.
    /// </summary>
    private void StartServer()
    {
        bool started = false;
        int attempts = 0;

        while (!started && attempts < 10)
        {
            listener = new HttpListener();
            // Three prefixes per port let the page answer by localhost, by loopback address and by
            // this machine's LAN IPv4 address, the last being the one shown to users.
            listener.Prefixes.Add($"http://localhost:{port + attempts}/");
            listener.Prefixes.Add($"http://127.0.0.1:{port + attempts}/");
            listener.Prefixes.Add($"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{port + attempts}/");
            // The QR image and URL text are set before Start is tried, so after a failed attempt
            // the next loop pass overwrites them. If all attempts fail, they show the last port
            // tried.
            rawImageQR.texture = QRTextureGenerator.GenerateQRCodeTexture($"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{port + attempts}/", 10);
            textUtl.text = $"http://{IPManager.GetIP(ADDRESSFAM.IPv4)}:{port + attempts}/";

            try
            {
                // Start throws if the port cannot be bound, for example because it is already in
                // use, and control then goes to the catch, which moves on to the next port.
                listener.Start();
                serverThread = new Thread(Listen);
                serverThread.IsBackground = true;
                serverThread.Start();
                started = true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"Failed to start server: {ex}");
                // attempts equals 9 only on the tenth and final failure. The remote button is then
                // marked with the error class and disabled so the remote option cannot be used.
                if (attempts == 9)
                { 
                    InitUIToolkit.Instance.remoteBtn.AddToClassList("error");
                    InitUIToolkit.Instance.remoteBtn.SetEnabled(false);
                }
                attempts++;
            }
        }
    }

    /// <summary>
    /// Accept loop on serverThread. GetContext blocks until a request arrives, and each request is
    /// then processed on the thread pool, so one slow handler does not hold up other connections.
    /// </summary>
    private void Listen()
    {
        try
        {
            while (isRunning && listener != null && listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    // The lambda captures this iteration's context, so each queued work item
                    // handles its own request.
                    ThreadPool.QueueUserWorkItem(o => ProcessRequest(context));
                }
                catch (HttpListenerException)
                {
                   
                }
                catch (ObjectDisposedException)
                {
                    
                }
                catch (Exception ex)
                {
                    // Other errors are logged only while the server is meant to be running, so
                    // that errors raised during shutdown stay out of the log.
                    if (isRunning)
                    {
                        Debug.LogError($"Listener error: {ex}");
                    }
                }
            }
        }
        finally
        {
            Debug.Log("Listener thread exiting");
        }
    }

    /// <summary>
    /// Runs on a pool thread for each request. It registers the context, sets shared headers,
    /// dispatches on exact method and path matches, and in every case unregisters the context and
    /// closes the response in the finally block.
    /// </summary>
    private void ProcessRequest(HttpListenerContext context)
    {
        // A request accepted just before shutdown is dropped here without a reply and without
        // being tracked.
        if (!isRunning) return;

        // Добавляем контекст в список активных
        lock (activeContextsLock)
        {
            activeContexts.Add(context);
        }

        var request = context.Request;
        var response = context.Response;

        response.ContentEncoding = Encoding.UTF8;
        // CORS headers let the page's scripts call these endpoints even when the page is loaded
        // from another origin. Only GET and POST are listed, matching the two methods routed
        // below.
        response.AddHeader("Access-Control-Allow-Origin", "*");
        response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
        response.AddHeader("Access-Control-Allow-Headers", "Content-Type");

        try
        {
            Debug.Log($"{request.HttpMethod} {request.Url}");

            if (request.HttpMethod == "GET")
            {
                // AbsolutePath excludes the query string, so GET /search?q=abc still matches
                // /search. The comparison is exact and case-sensitive, so a trailing slash or a
                // different case falls through to 404.
                if (request.Url.AbsolutePath == "/")
                {
                    SendHtmlPage(response);
                }
                else if (request.Url.AbsolutePath == "/search")
                {
                    ProcessSearchRequest(request, response);
                }
                else if (request.Url.AbsolutePath == "/getPlaylist")
                {
                    ProcessGetPlaylistRequest(response);
                }
                else if (request.Url.AbsolutePath == "/getSettings")
                {
                    ProcessGetSettings(response);
                }
                else if (request.Url.AbsolutePath == "/getCurrentTrack")
                {
                    ProcessGetCurrentTrack(response);
                }
                else if (request.Url.AbsolutePath == "/getCollections")
                {
                    ProcessGetCollections(response);
                }
                else if (request.Url.AbsolutePath == "/getMediaStatus")
                {
                    ProcessGetMediaStatus(response);
                }
                else
                {
                    SendNotFound(response);
                }
            }
            else if (request.HttpMethod == "POST")
            {
                if (request.Url.AbsolutePath == "/addToPlaylist")
                {
                    ProcessAddToPlaylist(request, response);
                }
                else if (request.Url.AbsolutePath == "/playNow")
                {
                    ProcessPlayNow(request, response);
                }
                else if (request.Url.AbsolutePath == "/updateSettings")
                {
                    ProcessUpdateSettings(request, response);
                }
                else if (request.Url.AbsolutePath == "/controlPlayer")
                {
                    ProcessControlPlayer(request, response);
                }
                else if (request.Url.AbsolutePath == "/removeFromPlaylist")
                {
                    ProcessRemoveFromPlaylist(request, response);
                }
                else if (request.Url.AbsolutePath == "/setCollection")
                {
                    ProcessSetCollection(request, response);
                }
                else if (request.Url.AbsolutePath == "/audioBgControl")
                {
                    ProcessAudioBgControl(request, response);
                }
                else if (request.Url.AbsolutePath == "/videoBgControl")
                {
                    ProcessVideoBgControl(request, response);
                }
                else if (request.Url.AbsolutePath == "/channelVolume")
                {
                    ProcessChannelVolume(request, response);
                }
                else if (request.Url.AbsolutePath == "/fullscreen")
                {
                    ProcessFullscreen(request, response);
                }
                else if (request.Url.AbsolutePath == "/setMasterVolume")
                {
                    ProcessSetMasterVolume(request, response);
                }
                else if (request.Url.AbsolutePath == "/setPlaylistEnabled")
                {
                    ProcessSetPlaylistEnabled(request, response);
                }
                else
                {
                    SendNotFound(response);
                }
            }
            else
            {
                // Any method other than GET or POST, such as a CORS preflight OPTIONS request,
                // gets 405.
                SendMethodNotAllowed(response);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Request processing error: {ex}");
            // Handlers that catch their own exceptions never reach here. This catches what escapes
            // them, such as a body that fails to parse in handlers that have no try block.
            SendInternalServerError(response, ex.Message);
        }
        finally
        {
            // Удаляем контекст из списка и закрываем соединение
            lock (activeContextsLock)
            {
                activeContexts.Remove(context);
            }
            // Closing the response sends any buffered body and ends the exchange. Handlers must
            // therefore write everything before returning and must not keep the response for later
            // use.
            response.Close();
        }
    }

    /// <summary>
    /// Safe to call more than once: after the first call listener and serverThread are null, so
    /// only the flag change, the empty context loop and the log line run again.
    /// </summary>
    private void StopServer()
    {
        isRunning = false;

        // Закрываем все активные соединения
        lock (activeContextsLock)
        {
            foreach (var context in activeContexts)
            {
                try
                {
                    // Abort drops the connection without finishing the reply, so pool threads
                    // still writing to these responses get exceptions, which their own handlers
                    // catch.
                    context.Response.Abort();
                }
                catch
                {
                    // Игнорируем ошибки при закрытии
                }
            }
            activeContexts.Clear();
        }

        if (listener != null)
        {
            try
            {
                if (listener.IsListening)
                {
                    // Close unblocks GetContext in Listen, which is what lets the accept thread
                    // leave its loop before the join below.
                    listener.Close();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error stopping listener: {ex}");
            }
            finally
            {
                listener = null;
            }
        }

        if (serverThread != null && serverThread.IsAlive)
        {
            try
            {
                // Waits up to 500 ms for Listen to return. Only if it is still running after that
                // is Abort called, and the catch logs it where the runtime does not support Abort.
                if (!serverThread.Join(500))
                {
                    serverThread.Abort();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error stopping server thread: {ex}");
            }
            finally
            {
                serverThread = null;
            }
        }

        Debug.Log("Server stopped");
    }

    /// <summary>
    /// Serves the page loaded at start as UTF-8 HTML with an explicit length. A write failure is
    /// answered with a 500 text reply instead.
    /// </summary>
    private void SendHtmlPage(HttpListenerResponse response)
    {
        if (string.IsNullOrEmpty(htmlContent))
        {
            SendInternalServerError(response, "HTML content not loaded");
            return;
        }

        try
        {
            byte[] buffer = Encoding.UTF8.GetBytes(htmlContent);

            response.ContentType = "text/html; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = 200;

            response.OutputStream.Write(buffer, 0, buffer.Length);
            Debug.Log("Sent HTML page");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to send HTML: {ex}");
            SendInternalServerError(response, "Failed to send HTML");
        }
    }

    /// <summary>
    /// Reads a JSON body such as {"action":"next"}, checks the action case-insensitively against
    /// five names, queues the matching playlist or karaoke call for the main thread and replies
    /// success without waiting for it to run.
    /// </summary>
    private void ProcessControlPlayer(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                string json = reader.ReadToEnd();
                // JsonUtility leaves fields absent from the JSON at their defaults. A body without
                // action gives a null action, whose ToLower call throws, and the outer catch turns
                // that into an error reply.
                var command = JsonUtility.FromJson<PlayerControlCommand>(json);
                if (!new[] { "play", "pause", "stop", "next", "restart" }.Contains(command.action.ToLower()))
                {
                    SendErrorResponse(response, "Unknown command: " + command.action);
                    return;
                }

                // The command is validated before queuing, so an unknown action gets an error
                // reply here and nothing is queued.
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        try
                        {
                            switch (command.action.ToLower())
                            {
                                case "play":
                                    // "play" forces the playlist to start, while "pause" calls
                                    // PlayPause with false on the karaoke controller. The two go
                                    // to different controllers.
                                    ApplicationData.playlistController.StartPlaylistForced();
                                    break;
                                case "pause":
                                    ApplicationData.KARAOKECONTROLLER.PlayPause(false);
                                    break;
                                case "stop":
                                    ApplicationData.playlistController.StopPlaylist(true);
                                    break;
                                case "next":
                                    ApplicationData.playlistController.NextTrack(true);
                                    break;
                                case "restart":
                                    ApplicationData.KARAOKECONTROLLER.RestartKFN();
                                    break;
                                default:
                                    SendErrorResponse(response, "Unknown command: " + command.action);
                                    break;
                            }
                        }
                        catch
                        {
                        }
                    });
                }

                SendJsonResponse(response, new SimpleResponse { success = true });
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error processing player control: {ex}");
            SendErrorResponse(response, "Failed to execute command: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the reply from the karaoke controller's state at request time: the title text while
    /// playing, otherwise the fixed name "Vocalize Karaoke".
    /// </summary>
    private void ProcessGetCurrentTrack(HttpListenerResponse response)
    {
        try
        {
            var responseData = new CurrentTrackResponse
            {
                trackName = ApplicationData.KARAOKECONTROLLER.isPlaying? ApplicationData.KARAOKECONTROLLER.titleKaraoke.text:"Vocalize Karaoke",
                isPlaying =ApplicationData.KARAOKECONTROLLER.isPlaying
            };

            SendJsonResponse(response, responseData);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error getting current track: {ex}");
            SendErrorResponse(response, "Failed to get current track info");
        }
    }

    /// <summary>
    /// Query parameters: q is the search text, and offset and limit page the results. A missing or
    /// non-numeric offset gives 0 and a missing limit gives 100, so ?q=love&amp;limit=x returns the
    /// first 100 matches.
    /// </summary>
    private void ProcessSearchRequest(HttpListenerRequest request, HttpListenerResponse response)
    {
        string query = request.QueryString["q"] ?? "";

        int offset = int.TryParse(request.QueryString["offset"], out int o) ? o : 0;
        int limit = int.TryParse(request.QueryString["limit"], out int l) ? l : 100;

        List<(string name, string path)> results = SearchFiles(query, offset, limit);
        SendSearchResults(response, results);
    }

    /// <summary>
    /// Copies each playlist entry's name and path into a serializable TrackData, since the JSON
    /// reply is made from TrackData objects, not from the playlist entries themselves.
    /// </summary>
    private void ProcessGetPlaylistRequest(HttpListenerResponse response)
    {
        try
        {
            List<TrackData> playlistData = new List<TrackData>();
            foreach (var item in collectionController._allTracksPlaylist)
            {
                playlistData.Add(new TrackData { name = item.name, path = item.path });
            }

            var responseData = new PlaylistResponse
            {
                success = true,
                playlist = playlistData
            };

            SendJsonResponse(response, responseData);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error processing playlist request: {ex}");
            SendErrorResponse(response, "Failed to get playlist");
        }
    }

    /// <summary>
    /// Finds the entry by exact name and path on the request thread. Only the removal and the list
    /// view rebuild are deferred to the main thread, using the index captured here.
    /// </summary>
    private void ProcessRemoveFromPlaylist(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                string json = reader.ReadToEnd();
                var data = JsonUtility.FromJson<TrackData>(json);

                // FindIndex returns the first match, so if the same track is in the playlist
                // twice, only the earlier copy is removed.
                int index = collectionController._allTracksPlaylist.FindIndex(x => x.name == data.name && x.path == data.path);
                if (index >= 0)
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            try
                            {
                                collectionController._allTracksPlaylist.RemoveAt(index);
                                collectionController._listViewPlaylist.Rebuild(); // Обновляем основной плейлист
                            }
                            catch
                            {
                                
                            }
                        });
                    }

                    // Success is reported once the entry has been found. Any exception later in
                    // the queued removal is swallowed and never reaches the client.
                    SendJsonResponse(response, new SimpleResponse { success = true });
                }
                else
                {
                    SendErrorResponse(response, "Item not found in playlist");
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error removing from playlist: {ex}");
            SendErrorResponse(response, "Failed to remove from playlist");
        }
    }

    /// <summary>
    /// Serializes with Unity's JsonUtility, which writes the public fields of [Serializable]
    /// classes. The status code is left at the response default of 200, so error replies built on
    /// this still return 200 and carry the failure in success and error.
    /// </summary>
    private void SendJsonResponse(HttpListenerResponse response, object data)
    {
        string json = JsonUtility.ToJson(data);
        byte[] buffer = Encoding.UTF8.GetBytes(json);

        response.ContentType = "application/json";
        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Error replies share SimpleResponse's shape, so the page checks the success field instead of
    /// the HTTP status.
    /// </summary>
    private void SendErrorResponse(HttpListenerResponse response, string message)
    {
        var errorResponse = new SimpleResponse { success = false, error = message };
        SendJsonResponse(response, errorResponse);
    }

    /// <summary>
    /// Main-thread pump, called by Unity each frame. It drains every queued action in order while
    /// holding actionQueueLock, so request threads trying to enqueue wait until the whole batch has
    /// run.
    /// </summary>
    void Update()
    {
        lock (actionQueueLock)
        {
            while (mainThreadActions.Count > 0)
            {
                Action action = mainThreadActions.Dequeue();
                try
                {
                    // Each action is wrapped on its own, so one failing action is logged and the
                    // remaining actions in the queue still run this frame.
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error executing main thread action: {ex}");
                }
            }
        }
    }

    /// <summary>
    /// Replies OK before anything is added. The add runs on a later frame, and its failures only
    /// show in the log.
    /// </summary>
    private void ProcessAddToPlaylist(HttpListenerRequest request, HttpListenerResponse response)
    {
        // A body that is not valid JSON throws here, before any reply, and ProcessRequest answers
        // it with 500.
        var data = ReadPostData<FileData>(request);
        Debug.Log("Adding to playlist: " + data.name);
        SendOk(response);

        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                try
                {
                    // Код добавления в очередь
                    collectionController.AddToPlaylist(data.name, data.path);
                    Debug.Log("Successfully added to playlist: " + data.name);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error adding to playlist: {ex}");
                }
            });
        }
    }

    /// <summary>
    /// Starts the file at the posted path on the karaoke controller directly, bypassing the
    /// playlist. As with adding, the client gets OK before playback is attempted.
    /// </summary>
    private void ProcessPlayNow(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<FileData>(request);
        Debug.Log("Playing now: " + data.name);

        SendOk(response);

        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                try
                {
                    ApplicationData.KARAOKECONTROLLER.StartKFN(data.path);
                    Debug.Log("Successfully started playing: " + data.name);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error starting playback: {ex}");
                }
            });
        }
    }

    /// <summary>
    /// Always decodes the body as UTF-8, whatever charset the request declares, unlike
    /// ProcessControlPlayer and ProcessRemoveFromPlaylist, which use the request's own encoding.
    /// </summary>
    private T ReadPostData<T>(HttpListenerRequest request) where T : new()
    {
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            return JsonUtility.FromJson<T>(reader.ReadToEnd());
        }
    }

    /// <summary>
    /// The search results are tuples, which JsonUtility cannot serialize, so each one is copied
    /// into a FileData first. The reply has the shape {"results":[{"name":..,"path":..}]}.
    /// </summary>
    private void SendSearchResults(HttpListenerResponse response, List<(string name, string path)> results)
    {
        var responseData = new SearchResponse
        {
            results = new List<FileData>()
        };

        foreach (var item in results)
        {
            responseData.results.Add(new FileData
            {
                name = item.name,
                path = item.path
            });
        }

        try
        {
            string json = JsonUtility.ToJson(responseData);
            byte[] buffer = Encoding.UTF8.GetBytes(json);

            response.ContentType = "application/json; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = 200;

            response.OutputStream.Write(buffer, 0, buffer.Length);
            Debug.Log($"Sent {results.Count} search results");
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to send search results: {ex}");
            SendInternalServerError(response, "Failed to send search results");
        }
    }

    /// <summary>
    /// Matches tracks in the current collection whose name contains every space-separated word of
    /// the query, ignoring case and accents, and stops once maxResults matches are found. Example:
    /// "ele mon" matches "Élément Mondial", since both words appear after accent stripping.
    /// </summary>
    private List<(string name, string path)> SearchFiles(string query, int maxResults = 100)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // An empty or whitespace query returns a copy of the whole current collection, with no
            // maxResults cut. The paging overload still applies offset and limit to it afterwards.
            return new List<(string name, string path)>(collectionController._currentCollection.list);
        }

        var searchWords = query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                             .Select(w => w.Trim().ToLower())
                             .ToArray();

        var results = new List<(string name, string path)>();

        foreach (var track in collectionController._currentCollection.list)
        {
            bool allWordsMatch = true;
            string lowerName = track.name.ToLower();

            foreach (var word in searchWords)
            {
                // Both the track name and the word are stripped of accents and lower-cased with
                // invariant rules, so "é" in either one compares equal to "e".
                if (!RemoveDiacritics(lowerName).ToLowerInvariant().Contains(RemoveDiacritics(word.Trim()).ToLowerInvariant()))
                {
                    allWordsMatch = false;
                    break;
                }
            }

            if (allWordsMatch)
            {
                results.Add(track);

                if (results.Count >= maxResults)
                    break;
            }
        }

        return results;
    }

    /// <summary>
    /// Collects only enough matches to cover the requested page, then skips and takes. Example:
    /// offset 20 and limit 10 gather up to 30 matches and return matches 21 to 30, or fewer if
    /// fewer exist.
    /// </summary>
    private List<(string name, string path)> SearchFiles(string query, int offset, int limit)
    {
        return SearchFiles(query, offset + limit).Skip(offset).Take(limit).ToList();
    }

    /// <summary>
    /// Decomposes text to Unicode form D, which splits an accented letter such as "é" into "e" plus
    /// a combining accent. It then drops every non-spacing mark and recomposes to form C, giving
    /// "e". Null or empty input is returned unchanged.
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var normalizedString = text.Normalize(NormalizationForm.FormD);
        var stringBuilder = new StringBuilder();

        foreach (var c in normalizedString)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
                stringBuilder.Append(c);
        }

        return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
    }

    private void SendOk(HttpListenerResponse response)
    {
        SendTextResponse(response, 200, "OK");
    }

    private void SendNotFound(HttpListenerResponse response)
    {
        SendTextResponse(response, 404, "Not Found");
    }

    private void SendMethodNotAllowed(HttpListenerResponse response)
    {
        SendTextResponse(response, 405, "Method Not Allowed");
    }

    private void SendInternalServerError(HttpListenerResponse response, string message)
    {
        SendTextResponse(response, 500, "Internal Server Error: " + message);
    }

    /// <summary>
    /// Shared writer for plain-text replies: UTF-8 body, explicit length and the given status.
    /// Write failures, for example after the connection has been aborted, are only logged, since no
    /// other reply is possible.
    /// </summary>
    private void SendTextResponse(HttpListenerResponse response, int statusCode, string text)
    {
        try
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);

            response.ContentType = "text/plain; charset=utf-8";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = buffer.Length;
            response.StatusCode = statusCode;

            response.OutputStream.Write(buffer, 0, buffer.Length);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to send error response: {ex}");
        }
    }

    // Вспомогательные классы
    [Serializable]
    private class FileData
    {
        /// <summary>
        /// Field names are the JSON keys exchanged with the page, because JsonUtility maps by field
        /// name. Renaming any field in these nested classes changes the wire format.
        /// </summary>
        public string name;
        public string path;
    }

    [Serializable]
    private class SearchResponse
    {
        public List<FileData> results;
    }

    private void OnDestroy()
    {
        // Stops the server when the component or its scene object is destroyed, so the port is
        // released even without an application quit.
        StopServer();
    }

    private void OnApplicationQuit()
    {
        // Both quit and destroy may run during shutdown; StopServer is written to be repeated. The
        // blocks below close any listener or thread that is still referenced afterwards.
        StopServer();

        // Дополнительная защита от зависших потоков
        if (listener != null)
        {
            try { listener.Close(); } catch { }
            listener = null;
        }

        if (serverThread != null && serverThread.IsAlive)
        {
            try { serverThread.Abort(); } catch { }
            serverThread = null;
        }
    }

    [Serializable]
    public class PlayerControlCommand
    {
        public string action;
    }

    [Serializable]
    public class CurrentTrackResponse
    {
        public string trackName;
        public bool isPlaying;
    }

    [Serializable]
    public class TrackData
    {
        public string name;
        public string path;
    }

    [Serializable]
    public class PlaylistResponse
    {
        public bool success;
        public List<TrackData> playlist;
    }

    [Serializable]
    public class SimpleResponse
    {
        public bool success;
        public string error;
    }

    [Serializable]
    public class SetCollectionRequest
    {
        /// <summary>
        /// Collection name as offered by GET /getCollections: "Tracks" and "Favourites" are handled
        /// specially, and any other name is looked up among the external collections.
        /// </summary>
        public string name;
    }

    [Serializable]
    public class CollectionListResponse
    {
        public bool success;
        public List<string> collections;
    }

    /// <summary>
    /// Queues the collection switch for the main thread and replies success at once, so a name that
    /// fails to load is not reported back to the client.
    /// </summary>
    private void ProcessSetCollection(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            var data = ReadPostData<SetCollectionRequest>(request);
            string collectionName = data.name;

            // Добавляем задачу в очередь для главного потока
            lock (actionQueueLock)
            {
                mainThreadActions.Enqueue(() =>
                {
                    // Код, требующий доступа к объектам Unity, выполняется в главном потоке
                    if(collectionName == "Tracks")
                    {
                        ApplicationData.collectionController.LoadLocalCollection();
                    }
                    else if (collectionName == "Favourites")
                    {
                        ApplicationData.collectionController.LoadFavouriteCollection();
                    }
                    else
                    {
                        ApplicationData.collectionController.UpdateViewFromExternalCollections(collectionName);
                    }
                    
                });
            }

            SendJsonResponse(response, new SimpleResponse { success = true });
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error setting collection: {ex}");
            SendErrorResponse(response, "Failed to switch collection");
        }
    }

    private void ProcessGetCollections(HttpListenerResponse response)
    {
        try
        {
            // Each Prepend puts its item at the front, so the order comes out as "Favourites",
            // then "Tracks", then the names of the global karaoke lists in their own order.
            var collections = ApplicationData.globalKaraokeLists.Select(c => c.playlistInfo.Name).Prepend("Tracks").Prepend("Favourites").ToList();
            var responseData = new CollectionListResponse
            {
                success = true,
                collections = collections
            };

            SendJsonResponse(response, responseData);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error getting collections: {ex}");
            SendErrorResponse(response, "Failed to get collections");
        }
    }

    [Serializable]
    public class ControlCommand
    {
        public string action;
        /// <summary>
        /// Kept as a string for every action. "mode" parses it as an int, and "volume" converts it
        /// as an int percentage.
        /// </summary>
        public string value;
    }

    [Serializable]
    public class ChannelVolumeCommand
    {
        /// <summary>
        /// One-based channel number; SetChannelVolume subtracts one to index the audio objects.
        /// </summary>
        public int channel;
        public int value;
    }

    /// <summary>
    /// Dispatches one background-audio action per request and always replies OK, including for
    /// actions it does not recognise, which queue nothing.
    /// </summary>
    private void ProcessAudioBgControl(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<ControlCommand>(request);

        switch (data.action)
        {
            case "stop":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        ApplicationData.audioSourceBackground.StopPlay();
                    });
                }
                break;
            case "next":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        ApplicationData.audioSourceBackground.NextTrack();
                    });
                }
                break;
            case "mute":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        // Reads the mute button's current "active" class on the main thread and
                        // sets the coffee-break toggle to match before applying it through the
                        // view controller.
                        if (InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active"))
                        {
                            ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = true;
                            ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();

                        }
                        else
                        {
                            ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = false;
                            ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();

                        }
                    });
                }
                break;
            case "mode":
                // A mode value that does not parse as an int is dropped without a reply error,
                // since OK is still sent.
                if (int.TryParse(data.value, out int mode))
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            ApplicationData.audioSourceBackground.SetMode(mode);
                        });
                    }
                }
                break;
            case "volume":
                
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            // Converts the value inside the queued action, so a non-numeric value
                            // throws in Update, where it is logged, after the client has already
                            // received OK. Example: "40" sets both the slider and the source to
                            // 0.4.
                            InitUIToolkit.Instance.audioPhoneSliderVolume.value = Convert.ToInt32(data.value) / 100f;
                            ApplicationData.audioSourceBackground.SetVolume(Convert.ToInt32(data.value) / 100f);
                        });
                    }
                
                break;
        }

        SendOk(response);
    }

    /// <summary>
    /// Same pattern as the audio handler, for the background video player. There is no volume
    /// action, and mute only sets the toggle's isOn without calling an apply method.
    /// </summary>
    private void ProcessVideoBgControl(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<ControlCommand>(request);

        switch (data.action)
        {
            case "stop":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        ApplicationData.videoPlayerBackground.StopPlaylist();
                    });
                }
                break;
            case "next":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        ApplicationData.videoPlayerBackground.PlayNext();
                    });
                }
                break;
            case "mute":
                lock (actionQueueLock)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        if (InitUIToolkit.Instance.videophoneMuteBtn.ClassListContains("active"))
                        {
                            ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = true;
                        }
                        else
                        {
                            ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = false;
                        }
                    });
                }
                break;
            case "mode":
                if (int.TryParse(data.value, out int mode))
                {
                    lock (actionQueueLock)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            ApplicationData.videoPlayerBackground.SetMode(mode);
                        });
                    }
                }
                break;
        }

        SendOk(response);
    }

    private void ProcessChannelVolume(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<ChannelVolumeCommand>(request);

        // Queues the change and replies OK without checking the channel or the value range.
        SetChannelVolume(data.channel, data.value);
        SendOk(response);
    }

    /// <summary>
    /// Sets one audio object's volume and mirrors it on that channel's UI slider. Example: channel
    /// 2 with value 60 sets _allAudioObjects[1] to 0.6 and track2VolumeSlider to 0.6.
    /// </summary>
    private void SetChannelVolume(int channel, int value)
    {
        // Запускаем выполнение в главном потоке
        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                // Устанавливаем громкость для соответствующего канала
                if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count >= channel)
                {
                    ApplicationData.KARAOKECONTROLLER._allAudioObjects[channel-1].volume = value/100f;
                }

                // Only channels 1 to 3 have sliders, so higher channels change the audio object
                // without a slider update.
                if(channel == 1)
                {
                    InitUIToolkit.Instance.track1VolumeSlider.value = value / 100f;
                }
                else if (channel == 2)
                {
                    InitUIToolkit.Instance.track2VolumeSlider.value = value / 100f;
                }
                else if (channel == 3)
                {
                    InitUIToolkit.Instance.track3VolumeSlider.value = value / 100f;
                }
                
            });
        }
    }

    /// <summary>
    /// The request body is not read. Each POST queues one ToggleSecondDisplay call on the main
    /// thread.
    /// </summary>
    private void ProcessFullscreen(HttpListenerRequest request, HttpListenerResponse response)
    {
        // Запускаем выполнение в главном потоке
        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                SetAppFullscreen();
            });
        }

        SendOk(response);
    }

    private void SetAppFullscreen()
    {
        // The second-screen button is passed along, presumably so the display controller can
        // update it as well.
        ApplicationData.secondScreen.ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
    }


    [Serializable]
    public class MediaStatusResponse
    {
        public int audioBgMode;
        public int audioBgVolume;
        public bool audioBgMute;
        public int videoBgMode;
        public bool videoBgMute;
        public int ch1Volume;
        public int ch2Volume;
        public int ch3Volume;
        public int masterVolume;  // Master volume (0-100)
        public bool playlistEnabled; // Playlist state
    }

    /// <summary>
    /// Reads the current state directly on the request thread and converts 0 to 1 values into whole
    /// percentages by truncation, so a slider at 0.756 reports 75.
    /// </summary>
    private void ProcessGetMediaStatus(HttpListenerResponse response)
    {
        var status = new MediaStatusResponse
        {
            audioBgMode = ApplicationData.audioSourceBackground.GetAudioPhoneModePlaying(),
            audioBgVolume = (int)(ApplicationData.audioSourceBackground.GetVolume()*100),
            audioBgMute = InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active"),
            videoBgMode = ApplicationData.videoPlayerBackground.GetVideoPhoneModePlaying(),
            videoBgMute = InitUIToolkit.Instance.videophoneMuteBtn.ClassListContains("active"),
            masterVolume = (int)(InitUIToolkit.Instance.MainVolume.value*100),
            playlistEnabled = ApplicationData.playPlaylist
        };

        // For channel volumes
        float ch1Vol = 0f, ch2Vol = 0f, ch3Vol = 0f;
        // Channels with no audio object report 0, even if their slider holds another value.
        if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0) ch1Vol = InitUIToolkit.Instance.track1VolumeSlider.value;
        if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 1) ch2Vol = InitUIToolkit.Instance.track2VolumeSlider.value;
        if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 2) ch3Vol = InitUIToolkit.Instance.track3VolumeSlider.value;

        status.ch1Volume = (int)(ch1Vol * 100);
        status.ch2Volume = (int)(ch2Vol * 100);
        status.ch3Volume = (int)(ch3Vol * 100);
        SendJsonResponse(response, status);
    }

    [Serializable]
    public class SettingsData
    {
        /// <summary>
        /// SettingsData travels in both directions: GET /getSettings fills it from ApplicationData,
        /// and POST /updateSettings passes the parsed object whole to ApplySettings. Field names
        /// are the JSON keys the page uses.
        /// </summary>
        public int playlistDelay;
        public bool showNextTrackTittle;
        public float scrollSens;
        public bool audioPhoneCoffeeBreake;
        public bool videoPhoneAudio;
    }

    private void ProcessGetSettings(HttpListenerResponse response)
    {
        SendJsonResponse(response, new SettingsData
        {
            playlistDelay = ApplicationData.playlistDelay,
            showNextTrackTittle = ApplicationData.showNextTrackTittle,
            scrollSens = ApplicationData.scrollSens,
            audioPhoneCoffeeBreake = ApplicationData.audioPhoneCoffeeBreakeToggle,
            videoPhoneAudio = ApplicationData.videoPhoneAudioToggle
        });
    }

    /// <summary>
    /// A body that fails to parse lands in the catch and gets an error reply. Otherwise success is
    /// returned before ApplySettings runs on the main thread.
    /// </summary>
    private void ProcessUpdateSettings(HttpListenerRequest request, HttpListenerResponse response)
    {
        try
        {
            var data = ReadPostData<SettingsData>(request);

            lock (actionQueueLock)
            {
                mainThreadActions.Enqueue(() =>
                {
                    ApplicationData.viewPrefController.ApplySettings(data);
                });
            }

            SendJsonResponse(response, new SimpleResponse { success = true });
        }
        catch (Exception ex)
        {
            Debug.LogError($"Error updating settings: {ex}");
            SendErrorResponse(response, "Failed to update settings");
        }
    }

    [Serializable]
    public class MasterVolumeCommand
    {
        /// <summary>
        /// Whole percentage from the client. ProcessSetMasterVolume divides by 100 and clamps.
        /// </summary>
        public int value; // 0-100
    }

    [Serializable]
    public class PlaylistEnableCommand
    {
        public bool enabled;
    }

    private void ProcessSetMasterVolume(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<MasterVolumeCommand>(request);
        // Clamp01 keeps the result between 0 and 1, so 150 gives 1.0 and -20 gives 0.0. The
        // clamped value is what gets stored, shown on the slider and applied.
        float newVolume = Mathf.Clamp01(data.value / 100f);

        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                ApplicationData.masterVolume = newVolume;
                InitUIToolkit.Instance.MainVolume.value = newVolume;
                // UpdateVolume runs after masterVolume is stored, so the controller picks up the
                // new value.
                ApplicationData.KARAOKECONTROLLER.UpdateVolume();
            });
        }

        SendOk(response);
    }

    private void ProcessSetPlaylistEnabled(HttpListenerRequest request, HttpListenerResponse response)
    {
        var data = ReadPostData<PlaylistEnableCommand>(request);

        lock (actionQueueLock)
        {
            mainThreadActions.Enqueue(() =>
            {
                // The stored flag is the negation of the posted value: enabled true stores
                // playPlaylist as false and calls ToggleOnPlaylist, while enabled false stores
                // true and calls ToggleOffPlaylist.
                ApplicationData.playPlaylist = !data.enabled;
                if (ApplicationData.playPlaylist)
                {
                    ApplicationData.playlistController.ToggleOffPlaylist();
                }
                else
                {
                    ApplicationData.playlistController.ToggleOnPlaylist();
                }
                
            });
        }

        SendOk(response);
    }
}
