/*
 * Exposes one row's background, labels and icon for outside code to fill in, and binds the
 * previous, next and primary buttons to callbacks, with each bind replacing what the button did
 * before.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class AppearanceSelectionRow : MonoBehaviour
{
    [SerializeField] private Image bg;
    [SerializeField] private TMP_Text nameLabel;
    [SerializeField] private TMP_Text indexLabel;
    [SerializeField] private Image icon;
    [SerializeField] private Button previousButton;
    [SerializeField] private Button nextButton;
    [SerializeField] private Button primaryButton;

    public TMP_Text NameLabel
    {
        get { return nameLabel; }
    }

    public TMP_Text IndexLabel
    {
        get { return indexLabel; }
    }

    public Image Bg
    {
        get { return bg; }
    }

    public Image Icon
    {
        get { return icon; }
    }

    public void SetPreviousAction(UnityAction action)
    {
        SetButtonAction(previousButton, action);
    }

    public void SetNextAction(UnityAction action)
    {
        SetButtonAction(nextButton, action);
    }

    public void SetPrimaryAction(UnityAction action)
    {
        SetButtonAction(primaryButton, action);
    }

    /// <summary>
    /// Swapping in a fresh click event instead of adding to the old one drops every listener the
    /// old event held, including ones set up in the Inspector, so rebinding a reused row never
    /// stacks callbacks.
    /// </summary>
    private static void SetButtonAction(Button button, UnityAction action)
    {
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(action);
    }
}
