namespace System;

public static class StringExtension
{
	/// <summary>
	/// Trims the string; null stays null.
	/// </summary>
	public static string Slim(this string value)
	{
		return value?.Trim();
	}
}
