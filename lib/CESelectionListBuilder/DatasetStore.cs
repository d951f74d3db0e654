using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CESelectionListBuilder
{
    public static class DatasetStore
    {
        public static IReadOnlySet<string> Roles { get; } = new HashSet<string> { "training", "calibration", "test" };

        /// <summary>Digest of the document text with case and white space normalised: equal texts give equal fingerprints.</summary>
        public static string Fingerprint(string text)
        {
            var normalised = Regex.Replace((text ?? "").ToLowerInvariant(), @"\s+", " ").Trim();
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalised)));
        }
    }

    public static class BuilderPaths
    {
        /// <summary>Folder of model version <c>version</c> under the model root.</summary>
        public static string Version(string modelRoot, string version) => Path.Combine(modelRoot, "versions", version);
    }

    public record ImportDocument(string Text, string Label, string Source, string GroupId, IReadOnlyDictionary<int, string> Pages, string WorkProcessKey);
}
