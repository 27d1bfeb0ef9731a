/*
 * Forwards a message to System.Diagnostics.Trace and whatever listeners it has.
 */
namespace Lorvator.Logging
{
	public static class Trace
	{
		public static void WriteLine(string message)
		{
			System.Diagnostics.Trace.WriteLine(message);
		}
	}
}
