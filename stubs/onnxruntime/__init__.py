"""Stand-in for onnxruntime (Python), which cannot be installed on these machines.

InferenceSession evaluates an ONNX graph with numpy, node by node, for the operators that the
transformers stand-in's model exports (opset 14), plus DequantizeLinear for quantization.quantize_dynamic.
It is not the real runtime: other operators raise NotImplementedError.
"""
from types import SimpleNamespace

import numpy as np
import onnx
from onnx import numpy_helper


def _slice(data, starts, ends, axes=None, steps=None):
    axes = range(len(starts)) if axes is None else axes
    steps = [1] * len(starts) if steps is None else steps
    index = [slice(None)] * data.ndim
    for start, end, axis, step in zip(starts, ends, axes, steps):
        index[int(axis)] = slice(int(start), int(end), int(step))
    return data[tuple(index)]


def _reduce(function):
    def run(node, data, axes=None):
        axes = node.get("axes", axes)
        keep = bool(node.get("keepdims", 1))
        if axes is None or len(axes) == 0:
            return function(data, axis=None, keepdims=keep)
        return function(data, axis=tuple(int(axis) for axis in axes), keepdims=keep)
    return run


def _gemm(node, a, b, c=None):
    a = a.T if node.get("transA", 0) else a
    b = b.T if node.get("transB", 0) else b
    result = node.get("alpha", 1.0) * (a @ b)
    return result if c is None else result + node.get("beta", 1.0) * c


_OPERATORS = {
    "Add": lambda node, a, b: a + b,
    "Sub": lambda node, a, b: a - b,
    "Mul": lambda node, a, b: a * b,
    "Div": lambda node, a, b: (a // b) if np.issubdtype(a.dtype, np.integer) else a / b,
    "Pow": lambda node, a, b: np.power(a, b).astype(a.dtype),
    "Sqrt": lambda node, a: np.sqrt(a),
    "Relu": lambda node, a: np.maximum(a, 0).astype(a.dtype),
    "MatMul": lambda node, a, b: a @ b,
    "Gemm": _gemm,
    "Identity": lambda node, a: a,
    "Cast": lambda node, a: a.astype(onnx.mapping.TENSOR_TYPE_TO_NP_TYPE[node["to"]]),
    "Clip": lambda node, a, low=None, high=None: np.clip(a, low, high).astype(a.dtype),
    "Shape": lambda node, a: np.array(a.shape, dtype=np.int64),
    "Gather": lambda node, data, indices: np.take(data, indices, axis=node.get("axis", 0)),
    "Unsqueeze": lambda node, data, axes: np.expand_dims(data, tuple(int(axis) % (data.ndim + len(axes)) for axis in axes)),
    "Slice": lambda node, data, starts, ends, axes=None, steps=None: _slice(data, starts, ends, axes, steps),
    "ReduceSum": _reduce(np.sum),
    "ReduceMean": _reduce(np.mean),
    "Constant": lambda node: node["value"],
    "DequantizeLinear": lambda node, x, scale, zero=None: ((x.astype(np.float32) - (0 if zero is None else zero.astype(np.float32))) * scale).astype(np.float32),
}


def _attributes(node):
    values = {}
    for attribute in node.attribute:
        value = onnx.helper.get_attribute_value(attribute)
        values[attribute.name] = numpy_helper.to_array(value) if isinstance(value, onnx.TensorProto) else value
    return values


class InferenceSession:
    def __init__(self, path, providers=None):
        self._model = onnx.load(path)
        graph = self._model.graph
        self._constants = {item.name: numpy_helper.to_array(item) for item in graph.initializer}
        self._inputs = [SimpleNamespace(name=item.name) for item in graph.input if item.name not in self._constants]
        self._outputs = [item.name for item in graph.output]
        self._nodes = [(node, _attributes(node)) for node in graph.node]
        missing = sorted({node.op_type for node in graph.node} - _OPERATORS.keys())
        if missing:
            raise NotImplementedError("The onnxruntime stand-in cannot run: " + ", ".join(missing))

    def get_inputs(self):
        return self._inputs

    def run(self, output_names, feed):
        values = dict(self._constants)
        values.update({name: np.asarray(value) for name, value in feed.items()})
        for node, attributes in self._nodes:
            arguments = [values[name] if name else None for name in node.input]
            result = _OPERATORS[node.op_type](attributes, *arguments)
            values[node.output[0]] = np.asarray(result)
        return [values[name] for name in (output_names or self._outputs)]
