using System.Collections.Generic;
using UnityEngine.UIElements;
using System;
using System.IO;
using UnityEngine;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Process-wide shared state. Components register themselves here (AudioPlayerBackground does so in
/// Awake), so a reference read before its owner has registered is null.
/// </summary>
public static class ApplicationData
{
    public static readonly string CurrentVersion = "0.27beta_FREE";
    public static bool nowInSettings = false; 

    public static KARAOKECONTROLLER KARAOKECONTROLLER { get; set; }
    public static CollectionController collectionController { get; set; }
    public static PlaylistController playlistController { get; set; }

    public static ViewPrefController viewPrefController { get; set; }

    public static SeconddScreen secondScreen { get; set; }


    public static bool multiSelect { get; set; }
    public static GameObject currentDialog { get; set; }
    public static bool activeSearchfocus { get; set; }
    public static AudioPlayerBackground audioSourceBackground { get; set; }
    public static VideoPlayerController videoPlayerBackground { get; set; }
    public static bool videoFromKFNPlaying { get; set; }

    public static List<string> backgroundFiles { get; set; }

    public static List<string> backgroundCoffeeBreakeFiles { get; set; }
    public static List<string> audioBackgroundFiles { get; set; }

    public static bool playPlaylist { get; set; }
    public static float masterVolume { get; set; }
    public static Label StringInfo { get; set; }
    public static GameObject lastTrackClick { get; set; }
    public static RectTransform contentPlaylist { get; set; }
    public static RectTransform contentCollection { get; set; }
    public static List<UnityEngine.UI.Toggle> togglesTrackMute { get; set; }

    /// <summary>
    /// Created eagerly, unlike the auto-properties here, which stay null or default until something
    /// assigns them.
    /// </summary>
    public static List<SQL.Playlist> globalKaraokeLists = new List<SQL.Playlist>();

    /// <summary>
    /// Returns only files directly in path, with no subfolders, whose extension equals ext
    /// case-insensitively. ext is passed without the dot, so "mp3" matches "a.MP3".
    /// </summary>
    public static List<string> FindAllExtFiles(string path, string ext)
    {
        try
        {
            // Получаем все файлы в указанной папке с расширением
            return Directory.GetFiles(path, "*." + ext, SearchOption.TopDirectoryOnly)
                .Where(file => string.Equals(Path.GetExtension(file), "." + ext, StringComparison.OrdinalIgnoreCase))
                .ToList();

        }
        catch (Exception)
        {
            // Any failure (missing folder, denied access, bad or null path) gives an empty list,
            // so callers cannot tell an error from an empty folder.
            return new List<string>();
        }
    }
    public static TextMeshProUGUI tmp1KaraokeLine { get; set; }

    public static TextMeshProUGUI tmp2KaraokeLine { get; set; }

    public static TextMeshProUGUI tittleKaraoke { get; set; }

    public static TextMeshProUGUI textCountdown { get; set; }



    public static int playlistDelay { get; set; }
    public static bool doubleClickStartTracks { get; set; }


    public static float scrollSens { get; set; }

    
    public static string videoPhoneFolder { get; set; }
    public static string videoPhoneCoffeeBreakeFolder { get; set; }

    public static bool videoPhoneCoffeeBreakeToggle { get; set; }
    public static bool videoPhoneAudioToggle { get; set; }
    public static int videoPhoneDurationPicture { get; set; }
    public static bool videoPhoneRandom { get; set; }



    public static string audioPhoneFolder { get; set; }

    public static bool audioPhoneCoffeeBreakeToggle { get; set; }
    public static bool audioPhonePauseToggle { get; set; }
    public static bool audioPhoneStopNextTrackToggle { get; set; }
  
    public static bool audioPhoneRandom { get; set; }



    public static bool darkBackgroundKar { get; set; }
    public static bool upperCase { get; set; }
    public static int typeAnimationText { get; set; }

    public static bool audioPhoneLoop { get; set; }

    public static bool videoPhoneLoop { get; set; }

    public static string font { get; set; }
    public static Font fontFont { get; set; }
    public static int fontSize { get; set; }

    public static string logo { get; set; }
    public static bool logoToggle { get; set; }
    public static bool logoCoffeeBreakeToggle { get; set; }
    public static string marquee { get; set; }
    public static bool marqueeToggle { get; set; }
    public static bool marqueeCoffeeBreakeToggle { get; set; }

    public static Color colorPast { get; set; }

    public static Color colorFuture { get; set; }
    public static bool showNextTrackTittle { get; set; }
    public static bool hideTittle { get; set; }

}
