/*
 * Callback for Aspose.Words find-and-replace that only records whether a match occurs.
 */
using Aspose.Words;
using Aspose.Words.Replacing;
using CEActExtraction.Settings;
using CEScripting;
using System.Collections.Concurrent;

namespace CEActExtraction {
    internal class FindTextHandler : IReplacingCallback {
        public bool Found { get; set; }
        ReplaceAction IReplacingCallback.Replacing(ReplacingArgs e) {
            Found = true;
            // Stopping at the first match skips searching the rest of the document.
            return ReplaceAction.Stop;
        }
    }
}
