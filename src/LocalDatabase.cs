/*
 * Holds one JSON tree in memory and notifies each subscriber whose path is a prefix of a changed
 * path. It passes along the sender that caused the change, so a subscriber can ignore its own
 * edits. The root defaults to an empty JObject.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Database
{
    public class LocalDatabase : IDatabase
    {
        private JToken Root;
        internal List<Subscription<Action<IEnumerable<string>, object>>> Callbacks
            = new List<Subscription<Action<IEnumerable<string>, object>>>();

        public LocalDatabase(JToken root = null)
        {
            Root = root ?? new JObject();
        }

        public JToken Get(string path)
        {
            return Root.GetPath(path);
        }

        public void Set(string path, JToken value) => Set(path, value, null);
        internal void Set(string path, JToken value, object sender)
        {
            // Subscribers are told only when SetPath reports a real change.
            if (Root.SetPath(path, value))
            {
                OnChanged(new[] { path }, sender);
            }
        }

        public bool Remove(string path) => Remove(path, null);
        internal bool Remove(string path, object sender)
        {
            var result = Root.RemovePath(path);
            OnChanged(new[] { path }, sender);
            return result;
        }

        public void On(string path, Action<IEnumerable<string>, object> callback)
        {
            // Duplicates are allowed: the same path and callback added twice are called twice, and
            // Off removes one entry per call.
            Callbacks.Add(path, callback);
        }

        public void Off(string path, Action<IEnumerable<string>, object> callback)
        {
            Callbacks.Remove(path, callback);
        }

        /// <remarks>null sender means the change originated locally</remarks>
        private void OnChanged(IEnumerable<string> changes, object sender)
        {
            // Callbacks run synchronously on the caller's thread, in subscription order, and each
            // receives only the changes under its own path.
            foreach (var subscription in Callbacks.ChangedBy(changes))
            {
                subscription.Subscription.Extra(subscription.Changes, sender);
            }
        }
    }
}
