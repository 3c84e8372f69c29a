// The device stand-in's host program (not Android): starts the app on an AndroidDevice.Phone, prints
// its screen, then reads one command a line from standard input and prints the screen after each.
// Usage: Device [--data DIR]   (DIR keeps the app's shared preferences between starts)
using System;

public static class Program
{
	public static int Main(string[] args)
	{
		string data = null;
		for (int i = 0; i < args.Length; i++) if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
		var phone = new AndroidDevice.Phone(data);
		Console.WriteLine(phone.Start());
		string line;
		while (!phone.Ended && (line = Console.ReadLine()) != null) {
			if (line.Trim().Length == 0) continue;
			Console.WriteLine("> " + line.Trim());
			Console.WriteLine(phone.Do(line));
		}
		return 0;
	}
}
