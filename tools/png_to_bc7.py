#!/usr/bin/env python3
"""png_to_bc7.py IN.png [OUT]: BC7 mode 6 data for Texture2D.LoadRawTextureData, OUT by default IN.bc7."""
import numpy as np

from blocks import main, nearest, pack

WEIGHTS = np.array([0, 4, 9, 13, 17, 21, 26, 30, 34, 38, 43, 47, 51, 55, 60, 64]) / 64


def endpoint(c):
    """7-bit RGBA and the p-bit nearest c; alpha weighs most, so that 0 and 255 stay exact."""
    q = [np.clip((c + 1 - p) // 2, 0, 127) for p in (0, 1)]
    err = [(abs(q[p] * 2 + p - c) * [1, 1, 1, 4]).sum(-1) for p in (0, 1)]
    p = (err[1] < err[0]).astype(np.int64)
    return np.where(p[:, None] == 1, q[1], q[0]), p


def encode(px):
    (q0, p0), (q1, p1) = endpoint(px.min(1)), endpoint(px.max(1))
    i = nearest(px, q0 * 2 + p0[:, None], q1 * 2 + p1[:, None], WEIGHTS)
    # The first pixel's index has no top bit: where it is set, the endpoints change places.
    s = i[:, :1] >= 8
    q, p = np.stack([q0, q1], 2), np.stack([p0, p1], 1)
    q, p, i = np.where(s[..., None], q[..., ::-1], q), np.where(s, p[:, ::-1], p), np.where(s, 15 - i, i)
    return pack([(np.full(len(px), 64), 7), (q, 7), (p, 1), (i[:, 0], 3), (i[:, 1:], 4)])


if __name__ == "__main__":
    main(encode, ".bc7")
