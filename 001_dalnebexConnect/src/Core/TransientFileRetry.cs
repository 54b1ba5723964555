/*
 * Runs a file operation up to ten times, sleeping between attempts, but retries only on access or
 * I/O errors that may clear on their own.
 */
using System;
using System.IO;
using System.Threading;

namespace dalnebex.Connect.Core;

internal static class TransientFileRetry
{
	private const int Attempts = 10;

	public static void Run(Action operation)
	{
		for (int i = 1; i <= 10; i++)
		{
			try
			{
				operation();
			}
			catch (Exception ex) when (i < 10 && IsTransient(ex))
			{
				// The waits are 10, 20, 30 and 40 ms, then 50 ms after that. On the tenth attempt
				// the filter fails, so that exception reaches the caller.
				Thread.Sleep(Math.Min(10 * i, 50));
				continue;
			}

			break;
		}
	}

	private static bool IsTransient(Exception ex)
	{
		// Missing files, missing directories and over-long paths are never retried.
		if ((ex is UnauthorizedAccessException || ex is IOException) && !(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
		{
			return !(ex is PathTooLongException);
		}

		return false;
	}
}
