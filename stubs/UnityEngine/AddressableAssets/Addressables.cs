// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets): assets loaded by
// their address, and the catalogue of addresses. The game's stand-in publishes its assets with
// Addressables.Register (the marked host member). Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    /// <summary>No asset of the requested type is registered under the key.</summary>
    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public InvalidKeyException(object key, Type type)
            : base("No Location found for Key=" + key + ", Type=" + type.FullName) { Key = key; }
    }

    public static class Addressables
    {
        private static readonly Catalogue catalogue = new Catalogue();

        /// <summary>Every catalogue of addresses (here one: what the game registered).</summary>
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { catalogue };

        /// <summary>Starts loading the asset at key; WaitForCompletion gives it, or throws
        /// InvalidKeyException when nothing of type TObject is registered there.</summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            Object asset = key is string address && catalogue.assets.TryGetValue(address, out Object found) && found ? found : null;
            return asset is TObject typed
                ? new AsyncOperationHandle<TObject>(typed, null)
                : new AsyncOperationHandle<TObject>(default, new InvalidKeyException(key, typeof(TObject)));
        }

        // ===== Host part (the game ships its assets in a catalogue; Addressables' API has no such member) =====

        /// <summary>Publishes an asset of the game under its address (replacing an earlier one).</summary>
        public static void Register(string key, Object asset) => catalogue.assets[key] = asset;

        private sealed class Catalogue : IResourceLocator
        {
            internal readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
            public IEnumerable<object> Keys
            {
                get { foreach (string key in assets.Keys) yield return key; }
            }
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>A load in progress; here loads finish at once.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;
        private readonly Exception failure;

        internal AsyncOperationHandle(TObject result, Exception failure)
        {
            this.result = result;
            this.failure = failure;
        }

        public TObject WaitForCompletion()
        {
            if (failure != null) throw failure;
            return result;
        }
    }
}
