/*
 * Computes a coarse fingerprint of a 3mf model and compares two fingerprints within tolerances.
 * From3mf opens the zip, loads the first .model entry as XML and hands it to FromModel. FromModel
 * collects each object's mesh, places it through the items' transforms, then sums signed
 * tetrahedra for volume and a volume-weighted centroid, and gathers an axis-aligned box over all
 * placed vertices. ToJson and FromJson store and restore the result; Matches checks a stored
 * fingerprint against a fresh one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace dalnebex.Connect.Protocols.SolidCraft;

/// <summary>
/// Coarse identity of a mesh body that survives a 3mf round trip: 3mf carries no part identity, so volume, centroid and box
/// identify the body without touching the mesh. Two parts agreeing on all three are indistinguishable from outside.
/// </summary>
internal sealed record ScFingerprint(double Volume, double[] Centroid, double[] Box)
{
	/// <summary>Relative tolerance of the volume comparison.</summary>
	public const double VolumeRelTolerance = 1e-4;

	/// <summary>
	/// Floor for the volume tolerance so that small bodies are not compared too tightly: for volume
	/// 2 the relative term is 2e-4, so 1e-3 applies; for volume 1000 the relative term gives 0.1.
	/// </summary>
	public const double VolumeAbsTolerance = 1e-3;
	/// <summary>
	/// Absolute per-axis limit in model units, used for both centroid coordinates and box extents.
	/// </summary>
	public const double LengthTolerance = 0.01;

	public bool Matches(ScFingerprint other)
	{
		// The relative term uses this instance's volume, not the other's.
		if (Math.Abs(Volume - other.Volume) > Math.Max(VolumeAbsTolerance, VolumeRelTolerance * Math.Abs(Volume))) return false;
		// Both Centroid and Box need at least three entries; FromJson and FromModel always build
		// exactly three.
		for (var axis = 0; axis < 3; ++axis)
		{
			if (Math.Abs(Centroid[axis] - other.Centroid[axis]) > LengthTolerance) return false;
			if (Math.Abs(Box[axis] - other.Box[axis]) > LengthTolerance) return false;
		}

		return true;
	}

	/// <summary>
	/// Rounding to four decimals moves a value by at most 5e-5, which is below both tolerances, so
	/// a round-tripped fingerprint still matches.
	/// </summary>
	public JsonObject ToJson() => new()
	{
		["volume"] = Round(Volume),
		["centroid"] = new JsonArray(Round(Centroid[0]), Round(Centroid[1]), Round(Centroid[2])),
		["box"] = new JsonArray(Round(Box[0]), Round(Box[1]), Round(Box[2])),
	};

	/// <summary>
	/// Returns null rather than throwing when the value is not an object, a property is missing,
	/// volume is not a number or a vector is not exactly three numbers.
	/// </summary>
	public static ScFingerprint? FromJson(JsonElement fp)
	{
		if (fp.ValueKind != JsonValueKind.Object ||
		    !fp.TryGetProperty("volume", out var volume) || !volume.TryGetDouble(out var v) ||
		    !fp.TryGetProperty("centroid", out var centroidEl) || Vector3(centroidEl) is not { } centroid ||
		    !fp.TryGetProperty("box", out var boxEl) || Vector3(boxEl) is not { } box)
			return null;
		return new ScFingerprint(v, centroid, box);
	}

	/// <summary>Fingerprint of the model part of a 3mf package; null when the package cannot be read or holds no mesh, never an error.</summary>
	public static ScFingerprint? From3mf(byte[] bytes)
	{
		try
		{
			using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(bytes), System.IO.Compression.ZipArchiveMode.Read);
			// Only the first entry whose name ends in .model is read; any other model parts are
			// ignored.
			var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase));
			if (entry is null) return null;
			// With no resolver and DTDs prohibited, a document with a DTD raises XmlException,
			// which yields null.
			var document = new System.Xml.XmlDocument {XmlResolver = null};
			using (var stream = entry.Open())
			using (var reader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings {DtdProcessing = System.Xml.DtdProcessing.Prohibit}))
				document.Load(reader);
			return FromModel(document);
		}
		catch (Exception exception) when (exception is System.IO.InvalidDataException or System.Xml.XmlException or System.IO.IOException or FormatException)
		{
			return null;
		}
	}

	/// <summary>
	/// Signed tetrahedra sum over every body reached through an item, in model units. Volume is translation-invariant; centroid
	/// and box place the body in the scene. Null when no triangle could be evaluated; components are not composed.
	/// </summary>
	private static ScFingerprint? FromModel(System.Xml.XmlDocument xml)
	{
		// Keyed by the id attribute; a duplicate id replaces the earlier mesh, and a missing id
		// becomes the empty key.
		var objects = new Dictionary<string, (List<double[]> Vertices, List<int[]> Triangles)>(StringComparer.Ordinal);
		foreach (var item in xml.GetElementsByTagName("object"))
		{
			var element = (System.Xml.XmlElement)item;
			// Objects without a mesh child are skipped, so component-only objects contribute
			// nothing.
			var mesh = element.GetElementsByTagName("mesh").OfType<System.Xml.XmlElement>().FirstOrDefault();
			if (mesh is null) continue;
			var vertices = new List<double[]>();
			foreach (System.Xml.XmlElement vertex in mesh.GetElementsByTagName("vertex"))
				vertices.Add(new[] {Num(vertex, "x"), Num(vertex, "y"), Num(vertex, "z")});
			var triangles = new List<int[]>();
			foreach (System.Xml.XmlElement triangle in mesh.GetElementsByTagName("triangle"))
				triangles.Add(new[] {Int(triangle, "v1"), Int(triangle, "v2"), Int(triangle, "v3")});
			objects[element.GetAttribute("id")] = (vertices, triangles);
		}

		var placements = new List<(string ObjectId, double[]? Transform)>();
		foreach (var item in xml.GetElementsByTagName("item"))
		{
			var element = (System.Xml.XmlElement)item;
			// A non-numeric transform value throws FormatException, so the whole package yields
			// null.
			placements.Add((element.GetAttribute("objectid"), ReadTransform(element.GetAttribute("transform"))));
		}

		// 3mf without items: every object then counts untransformed.
		if (placements.Count == 0) placements.AddRange(objects.Keys.Select(id => (id: id, Transform: (double[]?) null)));

		var volume = 0d;
		var cx = 0d;
		var cy = 0d;
		var cz = 0d;
		// Starting at the extremes lets the first placed vertex set both bounds; the box includes
		// vertices that no triangle uses.
		var min = new[] {double.MaxValue, double.MaxValue, double.MaxValue};
		var max = new[] {double.MinValue, double.MinValue, double.MinValue};
		var meshed = false;
		foreach (var (objectId, transform) in placements)
		{
			// Items naming unknown or meshless objects are skipped; an object placed by two items
			// counts twice.
			if (!objects.TryGetValue(objectId, out var body)) continue;
			var placed = body.Vertices.Select(p => transform is null ? p : Apply(transform, p)).ToList();
			foreach (var p in placed)
				for (var axis = 0; axis < 3; ++axis)
				{
					min[axis] = Math.Min(min[axis], p[axis]);
					max[axis] = Math.Max(max[axis], p[axis]);
				}

			foreach (var t in body.Triangles)
			{
				// Triangles with out-of-range indices are skipped rather than failing the read.
				if (t.Any(i => i < 0 || i >= placed.Count)) continue;
				var (a, b, c) = (placed[t[0]], placed[t[1]], placed[t[2]]);
				// Scalar triple product a·(b×c), six times the signed volume of the tetrahedron
				// from the origin to the triangle; for a=(1,0,0), b=(0,1,0), c=(0,0,1) it is 1,
				// giving 1/6.
				var det = a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0]);
				var tetVolume = det / 6;
				volume += tetVolume;
				// Each tetrahedron centroid (0+a+b+c)/4 is weighted by its signed volume; this sum
				// is divided by the total at the end.
				cx += tetVolume * (a[0] + b[0] + c[0]) / 4;
				cy += tetVolume * (a[1] + b[1] + c[1]) / 4;
				cz += tetVolume * (a[2] + b[2] + c[2]) / 4;
				meshed = true;
			}
		}

		if (!meshed) return null;
		// The signs cancel for an inward-wound mesh; at near-zero volume, as with a flat or open
		// mesh, the box centre is used to avoid dividing by almost nothing.
		var centroid = Math.Abs(volume) > 1e-12 ? new[] {cx / volume, cy / volume, cz / volume} : new[] {(min[0] + max[0]) / 2, (min[1] + max[1]) / 2, (min[2] + max[2]) / 2};
		return new ScFingerprint(Math.Abs(volume), centroid, new[] {max[0] - min[0], max[1] - min[1], max[2] - min[2]});
	}

	/// <summary>3mf <c>item</c> transform: a 4x3 affine built for row vectors, translation in the last three slots.</summary>
	private static double[]? ReadTransform(string text)
	{
		// A missing transform or one without exactly twelve values counts as untransformed.
		if (string.IsNullOrWhiteSpace(text)) return null;
		var f = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (f.Length != 12) return null;
		return f.Select(p => double.Parse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
	}

	/// <summary>
	/// Row vector times the 3x3 in m[0..8], plus the translation; identity with translation 10 20
	/// 30 maps (1,2,3) to (11,22,33).
	/// </summary>
	private static double[] Apply(double[] m, double[] p) => new[]
	{
		p[0] * m[0] + p[1] * m[3] + p[2] * m[6] + m[9],
		p[0] * m[1] + p[1] * m[4] + p[2] * m[7] + m[10],
		p[0] * m[2] + p[1] * m[5] + p[2] * m[8] + m[11],
	};

	/// <summary>
	/// A missing attribute parses as empty and throws FormatException, so the package yields null.
	/// </summary>
	private static double Num(System.Xml.XmlElement e, string attribute) =>
		double.Parse(e.GetAttribute(attribute), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

	private static int Int(System.Xml.XmlElement e, string attribute) =>
		int.Parse(e.GetAttribute(attribute), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);

	private static double Round(double v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

	private static double[]? Vector3(JsonElement e)
	{
		if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() != 3) return null;
		var result = new double[3];
		var i = 0;
		foreach (var v in e.EnumerateArray())
			if (!v.TryGetDouble(out result[i++])) return null;
		return result;
	}
}
