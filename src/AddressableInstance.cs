/*
 * Keeps one live instance per component type, created from an Addressable prefab looked up by that
 * type. AddressableInstance<T>.LoadAsync hands concurrent callers the same in-flight task. When
 * the load finishes it publishes the instance, reparents it under the subclass's Parent and then
 * calls OnLoaded. Unload calls OnUnloading before releasing the instance. The static fields belong
 * to each closed generic type, so each subclass has its own Instance and pending load.
 * AddressablePrefabUtility maps component types to addresses and releases the Addressables handle
 * or instance on every failure path.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public abstract class AddressableInstance<T> : MonoBehaviour where T : AddressableInstance<T>
{
    private static Task<T> loadTask;

    protected abstract Transform Parent { get; }
    public static T Instance { get; protected set; }

    public static Task<T> LoadAsync()
    {
        // Unity's Object bool check is false for a destroyed instance, so a destroyed singleton
        // leads to a fresh load instead of being returned.
        if (Instance) return Task.FromResult(Instance);
        // Callers arriving while a load is pending share its task, so the prefab is instantiated
        // only once.
        if (loadTask != null) return loadTask;
        Task<T> task = LoadInternalAsync();
        // A load that finished without yielding has already run its finally, so it is not kept.
        if (!task.IsCompleted) loadTask = task;
        return task;
    }

    private static async Task<T> LoadInternalAsync()
    {
        try
        {
            T component = await AddressablePrefabUtility.LoadAsync<T>();
            // Instance is published before Parent and OnLoaded run, so OnLoaded and anything it
            // calls can already reach Instance.
            Instance = component;
            // Parent is read after instantiation, so a subclass whose Parent depends on another
            // singleton needs that singleton loaded first; if the getter throws, the catch below
            // releases the new instance.
            Transform parent = component.Parent;
            if (parent) component.transform.SetParent(parent, false);
            component.OnLoaded();
            return component;
        }
        catch
        {
            // Instance is set only once instantiation succeeded, so this releases a prefab whose
            // reparenting or OnLoaded failed, and a retry starts clean.
            if (Instance)
            {
                AddressablePrefabUtility.Release(Instance);
                Instance = null;
            }
            throw;
        }
        finally
        {
            // Clearing the pending task on success and on failure lets a later call retry or
            // reload after Unload.
            loadTask = null;
        }
    }

    protected virtual void OnLoaded() { }

    public static void Unload()
    {
        if (Instance == null) return;

        Instance.OnUnloading();
        AddressablePrefabUtility.Release(Instance);
        Instance = null;
    }

    protected virtual void OnUnloading() { }
}

public static class AddressablePrefabUtility
{
    private const string UIPath = "ui";
    private const string GamePath = "game";
    private const string UIAuthPath = "ui/auth";
    private const string UIGamePath = "ui/game";

    /// <summary>
    /// Only types listed here can use the parameterless LoadAsync; any other type gets a
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<Type, string> PrefabAddresses = new Dictionary<Type, string>
    {
        { typeof(UIManager), "ui/ui_manager" },
        { typeof(UISelectAppearance), "ui/ui_select_appearance" },
        { typeof(GameManager), "game/game_manager" },
        { typeof(SelectAppearance), "game/select_appearance" },
        { typeof(UIAuth), "ui/auth/ui_auth" },
        { typeof(UIGame), "ui/game/ui_game" },
        { typeof(UILoading), "ui/ui_loading" },
    };

    public static Task<T> LoadAsync<T>(Transform parent = null, bool instantiateInWorldSpace = false) where T : MonoBehaviour
    {
        if (!PrefabAddresses.TryGetValue(typeof(T), out string address))
        {
            throw new KeyNotFoundException("No Addressable prefab is registered for component type '" + typeof(T).FullName + "'.");
        }

        return LoadAsync<T>(address, parent, instantiateInWorldSpace);
    }

    public static async Task<T> LoadAsync<T>(string address, Transform parent = null, bool instantiateInWorldSpace = false) where T : MonoBehaviour
    {
        if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("Address cannot be empty.", nameof(address));

        // The handle must be released on every failure below, or the Addressables reference count
        // stays raised.
        AsyncOperationHandle<GameObject> handle = Addressables.InstantiateAsync(address, parent, instantiateInWorldSpace);
        try
        {
            await handle.Task;
        }
        catch
        {
            if (handle.IsValid()) Addressables.Release(handle);
            throw;
        }

        // A faulted operation may finish without throwing, so Status is checked separately and its
        // exception is kept as the inner exception.
        if (handle.Status != AsyncOperationStatus.Succeeded)
        {
            Exception exception = handle.OperationException;
            if (handle.IsValid()) Addressables.Release(handle);
            throw new InvalidOperationException("Failed to instantiate Addressable prefab at address '" + address + "'.", exception);
        }

        GameObject instance = handle.Result;
        T component = instance.GetComponent<T>();
        if (component != null) return component;

        // The prefab did instantiate, so the instance itself is released before reporting that the
        // root lacks T.
        Addressables.ReleaseInstance(instance);
        throw new MissingComponentException("Addressable prefab at address '" + address + "' does not have component '" + typeof(T).FullName + "' on its root.");
    }

    public static bool Release(Component component)
    {
        // Returns false for a null or destroyed component without calling Addressables.
        return component && Release(component.gameObject);
    }

    public static bool Release(GameObject instance)
    {
        return instance && Addressables.ReleaseInstance(instance);
    }

    public static bool TryGetAddress<T>(out string address) where T : MonoBehaviour
    {
        return PrefabAddresses.TryGetValue(typeof(T), out address);
    }
}
