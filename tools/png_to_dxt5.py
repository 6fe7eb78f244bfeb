#!/usr/bin/env python3
"""png_to_dxt5.py IN.png [OUT]: DXT5 (BC3) data for Texture2D.LoadRawTextureData, OUT by default IN.dxt5."""
import numpy as np

from blocks import main, nearest, pack


def rgb565(c):
    c = (c * [31, 63, 31] + 127) // 255
    return c[:, 0] << 11 | c[:, 1] << 5 | c[:, 2]


def encode(px):
    a, rgb = px[..., 3:], px[..., :3]
    a0, a1, c0, c1 = a.max(1), a.min(1), rgb.max(1), rgb.min(1)
    # Palette codes in order from the first endpoint to the second.
    ai = np.array([0, 2, 3, 4, 5, 6, 7, 1])[nearest(a, a0, a1, np.arange(8) / 7)]
    ci = np.array([0, 2, 3, 1])[nearest(rgb, c0, c1, np.arange(4) / 3)]
    return pack([(a0, 8), (a1, 8), (ai, 3), (rgb565(c0), 16), (rgb565(c1), 16), (ci, 2)])


if __name__ == "__main__":
    main(encode, ".dxt5")
