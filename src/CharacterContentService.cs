/*
 * Wraps Unity Addressables operations for character content in Task-returning methods. Each method
 * checks the operation status and turns a failure into an InvalidOperationException that carries
 * the operation's own exception. Asset loads return a lease that owns its handle until disposed.
 * Instantiation returns a GameObject that is later freed through ReleaseInstance. Size queries and
 * downloads release their handles before returning. When a failure happens after a handle is
 * created, that handle is released before the exception propagates.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Owns one loaded handle, and the asset stays loaded until Dispose. After Dispose, Asset throws,
/// and the released flag makes further Dispose calls do nothing.
/// </summary>
public sealed class AddressableAssetLease<T> : IDisposable where T : UnityEngine.Object
{
    private AsyncOperationHandle<T> handle;
    private bool released;

    internal AddressableAssetLease(AsyncOperationHandle<T> handle)
    {
        this.handle = handle;
    }

    public T Asset
    {
        get
        {
            if (released)
            {
                throw new ObjectDisposedException(nameof(AddressableAssetLease<T>));
            }

            return handle.Result;
        }
    }

    public void Dispose()
    {
        if (released)
        {
            return;
        }

        released = true;
        // IsValid skips the release when the handle no longer refers to a live operation.
        if (handle.IsValid())
        {
            Addressables.Release(handle);
        }
    }
}

public static class CharacterContentService
{
    public static Task<AddressableAssetLease<CharacterContentCatalog>> LoadCatalogAsync()
    {
        return LoadAssetAsync<CharacterContentCatalog>(CharacterContentCatalog.Address);
    }

    public static Task<AddressableAssetLease<AnimationClip>> LoadAnimationAsync(CharacterAnimationEntry animation)
    {
        if (animation == null)
        {
            throw new ArgumentNullException(nameof(animation));
        }

        return LoadAssetAsync<AnimationClip>(animation.Address);
    }

    public static async Task<GameObject> InstantiateAsync(
        CharacterPrefabEntry entry,
        Transform parent,
        bool instantiateInWorldSpace = false)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        if (entry.Prefab == null || !entry.Prefab.RuntimeKeyIsValid())
        {
            throw new InvalidOperationException($"Character entry has no valid prefab reference: {entry.Id}");
        }

        // Instantiating through the reference ties the instance to Addressables, so it has to be
        // freed with ReleaseInstance rather than Object.Destroy.
        AsyncOperationHandle<GameObject> handle = entry.Prefab.InstantiateAsync(parent, instantiateInWorldSpace);
        try
        {
            await handle.Task;
            EnsureSucceeded(handle, entry.Id);
            return handle.Result;
        }
        catch
        {
            // This path also runs when EnsureSucceeded throws, so a failed instantiation is
            // released here. On success, ownership passes to the returned instance.
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }

            throw;
        }
    }

    public static bool ReleaseInstance(GameObject instance)
    {
        return instance != null && Addressables.ReleaseInstance(instance);
    }

    public static async Task<long> GetDownloadSizeAsync(object key)
    {
        AsyncOperationHandle<long> handle = Addressables.GetDownloadSizeAsync(key);
        try
        {
            await handle.Task;
            EnsureSucceeded(handle, key);
            return handle.Result;
        }
        finally
        {
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }
        }
    }

    public static async Task DownloadDependenciesAsync(object key, Action<float> reportProgress = null)
    {
        // Passing false turns off auto-release, so the handle stays alive and its status can still
        // be read after completion. The finally block releases it.
        AsyncOperationHandle handle = Addressables.DownloadDependenciesAsync(key, false);
        try
        {
            // Reports PercentComplete once per Task.Yield until the operation is done. The final
            // 1f is reported only after EnsureSucceeded passes.
            while (!handle.IsDone)
            {
                reportProgress?.Invoke(handle.PercentComplete);
                await Task.Yield();
            }

            EnsureSucceeded(handle, key);
            reportProgress?.Invoke(1f);
        }
        finally
        {
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }
        }
    }

    /// <summary>
    /// Unlike the other helpers, a successful load keeps the handle open and hands it to the lease.
    /// Only the catch path releases it here.
    /// </summary>
    private static async Task<AddressableAssetLease<T>> LoadAssetAsync<T>(object key) where T : UnityEngine.Object
    {
        AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(key);
        try
        {
            await handle.Task;
            EnsureSucceeded(handle, key);
            return new AddressableAssetLease<T>(handle);
        }
        catch
        {
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }

            throw;
        }
    }

    private static void EnsureSucceeded<T>(AsyncOperationHandle<T> handle, object key)
    {
        if (handle.Status == AsyncOperationStatus.Succeeded)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Addressable operation failed for key '{key}'.",
            handle.OperationException);
    }

    private static void EnsureSucceeded(AsyncOperationHandle handle, object key)
    {
        if (handle.Status == AsyncOperationStatus.Succeeded)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Addressable operation failed for key '{key}'.",
            handle.OperationException);
    }
}
