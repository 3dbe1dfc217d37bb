# Makes a small CW model for the neural decoder's tests: features [1,1,frames,39] in, log_probs
# [1,frames/2,43] out. Pairs of 5 ms frames are averaged to the 10 ms output step; the tone in the
# two centre bins (the pitch) votes for E, a constant for the CTC blank, so each keyed element
# reads as one E. Usage: make_cw_model.py OUT.onnx [OUTPUT_NAME]
import sys
import numpy as np
import onnx
from onnx import helper, numpy_helper, TensorProto

out = sys.argv[1]
name = sys.argv[2] if len(sys.argv) > 2 else "log_probs"
weights = np.zeros((39, 43), np.float32)
weights[19, 6] = weights[20, 6] = 2.0          # class 6 is E (class 0 blank, then " ABCDE...")
bias = np.full(43, -10.0, np.float32)
bias[0], bias[6] = 3.0, 0.0
graph = helper.make_graph(
    [helper.make_node("AveragePool", ["features"], ["pooled"], kernel_shape=[2, 1], strides=[2, 1]),
     helper.make_node("Squeeze", ["pooled", "axis"], ["frames"]),
     helper.make_node("MatMul", ["frames", "weights"], ["scores"]),
     helper.make_node("Add", ["scores", "bias"], ["logits"]),
     helper.make_node("LogSoftmax", ["logits"], [name], axis=-1)],
    "tiny-cw",
    [helper.make_tensor_value_info("features", TensorProto.FLOAT, [1, 1, "frames", 39])],
    [helper.make_tensor_value_info(name, TensorProto.FLOAT, [1, "steps", 43])],
    [numpy_helper.from_array(np.array([1], np.int64), "axis"),
     numpy_helper.from_array(weights, "weights"), numpy_helper.from_array(bias, "bias")])
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
onnx.checker.check_model(model)
onnx.save(model, out)
