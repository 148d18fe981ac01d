#!/usr/bin/python3
# Run with Debian's python3 (python3-onnx). Writes tiny-yolo.onnx: a stand-in for YOLO weights,
# which can't be had here. It takes the detector's [1,3,640,640] input and answers [1,5,6] (cx, cy, w, h, score per box, attributes
# first) in letterbox pixels: the two product boxes that the tests draw on a 1280x640 photo, a
# weaker overlap of the first (for NMS), a box in the padding, and two below the floor.
# Every score is scaled by the input's mean over itself, so the input is really read.
import numpy as np
import onnx
from onnx import TensorProto, helper

boxes = np.array([
    [160, 320, 280, 280, 0.90],
    [480, 320, 280, 280, 0.85],
    [170, 320, 280, 280, 0.60],
    [320, 20, 40, 20, 0.90],
    [320, 320, 100, 100, 0.20],
    [320, 320, 100, 100, 0.00],
], dtype=np.float32).T.reshape(1, 5, 6)

nodes = [
    helper.make_node("ReduceMean", ["images"], ["mean"], keepdims=0),
    helper.make_node("Div", ["mean", "mean"], ["one"]),
    helper.make_node("Mul", ["boxes", "one"], ["output0"]),
]
graph = helper.make_graph(
    nodes, "tiny-yolo",
    [helper.make_tensor_value_info("images", TensorProto.FLOAT, [1, 3, 640, 640])],
    [helper.make_tensor_value_info("output0", TensorProto.FLOAT, [1, 5, 6])],
    [helper.make_tensor("boxes", TensorProto.FLOAT, boxes.shape, boxes.flatten())])
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
model.ir_version = 8
onnx.checker.check_model(model)
onnx.save(model, "tiny-yolo.onnx")
