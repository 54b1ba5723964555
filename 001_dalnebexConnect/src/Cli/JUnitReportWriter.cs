/*
 * Turns a test run report into JUnit XML and saves it. Render builds one testsuites element
 * wrapping a single testsuite that carries the same count attributes. It then writes one testcase
 * per case, adding a failure, error or skip child for non-passing cases and a system-out block
 * listing each step and leftover. Every attribute and text value passes through Sanitize first.
 * WriteFile renders the report into a temp file and moves it over the target path.
 */
using System.Text;
using System.Xml;

namespace dalnebex.Connect.Cli;

/// <summary>
///     JUnit XML from a <see cref="TestRunReportModel" />, written by hand with an <see cref="XmlWriter" />.
/// </summary>
public static class JUnitReportWriter
{
    static string Number(double value)
    {
        // Invariant culture keeps a dot as decimal separator on any locale, and the format rounds
        // to four places without trailing zeros: 1.5 gives "1.5", 0.00004 gives "0".
        return value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    static bool Failed(TestStepReportModel s)
    {
        // An exception step is treated as a failure, so it also feeds the failure text.
        return s.Result is TestStepReportModel.RESULT_FAILED or TestStepReportModel.RESULT_EXCEPTION;
    }

    /// <summary>One failure message per step, carrying its expected/actual on their own lines.</summary>
    static string Failure(TestStepReportModel s)
    {
        // With step 3 "read", message "mismatch", expected 5 and actual 7 this returns "#3 read:
        // mismatch\n  expected 5\n  actual 7\n"; with neither value only the header line remains,
        // with no trailing newline.
        var result = $"#{s.Index} {s.Label}";
        if (!string.IsNullOrEmpty(s.Message)) result += $": {s.Message}";

        var details = new List<string>();
        if (s.Expected != null) details.Add($"expected {s.Expected.Value.GetRawText()}");
        if (s.Actual != null) details.Add($"actual {s.Actual.Value.GetRawText()}");

        return result + (details.Count > 0 ? "\n  " + string.Join("\n  ", details) + "\n" : "");
    }

    /// <summary>
    ///     XML 1.0 keeps only U+0009 / U+000A / U+000D and U+0020 or above. A device answer may
    ///     carry anything, and one control byte would make the whole file unreadable, so replace
    ///     them rather than let one value take the report down.
    /// </summary>
    static string Sanitize(string value)
    {
        var sb = new StringBuilder();

        // A null input yields an empty string. EnumerateRunes walks scalar values, so a surrogate
        // pair arrives as one code point of 0x10000 or more and is kept.
        foreach (var rune in (value ?? "").EnumerateRunes())
        {
            var cp = rune.Value;
            // Everything else in the C0 range and U+FFFE / U+FFFF falls outside these ranges; for
            // example ESC (0x1B) becomes U+FFFD.
            var keep = cp is 0x9 or 0xA or 0xD || (cp >= 0x20 && cp <= 0xD7FF) || (cp >= 0xE000 && cp <= 0xFFFD) ||
                       (cp >= 0x10000 && cp <= 0x10FFFF);
            sb.Append(keep ? rune.ToString() : "\uFFFD");
        }

        return sb.ToString();
    }

    public static string Render(TestRunReportModel report)
    {
        using var stream = new MemoryStream();
        // Entitize writes line breaks inside attributes as character references, so multi-line
        // messages survive attribute normalisation when read back.
        using (var xml = XmlWriter.Create(stream,
                   new XmlWriterSettings {Encoding = new UTF8Encoding(false), Indent = true, NewLineHandling = NewLineHandling.Entitize}))
        {
            xml.WriteStartDocument();
            xml.WriteStartElement("testsuites");
            Attr("name", "dalnebex.Connect");
            WriteCounts();

            xml.WriteStartElement("testsuite");
            Attr("name", "dalnebex.Connect");
            WriteCounts();
            Attr("timestamp", report.StartedAt);
            // The properties element is written only when at least one of the two values exists.
            if (report.Aborted != null || report.Seed != null)
            {
                xml.WriteStartElement("properties");
                if (report.Aborted != null) Property("aborted", report.Aborted);
                if (report.Seed != null) Property("seed", report.Seed.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                xml.WriteEndElement();
            }

            foreach (var c in report.Cases)
            {
                xml.WriteStartElement("testcase");
                // Falls back to Kind when Source is null or empty.
                Attr("classname", string.IsNullOrEmpty(c.Source) ? c.Kind : c.Source);
                Attr("name", c.Name);
                // DurationMs is converted to seconds, so 1234 ms becomes "1.234".
                Attr("time", Number(c.DurationMs / 1000.0));

                if (c.Result is TestCaseReportModel.RESULT_FAILED or TestCaseReportModel.RESULT_ERRORED
                    or TestCaseReportModel.RESULT_SKIPPED)
                {
                    // Only the failed result maps to "failure"; for errored and skipped cases the
                    // result string itself becomes the element name.
                    xml.WriteStartElement(c.Result == TestCaseReportModel.RESULT_FAILED ? "failure" : c.Result);
                    var failed = c.Steps.Where(Failed).Select(Failure).ToArray();
                    // Skipped cases always use Reason; otherwise the first failing step's text is
                    // used, or Reason when no step failed.
                    Attr("message", c.Result == TestCaseReportModel.RESULT_SKIPPED ? c.Reason : failed.FirstOrDefault() ?? c.Reason);
                    if (c.Result != TestCaseReportModel.RESULT_SKIPPED)
                    {
                        Attr("type", c.Result == TestCaseReportModel.RESULT_FAILED ? "StepFailed" : "Unexpected");
                        // The body holds every failing step's text, one per line, or Reason when
                        // none failed.
                        xml.WriteString(Sanitize(failed.Length > 0 ? string.Join("\n", failed) : c.Reason));
                    }

                    xml.WriteEndElement();
                }

                // The step log is written for every case, passing ones included, followed by
                // leftovers.
                var lines = c.Steps.Select(s => $"{s.Index} {s.Kind} {s.Label}: {s.Result}" +
                                                (s.Message == null ? "" : $"\n  message: {s.Message}") +
                                                (s.Expected == null ? "" : $"\n  expected: {s.Expected.Value.GetRawText()}") +
                                                (s.Actual == null ? "" : $"\n  actual: {s.Actual.Value.GetRawText()}") +
                                                $"\n  at t={Number(s.SimTime)}s")
                    .Concat(c.Leftovers.Select(l => $"(leftover) {l}"));
                xml.WriteElementString("system-out", Sanitize(string.Join("\n", lines)));

                xml.WriteEndElement();
            }

            xml.WriteEndElement(); // testsuite
            xml.WriteEndElement(); // testsuites
            xml.WriteEndDocument();

            void Attr(string key, string value)
            {
                // Sanitize turns a null value into an empty attribute instead of skipping it.
                xml.WriteAttributeString(key, Sanitize(value));
            }

            // The suite's tests / failures / errors / skipped / time, the part a junit viewer reads first.
            void WriteCounts()
            {
                Attr("tests", report.Cases.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                foreach (var (attribute, result) in new[]
                         {
                             (attribute: "failures", result: TestCaseReportModel.RESULT_FAILED),
                             (attribute: "errors", result: TestCaseReportModel.RESULT_ERRORED),
                             (attribute: "skipped", result: TestCaseReportModel.RESULT_SKIPPED)
                         })
                    Attr(attribute, report.Cases.Count(c => c.Result == result).ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Milliseconds are summed before the conversion, so 600 and 900 give "1.5".
                Attr("time", Number(report.Cases.Sum(c => c.DurationMs) / 1000.0));
            }

            // One <properties> entry.
            void Property(string key, string value)
            {
                xml.WriteStartElement("property");
                Attr("name", key);
                Attr("value", value);
                xml.WriteEndElement();
            }
        }

        // The stream is read only after the XmlWriter's using block has disposed and flushed it.
        // Newlines are normalised to LF so the output does not depend on the platform.
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n");
    }

    /// <summary>
    ///     Write to <paramref name="path" /> through a sibling temp file renamed into place, so a run
    ///     aborted or killed mid-write leaves no half-written report behind. A same-directory rename
    ///     keeps the old file readable until the new one exists.
    /// </summary>
    public static void WriteFile(string path, TestRunReportModel report)
    {
        // Despite its name, this holds the full file path; only its parent directory is created.
        var directory = System.IO.Path.GetFullPath(path);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(directory)!);

        // The random suffix keeps concurrent writers to the same path from sharing a temp file.
        var temp = directory + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, Render(report), new UTF8Encoding(false));
            File.Move(temp, directory, true);
        }
        finally
        {
            // After a successful move the temp file is gone; after any failure this removes the
            // partial file before the exception propagates.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
