// Stand-in for Unity's Addressables package: serves the entries of Content.json, each operation completing on a later frame.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class Operation<T>
    {
        public readonly TaskCompletionSource<T> Source = new TaskCompletionSource<T>();
        public T Result;
        public AsyncOperationStatus Status;
        public Exception Exception;
        public bool Released;
        public GameObject Instance;
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal readonly Operation<TObject> Op;
        internal AsyncOperationHandle(Operation<TObject> op) { Op = op; }
        public Task<TObject> Task => Op.Source.Task;
        public AsyncOperationStatus Status => Op.Status;
        public TObject Result => Op.Result;
        public Exception OperationException => Op.Exception;
        public bool IsValid() => Op != null && !Op.Released;
    }

    public struct AsyncOperationHandle
    {
        internal readonly Operation<object> Op;
        internal AsyncOperationHandle(Operation<object> op) { Op = op; }
        public AsyncOperationStatus Status => Op.Status;
        public bool IsDone => Op.Status != AsyncOperationStatus.None;
        /// <summary>
        /// Progress here is only 0 or 1, whereas Unity reports fractional progress while an
        /// operation is running.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;
        public Exception OperationException => Op.Exception;
        public bool IsValid() => Op != null && !Op.Released;
    }
}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base($"No Addressables entry of type {type.Name} for key '{key}'.") { }
    }

    [Serializable]
    public class AssetReferenceGameObject
    {
        [SerializeField] private string m_AssetGUID;

        public AssetReferenceGameObject(string guid) { m_AssetGUID = guid; }

        /// <summary>
        /// Any non-empty GUID string counts as valid here, while Unity's check also requires the
        /// key to parse as a GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        public AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false) =>
            Addressables.InstantiateAsync(m_AssetGUID, parent, instantiateInWorldSpace);
    }

    public static class Addressables
    {
        private static readonly Dictionary<GameObject, Operation<GameObject>> Instances =
            new Dictionary<GameObject, Operation<GameObject>>(ReferenceEqualityComparer.Instance);

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false)
        {
            var op = new Operation<GameObject>();
            Run(op, () =>
            {
                GameObject instance = Object.Instantiate(Load<GameObject>(key), parent, instantiateInWorldSpace);
                Instances[instance] = op;
                op.Instance = instance;
                return instance;
            });
            return new AsyncOperationHandle<GameObject>(op);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new Operation<TObject>();
            Run(op, () => Load<TObject>(key));
            return new AsyncOperationHandle<TObject>(op);
        }

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(object key)
        {
            var op = new Operation<long>();
            // Every known key reports a download size of 0 bytes here, while Unity returns the
            // number of bytes still to be downloaded.
            Run(op, () => Content.Has(key) ? 0L : throw new InvalidKeyException(key, typeof(object)));
            return new AsyncOperationHandle<long>(op);
        }

        public static AsyncOperationHandle DownloadDependenciesAsync(object key, bool autoReleaseHandle)
        {
            var op = new Operation<object>();
            // Nothing is downloaded here. The operation succeeds if Content.json has the key and
            // fails with InvalidKeyException if it does not.
            Run(op, () => Content.Has(key) ? null : throw new InvalidKeyException(key, typeof(object)), autoReleaseHandle);
            return new AsyncOperationHandle(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release(handle.Op);

        public static void Release(AsyncOperationHandle handle) => Release(handle.Op);

        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !Instances.TryGetValue(instance, out Operation<GameObject> op)) return false;
            Release(op);
            return true;
        }

        private static void Release<T>(Operation<T> op)
        {
            op.Released = true;
            if (op.Instance is GameObject instance)
            {
                Instances.Remove(instance);
                op.Instance = null;
                if (instance) Object.Destroy(instance);
            }
        }

        private static void Run<T>(Operation<T> op, Func<T> work, bool releaseWhenDone = false) => EngineLoop.Post(() =>
        {
            try
            {
                op.Result = work();
                op.Status = AsyncOperationStatus.Succeeded;
            }
            catch (Exception exception)
            {
                op.Exception = exception;
                op.Status = AsyncOperationStatus.Failed;
            }
            if (releaseWhenDone) op.Released = true;
            op.Source.TrySetResult(op.Result);
        });

        private static T Load<T>(object key)
        {
            Object asset = key is string address ? Content.Asset(address) : null;
            if (asset is T found) return found;
            if (asset is GameObject prefab && typeof(Component).IsAssignableFrom(typeof(T)) && prefab.GetComponent(typeof(T)) is T component)
                return component;
            throw new InvalidKeyException(key, typeof(T));
        }
    }
}
