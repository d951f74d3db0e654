namespace CECommon
{
    public static class StringHelper
    {
        // Characters OCR engines confuse, each mapped onto one representative.
        private static readonly Dictionary<char, char> lookAlikes = new Dictionary<char, char>
        {
            ['0'] = 'o', ['O'] = 'o', ['1'] = 'l', ['I'] = 'l', ['i'] = 'l', ['|'] = 'l', ['5'] = 's', ['S'] = 's', ['8'] = 'b', ['B'] = 'b',
        };

        /// <summary>Replaces OCR look-alike characters when <c>substitute</c> is set; otherwise returns the text as it is.</summary>
        public static string SubstituteChars(string text, bool substitute)
        {
            if (!substitute || string.IsNullOrEmpty(text)) return text;
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (lookAlikes.TryGetValue(chars[i], out var c)) chars[i] = c;
            return new string(chars);
        }
    }

    public static class ProcessPagesGenerator
    {
        /// <summary>
        /// 1-based page numbers selected by a page expression such as "1-N", "1-2", "3" or "1,3-5"
        /// (N = last page), keeping every step-th page (0 counts as 1).
        /// </summary>
        public static List<int> GenerateProcessPages(string searchablePages, int pageCount, int step)
        {
            if (string.IsNullOrWhiteSpace(searchablePages)) searchablePages = "1-N";
            if (step < 1) step = 1;
            var pages = new List<int>();
            foreach (var part in searchablePages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var bounds = part.Split('-', StringSplitOptions.TrimEntries);
                int from = PageNumber(bounds[0], pageCount);
                int to = bounds.Length > 1 ? PageNumber(bounds[1], pageCount) : from;
                for (int p = from; p <= Math.Min(to, pageCount); p++)
                    if (p >= 1 && !pages.Contains(p)) pages.Add(p);
            }
            return pages.Where((p, i) => i % step == 0).ToList();
        }

        private static int PageNumber(string text, int pageCount) =>
            text.Equals("N", StringComparison.OrdinalIgnoreCase) ? pageCount : int.Parse(text);
    }

    public static class ObjectXmlSerializer
    {
        public static void SerializeObjectToFile(object obj, string path)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType());
            using var stream = File.Create(path);
            serializer.Serialize(stream, obj);
        }
    }
}
