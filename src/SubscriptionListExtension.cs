/*
 * Helpers over subscription lists, where a subscription pairs a path with an extra value and
 * matches any change whose path starts with it as a plain string prefix. ChangedBy feeds
 * notifications, MinimumLocal lists paths to resubscribe, and Add and Remove build the struct for
 * List operations.
 */
using System.Collections.Generic;
using System.Linq;

namespace Database
{
    internal static class SubscriptionListExtension
    {
        public static IEnumerable<SubscriptionChanges<T>> ChangedBy<T>(this IEnumerable<Subscription<T>> self, IEnumerable<string> changes)
        {
            foreach (var subscription in self)
            {
                // This filter is deferred, so Changes is re-evaluated each time it is enumerated.
                // Subscription "users" matches "users/3/name", and "" matches everything.
                var correctChanges = changes.Where(x => x.StartsWith(subscription.Path));
                if (correctChanges.Count() > 0)
                {
                    yield return new SubscriptionChanges<T>()
                    {
                        Subscription = subscription,
                        Changes = correctChanges
                    };
                }
            }
        }

        public static IEnumerable<string> Remote<T>(this IEnumerable<Subscription<T>> self, T extra)
        {
            return self.Where(x => x.Extra.Equals(extra)).Select(x => x.Path);
        }

        public static IEnumerable<string> MinimumLocal<T>(this IEnumerable<Subscription<T>> self, T extra)
        {
            var result = new List<string>();
            foreach (var subscription in self.Where(x => !x.Extra.Equals(extra)))
            {
                // Keeps only covering prefixes: for "a/b", "a", "c" the list is ["a/b"], then "a"
                // replaces it, then it becomes ["a","c"].
                if (!result.Any(x => subscription.Path.StartsWith(x)))
                {
                    result.RemoveAll(x => x.StartsWith(subscription.Path));
                    result.Add(subscription.Path);
                }
            }
            return result;
        }

        public static void Add<T>(this List<Subscription<T>> self, string path, T extra)
        {
            self.Add(new Subscription<T>()
            {
                Path = path,
                Extra = extra
            });
        }

        public static bool Remove<T>(this List<Subscription<T>> self, string path, T extra)
        {
            // Struct equality compares Path and Extra, so only the first entry with both equal is
            // removed.
            return self.Remove(new Subscription<T>()
            {
                Path = path,
                Extra = extra
            });
        }
    }
}
