#!/usr/bin/env python3
"""Writes the sample selection-list model version (nothing is trained: the weights are chosen by hand).

catalog.json in the model root is ../catalog.json with work processes for two of its processes (the
catalog a builder imports and trains against); versions/<version>/ gets it frozen as catalog.json, svm.json (vocabulary, idf, and per process a bias and one weight per term), hybrid.json
(the hybrid layer), policy.json (the acceptance policy) and manifest.json (the SHA-256 of each).
Run it from anywhere: python3 write-model.py
"""
import hashlib, json, os

here = os.path.dirname(os.path.abspath(__file__))
version = "20250601T120000000-5e1ec7a0"
folder = os.path.join(here, "versions", version)
os.makedirs(folder, exist_ok=True)

catalog = json.load(open(os.path.join(here, "..", "catalog.json"), encoding="utf-8"))
work = {
    "GEM-1.1": [("GEM-1.1.1", "WP-0101", "Sluiten van een arbeidsovereenkomst", ["arbeidsovereenkomst", "in dienst"]),
                ("GEM-1.1.2", "WP-0102", "Benoemen van een ambtenaar", ["benoemingsbesluit", "benoemd"])],
    "GEM-3.1": [("GEM-3.1.1", "WP-0301", "Verlenen van een vergunning", ["verlenen wij", "vergunning voor"]),
                ("GEM-3.1.2", "WP-0302", "Weigeren van een vergunning", ["weigeren wij", "geweigerd"])],
}
for process in catalog["Processes"]:
    process["Subprocesses"] = [
        {"SubprocessKey": key, "SourceRecordId": record, "Name": name,
         "PositiveSignals": [{"SignalId": f"{key}-s{i + 1}", "Value": value, "Group": key} for i, value in enumerate(values)]}
        for key, record, name, values in work.get(process["ProcessKey"], [])]

classes = ["GEM-1.1", "GEM-2.1", "GEM-3.1"]
# term: (idf, the class it speaks for, weight); other classes get -0.3, words of no class 0.
terms = {
    "gemeente": (0.3, None, 0), "de": (0.1, None, 0), "van": (0.1, None, 0), "het": (0.1, None, 0), "een": (0.1, None, 0),
    "aanstellen": (2.0, 0, 1.2), "aanstelling": (2.0, 0, 1.2), "arbeidsovereenkomst": (2.3, 0, 1.5),
    "benoemingsbesluit": (2.3, 0, 1.5), "benoemd": (2.0, 0, 1.0), "dienst": (1.2, 0, 0.6), "dienstverband": (1.8, 0, 0.8),
    "personeel": (1.5, 0, 1.0), "beleidsmedewerker": (1.8, 0, 0.5), "sollicitatie": (2.0, 0, 0.8),
    "begroting": (2.0, 1, 1.4), "programmabegroting": (2.3, 1, 1.5), "begrotingswijziging": (2.3, 1, 1.5),
    "raad": (1.2, 1, 0.5), "raadsvoorstel": (1.8, 1, 0.8), "saldo": (1.8, 1, 0.6), "vaststellen": (1.5, 1, 0.7),
    "jaarrekening": (2.0, 1, 0.6),
    "omgevingsvergunning": (2.3, 2, 1.5), "vergunning": (1.8, 2, 1.0), "aanvraag": (1.2, 2, 0.5), "bouwaanvraag": (2.3, 2, 1.2),
    "dakkapel": (2.3, 2, 1.2), "omgevingswet": (2.0, 2, 1.0), "verlenen": (1.5, 2, 0.8), "woning": (1.2, 2, 0.4),
}
vocabulary = sorted(terms)
svm = {
    "classes": classes,
    "vocabulary": vocabulary,
    "idf": [terms[t][0] for t in vocabulary],
    "bias": [-0.4] * len(classes),
    "weights": [[0 if terms[t][1] is None else terms[t][2] if terms[t][1] == c else -0.3 for t in vocabulary] for c in range(len(classes))],
}
hybrid = {
    "matcher": {"labels": classes}, "svmWeight": 1.0, "catalogWeight": 1.0, "automaticGroupingApplied": False,
    "trainingSupport": [], "signals": {"mode": "disabled", "configurationHash": None, "ruleCount": 0},
}
# The text profile of selectionlistmodel.xml's locators: pages 1-N, step 1, text layer only, first OCR result.
profile = "octobox-content-v2:" + hashlib.sha256("octobox-content-v2\n1-N\n1\nOcrExisting\nTrue\nunused".encode()).hexdigest()
policy = {
    "method": "svm", "textProfile": profile, "acceptanceThreshold": 0.3, "minimumMargin": 0.3, "unmatchedBelow": 0.0,
    "calibrationDatasetId": "voorbeeld-kalibratie-2025-05", "testDatasetId": "voorbeeld-test-2025-05",
}

open(os.path.join(here, "catalog.json"), "w", encoding="utf-8").write(json.dumps(catalog, ensure_ascii=False, indent=2) + "\n")
files = {}
for name, value in [("catalog.json", catalog), ("svm.json", svm), ("hybrid.json", hybrid), ("policy.json", policy)]:
    data = (json.dumps(value, ensure_ascii=False, indent=2) + "\n").encode("utf-8")
    open(os.path.join(folder, name), "wb").write(data)
    files[name] = hashlib.sha256(data).hexdigest()
manifest = {"modelId": "voorbeeld-selectielijst-svm", "versionId": version, "files": files}
open(os.path.join(folder, "manifest.json"), "w", encoding="utf-8").write(json.dumps(manifest, indent=2) + "\n")
