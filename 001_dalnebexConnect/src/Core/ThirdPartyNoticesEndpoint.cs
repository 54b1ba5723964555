/*
 * Serves the build's embedded third-party notices as plain text at a GET route. By default the
 * text is read from this assembly's manifest resource once and then cached. A custom source
 * delegate can take the place of that cache. When no text is available the route answers 404 with
 * a fixed message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace dalnebex.Connect.Core;

public static class ThirdPartyNoticesEndpoint
{
	public const string ResourceName = "THIRD-PARTY-NOTICES.txt";

	public const string Route = "/third-party-notices";

	public const string MissingText = "Third-party notices were not generated for this build.";

	/// <summary>
	/// Lazy runs the read once, so a missing resource stays null for the life of the process and is
	/// not looked up again.
	/// </summary>
	private static readonly Lazy<string?> CachedNotices = new Lazy<string?>(() => Read(typeof(ThirdPartyNoticesEndpoint).Assembly));

	public static string? Read(Assembly assembly)
	{
		try
		{
			using Stream? stream = assembly.GetManifestResourceStream("THIRD-PARTY-NOTICES.txt");
			if (stream is null)
			{
				return null;
			}

			using StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
			return streamReader.ReadToEnd();
		}
		catch (IOException)
		{
			return null;
		}
	}

	public static IResult Result(string? notices)
	{
		if (notices is null)
		{
			// A null notice text gives 404 with MissingText as the body. Any text at all, even
			// empty, gives 200.
			return Results.Text("Third-party notices were not generated for this build.", "text/plain", Encoding.UTF8, 404);
		}

		return Results.Text(notices, "text/plain", Encoding.UTF8);
	}

	public static void MapThirdPartyNoticesEndpoint(this WebApplication app, Func<string?>? source = null)
	{
		Func<string?>? obj = source;
		// With no custom source, every request reads the shared cached value.
		if (obj == null)
		{
			obj = () => CachedNotices.Value;
		}

		Func<string?> read = obj;
		app.MapGet("/third-party-notices", delegate ()
		{
			return Result(read());
		});
	}
}
