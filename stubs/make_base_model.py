"""Stand-in for downloading a pretrained base model, which these machines cannot do.

Writes a base model folder that BuilderWorkspace.Create accepts: config.json, a tokenizer.json
whose vocabulary comes from the given text files (or folders of .txt files), and random
pytorch_model.bin weights from a seed, made with the transformers stand-in beside this file.

    python make_base_model.py OUTPUT TEXT_OR_FOLDER... [--seed N]
"""
import argparse
import json
import os
import re

import torch

from transformers import AutoModelForSequenceClassification, PretrainedConfig

SPECIAL = ["[PAD]", "[UNK]", "[CLS]", "[SEP]"]


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("output")
    parser.add_argument("texts", nargs="+")
    parser.add_argument("--seed", type=int, default=42)
    args = parser.parse_args()
    words = set()
    for source in args.texts:
        files = [os.path.join(folder, name) for folder, _, names in os.walk(source) for name in names if name.endswith(".txt")] if os.path.isdir(source) else [source]
        for path in files:
            with open(path, encoding="utf-8") as handle:
                words.update(re.findall(r"\w+|[^\w\s]+", handle.read().lower()))
    vocab = {token: index for index, token in enumerate(SPECIAL + sorted(words))}
    os.makedirs(args.output, exist_ok=True)
    tokenizer = {
        "version": "1.0",
        "truncation": None,
        "padding": None,
        "added_tokens": [{"id": index, "content": token, "single_word": False, "lstrip": False, "rstrip": False, "normalized": False, "special": True} for index, token in enumerate(SPECIAL)],
        "normalizer": {"type": "Lowercase"},
        "pre_tokenizer": {"type": "Whitespace"},
        "post_processor": {"type": "BertProcessing", "sep": ["[SEP]", vocab["[SEP]"]], "cls": ["[CLS]", vocab["[CLS]"]]},
        "decoder": None,
        "model": {"type": "WordLevel", "vocab": vocab, "unk_token": "[UNK]"},
    }
    with open(os.path.join(args.output, "tokenizer.json"), "w", encoding="utf-8") as handle:
        json.dump(tokenizer, handle, indent=1)
    torch.manual_seed(args.seed)
    config = PretrainedConfig({"model_type": "bert", "vocab_size": len(vocab), "hidden_size": 32, "num_hidden_layers": 2, "max_position_embeddings": 64})
    AutoModelForSequenceClassification(config).save_pretrained(args.output)
    print(f"Base model with {len(vocab)} tokens written to {args.output}")


if __name__ == "__main__":
    main()
