/*
 * Runs the daemon end to end against real files and processes. Each test builds a Folder, runs a
 * Daemon on its own task, and polls until an expected state appears. The Folder holds the watched
 * "in" folder and a shell worker that records its argument count and first argument in Root/log.
 * Calls() and Call() compare the recorded lines with the pending paths the tests expect: for
 * example, a.jpg should reach the worker as "1:<In>/apending". The tests need a Unix shell,
 * /bin/true, kill and dotnet.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SmartDaemon {

/// <summary>
/// A temporary folder with the watched folder "in" and a worker script that appends
/// "argument count:first argument" to the file "log", then runs its body.
/// </summary>

public class Folder : IDisposable
{
	/// <summary>
	/// Field initializers run before the constructor, so Root already exists when the constructor
	/// creates In under it.
	/// </summary>
	public string Root = Directory.CreateTempSubdirectory("smartdaemon").FullName;
	public string In, Worker;
	public StringWriter Log = new StringWriter();

public Folder(string body = "")
{
	In = Directory.CreateDirectory(Path.Combine(Root, "in")).FullName;
	Worker = Path.Combine(Root, "worker");
	// The log line is written before the body runs, so a worker whose body blocks has still been
	// recorded.
	File.WriteAllText(Worker, "#!/bin/sh\necho \"$#:$1\" >> " + Root + "/log\n" + body + "\n");
	// Mode 0700 lets the daemon execute the script directly through its shebang line.
	File.SetUnixFileMode(Worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
}

public string Touch(string name)
{
	File.WriteAllText(Path.Combine(In, name), "");
	return Path.Combine(In, name);
}

	/// <summary>
	/// The lines the workers wrote, in the form that Call() gives
	/// </summary>

public string[] Calls()
{
	var path = Path.Combine(Root, "log");
	// Before any worker has run there is no log, so an empty array stands for "no calls yet".
	return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
}

	/// <summary>
	/// The line of a worker started with the one argument In/pending
	/// </summary>

public string Call(string pending)
{
	// The "1" is the script's $#, since the daemon is expected to pass exactly one argument.
	return "1:" + Path.Combine(In, pending);
}

public string Text()
{
	// Reads under a lock on Log, the writer the tests hand to the daemon as its output.
	lock(Log) {
		return Log.ToString();
	}
}

public Task Run(Daemon daemon)
{
	// LongRunning gives the blocking Run its own thread instead of a pool thread.
	return Task.Factory.StartNew(daemon.Run, TaskCreationOptions.LongRunning);
}

	/// <summary>
	/// Stop() the daemon and wait for its Run() to return
	/// </summary>

public static void Stop(Daemon daemon, Task run)
{
	daemon.Stop();
	Assert.True(run.Wait(30000));
}

public static void WaitFor(Func<bool> done)
{
	var watch = Stopwatch.StartNew();
	while(!done()) {
		// Polls every 50 ms and fails the test after 30 seconds instead of hanging.
		Assert.True(watch.ElapsedMilliseconds < 30000, "timed out");
		Thread.Sleep(50);
	}
}

public void Dispose()
{
	Directory.Delete(Root, true);
}

}

public class DaemonTests
{
[Fact]
public void ProgramStartsTheDaemonAndStopsOnCtrlC()
{
	using var folder = new Folder();
	var program = Process.Start("dotnet", new[] { typeof(Program).Assembly.Location,
		folder.In, ".jpg", folder.Worker, "1", "4" });
	folder.Touch("a.jpg");
	Folder.WaitFor(() => folder.Calls().Contains(folder.Call("apending")));

	// SIGINT reaches .NET as CancelKeyPress, so Main cancels termination, stops the daemon and
	// returns 0.
	Process.Start("kill", "-INT " + program.Id).WaitForExit();
	Assert.True(program.WaitForExit(30000));
	Assert.Equal(0, program.ExitCode);
	// A single argument fails the 5-or-6 count check, so Main prints usage and returns 1.
	Assert.Equal(1, Program.Main(new[] { folder.In }));
}

[Fact]
public void EachItemWithTheSuffixReachesTheWorkerOnce()
{
	using var folder = new Folder();
	folder.Touch("before.jpg");
	using var daemon = new Daemon(folder.In, ".jpg", folder.Worker, 1, folder.Log, 4);
	var run = folder.Run(daemon);
	Folder.WaitFor(() => folder.Calls().Length == 1);

	folder.Touch("a.jpg");
	folder.Touch("b c.jpg");
	// A directory with the suffix counts as an item, and so does a file renamed into the suffix;
	// f.txt must be left alone.
	Directory.CreateDirectory(Path.Combine(folder.In, "d.jpg"));
	File.Move(folder.Touch("e.tmp"), Path.Combine(folder.In, "e.jpg"));
	var other = folder.Touch("f.txt");
	Folder.WaitFor(() => folder.Calls().Length == 5);
	Folder.Stop(daemon, run);

	Assert.Equal(new[] { "apending", "b cpending", "beforepending", "dpending", "epending" }
		.Select(folder.Call), folder.Calls().Order());
	Assert.True(File.Exists(other));
}

[Theory]
[InlineData(false)]
[InlineData(true)]
public void StopDrainsTheQueueAndStopTrueDropsIt(bool deleteQueue)
{
	var hold = Path.GetTempFileName();
	// The worker blocks while the hold file exists, so Stop is called while a.jpg's worker is
	// still running.
	using var folder = new Folder("while [ -e " + hold + " ]; do sleep 0.1; done");
	foreach(var name in new[] { "a.jpg", "b.jpg", "c.jpg" }) {
		folder.Touch(name);
	}
	using var daemon = new Daemon(folder.In, ".jpg", folder.Worker, 1, folder.Log, 4);
	var run = folder.Run(daemon);
	Folder.WaitFor(() => folder.Calls().Length == 1);

	daemon.Stop(deleteQueue);
	File.Delete(hold);
	Assert.True(run.Wait(30000));

	// Draining runs all three items and leaves no .jpg; dropping runs only the first and leaves
	// two unrenamed.
	Assert.Equal(deleteQueue ? 1 : 3, folder.Calls().Length);
	Assert.Equal(deleteQueue ? 2 : 0, Directory.GetFiles(folder.In, "*.jpg").Length);
}

[Fact]
public void WorkerThatCannotStartIsLoggedAtWarningLevel()
{
	using var folder = new Folder();
	folder.Touch("a.jpg");
	// At log level 2 the start failure must appear, but no Information lines may appear.
	using var daemon = new Daemon(folder.In, ".jpg", Path.Combine(folder.Root, "missing"), 1, folder.Log, 2);
	var run = folder.Run(daemon);
	Folder.WaitFor(() => folder.Text().Contains("Exception starting"));
	Folder.Stop(daemon, run);

	Assert.True(File.Exists(Path.Combine(folder.In, "apending")));
	Assert.DoesNotContain("Information", folder.Text());
}

[Fact]
public void ItemWhosePendingNameIsTakenIsProcessedByALaterPoll()
{
	using var folder = new Folder();
	// An existing "apending" blocks the rename of a.jpg; Poll(200) rescans so the item is retried
	// once the name is free.
	var taken = folder.Touch("apending");
	var item = folder.Touch("a.jpg");
	using var daemon = new Daemon(folder.In, ".jpg", folder.Worker, 1, folder.Log, 4);
	daemon.Poll(200);
	var run = folder.Run(daemon);
	Folder.WaitFor(() => folder.Text().Contains("Exception renaming"));
	Assert.True(File.Exists(item));

	File.Delete(taken);
	Folder.WaitFor(() => folder.Calls().Length == 1);

	// A directory that is gone for a while is checked again once it is back.
	Directory.Delete(folder.In, true);
	Folder.WaitFor(() => folder.Text().Contains("Exception checking"));
	Directory.CreateDirectory(folder.In);
	folder.Touch("b.jpg");
	Folder.WaitFor(() => folder.Calls().Length == 2);
	Folder.Stop(daemon, run);
	Assert.Equal(new[] { folder.Call("apending"), folder.Call("bpending") }, folder.Calls());
}

[Fact]
public void SuffixPendingGetsPendingNamesWithUnderscore()
{
	using var folder = new Folder();
	folder.Touch("apending");
	// With suffix "pending", stripping and re-adding it would give back the same name, so the
	// tests expect an underscore.
	using var daemon = new Daemon(folder.In, "pending", folder.Worker, 1, folder.Log, 4);
	var run = folder.Run(daemon);
	Folder.WaitFor(() => folder.Calls().Length == 1);
	folder.Touch("bpending");
	Folder.WaitFor(() => folder.Calls().Length == 2);
	Folder.Stop(daemon, run);
	Assert.Equal(new[] { folder.Call("apending_"), folder.Call("bpending_") }, folder.Calls());
}

[Fact]
public void WorkersRunInParallelButNeverMoreThanParallel()
{
	using var folder = new Folder();
	for(int i = 0; i < 300; i++) {
		folder.Touch(i + ".jpg");
	}
	using var daemon = new Daemon(folder.In, ".jpg", "/bin/true", 4, folder.Log, 4);
	var run = folder.Run(daemon);
	Folder.WaitFor(() => Directory.GetFiles(folder.In, "*pending").Length == 300);
	Folder.Stop(daemon, run);

	int running = 0, most = 0;
	foreach(var line in folder.Text().Split('\n')) {
		// Adds one per start line and subtracts one per exit line; the peak must show some overlap
		// but never more than four.
		running += line.Contains("Information: Starting") ? 1 : line.Contains("Process has exited") ? -1 : 0;
		most = Math.Max(most, running);
	}
	Assert.InRange(most, 2, 4);
}

[Fact]
public void PendingItemsQueuesADuplicateOnceAndDrainsAfterStop()
{
	using var queue = new PendingItems();
	queue.Enqueue("a");
	queue.Enqueue("a");
	queue.Enqueue("b");
	queue.Stop(false);

	// After Stop(false), enqueueing throws, but queued items can still be dequeued until the queue
	// is empty.
	Assert.Throws<InvalidOperationException>(() => queue.Enqueue("c"));
	Assert.Equal("a", queue.Dequeue());
	Assert.Equal("b", queue.Dequeue());
	Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
}

}

} // namespace
