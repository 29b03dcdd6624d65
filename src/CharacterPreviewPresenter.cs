/*
 * Shows one Addressables-instantiated character prefab under a visual root, replacing the previous
 * one. A request counter ensures that only the latest ShowAsync result is kept.
 */
using System.Threading.Tasks;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class CharacterPreviewPresenter : MonoBehaviour
{
    [SerializeField] private Transform visualRoot;

    private GameObject currentInstance;
    private int requestVersion;

    public async Task ShowAsync(CharacterPrefabEntry entry)
    {
        // ShowAsync, Clear and OnDestroy each bump requestVersion. If the version changed during
        // the await, or the component was destroyed (Unity's null check), the new instance is
        // released instead of shown. For example, calling ShowAsync(A) and then ShowAsync(B) makes
        // A finish with version 1, which no longer equals 2, so A is discarded.
        int version = ++requestVersion;
        GameObject instance = await CharacterContentService.InstantiateAsync(
            entry,
            visualRoot != null ? visualRoot : transform,
            false);

        if (version != requestVersion || this == null)
        {
            CharacterContentService.ReleaseInstance(instance);
            return;
        }

        ReleaseCurrent();
        currentInstance = instance;
    }

    public void Clear()
    {
        ++requestVersion;
        ReleaseCurrent();
    }

    private void OnDestroy()
    {
        ++requestVersion;
        ReleaseCurrent();
    }

    private void ReleaseCurrent()
    {
        if (currentInstance == null)
        {
            return;
        }

        CharacterContentService.ReleaseInstance(currentInstance);
        currentInstance = null;
    }
}
