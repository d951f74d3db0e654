"""Stand-in for the spaCy package, which no registry these machines reach serves.

It holds only what CEActExtraction's Spacy wrapper calls: load(folder) gives a pipeline, the
pipeline called on a text gives a Doc, and doc.ents are spans with text, start_char, end_char and
label_. There is no statistical model: the entities come from the model folder's entity patterns,
patterns.jsonl, one JSON object a line as spaCy's entity ruler reads them:

    {"label": "ORG", "pattern": "Acme B.V."}
    {"label": "DATE", "pattern": [{"IS_DIGIT": true}, {"LOWER": {"IN": ["march", "april"]}}, {"SHAPE": "dddd"}]}

A phrase matches its tokens as written; a token pattern is one dict a token, of ORTH, LOWER, SHAPE,
IS_DIGIT, IS_ALPHA or IS_TITLE, each value either plain, {"IN": [...]}, {"NOT_IN": [...]} or
{"REGEX": "..."}.
Tokens are abbreviations such as "B.V.", runs of letters and digits, and single other signs, so
matches lie on token boundaries.
Of overlapping matches the longest is kept, then the first. Labels are those the patterns name
(OntoNotes: PERSON, ORG, DATE, GPE, ...).
"""
import json
import os
import re

_TOKEN = re.compile(r"(?:\w\.){2,}|\w+|[^\w\s]")


def _shape(text):
    shape = []
    for ch in text:
        s = "X" if ch.isupper() else "x" if ch.isalpha() else "d" if ch.isdigit() else ch
        # spaCy's shapes keep at most four of the same sign in a row
        if len(shape) < 4 or shape[-4:] != [s] * 4:
            shape.append(s)
    return "".join(shape)


_ATTRS = {
    "ORTH": lambda t: t,
    "LOWER": lambda t: t.lower(),
    "SHAPE": _shape,
    "IS_DIGIT": lambda t: t.isdigit(),
    "IS_ALPHA": lambda t: t.isalpha(),
    "IS_TITLE": lambda t: t.istitle(),
}


def _test(attr, wanted):
    get = _ATTRS[attr]
    if isinstance(wanted, dict) and "IN" in wanted:
        return lambda t: get(t) in wanted["IN"]
    if isinstance(wanted, dict) and "NOT_IN" in wanted:
        return lambda t: get(t) not in wanted["NOT_IN"]
    if isinstance(wanted, dict) and "REGEX" in wanted:
        return lambda t: re.search(wanted["REGEX"], get(t)) is not None
    return lambda t: get(t) == wanted


def _token_test(spec):
    tests = [_test(attr, wanted) for attr, wanted in spec.items()]
    return lambda t: all(test(t) for test in tests)


class Span:
    def __init__(self, doc, start_char, end_char, label):
        self.text = doc.text[start_char:end_char]
        self.start_char = start_char
        self.end_char = end_char
        self.label_ = label


class Doc:
    def __init__(self, text):
        self.text = text
        self.ents = []


class Language:
    def __init__(self, patterns):
        # (label, one test a token)
        self.patterns = patterns

    def __call__(self, text):
        doc = Doc(text)
        tokens = [(m.group(), m.start(), m.end()) for m in _TOKEN.finditer(text)]
        matches = []
        for label, tests in self.patterns:
            for i in range(len(tokens) - len(tests) + 1):
                if all(test(tokens[i + k][0]) for k, test in enumerate(tests)):
                    matches.append((i, i + len(tests), label))
        taken = set()
        for start, end, label in sorted(matches, key=lambda m: (m[0] - m[1], m[0])):
            if not taken.intersection(range(start, end)):
                taken.update(range(start, end))
                doc.ents.append(Span(doc, tokens[start][1], tokens[end - 1][2], label))
        doc.ents.sort(key=lambda e: e.start_char)
        return doc


def load(name):
    path = os.path.join(str(name), "patterns.jsonl")
    if not os.path.isfile(path):
        raise OSError("Can't find model '%s': it is no folder with a patterns.jsonl" % name)
    patterns = []
    with open(path, encoding="utf-8") as lines:
        for line in lines:
            if line.strip():
                entry = json.loads(line)
                pattern = entry["pattern"]
                if isinstance(pattern, str):
                    tests = [_test("ORTH", word) for word in _TOKEN.findall(pattern)]
                else:
                    tests = [_token_test(spec) for spec in pattern]
                if tests:
                    patterns.append((entry["label"], tests))
    return Language(patterns)
