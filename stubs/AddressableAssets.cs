// Stand-in for the game's Addressables content: one blank asset per address, named by its file.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!assets.TryGetValue(key, out var asset))
            {
                assets[key] = asset = new T { name = Path.GetFileNameWithoutExtension(key.ToString()) };
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion()
        {
            // Returns at once, unlike Addressables, whose WaitForCompletion blocks until the asset
            // has loaded.
            return result;
        }
    }
}
