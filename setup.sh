#!/usr/bin/env bash
# Installs what the training step needs when it is missing: Debian's torch, onnx and numpy for Python,
# and .venv, a venv of Debian's /usr/bin/python3 whose .pth file puts the stand-ins of stubs/ on its path.
set -euo pipefail
cd "$(dirname "$0")"
if ! /usr/bin/python3 -c "import torch, onnx, numpy, venv" 2>/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-torch python3-onnx python3-numpy python3-venv >/dev/null
fi
if [ ! -x .venv/bin/python ]; then
    /usr/bin/python3 -m venv --system-site-packages --without-pip .venv
fi
echo "$PWD/stubs" > "$(.venv/bin/python -c 'import sysconfig; print(sysconfig.get_paths()["purelib"])')/classbuilder-stubs.pth"
.venv/bin/python -I -c "import torch, onnx, transformers, onnxruntime"
