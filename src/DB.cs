using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Database
{
    /// <summary>
    /// Paths are split with System.IO.Path, so "a/b/1" is key "a", key "b", then index 1. The empty
    /// path is the root.
    /// </summary>
    public interface IDatabase
    {
        /// <remarks>
        /// No error if the path does not exist
        /// </remarks>
        void On(string path, Action<IEnumerable<string>, object> action);

        /// <remarks>
        /// No error if the path is not in the callbacks
        /// </remarks>
        void Off(string path, Action<IEnumerable<string>, object> action);

        void Set(string path, JToken value);

        bool Remove(string path);

        JToken Get(string path);
    }

    /// <summary>
    /// A subscription together with the changed paths that fall under its Path prefix.
    /// </summary>
    internal struct SubscriptionChanges<T>
    {
        public Subscription<T> Subscription;
        public IEnumerable<string> Changes;
    }

    internal struct Subscription<T>
    {
        public string Path;
        public T Extra;
    }
}
