/*
 * Creates the UI root under GameEntry, then loads and initialises the auth page and loads the
 * loading page in hidden state.
 */
using System;
using UnityEngine;

public class UIManager : AddressableInstance<UIManager>
{
    public Transform mainContainer;
    public Transform pageContainer;

    protected override Transform Parent => GameEntry.Instance.transform;

    /// <summary>
    /// async void, so callers cannot await it; any failure in the sequence is only logged and the
    /// later steps are skipped.
    /// </summary>
    public static async void InitAsync()
    {
        try
        {
            await UIAuth.LoadAsync();
            UIAuth.Instance.InitAsync();
            await UILoading.LoadAsync();
            UILoading.Instance.Hide();
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }
}
