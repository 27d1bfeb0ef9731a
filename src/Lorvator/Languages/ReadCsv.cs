namespace Lorvator.Languages
{
	using System.Globalization;

	public static class ReadCsv
	{
		// The culture of the language participants' pages are shown in
		public static string CultureName { get; set; } = CultureInfo.CurrentUICulture.Name;
	}
}
