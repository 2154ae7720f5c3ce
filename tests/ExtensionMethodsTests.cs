/*
 * Unit tests pin the observable behaviour of the Common.ExtensionMethods helpers: copying
 * iteration over arrays and lists, tuple-returning dequeue, rethrowing, integer-to-TimeSpan
 * conversion, a non-resetting event check and a non-blocking task helper. Each test builds its own
 * input, so the tests share no state.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.ExtensionMethods;
using Xunit;

namespace Common.Tests
{
    public class ExtensionMethodsTests
    {
        [Fact]
        public void ArrayForEachSeesEveryItemWhileTheArrayChangesAndReturnsASnapshot()
        {
            var array = new[] { 1, 2, 3 };
            var seen = new List<int>();

            // The callback overwrites the last element while handling the first item, yet the
            // third item seen is still 3, so iteration reads from a copy taken before the first
            // call, and that copy is what is returned.
            var snapshot = array.ForEach(item => { seen.Add(item); array[2] = 99; });

            Assert.Equal(new[] { 1, 2, 3 }, seen);
            Assert.Equal(new[] { 1, 2, 3 }, snapshot);
            Assert.NotSame(array, snapshot);
        }

        [Fact]
        public void ListForEachSeesEveryItemWhileTheListChangesAndReturnsASnapshot()
        {
            IList list = new ArrayList { "a", "b" };
            var seen = new List<string>();

            // Adding to an ArrayList while its own enumerator runs would throw, so passing here
            // shows the items were copied first; the list still grows to four entries: a, b, a!
            // and b!.
            var snapshot = list.ForEach<string>(item => { seen.Add(item); list.Add(item + "!"); });

            Assert.Equal(new[] { "a", "b" }, seen);
            Assert.Equal(new[] { "a", "b" }, snapshot);
            Assert.Equal(4, list.Count);
        }

        [Fact]
        public void DequeueGivesItemsInOrderThenFalseAndDefaults()
        {
            var queue = new ConcurrentQueue<(int, string, bool)>();
            queue.Enqueue((1, "one", true));
            queue.Enqueue((2, "two", false));

            Assert.Equal((true, 1, "one", true), queue.Dequeue());
            Assert.Equal((true, 2, "two", false), queue.Dequeue());
            // An empty queue gives false followed by the default of each tuple field: 0, null and
            // false.
            Assert.Equal((false, 0, (string)null, false), queue.Dequeue());
        }

        [Fact]
        public void ThrowThrowsTheSameException()
        {
            var exception = new InvalidOperationException("boom");

            var thrown = Assert.Throws<InvalidOperationException>(() => exception.Throw());

            Assert.Same(exception, thrown);
        }

        [Fact]
        public void IntegerExtensionsGiveTimeSpansInEachUnit()
        {
            Assert.Equal(TimeSpan.FromTicks(5), 5.Ticks());
            Assert.Equal(TimeSpan.FromMilliseconds(250), 250.Milliseconds());
            Assert.Equal(new TimeSpan(0, 1, 30), 90.Seconds());
            Assert.Equal(new TimeSpan(2, 0, 0), 120.Minutes());
            // 36 hours carries over into one day and twelve hours, and the next line shows that
            // negative counts are accepted.
            Assert.Equal(new TimeSpan(1, 12, 0, 0), 36.Hours());
            Assert.Equal(TimeSpan.FromDays(-3), (-3).Days());
        }

        [Fact]
        public void IsSetReportsTheStateWithoutResettingIt()
        {
            using (var mre = new ManualResetEvent(false))
            {
                Assert.False(mre.IsSet());
                mre.Set();
                Assert.True(mre.IsSet());
                // This second check after Set shows that the previous call neither consumed nor
                // reset the signal.
                Assert.True(mre.IsSet());
            }
        }

        [Fact]
        public void SuppressAwaitWarningReturnsAtOnceOnATaskThatNeverCompletes()
        {
            var never = new TaskCompletionSource<bool>().Task;

            // If the helper waited on the task, this call would never return and the test would
            // hang.
            never.SuppressAwaitWarning();

            Assert.False(never.IsCompleted);
        }
    }
}
