// Stand-in for ZXing's Unity binding: BarcodeWriter encodes with the real ZXing.Net package and
// renders the BitMatrix as Color32 pixels (black modules on white).
using UnityEngine;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing
{
    public class BarcodeWriter : BarcodeWriter<Color32[]>
    {
        public BarcodeWriter() { Renderer = new Color32Renderer(); }

        class Color32Renderer : IBarcodeRenderer<Color32[]>
        {
            public Color32[] Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, null);
            public Color32[] Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
            {
                var pixels = new Color32[matrix.Width * matrix.Height];
                for (int y = 0; y < matrix.Height; y++)
                    for (int x = 0; x < matrix.Width; x++)
                        pixels[y * matrix.Width + x] = matrix[x, y] ? Color.black : Color.white;
                return pixels;
            }
        }
    }
}
