/*
 * Keeps a single context menu alive through ApplicationData.currentDialog, replacing any previous
 * one on Start, and clears the search focus flag until destroyed. Holding Escape or calling Delete
 * closes it.
 */
using UnityEngine;

public class PrefabContextMenu : MonoBehaviour
{
    void Start()
    {
        if (ApplicationData.currentDialog!=null)
        {
            Destroy(ApplicationData.currentDialog);
        }

        ApplicationData.currentDialog = gameObject;

        ApplicationData.activeSearchfocus = false;
    }

    private void Update()
    {
        if (Input.GetKey(KeyCode.Escape))
        {
            Destroy(gameObject);
        }
    }

    public void Delete()
    {
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        ApplicationData.activeSearchfocus = true;
    }
}
