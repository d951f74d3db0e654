using System.Text.Json;

namespace CEClassifierModel
{
    /// <summary>
    /// A model folder's contract.json: the labels in the order of the model's logits (__unknown__ among them),
    /// the active labels (all when absent), a default threshold and thresholds per label (fractions 0..1).
    /// </summary>
    public sealed class ClassLocatorModelContract
    {
        public const string UnknownLabel = "__unknown__";
        public IReadOnlyList<string> Labels { get; init; }
        public IReadOnlyList<string> ActiveLabels { get; set; }
        public double? Threshold { get; init; }
        public Dictionary<string, double> Thresholds { get; init; }
    }

    public static class ClassLocatorModelContractInspector
    {
        /// <summary>Reads the folder's contract.json and checks that every label it names is one of its labels.</summary>
        public static ClassLocatorModelContract InspectActiveModelFolder(string folder)
        {
            var contract = JsonSerializer.Deserialize<ClassLocatorModelContract>(File.ReadAllText(Path.Combine(folder, "contract.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new InvalidDataException("The model contract is empty.");
            if (contract.Labels == null || contract.Labels.Count == 0)
                throw new InvalidDataException("The model contract names no labels.");
            var twice = contract.Labels.GroupBy(l => l).FirstOrDefault(g => g.Count() > 1);
            if (twice != null)
                throw new InvalidDataException($"The model contract names the label '{twice.Key}' twice.");
            if (!contract.Labels.Contains(ClassLocatorModelContract.UnknownLabel))
                throw new InvalidDataException($"The model contract lacks the label '{ClassLocatorModelContract.UnknownLabel}'.");
            contract.ActiveLabels ??= contract.Labels;
            foreach (var (label, part) in contract.ActiveLabels.Select(l => (l, "active labels"))
                .Concat((contract.Thresholds?.Keys ?? Enumerable.Empty<string>()).Select(l => (l, "thresholds"))))
                if (!contract.Labels.Contains(label))
                    throw new InvalidDataException($"The model contract's {part} name '{label}', which is not one of its labels.");
            if ((contract.Thresholds?.Values ?? Enumerable.Empty<double>()).Append(contract.Threshold ?? 0).Any(t => t < 0 || t > 1))
                throw new InvalidDataException("The model contract's thresholds must lie between 0 and 1.");
            return contract;
        }

        /// <summary>Checks that the contract's labels, __unknown__ aside, are the labels given, letter case ignored.</summary>
        public static void ValidateLabels(ClassLocatorModelContract contract, IReadOnlyCollection<string> labels)
        {
            var own = contract.Labels.Where(l => l != ClassLocatorModelContract.UnknownLabel).ToList();
            var missing = labels.Except(own, StringComparer.OrdinalIgnoreCase).ToList();
            var extra = own.Except(labels, StringComparer.OrdinalIgnoreCase).ToList();
            if (missing.Count > 0 || extra.Count > 0)
                throw new InvalidDataException($"The classifier model's labels differ: missing {string.Join(", ", missing)}; not expected {string.Join(", ", extra)}.");
        }
    }

    public static class ClassBuilderModelLayout
    {
        /// <summary>Folder of the active model under the model root.</summary>
        public static string ResolveActiveModelFolder(string modelRoot, string activeModel) => Path.Combine(modelRoot, activeModel);
    }
}
