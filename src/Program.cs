using System;
using System.Globalization;

namespace SmartDaemon {

/// <summary>
/// Starts the daemon from the command line
/// </summary>

public static class Program
{
	/// <summary>
	/// Runs the daemon until Ctrl+C: the first press drains the queue, the second drops it
	/// </summary>
	///
	/// <param name="args">directory suffix program parallel loglevel [poll-ms]</param>

public static int Main(string[] args)
{
	if(args.Length != 5 && args.Length != 6) {
		Console.Error.WriteLine("Usage: SmartDaemon <directory> <suffix> <program> <parallel> <loglevel> [<poll-ms>]");
		return 1;
	}

	using(var daemon = new Daemon(args[0], args[1], args[2],
	                              int.Parse(args[3], CultureInfo.InvariantCulture), Console.Out,
	                              int.Parse(args[4], CultureInfo.InvariantCulture))) {
		bool stopping = false;
		Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) {
			e.Cancel = true;
			daemon.Stop(stopping);
			stopping = true;
		};

		if(args.Length == 6) {
			daemon.Poll(int.Parse(args[5], CultureInfo.InvariantCulture));
		}
		daemon.Run();
	}
	return 0;
}

}

} // namespace
