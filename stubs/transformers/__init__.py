"""Stand-in for Hugging Face transformers, which cannot be installed on these machines.

It holds only what Scripts/bert_optimization.py and make_base_model.py call: AutoTokenizer for a
tokenizer.json with a WordLevel model, Lowercase normalizer, Whitespace pre-tokenizer and BERT-style
[CLS] .. [SEP] post-processor, and AutoModelForSequenceClassification as a small torch model
(token + position embeddings, position-wise layers, masked mean pooling, a linear classifier)
saved as config.json + pytorch_model.bin. It is not the real library and not a real BERT.
"""
import json
import os
import re
import shutil

import torch
from torch import nn

_WORDS = re.compile(r"\w+|[^\w\s]+")


class AutoTokenizer:
    def __init__(self, folder):
        self._file = os.path.join(folder, "tokenizer.json")
        with open(self._file, encoding="utf-8") as handle:
            spec = json.load(handle)
        self._vocab = spec["model"]["vocab"]
        self._unknown = self._vocab[spec["model"]["unk_token"]]
        self.cls_token_id = spec["post_processor"]["cls"][1]
        self.sep_token_id = spec["post_processor"]["sep"][1]
        self.pad_token_id = self._vocab.get("[PAD]", 0)

    @classmethod
    def from_pretrained(cls, folder):
        return cls(folder)

    def __call__(self, text, add_special_tokens=True):
        ids = [self._vocab.get(word, self._unknown) for word in _WORDS.findall(text.lower())]
        return {"input_ids": [self.cls_token_id, *ids, self.sep_token_id] if add_special_tokens else ids}

    def save_pretrained(self, folder):
        os.makedirs(folder, exist_ok=True)
        shutil.copyfile(self._file, os.path.join(folder, "tokenizer.json"))


class PretrainedConfig:
    def __init__(self, values):
        self.__dict__.update(values)
        self.id2label = {int(key): value for key, value in values.get("id2label", {}).items()}
        self.label2id = {value: key for key, value in self.id2label.items()}
        self.num_labels = len(self.id2label)

    def to_dict(self):
        values = dict(self.__dict__)
        values["id2label"] = {str(key): value for key, value in self.id2label.items()}
        values["label2id"] = {value: key for key, value in self.id2label.items()}
        return values


class SequenceClassifierOutput:
    def __init__(self, logits):
        self.logits = logits


class _Layer(nn.Module):
    def __init__(self, hidden):
        super().__init__()
        self.norm = nn.LayerNorm(hidden)
        self.inner = nn.Linear(hidden, 2 * hidden)
        self.outer = nn.Linear(2 * hidden, hidden)

    def forward(self, states):
        return states + self.outer(torch.relu(self.inner(self.norm(states))))


class _Embeddings(nn.Module):
    def __init__(self, config):
        super().__init__()
        self.word_embeddings = nn.Embedding(config.vocab_size, config.hidden_size)
        self.position_embeddings = nn.Parameter(torch.zeros(config.max_position_embeddings, config.hidden_size))

    def forward(self, input_ids):
        return self.word_embeddings(input_ids) + self.position_embeddings[: input_ids.shape[1]]


class _Encoder(nn.Module):
    def __init__(self, config):
        super().__init__()
        self.layer = nn.ModuleList(_Layer(config.hidden_size) for _ in range(config.num_hidden_layers))


class _Backbone(nn.Module):
    def __init__(self, config):
        super().__init__()
        self.embeddings = _Embeddings(config)
        self.encoder = _Encoder(config)


class AutoModelForSequenceClassification(nn.Module):
    def __init__(self, config):
        super().__init__()
        self.config = config
        self.bert = _Backbone(config)
        self.classifier = nn.Linear(config.hidden_size, max(1, config.num_labels))

    @property
    def base_model(self):
        return self.bert

    def forward(self, input_ids, attention_mask):
        states = self.bert.embeddings(input_ids)
        for layer in self.bert.encoder.layer:
            states = layer(states)
        mask = attention_mask.unsqueeze(-1).to(states.dtype)
        pooled = (states * mask).sum(1) / mask.sum(1).clamp(min=1.0)
        return SequenceClassifierOutput(self.classifier(pooled))

    @classmethod
    def from_pretrained(cls, folder, id2label=None, label2id=None, ignore_mismatched_sizes=False, **_):
        with open(os.path.join(folder, "config.json"), encoding="utf-8") as handle:
            values = json.load(handle)
        if id2label is not None:
            values["id2label"] = {str(key): value for key, value in id2label.items()}
        model = cls(PretrainedConfig(values))
        state = torch.load(os.path.join(folder, "pytorch_model.bin"), map_location="cpu")
        own = model.state_dict()
        mismatched = [name for name, value in state.items() if name in own and own[name].shape != value.shape]
        if mismatched and not ignore_mismatched_sizes:
            raise RuntimeError("Weights do not match the model: " + ", ".join(mismatched))
        model.load_state_dict({name: value for name, value in state.items() if name not in mismatched}, strict=False)
        return model

    def save_pretrained(self, folder):
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, "config.json"), "w", encoding="utf-8") as handle:
            json.dump(self.config.to_dict(), handle, indent=2)
        torch.save(self.state_dict(), os.path.join(folder, "pytorch_model.bin"))
