/*
 * Holds one karaoke collection as (display name, local file path) pairs plus its PlaylistsInfo
 * row, and the constructor chosen selects the source: a local folder of .kfn files, a collection
 * saved under the same name, or an HTTP index or SFTP folder. The download methods only fill list,
 * or set it to null on failure, and save their files under persistentDataPath.
 * InitializePlaylistAsync reads the folder or the saved rows, stores a new collection's tracks and
 * info in SQLite and sets complete. For HTTP and SFTP a download must therefore run first, or
 * nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using UnityEngine;

namespace SQL
{
    // Коллекция песен: папка, сохранённая коллекция, HTTP или SFTP
    public class Playlist
    {
        /// <summary>
        /// Stays null when the folder is missing, when nothing is saved under the name or when a
        /// download fails.
        /// </summary>
        public List<(string name, string path)> list;
        public bool complete = false;
        public PlaylistsInfo playlistInfo;
        /// <summary>
        /// Set only by the folder constructor; when it is non-null it picks the folder branch, even
        /// though Type stays 0.
        /// </summary>
        private string folder;

        // Оглавление коллекции на HTTP-сервере
        [Serializable]
        public class CollectionIndex
        {
            public string Name;
            public bool isOutDate;
            public List<FileServer.TrackData> tracks;
        }

        public Playlist(string name)
        {
            playlistInfo = new PlaylistsInfo { Name = name };
        }

        public Playlist(string name, string folder) : this(name)
        {
            this.folder = folder;
            playlistInfo.Url = folder;
        }

        public Playlist(string url, string login, string password, string name) : this(name)
        {
            playlistInfo.Type = 1;
            playlistInfo.Url = url;
            playlistInfo.Login = login;
            playlistInfo.Password = password;
        }

        public Playlist(string url, string login, string password, string name, bool sftp) : this(url, login, password, name)
        {
            // With sftp false, Type stays at the 1 set by the chained constructor.
            playlistInfo.Type = sftp ? 2 : 1;
        }

        public async Task InitializePlaylistAsync()
        {
            if (folder != null)
            {
                // Files are sorted by full path and named by file name without extension; a
                // missing folder gives null, which skips the save below.
                list = Directory.Exists(folder)
                    ? ApplicationData.FindAllExtFiles(folder, "kfn").OrderBy(p => p).Select(p => (Path.GetFileNameWithoutExtension(p), p)).ToList()
                    : null;
            }
            else if (playlistInfo.Type == 0)
            {
                // Без пути: читаем сохранённую коллекцию, если она есть
                PlaylistsInfo saved = (await PlaylistsInfo.GetPlaylistsInfo(playlistInfo.Name)).FirstOrDefault();
                if (saved != null)
                {
                    playlistInfo = saved;
                    list = await PlaylistStatic.GetTracksAsync(saved.Name);
                }
                complete = true;
                return;
            }

            // Существующую коллекцию с тем же названием не перезаписываем
            if (list != null && !ApplicationData.globalKaraokeLists.Any(p => p.playlistInfo.Name == playlistInfo.Name))
            {
                await PlaylistStatic.UpdateTable(playlistInfo.Name, list, false);
                await PlaylistsInfo.SavePlaylistInfo(playlistInfo);
            }
            complete = true;
        }

        // GET оглавления с базовой авторизацией, затем каждый .kfn скачивается в локальную папку
        public async Task LoginAndLoadDataAsync()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(playlistInfo.Login + ":" + playlistInfo.Password)));

                    Uri indexUri = new Uri(playlistInfo.Url);
                    CollectionIndex index = JsonUtility.FromJson<CollectionIndex>(await client.GetStringAsync(indexUri));
                    if (string.IsNullOrEmpty(playlistInfo.Name)) playlistInfo.Name = index.Name;
                    playlistInfo.isOutDate = index.isOutDate;

                    List<(string name, string path)> tracks = new List<(string name, string path)>();
                    foreach (FileServer.TrackData track in index.tracks.Where(t => t.path.EndsWith(".kfn", StringComparison.OrdinalIgnoreCase)))
                    {
                        // A relative track path replaces the index URL's last segment, so
                        // songs/a.kfn beside c/index.json resolves to c/songs/a.kfn.
                        Uri trackUri = new Uri(indexUri, track.path);
                        // Only the last URL segment names the local file, so equal file names from
                        // different remote folders overwrite each other.
                        string localPath = Path.Combine(LocalFolder(), Path.GetFileName(trackUri.LocalPath));
                        File.WriteAllBytes(localPath, await client.GetByteArrayAsync(trackUri));
                        tracks.Add((track.name, localPath));
                    }
                    // Set only after every download has finished; on failure, files already
                    // written remain but list becomes null.
                    list = tracks;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Не удалось загрузить коллекцию: " + e.Message);
                list = null;
            }
        }

        // URL вида host:port/папка
        public async Task LoginAndLoadDataSFTPAsync()
        {
            try
            {
                string url = playlistInfo.Url;
                int slash = url.IndexOf('/');
                // For host:2222/karaoke, slash is 9, so the host is host, the port is 2222 and
                // remoteFolder is /karaoke. Without a slash the folder is . and without a colon
                // the port is 22.
                string[] hostPort = (slash < 0 ? url : url.Substring(0, slash)).Split(':');
                int port = hostPort.Length > 1 ? int.Parse(hostPort[1]) : 22;
                string remoteFolder = slash < 0 ? "." : url.Substring(slash);
                string localFolder = LocalFolder();

                // The SSH.NET calls here block, so they run on a pool thread, and only the
                // finished list is assigned after the await.
                list = await Task.Run(() =>
                {
                    using (SftpClient client = new SftpClient(hostPort[0], port, playlistInfo.Login, playlistInfo.Password))
                    {
                        client.Connect();
                        List<(string name, string path)> tracks = new List<(string name, string path)>();
                        foreach (ISftpFile file in client.ListDirectory(remoteFolder).Where(f => f.IsRegularFile && f.Name.EndsWith(".kfn", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Name))
                        {
                            string localPath = Path.Combine(localFolder, file.Name);
                            using (FileStream stream = File.Create(localPath))
                            {
                                client.DownloadFile(file.FullName, stream);
                            }
                            tracks.Add((Path.GetFileNameWithoutExtension(file.Name), localPath));
                        }
                        return tracks;
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogError("Не удалось загрузить коллекцию по SFTP: " + e.Message);
                list = null;
            }
        }

        // Папка для скачанных песен выбирается по адресу коллекции
        string LocalFolder()
        {
            // Each character that is not a letter or digit becomes _, so host:2222/karaoke gives
            // host_2222_karaoke, and URLs differing only in such characters share a folder.
            string name = string.Concat(playlistInfo.Url.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            string path = Path.Combine(Application.persistentDataPath, "Collections", name);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
