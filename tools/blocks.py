"""What png_to_dxt5.py and png_to_bc7.py share: the PNG as 4x4 blocks, the choice of palette
entries, the bit packing and the output."""
import os
import sys

import numpy as np
from PIL import Image


def nearest(px, e0, e1, weights):
    """Each pixel's position in weights (0 at e0, 1 at e1) nearest its projection on e0-e1."""
    d = (e1 - e0)[:, None]
    t = ((px - e0[:, None]) * d).sum(-1) / np.maximum((d * d).sum(-1), 1)
    return np.abs(t[..., None] - weights).argmin(-1)


def pack(fields):
    """Packs (values, bits) fields, one row of values a block, lowest bit first, into 16-byte blocks."""
    bits = [(np.asarray(v).reshape(len(v), -1, 1) >> np.arange(n)) & 1 for v, n in fields]
    bits = np.concatenate([b.reshape(len(b), -1) for b in bits], 1).astype(np.uint8)
    return np.packbits(bits, 1, bitorder="little").tobytes()


def main(encode, ext):
    src = sys.argv[1]
    out = sys.argv[2] if len(sys.argv) > 2 else os.path.splitext(src)[0] + ext
    # Unity holds the bottom row first; the edge pixels pad the image to whole blocks.
    img = np.asarray(Image.open(src).convert("RGBA"), np.int64)[::-1]
    h, w = img.shape[:2]
    img = np.pad(img, ((0, -h % 4), (0, -w % 4), (0, 0)), "edge")
    px = img.reshape(img.shape[0] // 4, 4, -1, 4, 4).swapaxes(1, 2).reshape(-1, 16, 4)
    data = encode(px)
    with open(out, "wb") as f:
        f.write(data)
    print(f"{out}: {w}x{h}, {len(data)} bytes")
