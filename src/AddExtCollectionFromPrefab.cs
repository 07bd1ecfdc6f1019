/*
 * Lets the user add an external karaoke collection from a local folder, a plain path, an HTTP(S)
 * URL or an SFTP server. One of the SetupFor methods shapes the form first, and SendRequest then
 * builds and initialises a Playlist from the input fields. The WaitForLoading coroutine polls that
 * shared karaokeList field each frame until it reports complete. It then either shows a failure,
 * rejects a duplicate name or registers the collection globally. Only on success does it refresh
 * the external collections view and close the window.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using System.IO;
using System;
using UnityEngine.UI;
using SQL;

public class AddExtCollectionFromPrefab : MonoBehaviour
{
    [SerializeField] private TMP_InputField urlTmpro;
    [SerializeField] private TMP_InputField nameTmpro;
    [SerializeField] private TMP_InputField loginTmpro;
    [SerializeField] private TMP_InputField passwordTmpro;
    [SerializeField] private Toggle sftpToggle;
    [SerializeField] private Button folderBtn;
    /// <summary>
    /// Set by each SendRequest call and read by WaitForLoading, so it always refers to the most
    /// recently requested collection.
    /// </summary>
    Playlist karaokeList;
    [SerializeField] private TextMeshProUGUI urlTMProTextTittle;
    [SerializeField] private TextMeshProUGUI loginTMProTextTittle;
    [SerializeField] private TextMeshProUGUI passwordTMProTextTittle;



    public async void SendRequest()
    {
        if (sftpToggle.isOn)
        {
            karaokeList = new Playlist(urlTmpro.text,loginTmpro.text,passwordTmpro.text,nameTmpro.text,true);
            await karaokeList.LoginAndLoadDataSFTPAsync();
            await  karaokeList.InitializePlaylistAsync();
        }
        else
        {
            if (string.IsNullOrEmpty(urlTmpro.text))//если нет ссылки, а есть путь
            {
                karaokeList = new Playlist(nameTmpro.text);
                await karaokeList.InitializePlaylistAsync();           
            }
            else//Если есть ссылка
            {
                ApplicationData.StringInfo.text = "Отправляю запрос";
        
                if (urlTmpro.text.Contains("https://") || urlTmpro.text.Contains("http://"))
                {
                    karaokeList = new Playlist(urlTmpro.text,loginTmpro.text,passwordTmpro.text,nameTmpro.text);
                    await karaokeList.LoginAndLoadDataAsync();
                    await  karaokeList.InitializePlaylistAsync();        
                }
                else
                {
                    karaokeList = new Playlist(nameTmpro.text, urlTmpro.text);      
                    await  karaokeList.InitializePlaylistAsync();   
                }
     
            }
        }
        
        // Started only after the awaited initialisation returns, and it still waits for the
        // complete flag before checking the result.
        StartCoroutine(WaitForLoading());



    }

    /// <summary>
    /// A null list after completion is treated as a failed load.
    /// </summary>
    IEnumerator WaitForLoading()
    {
        while (!karaokeList.complete)
        {
            yield return null;
        }
        
        if (karaokeList.list == null)
        {
            ApplicationData.StringInfo.text = "Не удалось добавить коллекцию";
            Debug.Log("Не удалось добавить коллекцию");
        }
        else
        {
            Debug.Log("Подписка : "+karaokeList.playlistInfo.isOutDate);

            Debug.Log("Название коллекции: " + karaokeList.playlistInfo.Name);
            
            // Names are compared exactly, so "Rock" and "rock" count as different collections.
            foreach(Playlist list in ApplicationData.globalKaraokeLists)
            {                  
                if(list.playlistInfo.Name==karaokeList.playlistInfo.Name)
                {
                    ApplicationData.StringInfo.text = "База с названием "+karaokeList.playlistInfo.Name 
                    +" уже существует";
                    // On a duplicate the window stays open and the new playlist is discarded, so
                    // the user can change the name and send again.
                    yield break;                    
                }
            }
            
            ApplicationData.globalKaraokeLists.Add(karaokeList);
            
            InitUIToolkit.Instance.UpdateViewFromExternalCollections();

            ApplicationData.StringInfo.text = "Загрузка коллекции завершена!";
            Destroy();
        }
    }

    /// <summary>
    /// Passes "kfn" to the picker, puts the chosen folder into the URL field and suggests its last
    /// path segment as the name.
    /// </summary>
    public async void OpenFolder()
    {
        string folder = await FilePickerQuAn.OpenFolderDialogAsync("kfn");
        urlTmpro.text = folder;
        // Both separator styles are unified and a trailing one is trimmed, because GetFileName
        // returns an empty string for a path ending in a separator. For example, "C:/Songs/Rock/"
        // becomes "C:\Songs\Rock" on Windows and yields "Rock".
        nameTmpro.text = Path.GetFileName(folder.Replace('\\', Path.DirectorySeparatorChar)
                                        .Replace('/', Path.DirectorySeparatorChar)
                                        .TrimEnd(Path.DirectorySeparatorChar));
    }

    void Start()
    {
        DestroyAllOtherInstances();
        ApplicationData.activeSearchfocus = false;
    }

    /// <summary>
    /// Searches inactive objects too, so only this window survives even if another is hidden.
    /// </summary>
    public void DestroyAllOtherInstances()
    {
        GameObject currentInstance = gameObject;
        AddExtCollectionFromPrefab[] allInstances = 
            FindObjectsByType<AddExtCollectionFromPrefab>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

        foreach (AddExtCollectionFromPrefab instance in allInstances)
        {
            if (instance != null && instance.gameObject != currentInstance)
            {
                Destroy(instance.gameObject);
            }
        }
    }
    
    /// <summary>
    /// Destroy on a GameObject takes effect at the end of the frame, so the flag reset below still
    /// runs.
    /// </summary>
    public void Destroy()
    {
        Destroy(gameObject);
        ApplicationData.activeSearchfocus = true;
    }


    /// <summary>
    /// The SFTP toggle is hidden but not reset, so SendRequest takes the non-SFTP branches only if
    /// it was left off.
    /// </summary>
    public void SetupForFolder()
    {
        loginTmpro.gameObject.SetActive(false);
        passwordTmpro.gameObject.SetActive(false);
        sftpToggle.gameObject.SetActive(false);
        loginTMProTextTittle.gameObject.SetActive(false);
        passwordTMProTextTittle.gameObject.SetActive(false);
        urlTMProTextTittle.text = "Путь:";
    }

    public void SetupForFTP()
    {
        folderBtn.gameObject.SetActive(false);
        loginTmpro.gameObject.SetActive(true);
        passwordTmpro.gameObject.SetActive(true);
        loginTMProTextTittle.gameObject.SetActive(true);
        passwordTMProTextTittle.gameObject.SetActive(true);
        // Forcing the toggle on and disabling the component makes SendRequest always take the SFTP
        // branch for this form.
        sftpToggle.isOn = true;
        sftpToggle.enabled = false;
        urlTMProTextTittle.text = "URL:port:";
    }

    /// <summary>
    /// Login and password fields are hidden, but SendRequest still passes whatever text they hold
    /// to the Playlist.
    /// </summary>
    public void SetupForHTTP()
    {
        folderBtn.gameObject.SetActive(false);
        sftpToggle.gameObject.SetActive(false);
        urlTMProTextTittle.text = "URL:";
        loginTmpro.gameObject.SetActive(false);
        passwordTmpro.gameObject.SetActive(false);
    }
}
