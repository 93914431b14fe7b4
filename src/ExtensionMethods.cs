/*
 * Walks and edits a JSON tree by paths such as "users/0/name". Path.GetDirectoryName gives the
 * parent path, which is resolved recursively, and Path.GetFileName gives the last segment, used as
 * an object key or an array index. GetPath is the base that SetPath and RemovePath use to reach
 * the parent. GetLines splits text into lines lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Database
{
    public static class ExtensionMethods
    {
        public static JToken GetPath(this JToken self, string path)
        {
            // A null or empty path ends the recursion at the token itself. "users/0/name" resolves
            // the root, then root["users"], then its element 0, then that element's "name".
            if (string.IsNullOrEmpty(path))
            {
                return self;
            }

            var parent = self.GetPath(Path.GetDirectoryName(path));

            if (parent is JObject @object)
            {
                // A missing key gives null. A deeper path through it then reaches the final throw,
                // since null is neither an object nor an array.
                return @object[Path.GetFileName(path)];
            }

            if (parent is JArray collection)
            {
                if (!int.TryParse(Path.GetFileName(path), out var index))
                {
                    throw new InvalidOperationException("Object at '' is a collection but the key '' is a" +
                                                        " string");
                }
                // An index past the end yields null instead of throwing.
                return collection.Count > index ? collection[index] : null;
            }

            throw new InvalidOperationException("Object is not a collection but the key '' is not empty");
        }

        public static bool SetPath(this JToken self, string path, JToken value)
        {
            var parent = self.GetPath(Path.GetDirectoryName(path));

            if (parent is JObject @object)
            {
                // When the existing value Equals the new one, nothing is written and false is
                // returned, which LocalDatabase uses to skip notifying subscribers.
                if (@object[Path.GetFileName(path)]?.Equals(value) ?? false)
                {
                    return false;
                }
                @object[Path.GetFileName(path)] = value;
                return true;
            }

            if (parent is JArray collection)
            {
                if (!int.TryParse(Path.GetFileName(path), out var index))
                {
                    throw new InvalidOperationException("Object at '' is a list but the key '' is a string");
                }

                if (collection[index]?.Equals(value) ?? false)
                {
                    return false;
                }
                collection[index] = value;
                return true;
            }

            throw new InvalidOperationException("Object is not a collection but the key '' is not empty");
        }

        public static bool RemovePath(this JToken self, string path)
        {
            var parent = self.GetPath(Path.GetDirectoryName(path));

            if (parent is JObject @object)
            {
                var key = Path.GetFileName(path);
                // Returns whether a key was actually removed; a missing key leaves the object
                // untouched.
                if (@object.Property(key) != null)
                {
                    @object.Remove(key);
                    return true;
                }
                return false;
            }

            if (parent is JArray collection)
            {
                if (!int.TryParse(Path.GetFileName(path), out var index))
                {
                    throw new InvalidOperationException("Object at '' is a list but the key '' is a string");
                }

                if (collection.Count > index)
                {
                    // RemoveAt shifts every later element down one index.
                    collection.RemoveAt(index);
                    return true;
                }
                return false;
            }

            throw new InvalidOperationException("Object is not a collection but the key '' is not empty");
        }

        /// <summary>
        /// Yields lazily, and the reader is disposed when enumeration ends or the enumerator is
        /// disposed.
        /// </summary>
        public static IEnumerable<string> GetLines(this string self)
        {
            using (var sr = new StringReader(self))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    yield return line;
                }
            }
        }

    }
}
