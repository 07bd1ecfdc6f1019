/*
 * Shows a short-lived message window with a title, text and one button, and only one is allowed at
 * a time. Start wires dragging, removes any other Dialog and schedules self-destruction after
 * three seconds. The search focus flag is cleared while the window is open and restored in
 * OnDestroy, however the window closes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class Dialog : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI messageText;
    public Button cancelButton;
    public GameObject movingPanel; // Перетащите панель или объект, за который будет браться диалоговое окно

    private bool isDragging = false;
    private Vector3 offset;

    void Start()
    {
        AddDragHandlers();
        DestroyAllOtherInstances();
        ApplicationData.activeSearchfocus = false;
        // The window closes on its own after three seconds even if the button is never pressed.
        Destroy(gameObject,3f);
    }

    public void DestroyAllOtherInstances()
    {
        GameObject currentInstance = gameObject;
        Dialog[] allInstances = 
            FindObjectsByType<Dialog>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

        foreach (Dialog instance in allInstances)
        {
            if (instance != null && instance.gameObject != currentInstance)
            {
                Destroy(instance.gameObject);
            }
        }
    }

    /// <summary>
    /// Listeners are always cleared, but only typeDialog 2 attaches a closing handler and relabels
    /// the button, so any other value leaves the button doing nothing.
    /// </summary>
    public void Setup(string title, string message, int typeDialog = 2)
    {
        titleText.text = title;
        messageText.text = message;
        cancelButton.onClick.RemoveAllListeners();

        if (typeDialog == 2) // Простой Ok
        {
            cancelButton.GetComponentInChildren<TextMeshProUGUI>().text = "Ok";
            cancelButton.onClick.AddListener(() =>
            {
                Close();
            });
        }
    }

    public void Close()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// Runs on timeout, on the button and when another Dialog replaces this one, so the focus flag
    /// is restored in every case.
    /// </summary>
    public void OnDestroy()
    {
        ApplicationData.activeSearchfocus = true;
    }

    #region Перетаскивание

    /// <summary>
    /// Reuses an existing EventTrigger on the handle, but each call appends three new entries.
    /// </summary>
    private void AddDragHandlers()
    {
        // Добавляем EventTrigger для перетаскивания, если он ещё не добавлен
        EventTrigger trigger = movingPanel.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = movingPanel.AddComponent<EventTrigger>();
        }

        // Начало перетаскивания
        EventTrigger.Entry beginDrag = new EventTrigger.Entry
        {
            eventID = EventTriggerType.BeginDrag
        };
        beginDrag.callback.AddListener((data) => { OnBeginDrag((PointerEventData)data); });
        trigger.triggers.Add(beginDrag);

        // Перетаскивание
        EventTrigger.Entry drag = new EventTrigger.Entry
        {
            eventID = EventTriggerType.Drag
        };
        drag.callback.AddListener((data) => { OnDrag((PointerEventData)data); });
        trigger.triggers.Add(drag);

        // Окончание перетаскивания
        EventTrigger.Entry endDrag = new EventTrigger.Entry
        {
            eventID = EventTriggerType.EndDrag
        };
        endDrag.callback.AddListener((data) => { OnEndDrag((PointerEventData)data); });
        trigger.triggers.Add(endDrag);
    }

    private void OnBeginDrag(PointerEventData eventData)
    {
        isDragging = true;
        // Keeps the pointer's grab point relative to the window so it does not jump. For example,
        // a window at (500,300) grabbed at (520,310) gives an offset of (-20,-10), and dragging
        // the pointer to (600,400) places the window at (580,390).
        offset = transform.position - (Vector3)eventData.position;
    }

    private void OnDrag(PointerEventData eventData)
    {
        if (isDragging)
        {
            transform.position = (Vector3)eventData.position + offset;
        }
    }

    private void OnEndDrag(PointerEventData eventData)
    {
        isDragging = false;
    }


    #endregion
}
