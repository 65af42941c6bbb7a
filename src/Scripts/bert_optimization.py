"""The BERT optimization training step of VeldaRo ClassBuilder.

python -I -B -X utf8 bert_optimization.py --mode train --request REQUEST --output OUTPUT

Reads the request and documents that BertOptimizedTrainingCoordinator writes, fine-tunes the base or
source model with every recipe field, exports ONNX, measures ONNX parity against torch, calibrates
thresholds, and leaves OUTPUT/result.json and OUTPUT/model/ for the runner and ValidateCandidate.
On failure it exits non-zero with one clear last line on stderr.
"""
import argparse
import hashlib
import json
import math
import os
import random
import shutil
import sys
import warnings

import numpy as np
import torch

warnings.filterwarnings("ignore", category=UserWarning, module="torch.onnx")

ALGORITHM_VERSION = "brateria-bert-optimization-v5"
UNKNOWN = "__unknown__"
UNKNOWN_STRATEGIES = ("UnknownClass", "UnknownClassEnergy")
ENERGY_STRATEGIES = ("Energy", "EnergyOnly", "UnknownClassEnergy")


def read_json(path):
    with open(path, encoding="utf-8") as handle:
        return json.load(handle)


def write_json(path, value):
    with open(path, "w", encoding="utf-8") as handle:
        json.dump(value, handle, indent=2)


def select_windows(pages, strategy, body, rng=None):
    """Token windows of one document, as TextClassifierBertOnnx.SelectWindows makes them."""
    tokens = [token for page in pages for token in page]
    length = len(tokens)

    def uniform(count):
        return [tokens[int(round(index * (length - body) / (count - 1))):][:body] for index in range(count)]

    if strategy == "RandomWindowTrain" and rng is not None:
        start = rng.randint(0, max(0, length - body))
        windows = [tokens[start:start + body]]
    elif length <= body and strategy != "PageAware2":
        windows = [tokens]
    elif strategy == "Head512":
        windows = [tokens[:body]]
    elif strategy == "HeadTail":
        head = body // 4
        windows = [tokens[:head] + tokens[length - (body - head):]]
    elif strategy == "PageAware2":
        windows = [pages[0][:body], pages[-1][:body]]
    elif strategy in ("Uniform3", "RandomWindowTrain"):
        windows = uniform(3)
    elif strategy == "Uniform5":
        windows = uniform(5)
    elif strategy == "FirstTwoLast":
        windows = [tokens[:body], tokens[body:2 * body], tokens[length - body:]]
    else:
        raise ValueError(f"Unknown window strategy {strategy}.")
    distinct = []
    for window in windows:
        if window not in distinct:
            distinct.append(window)
    return distinct


def pool(logits, pooling, first_weight):
    """Pools window logits [windows, labels] into one row, as TextClassifierBertOnnx.Pool does."""
    if pooling == "MeanLogits":
        return logits.mean(0)
    if pooling == "MaxLogits":
        return logits.max(0).values if torch.is_tensor(logits) else logits.max(0)
    if pooling == "LogMeanExp":
        if torch.is_tensor(logits):
            return torch.logsumexp(logits, 0) - math.log(logits.shape[0])
        top = logits.max(0)
        return top + np.log(np.exp(logits - top).mean(0))
    if pooling == "FirstWindowWeightedMean":
        return (first_weight * logits[0] + logits[1:].sum(0)) / (first_weight + logits.shape[0] - 1)
    raise ValueError(f"Unknown document pooling {pooling}.")


class Trainer:
    def __init__(self, request):
        from transformers import AutoModelForSequenceClassification, AutoTokenizer

        self.request = request
        self.recipe = recipe = request["recipe"]
        self.catalog = list(request["catalogLabels"])
        self.active = list(request["activeLabels"])
        self.labels = self.catalog + ([UNKNOWN] if recipe["unknownStrategy"] in UNKNOWN_STRATEGIES else [])
        self.index = {label: position for position, label in enumerate(self.labels)}
        device = os.environ.get("BRATERIA_TRAINING_DEVICE", "CPU").upper()
        if device == "GPU" and not torch.cuda.is_available():
            raise RuntimeError("GPU training was requested but no CUDA device is available.")
        self.device = torch.device("cuda" if device == "GPU" else "cpu")
        self.gpu = device == "GPU"
        if self.gpu:
            torch.backends.cuda.matmul.allow_tf32 = torch.backends.cudnn.allow_tf32 = bool(recipe["useTensorFloat32"])
        seed = int(recipe["seed"])
        random.seed(seed)
        np.random.seed(seed)
        torch.manual_seed(seed)
        if recipe["fullDeterminism"]:
            os.environ["CUBLAS_WORKSPACE_CONFIG"] = ":4096:8"
            torch.use_deterministic_algorithms(True)
        self.backbone = request.get("sourceModelPath") or request["baseModelPath"]
        self.tokenizer = AutoTokenizer.from_pretrained(self.backbone)
        self.model = AutoModelForSequenceClassification.from_pretrained(
            self.backbone,
            num_labels=len(self.labels),
            id2label=dict(enumerate(self.labels)),
            label2id=dict(self.index),
            ignore_mismatched_sizes=True).to(self.device)
        self.max_length = min(512, int(self.model.config.max_position_embeddings))
        self.specials = [self.tokenizer.cls_token_id], [self.tokenizer.sep_token_id]
        self.body = self.max_length - 2
        with open(os.path.join(self.backbone, "tokenizer.json"), "rb") as handle:
            self.cache = os.path.join(request["tokenCacheFolder"], hashlib.sha256(handle.read()).hexdigest()[:16])

    def tokens(self, document):
        """Token ids per page (form feed), without special tokens, cached per document and tokenizer."""
        path = os.path.join(self.cache, document["id"] + ".json")
        if document.get("cached", True) and os.path.exists(path):
            return read_json(path)
        pages = [self.tokenizer(page, add_special_tokens=False)["input_ids"] for page in document["text"].split("\f")]
        if document.get("cached", True):
            os.makedirs(self.cache, exist_ok=True)
            write_json(path, pages)
        return pages

    def batch(self, windows):
        width = max(len(window) for window in windows) + 2
        ids = torch.zeros((len(windows), width), dtype=torch.long)
        mask = torch.zeros((len(windows), width), dtype=torch.long)
        for row, window in enumerate(windows):
            sequence = self.specials[0] + list(window) + self.specials[1]
            ids[row, :len(sequence)] = torch.tensor(sequence)
            mask[row, :len(sequence)] = 1
        return ids.to(self.device), mask.to(self.device)

    def logits(self, windows):
        ids, mask = self.batch(windows)
        with torch.autocast(self.device.type, dtype=torch.bfloat16, enabled=self.gpu and bool(self.recipe["useBFloat16"])):
            return self.model(input_ids=ids, attention_mask=mask).logits.float()

    def split(self, documents):
        """Train, validation and calibration documents; validation is carved per label exactly as the runner counts it."""
        train = [document for document in documents if document["split"] == "train"]
        calibration = [document for document in documents if document["split"] == "calibration"]
        if not self.recipe["separateValidationAndCalibration"]:
            return train, calibration, calibration, 0
        kept, validation = [], []
        for label in sorted({document["label"] for document in train}):
            group = [document for document in train if document["label"] == label]
            count = len(group)
            carved = min(count - 1, max(1, round(count * 0.2))) if count >= 2 else 0
            kept += group[:count - carved]
            validation += group[count - carved:]
        return kept, validation or calibration, calibration, len(validation)

    def target(self, document):
        if UNKNOWN in self.index and document["label"] not in self.active:
            return self.index[UNKNOWN]
        return self.index[document["label"]]

    def unknown_examples(self, train):
        """Documents of inactive labels train __unknown__; without them, seeded token-shuffled copies of train documents do."""
        if UNKNOWN not in self.index or any(document["label"] not in self.active for document in train):
            return []
        rng = random.Random(int(self.recipe["seed"]))
        copies = []
        for document in rng.sample(train, max(1, len(train) // max(1, len(self.active)))):
            tokens = [token for page in self.tokens(document) for token in page]
            rng.shuffle(tokens)
            copies.append({"id": "shuffled-" + document["id"], "label": UNKNOWN, "pages": [tokens], "cached": False})
        return copies

    def examples(self, documents, epoch):
        """(windows, target, document) per step unit: one per document with document-level loss, else one per window."""
        rng = random.Random(int(self.recipe["seed"]) * 1_000_003 + epoch)
        strategy = self.recipe["windowStrategy"]
        units = []
        for document in documents:
            pages = document.get("pages") or self.tokens(document)
            windows = select_windows(pages, strategy, self.body, rng if strategy == "RandomWindowTrain" else None)
            target = self.index[UNKNOWN] if document["label"] == UNKNOWN else self.target(document)
            if self.recipe["useDocumentLevelLoss"]:
                units.append((windows, target, document))
            else:
                units += [([window], target, document) for window in windows]
        return units

    def order(self, units, epoch):
        """Epoch order of the units: shuffled, or sampled with replacement for the balanced losses."""
        rng = random.Random(int(self.recipe["seed"]) + epoch)
        loss = self.recipe["loss"]
        if loss not in ("BalancedSampler", "DocumentBalancedSampler"):
            return rng.sample(units, len(units))
        by_target = {}
        for unit in units:
            by_target.setdefault(unit[1], []).append(unit)
        if loss == "BalancedSampler":
            weights = [1.0 / len(by_target[unit[1]]) for unit in units]
        else:
            documents_by_target = {target: len({unit[2]["id"] for unit in group}) for target, group in by_target.items()}
            windows_by_document = {}
            for unit in units:
                windows_by_document[unit[2]["id"]] = windows_by_document.get(unit[2]["id"], 0) + 1
            weights = [1.0 / (documents_by_target[unit[1]] * windows_by_document[unit[2]["id"]]) for unit in units]
        return rng.choices(units, weights=weights, k=len(units))

    def loss(self, logits, targets, class_weights):
        recipe = self.recipe
        if recipe["loss"] == "Focal":
            log_probabilities = torch.log_softmax(logits, -1).gather(1, targets[:, None]).squeeze(1)
            return (-(1 - log_probabilities.exp()) ** float(recipe["focalGamma"]) * log_probabilities).mean()
        weights = class_weights if recipe["loss"] == "InverseSqrtClassWeighted" else None
        return torch.nn.functional.cross_entropy(logits, targets, weight=weights, label_smoothing=float(recipe["labelSmoothing"]))

    def freeze(self):
        mode = self.recipe["layerFreeze"]
        if mode == "None":
            return
        base = self.model.base_model
        layers = list(base.encoder.layer)
        for parameter in self.model.parameters():
            parameter.requires_grad = mode != "ClassifierAndTopFour"
        if mode == "LowerHalf":
            for module in [base.embeddings] + layers[:len(layers) // 2]:
                for parameter in module.parameters():
                    parameter.requires_grad = False
        else:
            for module in [self.model.classifier] + layers[-4:]:
                for parameter in module.parameters():
                    parameter.requires_grad = True

    def document_logits(self, documents, model_logits):
        """Pooled logits per document, in batches of inferenceBatchSize windows."""
        rows = []
        for document in documents:
            windows = select_windows(self.tokens(document), self.recipe["windowStrategy"], self.body)
            parts = [model_logits(windows[start:start + int(self.recipe["inferenceBatchSize"])]) for start in range(0, len(windows), int(self.recipe["inferenceBatchSize"]))]
            rows.append(pool(np.concatenate(parts), self.recipe["documentPooling"], float(self.recipe["firstWindowWeight"])))
        return np.array(rows)

    def torch_logits(self, windows):
        with torch.no_grad():
            return self.logits(windows).cpu().numpy()

    def train(self, train, validation):
        recipe = self.recipe
        self.freeze()
        train = train + self.unknown_examples(train)
        counts = np.bincount([self.index[UNKNOWN] if document["label"] == UNKNOWN else self.target(document) for document in train], minlength=len(self.labels))
        class_weights = torch.tensor([1.0 / math.sqrt(count) if count else 0.0 for count in counts], dtype=torch.float32, device=self.device)
        class_weights = class_weights * (counts > 0).sum() / class_weights.sum()
        batch_size, accumulation = int(recipe["perDeviceBatchSize"]), max(1, int(recipe["effectiveBatchSize"]) // int(recipe["perDeviceBatchSize"]))
        units_per_epoch = len(self.examples(train, 0))
        total_steps = max(1, math.ceil(units_per_epoch / (batch_size * accumulation)) * int(recipe["maximumEpochs"]))
        warmup = int(total_steps * float(recipe["warmupRatio"]))

        def schedule(step):
            if step < warmup:
                return (step + 1) / (warmup + 1)
            progress = (step - warmup) / max(1, total_steps - warmup)
            return 0.5 * (1 + math.cos(math.pi * progress)) if recipe["scheduler"] == "Cosine" else max(0.0, 1 - progress)

        optimizer = torch.optim.AdamW([parameter for parameter in self.model.parameters() if parameter.requires_grad], lr=float(recipe["learningRate"]))
        scheduler = torch.optim.lr_scheduler.LambdaLR(optimizer, schedule)
        validation_targets = torch.tensor([self.target(document) for document in validation], device=self.device)
        best, best_state, waited, epochs = None, None, 0, 0
        for epoch in range(int(recipe["maximumEpochs"])):
            self.model.train()
            units = self.order(self.examples(train, epoch), epoch)
            for step, start in enumerate(range(0, len(units), batch_size)):
                chunk = units[start:start + batch_size]
                if recipe["useDocumentLevelLoss"]:
                    pooled = torch.stack([pool(self.logits(windows), recipe["documentPooling"], float(recipe["firstWindowWeight"])) for windows, _, _ in chunk])
                else:
                    pooled = self.logits([windows[0] for windows, _, _ in chunk])
                targets = torch.tensor([target for _, target, _ in chunk], device=self.device)
                (self.loss(pooled, targets, class_weights) / accumulation).backward()
                if (step + 1) % accumulation == 0 or start + batch_size >= len(units):
                    optimizer.step()
                    scheduler.step()
                    optimizer.zero_grad()
            epochs = epoch + 1
            self.model.eval()
            with torch.no_grad():
                validation_loss = float(torch.nn.functional.cross_entropy(torch.tensor(self.document_logits(validation, self.torch_logits), device=self.device), validation_targets))
            print(f"Epoch {epochs}/{recipe['maximumEpochs']}: validation loss {validation_loss:.4f}", flush=True)
            if best is None or validation_loss < best - 1e-6:
                best, waited = validation_loss, 0
                best_state = {name: value.detach().clone() for name, value in self.model.state_dict().items()}
            else:
                waited += 1
                if waited >= int(recipe["earlyStoppingPatience"]):
                    break
        self.model.load_state_dict(best_state)
        self.model.eval()
        return epochs, best

    def export(self, folder):
        """Saves the model and tokenizer, exports onnx/model.onnx with its config and tokenizer, quantized when the recipe asks."""
        self.model.float().cpu().eval()
        self.device, self.gpu = torch.device("cpu"), False
        self.model.save_pretrained(folder)
        self.tokenizer.save_pretrained(folder)
        onnx_folder = os.path.join(folder, "onnx")
        os.makedirs(onnx_folder, exist_ok=True)
        model = self.model

        class Logits(torch.nn.Module):
            def __init__(self):
                super().__init__()
                self.model = model

            def forward(self, input_ids, attention_mask):
                return self.model(input_ids=input_ids, attention_mask=attention_mask).logits

        ids, mask = self.batch([[self.specials[0][0]] * 3, [self.specials[0][0]]])
        path = os.path.join(onnx_folder, "model.onnx")
        axes = {"input_ids": {0: "batch", 1: "tokens"}, "attention_mask": {0: "batch", 1: "tokens"}, "logits": {0: "batch"}}
        torch.onnx.export(Logits(), (ids, mask), path, input_names=["input_ids", "attention_mask"], output_names=["logits"], dynamic_axes=axes, opset_version=14)
        if self.recipe["onnxQuantization"] == "DynamicInt8":
            from onnxruntime.quantization import QuantType, quantize_dynamic
            quantize_dynamic(path, path + ".int8", weight_type=QuantType.QInt8)
            os.replace(path + ".int8", path)
        shutil.copyfile(os.path.join(folder, "config.json"), os.path.join(onnx_folder, "config.json"))
        shutil.copyfile(os.path.join(folder, "tokenizer.json"), os.path.join(onnx_folder, "tokenizer.json"))
        import onnxruntime
        session = onnxruntime.InferenceSession(path, providers=["CPUExecutionProvider"])

        def onnx_logits(windows):
            ids, mask = self.batch(windows)
            return session.run(["logits"], {"input_ids": ids.numpy(), "attention_mask": mask.numpy()})[0]
        return onnx_logits

    def parity(self, documents, onnx_logits):
        differences, matches = [0.0], 0
        for document in documents:
            windows = select_windows(self.tokens(document), self.recipe["windowStrategy"], self.body)
            expected, actual = self.torch_logits(windows), onnx_logits(windows)
            differences.append(float(np.abs(expected - actual).max()))
            pooled = [pool(values, self.recipe["documentPooling"], float(self.recipe["firstWindowWeight"])) for values in (expected, actual)]
            matches += int(np.argmax(pooled[0]) == np.argmax(pooled[1]))
        return {"documents": len(documents), "top1Matches": matches, "maximumAbsoluteLogitDifference": max(differences)}

    def predictions(self, documents, onnx_logits):
        """(label, expected, confidence, margin, energy) per document, masked and ranked as the C# classifier does."""
        open_labels = [position for position, label in enumerate(self.labels) if label == UNKNOWN or label in self.active]
        rows = []
        for document, logits in zip(documents, self.document_logits(documents, onnx_logits)):
            values = logits[open_labels].astype(np.float64)
            top = values.max()
            probabilities = np.exp(values - top) / np.exp(values - top).sum()
            ranked = np.argsort(-probabilities, kind="stable")
            margin = probabilities[ranked[0]] - (probabilities[ranked[1]] if len(ranked) > 1 else 0.0)
            energy = -(top + math.log(np.exp(values - top).sum()))
            rows.append((self.labels[open_labels[ranked[0]]], self.labels[self.target(document)], float(probabilities[ranked[0]]), float(margin), energy))
        return rows

    def calibrate(self, rows):
        """Thresholds, margin thresholds and the energy threshold from the calibration predictions."""
        recipe = self.recipe
        target, minimum = float(recipe["targetPrecision"]), int(recipe["minimumThresholdAcceptances"])

        def lowest(scored):
            for candidate in sorted({score for score, _ in scored}):
                accepted = [correct for score, correct in scored if score >= candidate]
                precision = sum(accepted) / len(accepted)
                if recipe["thresholdCalibrationMethod"] == "Wilson95LowerBound":
                    z, n = 1.959963984540054, len(accepted)
                    precision = (precision + z * z / (2 * n) - z * math.sqrt(precision * (1 - precision) / n + z * z / (4 * n * n))) / (1 + z * z / n)
                if len(accepted) >= minimum and precision >= target - 1e-12:
                    return candidate
            return 1.01

        def per_label(position):
            shared = lowest([(row[position], row[0] == row[1]) for row in rows])
            return {label: (lowest([(row[position], row[0] == row[1]) for row in rows if row[0] == label]) if recipe["usePerTypeThresholds"] else shared) for label in self.catalog}

        thresholds = per_label(2)
        margins = per_label(3) if recipe["useMarginThresholds"] else {label: 0.0 for label in self.catalog}
        if recipe["useErrorGuard"]:
            for label in self.catalog:
                wrong = [item["confidence"] for item in self.request.get("confidenceFeedback") or [] if item["suggestedLabel"] == label and not item["correct"]]
                if len(wrong) >= int(recipe["errorGuardMinimumErrors"]):
                    thresholds[label] = max(thresholds[label], max(wrong) + float(recipe["errorGuardMargin"]) * (1 - max(wrong)))
        correct = [row[4] for row in rows if row[0] == row[1]]
        return thresholds, margins, (max(correct) if correct else -1e9)


def train(request, output):
    with open(request["documentsPath"], encoding="utf-8") as handle:
        documents = [json.loads(line) for line in handle if line.strip()]
    trainer = Trainer(request)
    train_documents, validation, calibration, carved = trainer.split(documents)
    if not train_documents or not calibration:
        raise RuntimeError("Training needs train and calibration documents.")
    print(f"Training {trainer.recipe['name']} from {trainer.backbone} on {len(train_documents)} documents.", flush=True)
    epochs, validation_loss = trainer.train(train_documents, validation)
    folder = os.path.join(output, "model")
    onnx_logits = trainer.export(folder)
    parity = trainer.parity(calibration, onnx_logits)
    thresholds, margins, energy = trainer.calibrate(trainer.predictions(calibration, onnx_logits))
    by_label = {label: 0 for label in trainer.catalog}
    for document in train_documents:
        by_label[document["label"]] = by_label.get(document["label"], 0) + 1
    manifest = {
        "algorithmVersion": ALGORITHM_VERSION,
        "datasetHash": request["datasetHash"],
        "recipe": request["recipe"],
        "catalogLabels": trainer.catalog,
        "activeLabels": trainer.active,
        "sourceModelPath": request.get("sourceModelPath"),
        "trainingDocuments": len(train_documents),
        "calibrationDocuments": len(calibration),
        "validationDocuments": len(calibration) + carved,
        "trainingDocumentsByLabel": by_label,
        "epochs": epochs,
        "validationLoss": validation_loss,
        "onnxValidation": parity,
        "labels": trainer.labels,
        "maxLength": trainer.max_length,
        "thresholds": thresholds,
        "marginThresholds": margins,
        "energyThreshold": energy,
    }
    write_json(os.path.join(folder, "benchmark-manifest.json"), manifest)
    write_json(os.path.join(output, "result.json"), {"success": True, "mode": "train", "modelPath": folder})
    print(f"Model written to {folder}; ONNX parity {parity['top1Matches']}/{parity['documents']}.", flush=True)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--mode", required=True)
    parser.add_argument("--request", required=True)
    parser.add_argument("--output", required=True)
    args = parser.parse_args()
    try:
        if args.mode != "train":
            raise ValueError(f"Unsupported mode '{args.mode}'.")
        os.makedirs(args.output, exist_ok=True)
        train(read_json(args.request), args.output)
    except Exception as error:
        print(f"BERT optimization failed: {type(error).__name__}: {error}", file=sys.stderr, flush=True)
        sys.exit(1)


if __name__ == "__main__":
    main()
