/*
 * A track list entry with path text and image that stores its RectTransform and initial size on
 * Awake and can remove itself.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(CanvasGroup))]
public class prefabTrack : MonoBehaviour
{
    [Header("Display Settings")] 
    public TextMeshProUGUI pathText;
    public Image image;

    #region SizeManagement
    private RectTransform rectTransform;
    private Vector2 originalSize;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        originalSize = rectTransform.sizeDelta;
        // The stored size keeps the original height but fixes the width at 100.
        originalSize.x = 100;
    }
    #endregion

    public void Delete()
    {
        Destroy(gameObject);
    }
}
