/*
 * Scales this object uniformly by a serialized factor on any mobile platform, not only Android,
 * and keeps scale 1 elsewhere.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIAdaptation : MonoBehaviour
{
    [SerializeField] private float androidRatio = 1.5f;

    void Awake()
    {
        transform.localScale = Application.isMobilePlatform
            ? Vector3.one * androidRatio
            : Vector3.one;
    }
}
