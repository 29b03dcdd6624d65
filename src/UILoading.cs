/*
 * Loading overlay that shows a message and spins an indicator on unscaled time, so it keeps
 * turning while timeScale is zero; Show sets text, activates it and raises it above sibling UI.
 */
using TMPro;
using UnityEngine;

public sealed class UILoading : AddressableInstance<UILoading>
{
    [Header("Editable Loading Visuals")]
    [SerializeField]
    private RectTransform spinner;

    [SerializeField]
    private TMP_Text messageText;

    [SerializeField]
    private float rotationSpeed = 120f;

    [SerializeField]
    [Min(0f)]
    private float minimumDisplayDuration = 2f;

    public float MinimumDisplayDuration => minimumDisplayDuration;
    
    protected override Transform Parent => UIManager.Instance.mainContainer;

    protected override void OnLoaded()
    {
        transform.SetAsLastSibling();
    }

    public void Show(string message)
    {
        SetMessage(message);
        gameObject.SetActive(true);
        // Raised again on every Show, since UI added after loading could otherwise draw over the
        // overlay.
        transform.SetAsLastSibling();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (spinner)
        {
            // Negative z turns it clockwise; at 120 degrees per second and 0.016-second frames,
            // about 1.9 degrees each frame.
            spinner.Rotate(0f, 0f, -rotationSpeed * Time.unscaledDeltaTime);
        }
    }

    public void SetMessage(string message)
    {
        if (messageText)
        {
            // Null clears any previous message instead of leaving it shown.
            messageText.text = message ?? string.Empty;
        }
    }
}
