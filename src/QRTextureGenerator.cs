/*
 * Paints the QRCoder module matrix for text (error correction Q) into a new texture, black for
 * dark modules and white otherwise, with each module drawn as a square pixel block.
 */
using QRCoder;
using UnityEngine;

public static class QRTextureGenerator
{
    // QR-код текста в текстуру: каждый модуль pixelsPerModule x pixelsPerModule пикселей
    public static Texture2D GenerateQRCodeTexture(string text, int pixelsPerModule)
    {
        using (QRCodeGenerator generator = new QRCodeGenerator())
        using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q))
        {
            int size = data.ModuleMatrix.Count;
            Texture2D texture = new Texture2D(size * pixelsPerModule, size * pixelsPerModule);

            for (int x = 0; x < texture.width; x++)
            {
                for (int y = 0; y < texture.height; y++)
                {
                    // В Unity строки текстуры идут снизу вверх
                    bool dark = data.ModuleMatrix[size - 1 - y / pixelsPerModule][x / pixelsPerModule];
                    texture.SetPixel(x, y, dark ? Color.black : Color.white);
                }
            }
            texture.Apply();
            return texture;
        }
    }
}
