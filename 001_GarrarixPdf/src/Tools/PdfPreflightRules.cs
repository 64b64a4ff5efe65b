using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// The preflight checks, as <see cref="IConformanceRule"/>s that can be registered with
/// the validator.
/// </summary>
/// <remarks>
/// <para>
/// Preflight findings are facts about a document, not contract clauses, which is why
/// <see cref="PdfAnalyzer"/> reports them separately; this is the bridge that lets them
/// run where a contract runs. Each rule reuses the analyzer's detection and filters the
/// findings by the rule's id, so there is one implementation of "is this image too big"
/// and the two cannot drift apart.
/// </para>
/// </remarks>
public static class PdfPreflightRules
{
    /// <summary>
    /// The identifier of the rule that flags pages where the inks print past a total
    /// coverage limit.
    /// </summary>
    /// <remarks>
    /// Only registered when <see cref="PdfPreflightLimits.MaximumTotalAreaCoverage"/> is
    /// set: with no limit there is nothing to check.
    /// </remarks>
    public const string TotalInk = "total-ink";

    /// <summary>
    /// The identifier of the rule that flags images printed below a resolution.
    /// </summary>
    /// <remarks>
    /// Only registered when <see cref="PdfPreflightLimits.MinimumImageResolution"/> is
    /// positive: a limit of zero is the "check is off" a profile can switch itself off
    /// with, so the rule is simply not there.
    /// </remarks>
    public const string ImageResolution = "image-resolution";

    /// <summary>
    /// The name of a <see cref="PdfXConformance"/> level's preflight standard.
    /// </summary>
    public static string StandardName(PdfXConformance standard)
    {
        ArgumentNullException.ThrowIfNull(standard);

        // A level whose Name is "PDF/X-4" gives "PDF/X-4 preflight".
        return $"{standard.Name} preflight";
    }

    /// <summary>
    /// The preflight rules for a conformance level, for use alongside its contract clauses.
    /// </summary>
    /// <param name="standard">The conformance level the rules are labelled with.</param>
    /// <param name="limits">The limits; or <see langword="null"/> for the defaults.</param>
    /// <exception cref="ArgumentNullException"><paramref name="standard"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<IConformanceRule> For(PdfXConformance standard, PdfPreflightLimits? limits = null)
    {
        // StandardName runs first so that a null standard throws before a session is made.
        var standardName = StandardName(standard);
        limits ??= PdfPreflightLimits.Default;
        // The one session is shared by both rules, so a file is inspected once for both.
        var session = new PreflightSession(limits);
        // The list holds at most two rules. It comes back empty when both limits are off.
        var rules = new List<IConformanceRule>(2);

        if (limits.MaximumTotalAreaCoverage is { })
        {
            rules.Add(new PreflightRule(TotalInk, "P1", standardName, session));
        }

        if (limits.MinimumImageResolution > 0)
        {
            rules.Add(new PreflightRule(ImageResolution, "P2", standardName, session));
        }

        return rules;
    }

    /// <summary>
    /// A profile running <paramref name="standard"/>'s contract together with its
    /// preflight checks.
    /// </summary>
    public static ValidationProfile Profile(PdfXConformance standard, PdfPreflightLimits? limits = null) => new()
    {
        Standards = [standard],
        Custom = For(standard, limits),
    };

    // One preflight run per file, shared by every rule that reads it: a file has one
    // preflight report, and running it again inside each check would be two passes
    // where one is enough. The weak table lets a file's results go once the file does.
    private sealed class PreflightSession
    {
        private readonly ConditionalWeakTable<PdfFile, Inspection> _inspections = new();
        private readonly PdfPreflightLimits _limits;

        public PreflightSession(PdfPreflightLimits limits) => _limits = limits;

        /// <summary>
        /// The table compares PdfFile instances by reference. Both rules checking the same file
        /// object share one inspection, but a different object with the same bytes is inspected
        /// again.
        /// </summary>
        public Inspection Inspect(PdfFile file) => _inspections.GetValue(file, InspectOnce);

        private Inspection InspectOnce(PdfFile file)
        {
            // A failure is stored as a result, not thrown. Each rule then reports it under its own
            // clause without parsing the file again. Exceptions of any other type propagate to the
            // validator.
            try
            {
                return Run(file);
            }
            catch (Exception ex) when (ex is PdfParseException or PdfEncryptionException
                or InvalidDataException or NotSupportedException)
            {
                return new Inspection([], ex.Message);
            }
        }

        private Inspection Run(PdfFile file)
        {
            using var document = PdfDocument.Open(file.ToArray(), new PdfOpenOptions { Limits = file.Limits });

            // A locked file yields no findings. It is reported as an error, so the checks fail
            // instead of passing a file that was never measured.
            if (document.File.Security is { IsUnlocked: false })
            {
                return new Inspection([], "it is encrypted, and its password is not passed on");
            }

            var options = new PdfInspectOptions
            {
                MinimumImageResolution = _limits.MinimumImageResolution,

                // The rules read only the findings, so these two would be wasted work
                // on every validated file.
                MeasureCompression = false,
                TopTermCount = 0,
                Ink = _limits.MaximumTotalAreaCoverage is { } limit
                    ? new PdfInkOptions { Resolution = _limits.InkResolution, TotalAreaCoverageLimit = limit }
                    : null,
            };

            var inspection = PdfAnalyzer.Inspect(document, options);

            // A null Error is how a rule tells a completed run, even one with no findings, from
            // one that could not open the file.
            return new Inspection(inspection.Findings, null);
        }
    }

    private sealed record Inspection(IReadOnlyList<PdfPreflightFinding> Findings, string? Error);

    private sealed class PreflightRule(string id, string clause, string standard, PreflightSession session)
        : IConformanceRule
    {
        public string Id => id;

        public string Standard => standard;

        public void Check(ConformanceRuleContext context)
        {
            var inspection = session.Inspect(context.File);

            // A file that cannot be inspected fails every registered preflight rule, once per
            // rule.
            if (inspection.Error is { } error)
            {
                context.Fail(clause,
                    $"The {id} check did not run: the preflight could not open the file ({error}).");

                return;
            }

            foreach (var finding in inspection.Findings)
            {
                // Both rules read the same findings, so each keeps only those carrying its own id.
                // Without this filter, every finding would be reported twice.
                if (string.Equals(finding.Rule, id, StringComparison.Ordinal))
                {
                    context.Fail(clause, finding.Message, finding.PageNumber);
                }
            }
        }
    }
}
