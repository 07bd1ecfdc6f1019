/*
 * Adds song collections through the add-collection form and checks the result. The HTTP case uses
 * a local web server, and the SFTP case uses the server named in an environment variable. Each
 * case first tries a source that must fail, then one that must load. It then checks the listed
 * songs. The HTTP case also checks that a new song on the server appears after an update.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renci.SshNet;
using Xunit;

public class ServerCollectionTests
{
    // A small web server: the JSON index of the folder's songs and the songs
    static string Serve(string folder)
    {
        // Listening on port 0 makes the system pick a free port. The listener is stopped only so
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The background thread answers requests one at a time until the test process exits.
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                // The index is rebuilt from the folder's files on each request, so a file added
                // later shows up on the next update. Any other path returns that file's bytes, or
                // a 404 if it is absent.
                byte[] body = context.Request.Url.AbsolutePath == "/index.json"
                    ? System.Text.Encoding.UTF8.GetBytes("{\"Name\":\"Web\",\"isOutDate\":false,\"tracks\":["
                        + string.Join(",", Directory.GetFiles(folder).Select(f => $"{{\"name\":\"{Path.GetFileNameWithoutExtension(f)}\",\"path\":\"{Path.GetFileName(f)}\"}}")) + "]}")
                    : File.Exists(file) ? File.ReadAllBytes(file) : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.OutputStream.Write(body ?? Array.Empty<byte>());
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        // The test swaps "index" for "missing" in this URL to get a 404.
        return url + "index.json";
    }

    // The form as the user fills it: the HTTP or SFTP button, then the fields it shows
    static void Add(Game game, string button, string url, string name, string login = null, string password = null)
    {
        game.Do("click collection-plus-btn");
        game.Do("click " + button);
        game.Do("set UrlInput " + url);
        game.Do("set NameInput " + name);
        if (login != null)
        {
            // The set command is expected to return an empty string for the login and password
            // fields shown after the SFTP button.
            Assert.Equal("", game.Do("set LoginInput " + login));
            Assert.Equal("", game.Do("set PasswordInput " + password));
        }
        ApplicationData.StringInfo.text = ""; // the SFTP request shows no message of its own before its answer
        game.Do("click AddBtn");
        // The wait ends on either the failure message or a loading message. This works because the
        // text was cleared just above.
        game.RunUntil(() => ApplicationData.StringInfo.text.StartsWith("Не удалось") || ApplicationData.StringInfo.text.StartsWith("Загрузка"));
    }

    [Fact]
    public void HttpCollectionIsDownloadedUpdatedAndRefusedForAMissingIndex()
    {
        using var game = new Game();
        string songs = Path.Combine(game.data, "server");
        Kfn.Write(songs, "A", tracks: 1, seconds: 1);
        string url = Serve(songs);

        // The missing index gets a 404, so the add must fail.
        Add(game, "HTTP", url.Replace("index", "missing"), "Web");
        Assert.Equal("Не удалось добавить коллекцию", ApplicationData.StringInfo.text);
        // The form is closed so the next Add opens it afresh.
        game.Do("click FormCloseBtn");
        Add(game, "HTTP", url, "Web");
        Assert.Equal("Загрузка коллекции завершена!", ApplicationData.StringInfo.text);
        game.Do("click Web");
        Assert.Equal(new[] { "A" }, Game.Rows("collection-list"));
        // Starting the first song of the first list checks that the downloaded file actually
        // plays.
        ApplicationData.KARAOKECONTROLLER.StartKFN(ApplicationData.globalKaraokeLists[0].list[0].path);
        Assert.True(ApplicationData.KARAOKECONTROLLER.isPlaying);

        // B is written to the served folder after the first download, so only an update can bring
        // it in.
        Kfn.Write(songs, "B", tracks: 1, seconds: 1);
        game.Do("right-click Web");
        game.Do("click MenuUpdateBtn");
        // The update finishes asynchronously, so the test waits for the second row.
        game.RunUntil(() => Game.Rows("collection-list").Count == 2);
        Assert.Equal(new[] { "A", "B" }, Game.Rows("collection-list"));
    }

    [Fact]
    public void SftpCollectionIsDownloaded()
    {
        // The variable holds "host:port login password", separated by spaces.
        string[] server = Environment.GetEnvironmentVariable("VOCALIZE_SFTP")?.Split(' ');
        Assert.True(server != null, "VOCALIZE_SFTP (host:port login password) is not set: tests/run starts the SFTP server");
        string[] address = server[0].Split(':');
        using var sftp = new SftpClient(address[0], int.Parse(address[1]), server[1], server[2]);
        sftp.Connect();
        // A fresh folder per run keeps earlier uploads out of the listing.
        string folder = sftp.WorkingDirectory + "/songs-" + Guid.NewGuid().ToString("N");
        sftp.CreateDirectory(folder);

        using var game = new Game();
        // Songs are written locally, then uploaded with a .kfn name.
        foreach (string name in new[] { "A", "B" })
            using (FileStream song = File.OpenRead(Kfn.Write(game.data, name, tracks: 1, seconds: 1)))
                sftp.UploadFile(song, folder + "/" + name + ".kfn");
        // The URL is host:port followed by the remote folder path. The wrong password must make
        // this first attempt fail.
        Add(game, "SFTP", server[0] + folder, "Remote", server[1], "wrong");
        Assert.Equal("Не удалось добавить коллекцию", ApplicationData.StringInfo.text);
        game.Do("click FormCloseBtn");
        Add(game, "SFTP", server[0] + folder, "Remote", server[1], server[2]);
        Assert.Equal("Загрузка коллекции завершена!", ApplicationData.StringInfo.text);
        game.Do("click Remote");
        Assert.Equal(new[] { "A", "B" }, Game.Rows("collection-list"));
        Assert.Equal(2, ApplicationData.globalKaraokeLists[0].playlistInfo.Type);
    }
}
