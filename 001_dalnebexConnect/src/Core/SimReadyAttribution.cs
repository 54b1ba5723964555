/*
 * Immutable attribution record for a downloaded dataset asset; For derives the vendor and the
 * pinned source link and fills in fixed CC-BY-4.0 license text.
 */
using System;

namespace dalnebex.Connect.Core;

public sealed record SimReadyAttribution(string Title, string Vendor, string SourceUrl, string License, string LicenseUrl, string Modified, string PackageId, string PackageHash)
{
	public static SimReadyAttribution For(string dataset, string commit, string asset, string packageId, string packageHash)
	{
		// Vendor is the text before the first slash of dataset, so "org/set" gives "org". The
		// asset is escaped so that it fits in one URL path segment.
		return new SimReadyAttribution(asset, dataset.Split('/')[0], $"https://huggingface.co/datasets/{dataset}/blob/{commit}/{Uri.EscapeDataString(asset)}", "CC-BY-4.0", "https://creativecommons.org/licenses/by/4.0/", "Downloaded, cached, and converted to GLB for this browser viewer.", packageId, packageHash);
	}
}
