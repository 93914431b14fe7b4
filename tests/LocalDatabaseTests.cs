/*
 * Exercises LocalDatabase, where a slash-separated path walks JSON objects by key and arrays by
 * numeric index. The tests check reads, writes and removals, the errors for bad paths, and which
 * Set calls reach an On callback before Off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Database.Tests
{
    public class LocalDatabaseTests
    {
        [Fact]
        public void PathsReachIntoObjectsAndArrays()
        {
            var database = new LocalDatabase(JObject.Parse("{'users':{'ann':{'age':30}},'list':[1,2,3]}"));

            database.Set("users/ann/age", 31);
            database.Set("list/1", "two");

            Assert.Equal(31, (int)database.Get("users/ann/age"));
            Assert.Equal("two", (string)database.Get("list/1"));
            Assert.True(database.Remove("list/0"));
            // Removing index 0 shifts "two" from index 1 down to index 0 and leaves two items, so
            // index 2 now reads as null.
            Assert.Equal("two", (string)database.Get("list/0"));
            Assert.Null(database.Get("list/2"));
            Assert.True(database.Remove("users/ann"));
            Assert.Null(database.Get("users/ann"));
            Assert.False(database.Remove("users/ann"));
        }

        [Fact]
        public void PathsThroughMissingKeysOrTextIndexesThrow()
        {
            var database = new LocalDatabase(JObject.Parse("{'list':[1]}"));

            // An absent segment before the last one throws, while an absent last segment reads as
            // null.
            Assert.Throws<InvalidOperationException>(() => database.Get("missing/key"));
            Assert.Throws<InvalidOperationException>(() => database.Get("list/first"));
            Assert.Throws<InvalidOperationException>(() => database.Set("list/first", 1));
            Assert.Throws<InvalidOperationException>(() => database.Remove("list/first"));
        }

        [Fact]
        public void CallbacksGetChangesAtOrUnderTheirPathUntilOff()
        {
            var database = new LocalDatabase();
            var calls = new List<(string[] Paths, object Sender)>();
            Action<IEnumerable<string>, object> callback = (paths, sender) => calls.Add((paths.ToArray(), sender));

            database.On("users", callback);
            database.Set("users", new JObject());
            database.Set("users/ann", 30);
            database.Set("other", 1);
            // Writing the same value again triggers no callback, and "other" lies outside "users".
            database.Set("users/ann", 30);
            database.Off("users", callback);
            database.Set("users/ann", 31);

            // Each call carries exactly one path, the path that was set.
            Assert.Equal(new[] { "users", "users/ann" }, calls.Select(x => x.Paths.Single()));
            Assert.All(calls, x => Assert.Null(x.Sender));
        }

        [Fact]
        public void GetLinesSplitsOnNewLines()
        {
            // Both "\n" and "\r\n" count as line breaks.
            Assert.Equal(new[] { "a", "b", "c" }, "a\nb\r\nc".GetLines());
        }
    }
}
