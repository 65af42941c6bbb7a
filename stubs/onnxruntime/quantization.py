"""Stand-in for onnxruntime.quantization (Python), which cannot be installed on these machines.

quantize_dynamic stores the float weight matrices of MatMul and Gemm nodes as int8 with one scale
each and puts a DequantizeLinear before them: weight-only int8, which the onnxruntime stand-in and
ONNX Runtime both run. It is not the real quantizer (no dynamic quantization of activations).
"""
from enum import Enum

import numpy as np
import onnx
from onnx import helper, numpy_helper


class QuantType(Enum):
    QInt8 = 0
    QUInt8 = 1


def quantize_dynamic(model_input, model_output, weight_type=QuantType.QInt8):
    model = onnx.load(model_input)
    graph = model.graph
    weights = {item.name: item for item in graph.initializer}
    for node in list(graph.node):
        if node.op_type not in ("MatMul", "Gemm") or node.input[1] not in weights:
            continue
        name = node.input[1]
        values = numpy_helper.to_array(weights.pop(name))
        if values.dtype != np.float32 or values.ndim != 2:
            continue
        scale = np.float32(max(float(np.abs(values).max()), 1e-8) / 127.0)
        quantized = np.clip(np.round(values / scale), -127, 127).astype(np.int8)
        graph.initializer.remove(next(item for item in graph.initializer if item.name == name))
        graph.initializer.extend([numpy_helper.from_array(quantized, name + "_quantized"), numpy_helper.from_array(np.array(scale, dtype=np.float32), name + "_scale")])
        graph.node.insert(list(graph.node).index(node), helper.make_node("DequantizeLinear", [name + "_quantized", name + "_scale"], [name + "_dequantized"]))
        node.input[1] = name + "_dequantized"
    onnx.save(model, model_output)
