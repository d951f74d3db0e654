/*
 * Writes selection-list locator results to disk as diagnostic files. Write produces one CSV and/or
 * JSON Lines file per call. WriteTestRun creates a run directory holding the same result files
 * plus a golden-set evaluation, an optional probe evaluation, per-class and confusion CSVs, and a
 * run manifest. BuildCsv and BuildJsonLines build the result files for both paths. Every file goes
 * through WriteAtomic, so each one appears only when it is complete. A Disabled output mode writes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

public static class SelectionListDiagnostics
{
	public static void Write(
		string directory,
		SelectionListDiagnosticOutputMode mode,
		Guid locatorId,
		SelectionListCatalogSnapshot catalog,
		IEnumerable<SelectionListLocatorResult> values)
	{
		if (mode == SelectionListDiagnosticOutputMode.Disabled)
		{
			return;
		}

		Directory.CreateDirectory(directory);
		// The UTC timestamp to the millisecond, the locator id and a fresh GUID make each base
		// name unique, so two calls in the same millisecond do not collide in WriteAtomic's move.
		var baseName = $@"selectionlist-{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}-{locatorId:N}-{Guid.NewGuid():N}";
		// Materialised once because both the CSV and JSON builders enumerate the results.
		var results = values.ToList();
		if (mode is SelectionListDiagnosticOutputMode.Csv or SelectionListDiagnosticOutputMode.Both)
		{
			WriteAtomic(Path.Combine(directory, baseName + ".csv"), BuildCsv(catalog, results));
		}

		if (mode is SelectionListDiagnosticOutputMode.JsonLines or SelectionListDiagnosticOutputMode.Both)
		{
			WriteAtomic(Path.Combine(directory, baseName + ".jsonl"), BuildJsonLines(catalog, locatorId, results));
		}
	}

	/// <summary>
	/// Builds a semicolon-separated table: a single header line, then one row per result. String
	/// values are quoted and numbers are formatted with the invariant culture, so decimal points
	/// never turn into commas.
	/// </summary>
	private static string BuildCsv(SelectionListCatalogSnapshot catalog, IEnumerable<SelectionListLocatorResult> results)
	{
		var builder = new StringBuilder();
		builder.AppendLine("CatalogId;CatalogVersion;CatalogSha256;CandidateTypeFilterApplied;CandidateTypeValueCount;CandidateTypeCatalogMatchCount;PreselectionId;PreselectionVersion;PreselectionSha256;PreselectionHardFilterApplied;PreselectedSelectionListIds;MatchedPreselectionRuleIds;CalibrationModelId;CalibrationModelVersion;CalibrationTopProcessKey;CalibrationTopScore;CalibrationScoreMargin;ConfigurationSha256;FileName;OriginalPath;DecisionStatus;ProcessKey;SuggestedProcessKey;ValuationRuleId;ValuationStatus;Confidence;ScoreMargin;ElapsedMilliseconds;TopCandidateProcessKeys;FeatureHashKeyId;FeatureBucketCount;FilenameCharacters;FilenameTokens;PathCharacters;PathTokens;MetadataCharacters;MetadataTokens;Page1Characters;Page1Tokens;Page2Characters;Page2Tokens;Page3Characters;Page3Tokens;RemainingCharacters;RemainingTokens");
		// AppendLine added a newline. Trimming it by Environment.NewLine's length joins the three
		// header segments into one header line.
		builder.Length -= Environment.NewLine.Length;
		builder.AppendLine(";SubprocessKeys;SubprocessNames;SubprocessStatus;ValuationRuleIds;ValuationRaw;ValuationAction;RetentionPeriod;RetentionTrigger;DecisionReasons;EvaluationTopThreeProcessKeys;CandidateScriptMilliseconds;TextExtractionMilliseconds;FeatureExtractionMilliseconds;MatchingMilliseconds;CacheHit;CalibrationUnfilteredScoreMargin;CalibrationAutoMatchRejectionReason;DiagnosticProbesJson;CalibrationRuleAutoMatchAgreementRequired;ProcessDiagnosticsJson;SuggestedProcessKey2;SuggestedProcessTitle2;SuggestedConfidence2;SuggestedProcessKey3;SuggestedProcessTitle3;SuggestedConfidence3;TopThreeValuationRaw;TopThreeValuationAction;TopThreeRetentionPeriod;TopThreeRetentionTrigger;TopThreeValuationStatus;TopThreeValuationRuleIds;TopThreeCandidateValuationsJson");
		builder.Length -= Environment.NewLine.Length;
		builder.AppendLine(";FeatureTextNormalizationSource;FeatureTextNormalizationSha256;SuggestedValuationRaw;SuggestedValuationAction;SuggestedRetentionPeriod;SuggestedRetentionTrigger;SuggestedValuationStatus;SuggestedValuationRuleIds");
		// The value order in each row must match the header columns exactly. Adding a column means
		// changing both places at the same position.
		foreach (var result in results)
		{
			var diagnostic = result.DiagnosticFeatures;
			// Pipe-joined lists are sorted ordinally so rows compare stably between runs. Scores
			// use up to eight decimals and confidence up to four, so 0.123456 becomes "0.1235". A
			// missing Calibration writes 0 for TopScore but an empty unquoted field for
			// UnfilteredScoreMargin. Missing feature channels write 0. The probe,
			// process-diagnostic and top-three columns hold compact JSON inside quotes.
			builder.AppendLine(string.Join(";",
				Quote(catalog.Catalog.CatalogId), Quote(catalog.Catalog.CatalogVersion), Quote(catalog.Sha256),
				result.CandidateTypeFilterApplied.ToString(CultureInfo.InvariantCulture),
				result.CandidateTypeValueCount.ToString(CultureInfo.InvariantCulture),
				result.CandidateTypeCatalogMatchCount.ToString(CultureInfo.InvariantCulture),
				Quote(result.PreselectionId), Quote(result.PreselectionVersion), Quote(result.PreselectionSha256),
				(result.Preselection?.HardFilterApplied ?? false).ToString(CultureInfo.InvariantCulture),
				Quote(string.Join("|", result.Preselection?.AllowedSelectionListIds.OrderBy(value => value, StringComparer.Ordinal) ?? Enumerable.Empty<string>())),
				Quote(string.Join("|", result.Preselection?.MatchedRules.Select(value => value.RuleId).OrderBy(value => value, StringComparer.Ordinal) ?? Enumerable.Empty<string>())),
				Quote(result.Calibration?.ModelId),
				Quote(result.Calibration?.ModelVersion), Quote(result.Calibration?.TopProcessKey), (result.Calibration?.TopScore ?? 0).ToString("0.########", CultureInfo.InvariantCulture),
				(result.Calibration?.ScoreMargin ?? 0).ToString("0.########", CultureInfo.InvariantCulture),
				Quote(result.ConfigurationHash), Quote(result.FileName), Quote(result.OriginalPath),
				Quote(result.DecisionStatus.ToString()), Quote(result.ProcessKey), Quote(result.SuggestedProcessKey), Quote(result.ValuationRuleId),
				Quote(result.ValuationStatus.ToString()), result.Confidence.ToString("0.####", CultureInfo.InvariantCulture),
				result.ScoreMargin.ToString("0.####", CultureInfo.InvariantCulture),
				result.ElapsedMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
				Quote(string.Join("|", result.TopCandidateProcessKeys)), Quote(diagnostic?.KeyId),
				(diagnostic?.BucketCount ?? 0).ToString(CultureInfo.InvariantCulture),
				ChannelValue(diagnostic, "filename", channel => channel.CharacterCount), ChannelValue(diagnostic, "filename", channel => channel.TokenCount),
				ChannelValue(diagnostic, "path", channel => channel.CharacterCount), ChannelValue(diagnostic, "path", channel => channel.TokenCount),
				ChannelValue(diagnostic, "metadata", channel => channel.CharacterCount), ChannelValue(diagnostic, "metadata", channel => channel.TokenCount),
				ChannelValue(diagnostic, "page1", channel => channel.CharacterCount), ChannelValue(diagnostic, "page1", channel => channel.TokenCount),
				ChannelValue(diagnostic, "page2", channel => channel.CharacterCount), ChannelValue(diagnostic, "page2", channel => channel.TokenCount),
				ChannelValue(diagnostic, "page3", channel => channel.CharacterCount), ChannelValue(diagnostic, "page3", channel => channel.TokenCount),
				ChannelValue(diagnostic, "remaining", channel => channel.CharacterCount), ChannelValue(diagnostic, "remaining", channel => channel.TokenCount),
				Quote(result.SubprocessKeys), Quote(result.SubprocessNames), Quote(result.SubprocessStatus.ToString()), Quote(result.ValuationRuleIds),
				Quote(result.ValuationRaw), Quote(result.ValuationAction), Quote(result.RetentionPeriod), Quote(result.RetentionTrigger),
				Quote(string.Join("|", result.DecisionReasons)), Quote(string.Join("|", result.TopThreeProcessKeys)),
				result.Timings.CandidateScriptMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
				result.Timings.TextExtractionMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
				result.Timings.FeatureExtractionMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
				result.Timings.MatchingMilliseconds.ToString("0.###", CultureInfo.InvariantCulture),
				result.Timings.CacheHit.ToString(CultureInfo.InvariantCulture),
				(result.Calibration?.UnfilteredScoreMargin.ToString("0.########", CultureInfo.InvariantCulture) ?? string.Empty),
				Quote(result.Calibration?.AutoMatchRejectionReason),
				Quote(JsonSerializer.Serialize(result.DiagnosticProbes, JsonOptions)), (result.Calibration?.RuleAutoMatchAgreementRequired ?? false).ToString(CultureInfo.InvariantCulture),
				Quote(JsonSerializer.Serialize(result.ProcessDiagnostics, JsonOptions)), Quote(result.SuggestedProcessKey2), Quote(result.SuggestedProcessTitle2),
				Quote(result.GetValue("SuggestedConfidence2")), Quote(result.SuggestedProcessKey3), Quote(result.SuggestedProcessTitle3), Quote(result.GetValue("SuggestedConfidence3")),
				Quote(result.TopThreeValuationRaw), Quote(result.TopThreeValuationAction), Quote(result.TopThreeRetentionPeriod), Quote(result.TopThreeRetentionTrigger),
				Quote(result.TopThreeValuationStatus.ToString()), Quote(result.TopThreeValuationRuleIds), Quote(JsonSerializer.Serialize(TopThreeCandidatePayload(result), JsonOptions)),
				Quote(diagnostic?.TextNormalizationSource), Quote(diagnostic?.TextNormalizationSha256), Quote(result.SuggestedValuationRaw), Quote(result.SuggestedValuationAction),
				Quote(result.SuggestedRetentionPeriod), Quote(result.SuggestedRetentionTrigger), Quote(result.SuggestedValuationStatus?.ToString()), Quote(result.SuggestedValuationRuleIds)));
		}

		return builder.ToString();
	}

	/// <summary>
	/// Emits one compact JSON object per result per line. Compact options keep each object on a
	/// single line, because JSON escapes any newlines inside strings.
	/// </summary>
	private static string BuildJsonLines(
		SelectionListCatalogSnapshot catalog,
		Guid locatorId,
		IEnumerable<SelectionListLocatorResult> results)
	{
		var builder = new StringBuilder();
		foreach (var result in results)
		{
			// The timestamp is taken when the line is built, not when the document was matched.
			// CandidateTypeFilter is null when no filter was applied, and Preselection is null
			// when PreselectionId is blank. Preselection scores are sorted by descending score,
			// then by key ordinally. FeatureHash appears only when BucketCount is above zero;
			// missing features compare null > 0 as false. Each feature is written as a two-element
			// [bucket, value] array.
			var line = new
			{
				Timestamp = DateTime.UtcNow,
				LocatorId = locatorId,
				CatalogId = catalog.Catalog.CatalogId,
				CatalogVersion = catalog.Catalog.CatalogVersion,
				CatalogSha256 = catalog.Sha256,
				CandidateTypeFilter = result.CandidateTypeFilterApplied
					? new { Values = result.CandidateTypeValueCount, CatalogMatches = result.CandidateTypeCatalogMatchCount }
					: null,
				Preselection = string.IsNullOrWhiteSpace(result.PreselectionId)
					? null
					: new
					{
						Id = result.PreselectionId,
						Version = result.PreselectionVersion,
						Sha256 = result.PreselectionSha256,
						HardFilterApplied = result.Preselection?.HardFilterApplied ?? false,
						AllowedProcessKeys = result.Preselection?.AllowedSelectionListIds.OrderBy(value => value, StringComparer.Ordinal),
						ProcessScores = result.Preselection?.SelectionListScores.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Select(item => new { ProcessKey = item.Key, Score = item.Value }),
						RawProcessScores = result.Preselection?.ProcessScores.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).Select(item => new { ProcessKey = item.Key, Score = item.Value }),
						MatchedRules = result.Preselection?.MatchedRules.Select(match => new { RuleId = match.RuleId, Group = match.Group, AllowHardFilter = match.AllowHardFilter, MatchedSignalIds = match.MatchedSignalIds, Channels = match.Channels })
					},
				Calibration = result.Calibration == null
					? null
					: new
					{
						ModelId = result.Calibration.ModelId,
						ModelVersion = result.Calibration.ModelVersion,
						FeatureHashKeyId = result.Calibration.FeatureHashKeyId,
						TopProcessKey = result.Calibration.TopProcessKey,
						TopScore = result.Calibration.TopScore,
						ScoreMargin = result.Calibration.ScoreMargin,
						UnfilteredScoreMargin = result.Calibration.UnfilteredScoreMargin,
						AutoMatchRejectionReason = result.Calibration.AutoMatchRejectionReason,
						RuleAutoMatchAgreementRequired = result.Calibration.RuleAutoMatchAgreementRequired
					},
				ConfigurationHash = result.ConfigurationHash,
				FileName = result.FileName,
				OriginalPath = result.OriginalPath,
				DecisionStatus = result.DecisionStatus.ToString(),
				ProcessKey = result.ProcessKey,
				SuggestedProcessKey = result.SuggestedProcessKey,
				SuggestedValuationRaw = result.SuggestedValuationRaw,
				SuggestedValuationAction = result.SuggestedValuationAction,
				SuggestedRetentionPeriod = result.SuggestedRetentionPeriod,
				SuggestedRetentionTrigger = result.SuggestedRetentionTrigger,
				SuggestedValuationStatus = result.SuggestedValuationStatus?.ToString(),
				SuggestedValuationRuleIds = result.SuggestedValuationRuleIds,
				SuggestedProcessKey2 = result.SuggestedProcessKey2,
				SuggestedProcessTitle2 = result.SuggestedProcessTitle2,
				SuggestedConfidence2 = result.SuggestedConfidence2,
				SuggestedProcessKey3 = result.SuggestedProcessKey3,
				SuggestedProcessTitle3 = result.SuggestedProcessTitle3,
				SuggestedConfidence3 = result.SuggestedConfidence3,
				TopThreeValuationRaw = result.TopThreeValuationRaw,
				TopThreeValuationAction = result.TopThreeValuationAction,
				TopThreeRetentionPeriod = result.TopThreeRetentionPeriod,
				TopThreeRetentionTrigger = result.TopThreeRetentionTrigger,
				TopThreeValuationStatus = result.TopThreeValuationStatus.ToString(),
				TopThreeValuationRuleIds = result.TopThreeValuationRuleIds,
				TopThreeCandidateValuations = TopThreeCandidatePayload(result),
				ValuationRuleId = result.ValuationRuleId,
				ValuationRuleIds = result.ValuationRuleIds,
				ValuationRaw = result.ValuationRaw,
				ValuationAction = result.ValuationAction,
				RetentionPeriod = result.RetentionPeriod,
				RetentionTrigger = result.RetentionTrigger,
				SubprocessKeys = result.SubprocessKeys,
				SubprocessNames = result.SubprocessNames,
				SubprocessStatus = result.SubprocessStatus.ToString(),
				SubprocessEvidence = result.SubprocessEvidence.Select(evidence => new { evidence.SignalId, evidence.Channel, evidence.Group }),
				ValuationStatus = result.ValuationStatus.ToString(),
				Confidence = result.Confidence,
				ScoreMargin = result.ScoreMargin,
				ElapsedMilliseconds = result.ElapsedMilliseconds,
				Timings = result.Timings,
				DecisionReasons = result.DecisionReasons,
				TopCandidateProcessKeys = result.TopCandidateProcessKeys,
				ProcessDiagnostics = result.ProcessDiagnostics,
				DiagnosticProbes = result.DiagnosticProbes,
				FeatureNormalization = result.DiagnosticFeatures == null ? null : new { result.DiagnosticFeatures.TextNormalizationSource, result.DiagnosticFeatures.TextNormalizationSha256 },
				FeatureChannels = result.DiagnosticFeatures?.Channels.Select(channel => new { Name = channel.Name, channel.CharacterCount, channel.TokenCount, Features = channel.FeatureBuckets.Select(feature => new[] { feature.Bucket, feature.Value }) }),
				FeatureHash = result.DiagnosticFeatures?.BucketCount > 0 ? new { Algorithm = "HMAC-SHA256-feature-hashing-v1", KeyId = result.DiagnosticFeatures.KeyId, BucketCount = result.DiagnosticFeatures.BucketCount, TokenWeight = 1, NGramWeight = 2 } : null,
				Candidates = result.Candidates.Select(candidate => new
				{
					ProcessKey = candidate.Process.ProcessKey,
					Score = candidate.Score,
					RawScore = candidate.RawScore,
					PreselectionScore = candidate.PreselectionScore,
					CalibrationScore = candidate.CalibrationScore,
					RuleScore = candidate.RuleScore,
					RuleRawScore = candidate.RuleRawScore,
					ContentPositiveSignals = candidate.ContentPositiveSignals,
					DistinctPositiveSignals = candidate.DistinctPositiveSignals,
					UniquePositiveSignals = candidate.UniquePositiveSignals,
					MatchedGroups = candidate.MatchedGroups.OrderBy(group => group, StringComparer.Ordinal),
					Evidence = candidate.Evidence.Select(evidence => new { evidence.SignalId, evidence.Channel, evidence.Group, evidence.Negative, evidence.Contribution })
				})
			};
			builder.AppendLine(JsonSerializer.Serialize(line, JsonOptions));
		}

		return builder.ToString();
	}

	/// <summary>
	/// Shapes the top-three candidate valuations for serialization, and treats a null list as
	/// empty. Confidence is the score scaled to a percentage, so a score of 0.5 becomes 50. The
	/// returned sequence is lazy and is evaluated when the caller serializes it.
	/// </summary>
	private static object TopThreeCandidatePayload(SelectionListLocatorResult result)
	{
		return (result.TopThreeCandidateValuations ?? new List<SelectionListCandidateValuation>()).Select(candidate => new
		{
			Rank = candidate.Rank,
			ProcessKey = candidate.ProcessKey,
			ProcessTitle = candidate.ProcessTitle,
			Confidence = candidate.Score * 100d,
			ValuationStatus = candidate.ValuationStatus.ToString(),
			ValuationRaw = candidate.ValuationRule?.Raw,
			ValuationAction = candidate.ValuationRule?.Action,
			RetentionPeriod = candidate.ValuationRule?.Period,
			RetentionTrigger = candidate.ValuationRule?.Trigger,
			ValuationRuleIds = candidate.ValuationRuleIds,
			SubprocessStatus = candidate.SubprocessStatus.ToString()
		});
	}

	/// <summary>
	/// Writes a complete test run into a new directory and returns its path, or null when the
	/// output mode is Disabled.
	/// </summary>
	public static string WriteTestRun(
		string directory,
		SelectionListDiagnosticOutputMode mode,
		Guid locatorId,
		SelectionListCatalogSnapshot catalog,
		IReadOnlyList<SelectionListLocatorResult> results,
		SelectionListGoldenSet golden,
		int selectedCount,
		int filteredOutCount,
		string typeFilterRegex,
		string goldenSetSha256,
		double executionMilliseconds)
	{
		if (mode == SelectionListDiagnosticOutputMode.Disabled)
		{
			return null;
		}

		var runDirectory = Path.Combine(directory,
			$@"selectionlist-run-{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}");
		Directory.CreateDirectory(runDirectory);
		// Measures writing time from here until the manifest object is built. The manifest's own
		// write is therefore excluded.
		var writing = Stopwatch.StartNew();
		if (mode is SelectionListDiagnosticOutputMode.Csv or SelectionListDiagnosticOutputMode.Both)
		{
			WriteAtomic(Path.Combine(runDirectory, "results.csv"), BuildCsv(catalog, results));
		}

		if (mode is SelectionListDiagnosticOutputMode.JsonLines or SelectionListDiagnosticOutputMode.Both)
		{
			WriteAtomic(Path.Combine(runDirectory, "results.jsonl"), BuildJsonLines(catalog, locatorId, results));
		}

		// Keeps only results whose file name has a golden entry, ignored labels included. With no
		// golden set there are no rows.
		var evaluationRows = results.Select(actual => new
			{
				Actual = actual,
				Golden = golden?.Find(actual.FileName)
			})
			.Where(item => item.Golden != null)
			.Select(item => new SelectionListEvaluationRow { Actual = item.Actual, Golden = item.Golden })
			.ToList();
		var summary = SelectionListEvaluationSummary.Calculate(evaluationRows);
		// The probe evaluation is written only when the catalog configures diagnostic probes.
		if (catalog.Catalog.DiagnosticProbes != null)
		{
			// ScopeIntersectsShortlist is true for every scope except "allDocuments", null scope
			// included. DocumentsInScope counts all results, and ByStatus files missing probe
			// results under "NotConfigured". PerProbe skips ignored labels and groups observations
			// by probe id and expected process key. Incomplete counts TimedOut plus
			// BudgetExceeded. MatchedButWrongInRunningTopThree counts matched, incorrect documents
			// whose expected key still appears case-insensitively in TopThreeProcessKeys.
			WriteAtomic(Path.Combine(runDirectory, "probe-evaluation.json"), JsonSerializer.Serialize(new
			{
				Role = "ObservationOnly",
				CatalogSha256 = catalog.Sha256,
				ProbeSetId = catalog.Catalog.DiagnosticProbes.ProbeSetId,
				Scope = catalog.Catalog.DiagnosticProbes.Scope,
				ScopeIntersectsShortlist = !string.Equals(catalog.Catalog.DiagnosticProbes.Scope, "allDocuments", StringComparison.OrdinalIgnoreCase),
				Semantics = string.Equals(catalog.Catalog.DiagnosticProbes.Scope, "allDocuments", StringComparison.OrdinalIgnoreCase)
					? "All executed documents are in scope, including those without candidates. Incomplete observations are not reliable absences. No reranking or accuracy gain is inferred."
					: "Counts apply only to documents where the probe scope intersected the shortlist. No reranking or accuracy gain is inferred.",
				DocumentsInScope = results.Count,
				DocumentsWithGolden = evaluationRows.Count(row => !row.Golden.Ignore),
				ByStatus = results.GroupBy(row => row.DiagnosticProbes?.Status ?? "NotConfigured", StringComparer.Ordinal)
					.OrderBy(group => group.Key, StringComparer.Ordinal)
					.Select(group => new { Status = group.Key, Count = group.Count() }),
				PerProbe = evaluationRows.Where(row => !row.Golden.Ignore)
					.SelectMany(row => (row.Actual.DiagnosticProbes?.Observations ?? Array.Empty<SelectionListDiagnosticProbeObservation>()).Select(observation => new { row, observation }))
					.GroupBy(item => new { item.observation.ProbeId, item.row.Golden.ExpectedProcessKey })
					.OrderBy(group => group.Key.ProbeId, StringComparer.Ordinal).ThenBy(group => group.Key.ExpectedProcessKey, StringComparer.Ordinal)
					.Select(group => new
					{
						ProbeId = group.Key.ProbeId,
						ExpectedProcessKey = group.Key.ExpectedProcessKey,
						Observations = group.Count(),
						Matched = group.Count(item => item.observation.Status == "Matched"),
						NotMatched = group.Count(item => item.observation.Status == "NotMatched"),
						NoContent = group.Count(item => item.observation.Status == "NoContent"),
						Incomplete = group.Count(item => item.observation.Status is "TimedOut" or "BudgetExceeded"),
						MatchedButWrong = group.Count(item => item.observation.Status == "Matched" && !item.row.ProcessCorrect),
						MatchedButWrongInRunningTopThree = group.Count(item => item.observation.Status == "Matched" && !item.row.ProcessCorrect && item.row.Actual.TopThreeProcessKeys.Contains(item.row.Golden.ExpectedProcessKey, StringComparer.OrdinalIgnoreCase))
					})
			}, new JsonSerializerOptions { WriteIndented = true }));
		}

		// Covers every executed result, including those without a golden label, so each document
		// gets a miss reason.
		var documents = results.Select(actual =>
		{
			var expected = golden?.Find(actual.FileName);
			// The lookup ignores case, matching how the golden key is compared elsewhere in this
			// method.
			var expectedProcess = actual.ProcessDiagnostics.FirstOrDefault(item => string.Equals(item.ProcessKey, expected?.ExpectedProcessKey, StringComparison.OrdinalIgnoreCase));
			var processCorrect = expected != null && new SelectionListEvaluationRow { Actual = actual, Golden = expected }.ProcessCorrect;
			// The first matching case wins. With no golden entry the reason is
			// NoUnambiguousGoldenLabel; an ignored label gives IgnoredGoldenLabel; a correct
			// result gives Correct. A ranked expected process at Rank 2 or lower gives
			// LowerRanked, while Rank 1 or no rank gives DecisionRejected. Otherwise the reason is
			// the trace's Stage, or NoExpectedProcessTrace when there is no trace.
			var missReason = expected == null ? "NoUnambiguousGoldenLabel" :
				expected.Ignore ? "IgnoredGoldenLabel" :
				processCorrect ? "Correct" :
				expectedProcess?.Stage == "Ranked" ? (expectedProcess.Rank is > 1 ? "LowerRanked" : "DecisionRejected") : expectedProcess?.Stage ?? "NoExpectedProcessTrace";
			return new
			{
				actual.FileName,
				ExpectedProcessKey = expected?.ExpectedProcessKey,
				ActualProcessKey = actual.ProcessKey,
				SuggestedProcessKey = actual.SuggestedProcessKey,
				MissReason = missReason,
				ExpectedProcessRank = expectedProcess?.Rank,
				ExpectedProcessScore = expectedProcess?.Score,
				actual.DecisionReasons
			};
		}).ToList();
		WriteAtomic(Path.Combine(runDirectory, "evaluation.json"), JsonSerializer.Serialize(new
		{
			Summary = summary,
			Documents = documents
		}, new JsonSerializerOptions { WriteIndented = true }));
		// Uses "\n" rather than Environment.NewLine and has no trailing newline. Doubles use "R"
		// so the values read back exactly, and counts are left unquoted.
		WriteAtomic(Path.Combine(runDirectory, "per-class.csv"), "ProcessKey;Support;TopOneCorrect;Precision;Recall;F1;AutoMatchPredictions;AutoMatchPrecision;AutoMatchCoverage\n" +
			string.Join("\n", summary.PerClass.Select(item => string.Join(";", Quote(item.ProcessKey), item.Support, item.TopOneCorrect,
				item.Precision.ToString("R", CultureInfo.InvariantCulture), item.Recall.ToString("R", CultureInfo.InvariantCulture),
				item.F1.ToString("R", CultureInfo.InvariantCulture), item.AutoMatchPredictions,
				item.AutoMatchPrecision.ToString("R", CultureInfo.InvariantCulture), item.AutoMatchCoverage.ToString("R", CultureInfo.InvariantCulture)))));
		WriteAtomic(Path.Combine(runDirectory, "confusion.csv"), "ExpectedProcessKey;ActualProcessKey;Count\n" +
			string.Join("\n", summary.ConfusionMatrix.Select(item => $"{Quote(item.ExpectedProcessKey)};{Quote(item.ActualProcessKey)};{item.Count}")));
		// Written last. Any earlier write failure throws before this point, so a run.json in the
		// directory means every other file was written.
		WriteAtomic(Path.Combine(runDirectory, "run.json"), JsonSerializer.Serialize(new
		{
			CompletedAtUtc = DateTime.UtcNow,
			Status = "Completed",
			LocatorId = locatorId,
			EngineVersion = typeof(SelectionListLocator).Assembly.GetName().Version?.ToString(),
			EngineSha256 = EngineHash(),
			CatalogId = catalog.Catalog.CatalogId,
			CatalogVersion = catalog.Catalog.CatalogVersion,
			CatalogSha256 = catalog.Sha256,
			PreselectionConfigurations = results
				.Select(item => new { item.ConfigurationHash, item.PreselectionId, item.PreselectionVersion, item.PreselectionSha256 })
				.Distinct(),
			GoldenSetSha256 = goldenSetSha256,
			NameFilterRegex = typeFilterRegex,
			SelectedDocumentRecords = selectedCount,
			FilteredOutDocumentRecords = filteredOutCount,
			DocumentsExecuted = results.Count,
			DocumentsWithGolden = summary.Count,
			DocumentsWithIgnoredGolden = evaluationRows.Count(item => item.Golden.Ignore),
			DocumentsWithoutUnambiguousGolden = results.Count - evaluationRows.Count,
			ExecutionMilliseconds = executionMilliseconds,
			WritingMilliseconds = writing.Elapsed.TotalMilliseconds,
			TimingBoundary = "Execution includes Designer loading/storing recognition results. Per-document matching includes preselection and subprocess resolution; writing time excludes this manifest."
		}, new JsonSerializerOptions { WriteIndented = true }));
		return runDirectory;
	}

	/// <summary>
	/// Returns the lowercase hex SHA-256 of the engine assembly file. Returns null when the
	/// assembly has no file location, as with assemblies loaded from memory or bundled into a
	/// single-file app.
	/// </summary>
	private static string EngineHash()
	{
		var path = typeof(SelectionListLocator).Assembly.Location;
		if (string.IsNullOrWhiteSpace(path))
		{
			return null;
		}

		using var stream = File.OpenRead(path);
		return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
	}

	/// <summary>
	/// Always wraps the value in double quotes and doubles any inner quotes, so a"b becomes "a""b"
	/// and semicolons inside values stay within the field. Null becomes "".
	/// </summary>
	private static string Quote(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

	/// <summary>
	/// Takes the first channel whose name matches case-insensitively. Returns "0" when the snapshot
	/// or the channel is missing.
	/// </summary>
	private static string ChannelValue(SelectionListDiagnosticFeatureSnapshot snapshot, string name, Func<SelectionListDiagnosticChannel, int> selector)
	{
		var channel = snapshot?.Channels.FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase));
		return (channel == null ? 0 : selector(channel)).ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Writes UTF-8 without a BOM to a ".partial" file and then renames it, so readers see either
	/// the whole file or nothing. A leftover partial file is overwritten, but the move throws if
	/// the target already exists.
	/// </summary>
	private static void WriteAtomic(string path, string contents)
	{
		var partial = path + ".partial";
		File.WriteAllText(partial, contents, new UTF8Encoding(false));
		File.Move(partial, path);
	}

	/// <summary>
	/// Compact output keeps each JSON Lines record and each embedded CSV JSON value on a single
	/// line.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
