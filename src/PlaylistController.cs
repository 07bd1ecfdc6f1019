/*
 * Drives playlist playback from ApplicationData.collectionController._allTracksPlaylist, whose
 * first element is always the next track to play. NextTrack either starts that track at once
 * (forced) or via the ExecuteAfterDelay coroutine after ApplicationData.playlistDelay
 * milliseconds. Every started track is removed from the list and the list view refreshed. The
 * toggle and stop methods keep ApplicationData.playPlaylist and the playlist button styles in
 * step. Update tracks the Shift modifier and refreshes the next-track caption each frame.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

public class PlaylistController : MonoBehaviour
{
    [SerializeField] private Transform dialogCanvas;
    [SerializeField] private GameObject dialogPrefab;
    [SerializeField] private TextMeshProUGUI nextTrackNameTXT;
    string nextTrackTittle="";

    public void NextTrack(bool forced = true)
    {
        // Cancels any pending delayed start so two tracks cannot be queued at once.
        StopAllCoroutines();
        
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            if (!ApplicationData.KARAOKECONTROLLER.isPlaying)
            {
                StopPlaylist(true);
            }

            GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!","Плейлист пуст!",2);
            InitUIToolkit.Instance.playlistStartBtn.RemoveFromClassList("active");
            return;
        }

        string temptrack = ApplicationData.collectionController._allTracksPlaylist[0].path;

        // Titles are derived from file names, for example "Artist=Song.kfn" is shown as
        // "Artist-Song".
        ApplicationData.tittleKaraoke.text =
            System.IO.Path.GetFileNameWithoutExtension(temptrack).Replace("=","-").Replace("·"," (БЭК)");
        if (ApplicationData.collectionController._allTracksPlaylist.Count>1)
        {
            temptrack = ApplicationData.collectionController._allTracksPlaylist[1].path;

            nextTrackTittle = ("Следующй трек: " +
                               System.IO.Path.GetFileNameWithoutExtension(temptrack).Replace("=", "-") +
                               "; через ");
        }
        else
        {
            nextTrackNameTXT.text = "";
        }

        Canvas.ForceUpdateCanvases();
        
        // The non-forced path leaves the track at the head of the list and lets the coroutine
        // start and remove it after the delay.
        if (!forced)
        {
            StartCoroutine(ExecuteAfterDelay());
            
            return;
        }

        ApplicationData.audioSourceBackground.FadeOut(1);


        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!","Плейлист закончился!",2);
            StopPlaylist(false);
            return;
        }

        string track = ApplicationData.collectionController._allTracksPlaylist[0].path;
        
        // The path is read before removal, so the list head now becomes the following track.
        ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
        ApplicationData.collectionController.InitializeListViewPlaylist(false);

        ApplicationData.KARAOKECONTROLLER.StartKFN(track);
    }

    /// <summary>
    /// Only switches the playlist mode and its button states and does not start playback.
    /// </summary>
    public void ToggleOnPlaylist()
    {
        var playlistBtn = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = true;
        playlistBtn.AddToClassList("active");
        InitUIToolkit.Instance.playlistToggleBtn.AddToClassList("on");
        InitUIToolkit.Instance.playlistToggleBtn.RemoveFromClassList("off");        
        InitUIToolkit.Instance.playlistToggleBtn.text = "ВКЛ";        
    }
    
    /// <summary>
    /// Unlike StopPlaylist, this leaves the current track playing.
    /// </summary>
    public void ToggleOffPlaylist()
    {
        var playlistBtn = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = false;
        playlistBtn.RemoveFromClassList("active");
        InitUIToolkit.Instance.playlistToggleBtn.AddToClassList("off");
        InitUIToolkit.Instance.playlistToggleBtn.RemoveFromClassList("on");
        InitUIToolkit.Instance.playlistToggleBtn.text = "ВЫКЛ";        
    }

    public void StartPlaylistForced()
    {
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!","Плейлист пуст!",2);
            return;
        }
        
        var playlistBtn = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = true;
        playlistBtn.AddToClassList("active");
        InitUIToolkit.Instance.playlistToggleBtn.AddToClassList("on");
        InitUIToolkit.Instance.playlistToggleBtn.RemoveFromClassList("off");        
        InitUIToolkit.Instance.playlistToggleBtn.text = "ВКЛ";
        
        // The empty check above guarantees NextTrack will start a track rather than show its
        // empty-playlist dialog.
        NextTrack(true);
    }
    
    
    public void StopPlaylist(bool button)
    {
        var playlistBtn = InitUIToolkit.Instance.playlistStartBtn;
        ApplicationData.playPlaylist = false;
        playlistBtn.RemoveFromClassList("active");
        InitUIToolkit.Instance.playlistToggleBtn.AddToClassList("off");
        InitUIToolkit.Instance.playlistToggleBtn.RemoveFromClassList("on");
        InitUIToolkit.Instance.playlistToggleBtn.text = "ВЫКЛ";
        // The button flag is passed through to StopBtn: true when invoked because the list was
        // empty while idle, false when the playlist ran out or a track failed.
        ApplicationData.KARAOKECONTROLLER.StopBtn(button,true);
    }

    IEnumerator ExecuteAfterDelay()
    {        
        
        ApplicationData.KARAOKECONTROLLER.panelTitle.GetComponent<CanvasGroup>().alpha =1;
        // Background audio fades in only for delays over five seconds, so short gaps stay silent.
        if(ApplicationData.playlistDelay>5000)
        {
        ApplicationData.audioSourceBackground.FadeIn(1,0.8f);   
        }
        Debug.Log("Ждём");
        // The delay is in milliseconds, so a playlistDelay of 8000 waits 8 seconds.
        yield return new WaitForSeconds(ApplicationData.playlistDelay/1000f);
        ApplicationData.audioSourceBackground.FadeOut(1);
        Debug.Log("Дождались");

        // Checked again because the list can change during the wait.
        if (ApplicationData.collectionController._allTracksPlaylist.Count == 0)
        {
            GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
            dialog.GetComponent<Dialog>().Setup("Внимание!","Плейлист закончился!",2);
            StopPlaylist(false);
        }
        else
        {
            string track = ApplicationData.collectionController._allTracksPlaylist[0].path;

            try
            {
                ApplicationData.KARAOKECONTROLLER.StartKFN(track);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Ошибка при запуске трека: {e.Message}\n{e.StackTrace}");
                
                GameObject dialog = Instantiate(dialogPrefab, dialogCanvas);
                dialog.GetComponent<Dialog>().Setup(
                    "Ошибка!", 
                    $"Не удалось загрузить трек:\n{System.IO.Path.GetFileName(track)}",
                    2
                );
                StopPlaylist(false);
                yield break;
            }


            // Removal happens only after StartKFN returns without throwing, so a failed track is
            // not removed from the list.
            ApplicationData.collectionController._allTracksPlaylist.RemoveAt(0);
            ApplicationData.collectionController.InitializeListViewPlaylist(false);
        }
        
    }
    private void Start()
    {
        ApplicationData.playlistController = this;
    }

    /// <summary>
    /// Held LeftShift sets multiSelect each frame, so releasing it clears the flag on the next
    /// frame.
    /// </summary>
    void Update()
    {
        if (Input.GetKey(KeyCode.LeftShift))
        {
            ApplicationData.multiSelect = true;
        }
        else
        {
            ApplicationData.multiSelect = false;
        }

        if (ApplicationData.collectionController._allTracksPlaylist.Count>0 && ApplicationData.showNextTrackTittle && ApplicationData.playPlaylist)
        {
            // The head of the list is shown as next because the playing track was already removed,
            // with the controller's timeRemaining appended.
            string temptrack = ApplicationData.collectionController._allTracksPlaylist[0].path;
            nextTrackNameTXT.text = ("Следующий трек: " +
                System.IO.Path.GetFileNameWithoutExtension(temptrack).Replace("=", "-") + "; через "
                +ApplicationData.KARAOKECONTROLLER.timeRemaining);
        }
        else
        {
            // Writes only when text is present, avoiding a redundant text assignment every frame.
            if (nextTrackNameTXT.text != "")
            {
                nextTrackNameTXT.text = "";
            }
        }
    }
}
