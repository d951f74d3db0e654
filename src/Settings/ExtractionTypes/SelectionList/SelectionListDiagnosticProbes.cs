/*
 * Defines the diagnostic-probe settings, the probe result shapes, and a test-run object that
 * gathers locator results and writes them out once. Probe settings hold probes, and each probe
 * holds signals that can be turned into catalog signals. Result types carry one status per probe
 * plus the signal/channel hits behind it. A SelectionListDiagnosticRun fixes the catalog and
 * configuration hashes when it is built. Callers check the configuration and add results, then
 * call Complete once to write everything through SelectionListDiagnostics.WriteTestRun, and
 * Dispose runs the owner's callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public sealed class SelectionListDiagnosticProbeSettings
{
    public bool Enabled { get; set; }
    public string ProbeSetId { get; set; }
    public int TopCandidateCount { get; set; } = 5;
    /// <summary>
    /// WriteTestRun treats any scope other than "allDocuments" (compared case-insensitively) as
    /// limited to the shortlist.
    /// </summary>
    public string Scope { get; set; } = "shortlist";
    public List<SelectionListDiagnosticProbe> Probes { get; set; } = [];
}

public sealed class SelectionListDiagnosticProbe
{
    public string ProbeId { get; set; }
    public string Description { get; set; }
    public List<string> ProcessKeys { get; set; } = [];
    public string Source { get; set; }
    public List<SelectionListDiagnosticProbeSignal> Signals { get; set; } = [];
}

public sealed class SelectionListDiagnosticProbeSignal
{
    public string SignalId { get; set; }
    public string MatchMode { get; set; } = "exactPhrase";
    public string Value { get; set; }
    public List<string> Channels { get; set; } = [];
    public List<string> ContextExcludePatterns { get; set; } = [];

    /// <summary>
    /// Copies the signal's five fields into a catalog signal so a probe signal can be passed where
    /// catalog signals are taken.
    /// </summary>
    internal SelectionListSignal AsCatalogSignal() => new()
    {
        SignalId = SignalId,
        Value = Value,
        MatchMode = MatchMode,
        Channels = Channels,
        ContextExcludePatterns = ContextExcludePatterns,
    };
}

public sealed class SelectionListDiagnosticProbeResult
{
    public string ProbeSetId { get; init; }
    /// <summary>
    /// WriteTestRun also counts results with no probe result under "NotConfigured", so both cases
    /// fall into the same status group.
    /// </summary>
    public string Status { get; init; } = "NotConfigured";
    public IReadOnlyList<string> CandidateProcessKeys { get; init; } = [];
    public IReadOnlyList<SelectionListDiagnosticProbeObservation> Observations { get; init; } = [];
}

/// <summary>
/// Probe-evaluation output counts the statuses "Matched", "NotMatched" and "NoContent", and counts
/// "TimedOut" and "BudgetExceeded" together as incomplete.
/// </summary>
public sealed record SelectionListDiagnosticProbeObservation(
    string ProbeId,
    string Status,
    IReadOnlyList<SelectionListDiagnosticProbeHit> Hits);

public sealed record SelectionListDiagnosticProbeHit(string SignalId, string Channel);

public sealed class SelectionListDiagnosticRun : IDisposable
{
    private readonly string _directory;
    private readonly SelectionListDiagnosticOutputMode _mode;
    private readonly Guid _locatorId;
    private readonly SelectionListCatalogSnapshot _catalog;
    private readonly string _configurationHash;
    private readonly Action _onDispose;
    /// <summary>
    /// Started at construction, so the reported execution time runs from creation of the run until
    /// Complete.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly List<SelectionListLocatorResult> _results = [];
    private bool _disposed;
    private bool _completed;

    internal SelectionListDiagnosticRun(string directory, SelectionListDiagnosticOutputMode mode,
        Guid locatorId, SelectionListCatalogSnapshot catalog, string configurationHash, Action onDispose)
    {
        _directory = directory;
        _mode = mode;
        _locatorId = locatorId;
        _catalog = catalog;
        _configurationHash = configurationHash;
        _onDispose = onDispose;
    }

    /// <summary>
    /// Throws if the catalog hash or the configuration hash differs from the values fixed at
    /// construction, so a single run never mixes results from two configurations.
    /// </summary>
    internal void CheckConfiguration(SelectionListCatalogSnapshot catalog, string configurationHash)
    {
        if (_disposed || _completed) throw new InvalidOperationException("The selection list diagnostic run is closed.");
        if (catalog.Sha256 != _catalog.Sha256 || !string.Equals(configurationHash, _configurationHash,
            StringComparison.Ordinal))
            throw new InvalidDataException("Selection list configuration changed during the test run. Restart the test to avoid mixed results.");
    }

    /// <summary>
    /// Results are kept in call order and are written in that order by Complete.
    /// </summary>
    internal void Add(IEnumerable<SelectionListLocatorResult> results) => _results.AddRange(results);

    /// <summary>
    /// Returns the run directory, or null when the output mode is Disabled.
    /// </summary>
    public string Complete(SelectionListGoldenSet golden, int selectedCount, int filteredOutCount,
        string typeFilterRegex = null, string goldenSetSha256 = null)
    {
        if (_disposed || _completed) throw new InvalidOperationException("The selection list diagnostic run is closed.");
        _stopwatch.Stop();
        string path = SelectionListDiagnostics.WriteTestRun(_directory, _mode, _locatorId, _catalog, _results,
            golden, selectedCount, filteredOutCount, typeFilterRegex, goldenSetSha256,
            _stopwatch.Elapsed.TotalMilliseconds);
        // Set only after the write returns. If WriteTestRun throws, the run stays open and
        // Complete can be called again.
        _completed = true;
        return path;
    }

    /// <summary>
    /// Safe to call more than once: the callback runs only on the first call, whether or not
    /// Complete ran.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _onDispose();
    }
}
