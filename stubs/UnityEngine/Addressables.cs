// Stand-in for Unity's Addressables: assets loaded by key from a table that the host fills.
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // Key to asset, filled by the host with the game's content.
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // The keys under which an asset of the given type stands: this key, or none.
        public static AsyncOperationHandle<IList<string>> LoadResourceLocationsAsync(object key, Type type)
        {
            List<string> locations = new List<string>();
            if (assets.TryGetValue(key.ToString(), out Object asset) && type.IsInstanceOfType(asset))
            {
                locations.Add(key.ToString());
            }
            return new AsyncOperationHandle<IList<string>>(locations);
        }

        // An unknown key throws, as a failed asset load would.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            return new AsyncOperationHandle<T>((T)(object)assets[key.ToString()]);
        }
    }

    // Loads finish at once here, so waiting only hands back the result.
    public struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(T result)
        {
            Result = result;
        }

        public T Result { get; }

        public T WaitForCompletion()
        {
            return Result;
        }
    }
}
