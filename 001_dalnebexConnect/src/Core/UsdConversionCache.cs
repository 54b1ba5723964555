/*
 * Keeps converted GLB files and their attribution JSON under DataRoot/usd-import/conversions.
 * Entries are named by a provenance hash prefix plus a package hash prefix. TryGet finds an entry
 * by the provenance prefix alone, and Store adds one. Both hold one lock, so lookups never see a
 * half-written entry from this instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace dalnebex.Connect.Core;

public sealed class UsdConversionCache
{
	private readonly object _lock = new object();

	public string CacheDir { get; }

	public UsdConversionCache(UsdImportOptions options)
	{
		CacheDir = Path.Combine(options.DataRoot, "usd-import", "conversions");
		Directory.CreateDirectory(CacheDir);
	}

	public static string ProvenanceKey(string dataset, string commit, string asset, string converterTag, string optionsTag)
	{
		return Hash($"{dataset}|{commit}|{asset}|{converterTag}|{optionsTag}");
	}

	public static string EntryName(string provenanceKey, string packageHash)
	{
		// Needs at least 24 characters of key and 16 of hash, or Substring throws. A 64-character
		// SHA-256 key and hash give a 41-character name.
		return provenanceKey.Substring(0, 24) + "-" + packageHash.Substring(0, 16);
	}

	public bool TryGet(string provenanceKey, out string url, out string? glbPath, out SimReadyAttribution? attribution)
	{
		url = (glbPath = string.Empty);
		attribution = null;
		lock (_lock)
		{
			// The match uses only the provenance prefix, so an entry with any package hash is
			// accepted. If several match, the first one listed wins.
			string? text = Directory.EnumerateFiles(CacheDir, provenanceKey.Substring(0, 24) + "-*.attribution.json").FirstOrDefault();
			if (text is null)
			{
				return false;
			}

			// "k-h.attribution.json" first becomes "k-h.attribution" and then "k-h.glb".
			string text2 = Path.ChangeExtension(Path.ChangeExtension(text, null), ".glb");
			if (!File.Exists(text2))
			{
				return false;
			}

			try
			{
				attribution = JsonSerializer.Deserialize<SimReadyAttribution>(File.ReadAllText(text));
			}
			catch
			{
				return false;
			}

			if (attribution == null)
			{
				return false;
			}

			glbPath = text2;
			url = "/usd-import/conversions/" + Path.GetFileName(text2);
			return true;
		}
	}

	public string Store(string entryName, string tempGlb, SimReadyAttribution attribution, out string glbPath)
	{
		lock (_lock)
		{
			glbPath = Path.Combine(CacheDir, entryName + ".glb");
			// The GLB is moved in first, and the attribution is written to a temp file and then
			// moved. Because lookups key on the attribution file, an entry only shows up once both
			// files are in place.
			File.Move(tempGlb, glbPath, overwrite: true);
			string path = Path.Combine(CacheDir, entryName + ".attribution.json");
			File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(attribution));
			File.Move(path + ".tmp", path, overwrite: true);
			return "/usd-import/conversions/" + entryName + ".glb";
		}
	}

	private static string Hash(string s)
	{
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
	}
}
