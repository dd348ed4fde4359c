using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace SmartDaemon {

/// <summary>
/// Daemon implementation
/// </summary>

public class Daemon : IDisposable
{
	private PendingItems queue = new PendingItems();
	private FileSystemWatcher watcher;
	private Timer timer;
	private List<Process> processes;
	private EventWaitHandle processAvailable;

	private string program; // Path to worker program
	private int parallel; // Maximum number of parallel worker processes allowed
	private string dir; // Watched directory
	private string suffix; // Suffix
	private string pendingSuffix = "pending";

	private bool queueDeleted; // Set by Stop(true): the item in hand is dropped too
	private bool checking;
	private object checkingLock = new object();

	private TextWriter log;
	private EventLogEntryType logLevel;

	/// <summary>
	/// Allocates and configures the daemon
	/// </summary>
	///
	/// <param name="path">Path to watch</param>
	/// <param name="suffix">Suffix of watched items, e.g. .jpg</param>
	/// <param name="program">Program to spawn on items</param>
	/// <param name="parallel">Maximum number of parallel worker processes</param>
	/// <param name="log">TextWriter to write log events to</param>
	/// <param name="logLevel">1 for errors, 2 for warnings, otherwise information</param>

	public Daemon(string path, string suffix, string program, int parallel,
	              TextWriter log, int logLevel)
	{
		var filter = "*" + suffix;

		// With suffix "pending", pending names would still match "*pending" and be picked up
		// again. "pending_" avoids that.
		if(suffix == pendingSuffix) {
			pendingSuffix += "_";
		}

		watcher = new FileSystemWatcher(path, filter);
		watcher.Created += new FileSystemEventHandler(OnCreate);
		watcher.Renamed += new RenamedEventHandler(OnRename);
		watcher.Error += new ErrorEventHandler(OnError);

		dir = path;
		this.suffix = suffix;

		this.program = program;
		this.parallel = parallel;
		processes = new List<Process>();
		processAvailable = new EventWaitHandle(false, EventResetMode.AutoReset);

		this.log = log;

		switch(logLevel) {
		case 1:
			this.logLevel = EventLogEntryType.Error;
			break;
		case 2:
			this.logLevel = EventLogEntryType.Warning;
			break;
		default:
			this.logLevel = EventLogEntryType.Information;
			break;
		}
	}

	/// <summary>
	/// Run the daemon
	/// </summary>

public void Run()
{
	watcher.EnableRaisingEvents = true;
	CheckDirectory();

	try {
		// After Stop(), the loop keeps draining queued items unless the queue was deleted.
		while(watcher.EnableRaisingEvents || !queue.Empty()) {
			lock(processes) {
				// If there is still capacity then trigger the
				// condition. The queue will consider any
				// missed trigger at the start of its next
				// loop iteration.
				if(processes.Count < parallel) {
					processAvailable.Set();
				}
			}

			string next;
			try {
				// Throws InvalidOperationException only once the queue is stopped and drained.
				// This is the normal exit path after Stop().
				next = queue.Dequeue();
			} catch(InvalidOperationException) {
				break;
			}

			// File may no longer exist
			if(!File.Exists(next) && !Directory.Exists(next)) {

				Log("Removed " + next, EventLogEntryType.Information);
				continue;
			}

			// processAvailable is auto-reset, so each Set() lets exactly one worker start. Several
			// sets before a wait count as one.
			processAvailable.WaitOne();
			if(queueDeleted) {
				break;
			}

			string pending = "";
			try {
				// Strips the last occurrence of the suffix and appends the pending suffix, e.g.
				// "C:\in\photo.jpg" with ".jpg" becomes "C:\in\photopending". The renamed item no
				// longer ends with the suffix, so neither the watcher nor a rescan queues it
				// again.
				pending = next.Remove(next.LastIndexOf(suffix)) + pendingSuffix;
				if(File.Exists(next))
					File.Move(next, pending);
				else if(Directory.Exists(next))
					Directory.Move(next, pending);
				else
					continue;
			} catch(Exception e) {
				Log("Exception renaming \"" + next + "\" to \"" + pending + "\": " + e.Message,
				    EventLogEntryType.Warning);
				// The item keeps its original name, so a later rescan queues it again.
				continue;
			}

			lock(processes) {
				try {
					Log("Starting \"" + program + "\" \"" + pending + "\"",
					    EventLogEntryType.Information);
					// The path is quoted so names containing spaces reach the worker as a single
					// argument.
					Process p = Process.Start(program, "\"" + pending + "\"");
					p.Exited += new EventHandler(OnExit);
					p.EnableRaisingEvents = true;
					processes.Add(p);
				} catch(Exception e) {
					// The item stays under its pending name and is not requeued, since rescans
					// look only for the suffix.
					Log("Exception starting \"" + program + "\" \"" + pending + "\": " + e.Message,
					    EventLogEntryType.Warning);
				}
			}
		}
	} catch(ThreadAbortException) {
		Log("Do not call Thread.Abort(), use Stop()", EventLogEntryType.Warning);

		watcher.EnableRaisingEvents = false;
		if(!queue.Empty()) {
			Log("Queue is NOT empty, missing events", EventLogEntryType.Warning);
		}
	} catch(Exception e) {
		Log("Exception: " + e.Message, EventLogEntryType.Warning);
	}

	// Delegates may be still be executing
	int active;
	lock(processes) {
		active = processes.Count;
	}

	// Wait for the remaining processes, giving up after 2000ms
	// without any of them finishing.
	while(active > 0) {
		Log("Active processes: " + active.ToString(CultureInfo.InvariantCulture),
		    EventLogEntryType.Information);

		// Each worker exit sets the event, so the 2000ms limit restarts after every exit rather
		// than covering the whole shutdown.
		if(processAvailable.WaitOne(2000, false)) {
			lock(processes) {
				active = processes.Count;
			}
		} else {
			Log("Timeout waiting for processes to finish: " + active.ToString(CultureInfo.InvariantCulture),
			    EventLogEntryType.Warning);
			break;
		}
	}
}

	/// <summary>
	/// Start monitoring for missed items that the FileSystemWatcher might have been unable to capture.
	/// </summary>
	///
	/// <param name="period">Time period in milliseconds to trigger a check.</param>

public void Poll(int period)
{
	// A due time of 0 runs the first check immediately, then every period milliseconds.
	timer = new Timer(new TimerCallback(OnTimer), null, 0, period);
}

	/// <summary>
	/// Check directory for items that may be missed by FileSystemWatcher.
	/// </summary>

public void CheckDirectory()
{
	lock(checkingLock) {
		// Prevent cumulative effect from overlapping checks.
		if(checking) {
			Log("Suppressing overlapping call of CheckDirectory(). Consider increasing the poll delay.",
			    EventLogEntryType.Information);
			return;
		} else {
			checking = true;
		}
	}

	try {
		var files = Directory.GetFiles(dir, "*" + suffix);
		foreach(string file in files) {
			queue.Enqueue(file);
		}

		var directories = Directory.GetDirectories(dir, "*" + suffix);
		foreach(string directory in directories) {
			queue.Enqueue(directory);
		}
	} catch(InvalidOperationException) {
	} catch(Exception e) {
		// The directory may be gone or unreadable for a while: a later check tries again.
		Log("Exception checking \"" + dir + "\": " + e.Message, EventLogEntryType.Warning);
	}

	lock(checkingLock) {
		checking = false;
	}
}

	/// <summary>
	/// Stop the daemon.
	/// </summary>
	///
	/// <param name="deleteQueue">
	/// Delete the queue. If true, then items in the queue and the pending item in the loop will
	/// be dropped. This can be useful for immediate shutdown. Note that Stop() causes Run() to
	/// continue running until the queue is dequeued. To return immediately, specify true for
	/// deleteQueue.
	/// </param>

public void Stop(bool deleteQueue)
{
	if(timer != null) {
		timer.Dispose();
	}

	watcher.EnableRaisingEvents = false;
	queueDeleted |= deleteQueue;
	queue.Stop(deleteQueue);
	if(deleteQueue) {
		// Wakes Run() if it waits for a free worker slot, so it drops the item in hand now.
		processAvailable.Set();
	}
}


	/// <summary>
	/// Stop the daemon.
	///
	/// This method causes Run() to continue running until the queue is dequeued.
	/// </summary>

public void Stop()
{
	Stop(false);
}


	// Idea from http://msdn.microsoft.com/en-us/library/7dhf34c0.aspx
private void OnCreate(object source, FileSystemEventArgs e)
{
	try {
		// Enqueue() throws after Stop(). Events arriving then are dropped.
		queue.Enqueue(e.FullPath);
	} catch(InvalidOperationException) {
	}
}

private void OnRename(object source, RenamedEventArgs e)
{
	// Only new names ending in the suffix are queued. Renames to pending names are ignored.
	if(e.Name.EndsWith(suffix)) {
		try {
			queue.Enqueue(e.FullPath);
		} catch(InvalidOperationException) {
		}
	}
}

private void OnError(object sender, ErrorEventArgs e)
{
	Log("Lost Events, increase buffer size.",
	    EventLogEntryType.Warning);
}

private void OnExit(object sender, EventArgs e)
{
	// Only the exited worker is touched: .NET raises Exited holding that process's lock, so
	// touching the other workers here could deadlock with their own handlers.
	var process = (Process)sender;
	// Though C# serializes delegate calls, it doesn't guarantee
	// all of them run before Run() checks the containing loop.
	lock(processes) {
		Log("Process has exited: \"" + process.StartInfo.FileName + "\" " +
		    process.StartInfo.Arguments, EventLogEntryType.Information);
		// Removing the exited worker keeps processes.Count the number still running, which the
		// capacity check and shutdown wait rely on.
		processes.Remove(process);
		process.Close();

		// One set per exited worker wakes either the start loop or the shutdown wait
		// in Run().
		processAvailable.Set();
	}
}

private void OnTimer(object state)
{
	CheckDirectory();
}

private void Log(string message, EventLogEntryType type)
{
	// Suppress logs below log level.
	if(type > logLevel)
		return;

	lock(log) {
		log.WriteLine(DateTime.Now.ToString() + " " + type.ToString() + ": " + message);
	}
}

	/// <summary>
	/// Dispose of resources.
	/// </summary>

protected virtual void Dispose(bool disposing)
{
	if(disposing) {
		processAvailable.Close();
		queue.Dispose();
		if(timer != null) {
			timer.Dispose();
		}
		watcher.Dispose();
	}
}


	/// <summary>
	/// Dispose of resources.
	/// </summary>

public void Dispose()
{
	Dispose(true);
	GC.SuppressFinalize(this);
}

}

/// <summary>
/// Provides a thread-safe handoff of items. Enqueue() and Dequeue() can safely
/// be called from separate threads. In addition, multiple calls of Enqueue() and
/// Dequeue() can occur simulteneously due to the internal locking.
/// </summary>

public class PendingItems : IDisposable
{
	private Queue<string> queue = new Queue<string>();
	private Dictionary<string, bool> dict = new Dictionary<string, bool>();
	private EventWaitHandle changed = new EventWaitHandle(false, EventResetMode.ManualReset);
	private bool stopped = false;

	/// <summary>
	/// Add an item to the queue.
	/// </summary>
	///
	/// <param name="item">Item</param>

public void Enqueue(string item)
{
	lock(queue) {
		if(stopped) {
			throw new InvalidOperationException("Queue has been stopped.");
		}

		// Duplicate items can arrive as events if a file has been
		// renamed and then created. The duplicates should only be
		// processed once. Note that only exact full-path matches
		// are suppressed, not all events with the same name.
		if(!dict.ContainsKey(item)) {
			queue.Enqueue(item);
			// The dictionary is used only for membership. The key is removed on Dequeue(), so the
			// same path can be queued again later.
			dict.Add(item, true);
			changed.Set();
		}
	}
}

	/// <summary>
	/// Remove an item from the queue.
	/// </summary>

public string Dequeue()
{
	// Prevent CPU waste on empty queue
	changed.WaitOne();

	string item;

	lock(queue) {
		item = queue.Dequeue();
		dict.Remove(item);
		// After Stop() the event is never reset, so Dequeue() on an empty queue no longer blocks.
		// Queue<T>.Dequeue() then throws InvalidOperationException, which ends the Run() loop.
		if(queue.Count == 0 && !stopped) {
			changed.Reset();
		}
	}

	return item;
}

	/// <summary>
	/// Check if the Queue is empty.
	/// </summary>

public bool Empty()
{
	lock(queue) {
		return queue.Count == 0;
	}
}

	/// <summary>
	/// Stop the queue and optionally delete all items in the queue.
	/// </summary>
	///
	/// <param name="deleteQueue">
	/// Delete the queue. If true, then items in the queue and the pending item in the loop will
	/// be dropped. This can be useful for immediate shutdown. Note that Stop() causes Run() to
	/// continue running until the queue is dequeued. To return immediately, specify true for
	/// deleteQueue.
	/// </param>

public void Stop(bool deleteQueue)
{
	lock(queue) {
		stopped = true;
		if(deleteQueue) {
			queue.Clear();
			dict.Clear();
		}
		// otherwise, stop() will allow Run() to continue running until
		// the queue is emptied. Otherwise, Run() will block at Dequeue().

		if(queue.Count == 0) {
			// If the queue still holds items, the event is already set. Enqueue() sets it and it
			// is only reset when the queue is empty.
			changed.Set();
		}
	}
}

	/// <summary>
	/// Dispose of resources.
	/// </summary>

protected virtual void Dispose(bool disposing)
{
	if(disposing) {
		changed.Close();
	}
}


	/// <summary>
	/// Dispose of resources.
	/// </summary>

public void Dispose()
{
	Dispose(true);
	GC.SuppressFinalize(this);
}

}

} // namespace
