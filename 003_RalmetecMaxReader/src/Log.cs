namespace Ralmetec.MaxReader;

// Warnings for leniently-handled input. Capped so a hostile file cannot flood stderr.
internal static class Log
	{
	private static int _count;

	public static void Warn(string message)
		{
		// The counter is shared by every caller and is never reset, so the cap covers the whole
		// run.
		if(++_count <= 200) Console.Error.WriteLine(message);
		else if(_count == 201) Console.Error.WriteLine("(further messages suppressed)");
		}
	}
