using System.Diagnostics;
using Python.Runtime;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// spaCy named-entity recognition in CPython through pythonnet. The Python shared library is the one
    /// PYTHONNET_PYDLL names, else the first of the python3 programs on PATH that has one (its LIBDIR and
    /// INSTSONAME). The program's folder is the last place Python looks for the spacy package, so an
    /// installed spaCy comes first and the stand-in copied beside the program (stubs/spacy) serves otherwise.
    /// </summary>
    public static class Spacy
    {
        /// <summary>Starts Python; the callers do it once per process (Global.IsSpacyInitialized).</summary>
        public static Task Initialize() => Task.Run(() =>
        {
            if (PythonEngine.IsInitialized)
                return;
            Runtime.PythonDLL = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL") ?? FindPythonLibrary();
            PythonEngine.Initialize();
            using (Py.GIL())
            using (var sys = Py.Import("sys"))
                sys.GetAttr("path").InvokeMethod("append", new PyString(AppContext.BaseDirectory)).Dispose();
            PythonEngine.BeginAllowThreads();
        });

        private static string FindPythonLibrary()
        {
            const string query = "import os, sysconfig as s; print(os.path.join(s.get_config_var('LIBDIR'), s.get_config_var('INSTSONAME')))";
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                var python = Path.Combine(folder, "python3");
                if (!File.Exists(python))
                    continue;
                var start = new ProcessStartInfo(python) { RedirectStandardOutput = true, RedirectStandardError = true };
                start.ArgumentList.Add("-c");
                start.ArgumentList.Add(query);
                using var process = Process.Start(start);
                var library = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                if (process.ExitCode == 0 && File.Exists(library))
                    return library;
            }
            throw new DllNotFoundException("No python3 on PATH has a Python shared library (Debian: apt-get install python3 libpython3-dev), and PYTHONNET_PYDLL is not set");
        }

        /// <summary>The pipeline of a model folder: spacy.load(folder).</summary>
        public static Pipeline For(string modelFolder)
        {
            using (Py.GIL())
            using (var spacy = Py.Import("spacy"))
                return new Pipeline(spacy.InvokeMethod("load", new PyString(modelFolder)));
        }

        /// <summary>A loaded spaCy model.</summary>
        public class Pipeline
        {
            private readonly PyObject nlp;

            internal Pipeline(PyObject nlp) => this.nlp = nlp;

            /// <summary>The entities of doc.Value: text, character offsets and label of each of doc.ents.</summary>
            public void ProcessSingle(SpacyDoc doc)
            {
                doc.Entities = Entities(doc.Value, ent => new Entity { Text = ent.GetAttr("text").As<string>(), Start = ent.GetAttr("start_char").As<int>(), End = ent.GetAttr("end_char").As<int>(), Label = ent.GetAttr("label_").As<string>() });
            }

            public List<SmallEntity> ProcessText(string text) =>
                Entities(text, ent => new SmallEntity { Start = ent.GetAttr("start_char").As<int>(), End = ent.GetAttr("end_char").As<int>(), Label = ent.GetAttr("label_").As<string>() });

            private List<T> Entities<T>(string text, Func<PyObject, T> entity)
            {
                using (Py.GIL())
                using (var doc = nlp.Invoke(new PyString(text)))
                using (var ents = new PyIterable(doc.GetAttr("ents")))
                    return ents.Select(entity).ToList();
            }
        }
    }
}
