#!/usr/bin/env python3
"""Writes the sample classifier model folders (model.onnx, vocab.txt, contract.json): active/
(invoice or letter) and processes/ (the three process keys of the selection-list model in
../selectionlist/model, by the words of their documents, for the fusion of selectionlistfusion.xml).

Run once with Debian's python3-onnx (apt-get install python3-onnx): /usr/bin/python3 make_model.py
The graph takes a BERT classifier's inputs (input_ids, attention_mask, token_type_ids, int64,
[batch, tokens]) and gives its output (logits, float, [batch, labels]): an embedding bag (the
embeddings of the tokens the attention mask keeps, summed) and a linear layer. Its weights are set
by hand, not trained: each keyword of a label adds 1 to that label's logit, and __unknown__ has a
fixed bias, so a text with few keywords falls below the thresholds.
"""
import json
import os

import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper

LABELS = ["invoice", "letter", "__unknown__"]
KEYWORDS = {
    "invoice": ["invoice", "amount", "due", "total", "vat", "tax", "payment", "order", "price", "iban", "credit"],
    "letter": ["dear", "sincerely", "regards", "letter", "yours", "thank", "pleased", "kind", "writing", "meeting"],
}
COMMON = ["the", "a", "an", "of", "to", "and", "for", "we", "you", "your", "our", "is", "in", "on", "with",
          "this", "that", "be", "will", "not", "are", "at", "by", "from", "number", "date", "note", "reference"]
SPECIAL = ["[PAD]", "[UNK]", "[CLS]", "[SEP]", "[MASK]"]
UNKNOWN_BIAS = 1.5
PROCESS_LABELS = ["GEM-1.1", "GEM-2.1", "GEM-3.1", "__unknown__"]
PROCESS_KEYWORDS = {
    "GEM-1.1": ["personeel", "arbeidsovereenkomst", "aanstellen", "aanstelling", "dienst", "beleidsmedewerker", "benoemd"],
    "GEM-2.1": ["begroting", "programmabegroting", "raad", "raadsvoorstel", "saldo", "vaststellen", "jaarrekening"],
    "GEM-3.1": ["vergunning", "omgevingsvergunning", "vergunningen", "aanvraag", "omgevingswet", "dakkapel", "woning"],
}
PROCESS_COMMON = ["gemeente", "voorbeeld", "de", "van", "het", "een", "en", "op", "voor", "met", "wij", "u", "uw"]

here = os.path.dirname(os.path.abspath(__file__))


def write(name, labels, keywords, common, contract):
    folder = os.path.join(here, name)
    os.makedirs(folder, exist_ok=True)

    vocab = SPECIAL + [w for label in labels[:-1] for w in keywords[label]] + common + ["##s", "##ed", "##ing"]
    with open(os.path.join(folder, "vocab.txt"), "w", encoding="utf-8") as f:
        f.write("\n".join(vocab) + "\n")

    # One embedding dimension per real label; padding points away from every label, so a text whose
    # attention mask were ignored would score lower.
    words = np.zeros((len(vocab), len(labels) - 1), dtype=np.float32)
    for dim, label in enumerate(labels[:-1]):
        for w in keywords[label]:
            words[vocab.index(w), dim] = 1.0
    words[vocab.index("[PAD]")] = -1.0
    types = np.zeros((2, len(labels) - 1), dtype=np.float32)
    weight = np.eye(len(labels) - 1, len(labels), dtype=np.float32)
    bias = np.array([0.0] * (len(labels) - 1) + [UNKNOWN_BIAS], dtype=np.float32)

    inputs = [helper.make_tensor_value_info(name, TensorProto.INT64, ["batch", "tokens"])
              for name in ("input_ids", "attention_mask", "token_type_ids")]
    output = helper.make_tensor_value_info("logits", TensorProto.FLOAT, ["batch", len(labels)])
    nodes = [
        helper.make_node("Gather", ["word_embeddings", "input_ids"], ["word_vectors"]),
        helper.make_node("Gather", ["type_embeddings", "token_type_ids"], ["type_vectors"]),
        helper.make_node("Add", ["word_vectors", "type_vectors"], ["vectors"]),
        helper.make_node("Cast", ["attention_mask"], ["mask"], to=TensorProto.FLOAT),
        helper.make_node("Unsqueeze", ["mask", "last_axis"], ["mask3"]),
        helper.make_node("Mul", ["vectors", "mask3"], ["kept"]),
        helper.make_node("ReduceSum", ["kept", "token_axis"], ["bag"], keepdims=0),
        helper.make_node("Gemm", ["bag", "classifier_weight", "classifier_bias"], ["logits"]),
    ]
    initializers = [
        numpy_helper.from_array(words, "word_embeddings"),
        numpy_helper.from_array(types, "type_embeddings"),
        numpy_helper.from_array(np.array([2], dtype=np.int64), "last_axis"),
        numpy_helper.from_array(np.array([1], dtype=np.int64), "token_axis"),
        numpy_helper.from_array(weight, "classifier_weight"),
        numpy_helper.from_array(bias, "classifier_bias"),
    ]
    graph = helper.make_graph(nodes, "bag_classifier", inputs, [output], initializers)
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="make_model.py")
    model.ir_version = 8
    onnx.checker.check_model(model)
    onnx.save(model, os.path.join(folder, "model.onnx"))

    with open(os.path.join(folder, "contract.json"), "w", encoding="utf-8") as f:
        json.dump(contract, f, indent=2)
        f.write("\n")


write("active", LABELS, KEYWORDS, COMMON, {"labels": LABELS, "activeLabels": LABELS, "threshold": 0.6, "thresholds": {"letter": 0.7}})
write("processes", PROCESS_LABELS, PROCESS_KEYWORDS, PROCESS_COMMON, {"labels": PROCESS_LABELS, "activeLabels": PROCESS_LABELS, "threshold": 0.6})
