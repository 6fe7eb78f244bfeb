"""Both converters on a 6x10 PNG, red in its top half and half-transparent blue below, decoded again by Pillow."""
import os
import subprocess
import sys
import tempfile
import unittest

import numpy as np
from PIL import Image

TOP, BOTTOM = (255, 0, 0, 255), (0, 0, 255, 128)


class ConverterTest(unittest.TestCase):
    def convert(self, script, ext, bcn):
        with tempfile.TemporaryDirectory() as d:
            png = os.path.join(d, "t.png")
            img = Image.new("RGBA", (6, 10), TOP)
            img.paste(BOTTOM, (0, 5, 6, 10))
            img.save(png)
            subprocess.run([sys.executable, os.path.join(os.path.dirname(__file__), script), png], check=True)
            with open(os.path.join(d, "t" + ext), "rb") as f:
                data = f.read()
        # 3 rows of 2 blocks; the first row is the image's bottom.
        self.assertEqual(len(data), 96)
        px = np.asarray(Image.frombytes("RGBA", (8, 12), data, "bcn", bcn), int)
        self.assertLessEqual(np.abs(px[:4] - BOTTOM).max(), 1)
        self.assertLessEqual(np.abs(px[8:] - TOP).max(), 1)

    def test_dxt5(self):
        self.convert("png_to_dxt5.py", ".dxt5", 3)

    def test_bc7(self):
        self.convert("png_to_bc7.py", ".bc7", 7)
