/*
 * Tests of the general utilities: WeakReferenceDictionary, the lock-taking collection extensions,
 * the flag test, ObjectPropertyCollection, performance events, binary serialization,
 * StringWriterEx, the weak delegate, and ProcessEngine with its queue workers. The threaded tests
 * coordinate through events and countdowns, and every wait has a timeout, so a failure shows as a
 * false assert instead of a hang. Engines get either a long poll time or a short one, which tells
 * a fired run apart from a polled one.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using BelroMex.General;
using WPFExtensionLibrary.General;
using Xunit;

public class GeneralTests
{
    [Serializable]
    public class Note
    {
        public string Text { get; set; }
        public int Count { get; set; }
        public Dictionary<string, int> Tags { get; set; }
    }

    public class Address
    {
        public string City { get; set; }
    }

    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public Address Home { get; set; }
        public List<int> Scores { get; set; }
    }

    [Flags]
    public enum Access { Read = 1, Write = 2, Execute = 4 }

    /// <summary>
    /// NoInlining keeps the new Note's only reference inside this frame, so once it returns the
    /// test holds nothing that keeps it alive.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void AddCollectable(WeakReferenceDictionary<string, Note> dictionary) => dictionary.Add("gone", new Note());

    [Fact]
    public void WeakReferenceDictionaryForgetsCollectedObjects()
    {
        var dictionary = new WeakReferenceDictionary<string, Note>();
        var kept = new Note { Text = "kept" };
        dictionary.Add("kept", kept);
        AddCollectable(dictionary);
        // Collect, run finalizers, collect again, so that objects freed through finalization are
        // gone as well.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        // The kept entry is still found; the collected one is missing from TryGetItem, enumeration
        // and ContainsKey, and its indexer gives null instead of throwing.
        Assert.Same(kept, dictionary["kept"]);
        Assert.True(dictionary.TryGetItem("kept", out var found) && found == kept);
        Assert.False(dictionary.TryGetItem("gone", out _));
        Assert.False(dictionary.TryGetItem("never", out _));
        Assert.Equal(new[] { kept }, dictionary);
        Assert.Null(dictionary["gone"]);
        Assert.False(dictionary.ContainsKey("gone"));
        // Keeps kept reachable up to this point, so the collections above cannot take it.
        GC.KeepAlive(kept);
    }

    [Fact]
    public void CollectionUtilitiesWorkUnderTheLock()
    {
        var locker = new ReaderWriterLockSlim();
        var dictionary = new Dictionary<string, int>();
        int created = 0;
        // The factory runs only for a missing key: the second call for a returns the stored 1, and
        // created stays at 1 until b is added.
        Assert.Equal(1, dictionary.GetOrCreate(locker, "a", () => ++created));
        Assert.Equal(1, dictionary.GetOrCreate(locker, "a", () => ++created));
        Assert.Equal(2, dictionary.GetOrCreate(locker, "b", () => ++created));

        // Set overwrites an existing key and adds a missing one.
        dictionary.Set(locker, "a", 10);
        dictionary.Set(locker, "c", 30);
        Assert.Equal(10, dictionary.Get(locker, "a"));
        Assert.True(dictionary.Remove(locker, "b"));
        Assert.False(dictionary.TryGetValue(locker, "b", out _));

        var list = new List<string> { "x", "y", "z" };
        list.Swap(locker, 0, 2);
        Assert.Equal("z", list.Get(locker, 0));
        // Enumerate holds the read lock while the loop runs and releases it when the loop ends.
        foreach (var item in list.Enumerate(locker))
            Assert.True(locker.IsReadLockHeld);
        Assert.False(locker.IsReadLockHeld);
        Assert.Equal(new[] { "a", "c" }, dictionary.GetKeys(locker).OrderBy(k => k));

        // a key that is present is written under the write lock too, so it waits for the readers
        locker.EnterReadLock();
        var set = Task.Run(() => dictionary.Set(locker, "a", 11));
        // Set cannot finish while the test holds the read lock, so it is still running after 300
        // ms.
        Assert.False(set.Wait(300));
        locker.ExitReadLock();
        Assert.True(set.Wait(5000));
        Assert.Equal(11, dictionary.Get(locker, "a"));
    }

    [Fact]
    public void IsEnumTestsFlags()
    {
        var access = Access.Read | Access.Write;
        // IsEnum tells whether a flag is set in the value: Read|Write holds Write but not Execute.
        Assert.True(access.IsEnum(Access.Write));
        Assert.False(access.IsEnum(Access.Execute));
    }

    [Fact]
    public void ObjectPropertiesInspectAndEditAnObject()
    {
        var person = new Person { Name = "Ann", Age = 30, Home = new Address { City = "Oslo" }, Scores = new List<int> { 7, 8 } };
        var properties = new ObjectPropertyCollection(person);
        // Age is listed first, before Name, Home and Scores, and the indexes below rely on that
        // order.
        Assert.Equal(new[] { "Age", "Name", "Home", "Scores" }, properties.Select(p => p.Name));

        // SetValueString parses the text into the property's type, here "31" into the int 31.
        properties[0].SetValueString(person, "31");
        Assert.Equal(31, person.Age);
        // A class-typed property lists its members as children, and they are read against the
        // child object person.Home.
        Assert.Equal("Oslo", properties[2].GetChildren(person).Single().GetValueString(person.Home));

        // A list property has a child named Scores[], whose own children are one entry per
        // element, Scores[0] and Scores[1].
        var items = properties[3].GetChildren(person).Single(p => p.Name == "Scores[]").GetChildren(person.Scores);
        Assert.Equal(new[] { "Scores[0]", "Scores[1]" }, items.Select(p => p.Name));
        // An element entry is written through the value its GetValue gives for a null target; "9"
        // replaces the list's second item.
        items[1].SetValueString(items[1].GetValue(null), "9");
        Assert.Equal(new List<int> { 7, 9 }, person.Scores);
    }

    static void Sample(int count, string name = "n", bool flag = true) { }

    [Fact]
    public void FromMethodGivesDefaultArguments()
    {
        // FromMethod fills Args with each parameter's default: 0 for the int that has none, then
        // the declared "n" and true.
        var method = ObjectPropertyCollection.FromMethod(typeof(GeneralTests).GetMethod(nameof(Sample), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
        Assert.Equal(new object[] { 0, "n", true }, method.Args);
        // Setting a property with a null target writes straight into Args.
        method.Properties[0].SetValueString(null, "5");
        Assert.Equal(5, method.Args[0]);
    }

    [Fact]
    public void PerformanceEventsWriteJson()
    {
        PerformanceEvent process;
        // The process event is the primary; the two events allocated while it is open become its
        // children, in the order they were allocated.
        using (process = PerformanceMonitor.AllocateProcess("load", "loading \"data\""))
        {
            PerformanceMonitor.AllocateEvent("parse");
            PerformanceMonitor.AllocateEvent("index");
            // The 20 ms sleep makes execTime at least 0.02, so the time is written in seconds.
            Thread.Sleep(20);
        }
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        JsonNode json;
        try
        {
            // a decimal comma stays out of the JSON
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // JsonNode.Parse would reject a number written under de-DE, so parsing here checks
            // that ToJson formats numbers without the culture.
            json = JsonNode.Parse(process.ToJson());
        }
        finally
        {
            // Restored in finally, so no later test runs under de-DE.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal(("load", "loading \"data\""), ((string)json["primary"]["name"], (string)json["primary"]["description"]));
        Assert.True((double)json["primary"]["execTime"] >= 0.02);
        // Frame records the method that allocated the process, which is this test.
        Assert.Equal(nameof(PerformanceEventsWriteJson), (string)json["primary"]["Frame"]["method"]);
        Assert.Equal(new[] { "parse", "index" }, json["children"].AsArray().Select(c => (string)c["name"]));
    }

    [Fact]
    public void SerializationRoundTrips()
    {
        // Serialize and then Deserialize bring back the string, the int and the dictionary.
        var copy = new Note { Text = "saved", Count = 3, Tags = new Dictionary<string, int> { ["k"] = 1 } }.Serialize().Deserialize<Note>();
        Assert.Equal(("saved", 3, 1), (copy.Text, copy.Count, copy.Tags["k"]));

        // bytes holding a type that Note does not hold are refused
        Assert.Throws<System.Runtime.Serialization.SerializationException>(() => new DataTests.Point { X = 1 }.Serialize().Deserialize<Note>());
    }

    [Fact]
    public void StringWriterExReportsChanges()
    {
        var changes = new List<string>();
        // OnChanged gets each written piece without its newline: "a" from Write and "b" from
        // WriteLine.
        var writer = new StringWriterEx { OnChanged = changes.Add };
        writer.Write("a");
        Assert.Equal("a", writer.ToString());
        writer.WriteLine("b");
        Assert.Equal("ab" + Environment.NewLine, writer.ToString());
        Assert.Equal(new[] { "a", "b" }, changes);
    }

    class Receiver
    {
        public List<string> Got = new List<string>();
        public void Take(string value) => Got.Add(value);
    }

    [Fact]
    public void WeakDelegateInvokesSubscribers()
    {
        var receiver = new Receiver();
        var weak = new WeakReferanceDelegate<string>();
        // Unsubscribe takes the same method group as Subscribe, and after it "two" is not
        // delivered.
        weak.Subscribe(receiver.Take);
        weak.Invoke("one");
        weak.Unsubscribe(receiver.Take);
        weak.Invoke("two");
        Assert.Equal(new[] { "one" }, receiver.Got);
    }

    [Fact]
    public void ProcessEngineRunsOnFire()
    {
        var fired = new TaskCompletionSource<ProcessExecuteArg>();
        // With a five-minute poll, a run within 5 seconds can only come from Fire, which WasFired
        // confirms.
        var engine = new ProcessEngine("engine") { PollTime = TimeSpan.FromMinutes(5), OnProcess = a => fired.TrySetResult(a) };
        engine.Start();
        engine.Fire();
        Assert.True(fired.Task.Wait(5000));
        Assert.True(fired.Task.Result.WasFired);
        Assert.Same(engine, fired.Task.Result.Owner);
        engine.Stop();
    }

    [Fact]
    public void ProcessEngineRestartedWhileBusyRunsOnOneThread()
    {
        var gate = new ManualResetEventSlim();
        var entered = new ManualResetEventSlim();
        var threads = new ConcurrentDictionary<int, bool>();
        var engine = new ProcessEngine("restarted") { PollTime = TimeSpan.FromMilliseconds(20) };
        // The first run blocks on gate inside OnProcess, and every later run records its thread
        // id.
        engine.OnProcess = a =>
        {
            if (!gate.IsSet)
            {
                entered.Set();
                gate.Wait();
                return;
            }
            threads[Environment.CurrentManagedThreadId] = true;
        };
        engine.Start();
        Assert.True(entered.Wait(5000));
        // The engine is stopped and started while the first run is still blocked; once gate opens,
        // the 20 ms polls over 300 ms have to land on a single thread, so the restart does not
        // leave two loops running.
        engine.Stop();
        engine.Start();
        gate.Set();
        Thread.Sleep(300);
        engine.Stop();
        Assert.Single(threads);
    }

    [Fact]
    public void QueueWorkersHandleEachItemOnce()
    {
        var queue = new ProcessEngineQueue<string>("queue");
        var workers = new ProcessEngineQueueWorker<string>(queue);
        var handled = new ConcurrentBag<string>();
        // Three workers share the handler; each of the 50 items must be handled exactly once, so
        // the sorted lists match with no duplicates and no gaps.
        workers.AddHandler(3, handled.Add);
        queue.Start();
        var items = Enumerable.Range(0, 50).Select(i => "item" + i).ToArray();
        foreach (var item in items)
            queue.Push(item);
        SpinWait.SpinUntil(() => handled.Count >= items.Length, 10000);
        // The extra pause after the count reaches 50 lets any duplicate handling show up in the
        // comparison.
        Thread.Sleep(100);
        Assert.Equal(items.OrderBy(i => i), handled.OrderBy(i => i));
        queue.Stop();
    }

    [Fact]
    public void QueueWorkersTakeABatchTogetherAndReportWhenBusy()
    {
        var queue = new ProcessEngineQueue<string>("batch");
        var workers = new ProcessEngineQueueWorker<string>(queue);
        var together = new CountdownEvent(3);
        var release = new ManualResetEventSlim();
        // Each handler signals the countdown and then blocks, so all three signalling proves the
        // three ran at the same time.
        workers.AddHandler(3, item =>
        {
            together.Signal();
            release.Wait(10000);
        });
        // pushed before the start, the three items reach the workers in one batch
        foreach (var item in new[] { "a", "b", "c" })
            queue.Push(item);
        queue.Start();
        Assert.True(together.Wait(5000));
        // With all three workers busy, ActiveCount is 3 and none is available.
        Assert.Equal(3, workers.ActiveCount);
        Assert.False(workers.HasAvailableWorkers);
        // The handlers are released before Stop so their threads can end.
        release.Set();
        queue.Stop();
    }
}
