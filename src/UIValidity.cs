/*
 * Swaps an icon between a valid and an invalid sprite, hiding the whole GameObject from Awake
 * until Show reports a result, and again whenever Hide is called.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIValidity : MonoBehaviour
{
    [SerializeField] private Image icon;

    [SerializeField] private Sprite validSprite;
    [SerializeField] private Sprite invalidSprite;

    private void Awake()
    {
        Hide();
    }

    public void Show(bool isValid)
    {
        gameObject.SetActive(true);

        icon.sprite = isValid ? validSprite : invalidSprite;
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
