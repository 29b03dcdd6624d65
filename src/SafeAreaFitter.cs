/*
 * On mobile platforms, stretches this RectTransform to cover exactly Screen.safeArea and reapplies
 * whenever the screen size or safe area differs from the values recorded at the last apply.
 * Refresh forces an apply on any platform.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
public sealed class SafeAreaFitter : MonoBehaviour
{
    private RectTransform target;
    private Rect lastSafeArea;
    private Vector2Int lastScreenSize;

    private void Awake()
    {
        target = GetComponent<RectTransform>();
    }

    private void OnEnable()
    {
        if (!Application.isMobilePlatform)
            return;

        ApplySafeArea();
    }

    private void Update()
    {
        if (!Application.isMobilePlatform)
            return;

        // Comparing against the values stored by ApplySafeArea makes a rotation or resize trigger
        // one recompute, not one per frame.
        if (Screen.width != lastScreenSize.x ||
            Screen.height != lastScreenSize.y ||
            Screen.safeArea != lastSafeArea)
        {
            ApplySafeArea();
        }
    }

    private void ApplySafeArea()
    {
        // Returning early records nothing, so Update keeps retrying until the screen reports a
        // real size.
        if (!target || Screen.width <= 0 || Screen.height <= 0)
            return;

        var safeArea = Screen.safeArea;
        lastSafeArea = safeArea;
        lastScreenSize = new Vector2Int(Screen.width, Screen.height);

        var anchorMin = safeArea.position;
        var anchorMax = safeArea.position + safeArea.size;

        // Pixels become 0..1 anchors. With a 1080x2400 screen and a safe area from y 100 to y
        // 2300, anchorMin.y is about 0.042 and anchorMax.y about 0.958, and the zero offsets then
        // make the rect match the anchors.
        anchorMin.x /= Screen.width;
        anchorMin.y /= Screen.height;
        anchorMax.x /= Screen.width;
        anchorMax.y /= Screen.height;

        target.anchorMin = anchorMin;
        target.anchorMax = anchorMax;
        target.offsetMin = Vector2.zero;
        target.offsetMax = Vector2.zero;
    }

    public void Refresh()
    {
        ApplySafeArea();
    }
}
