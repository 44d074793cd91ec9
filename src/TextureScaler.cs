/*
 * Resizes textures and fills mip levels by cubic sampling on the CPU. Scale samples a 4x4 block of
 * source pixels for each output pixel. It interpolates four rows along x, then the four row
 * results along y, with CubicInterpolate, whose curve is shaped by the shared Sharpness. When
 * given a target array it writes a half-size level into it, which GenerateMipMaps uses to build
 * each level from the one above.
 */
using UnityEngine;

public static class TextureScaler
{
    public const float DefaultSharpness = 1.75f;

    /// <summary>
    /// Static and overwritten by each Scale call, so it affects all interpolation that follows.
    /// </summary>
    public static float Sharpness = 1.75f;

    /// <summary>
    /// The curve passes through p1 at t = 0 and p2 at t = 1 whatever Sharpness is; Sharpness only
    /// bends it between them. Example: 0, 0, 1, 1 at t = 0.5 gives 0.5.
    /// </summary>
    public static float CubicInterpolate(float p0, float p1, float p2, float p3, float t)
    {
        float num = (p1 - p0 + p2 - p3) * Sharpness;
        float num2 = (p2 - p0) * 0.5f;
        float num3 = (p3 + 3f * (p1 - p2) - p0) * 0.5f - 2f * num;
        float num4 = (p2 + p0) * 0.5f - p1 - num - num3;
        return (((num * t + num3) * t + num4) * t + num2) * t + p1;
    }

    public static Color CubicInterpolateColor(Color c0, Color c1, Color c2, Color c3, float t, bool withAlpha)
    {
        // Without alpha the result is opaque.
        Color result = new Color(0f, 0f, 0f, 1f);
        int channels = (withAlpha ? 4 : 3);
        for (int i = 0; i < channels; i++)
        {
            result[i] = CubicInterpolate(c0[i], c1[i], c2[i], c3[i], t);
        }

        return result;
    }

    /// <summary>
    /// Returns a new RGBA32 texture of the scaled size, or the source texture itself when a target
    /// array was given and filled. Example: a width of 256 at scale 0.3 gives RoundToInt(76.8) =
    /// 77. A result side below 1 logs a warning and returns null.
    /// </summary>
    public static Texture2D Scale(this Texture2D texture, float scale, bool withAlpha = false, float sharpness = 1.75f, int mipLevel = 0, Color[] source = null, Color[] target = null)
    {
        int width = texture.width >> mipLevel;
        int height = texture.height >> mipLevel;
        // A target array is the next mip level of the texture, whose sides are this level's halved and rounded down.
        int newWidth = target != null ? width >> 1 : Mathf.RoundToInt((float)width * scale);
        int newHeight = target != null ? height >> 1 : Mathf.RoundToInt((float)height * scale);
        if (newWidth < 1 || newHeight < 1)
        {
            Debug.LogWarningFormat("Warning: Texture2D.Scale => size should be greater than 1 (got {0}x{1})\n", new object[] { newWidth, newHeight });
            return null;
        }

        if (source == null)
        {
            source = texture.GetPixels(mipLevel);
        }

        Sharpness = sharpness;
        bool createTexture = target == null;
        if (target == null)
        {
            target = new Color[newWidth * newHeight];
        }

        for (int i = 0; i < newHeight; i++)
        {
            // Output rows map back to source rows in proportion; the clamps repeat edge pixels for
            // neighbours outside the image.
            float srcY = (float)(height * i) / (float)newHeight;
            int y1 = (int)srcY;
            int y0 = Mathf.Max(y1 - 1, 0);
            int y2 = Mathf.Min(y1 + 1, height - 1);
            int y3 = Mathf.Min(y1 + 2, height - 1);
            float fracY = srcY - (float)y1;
            // When shrinking, t is shifted by 1 - scale. At scale 0.5 output column j maps exactly
            // onto source column 2j, so t becomes 0.5, the midpoint between columns 2j and 2j+1.
            if (scale < 1f)
            {
                fracY += 1f - scale;
            }

            for (int j = 0; j < newWidth; j++)
            {
                float srcX = (float)(width * j) / (float)newWidth;
                int x1 = (int)srcX;
                int x0 = Mathf.Max(x1 - 1, 0);
                int x2 = Mathf.Min(x1 + 1, width - 1);
                int x3 = Mathf.Min(x1 + 2, width - 1);
                float fracX = srcX - (float)x1;
                if (scale < 1f)
                {
                    fracX += 1f - scale;
                }

                Color row0 = CubicInterpolateColor(GameUtils.GetMipPixelColor(texture, source, x0, y0, mipLevel), GameUtils.GetMipPixelColor(texture, source, x1, y0, mipLevel), GameUtils.GetMipPixelColor(texture, source, x2, y0, mipLevel), GameUtils.GetMipPixelColor(texture, source, x3, y0, mipLevel), fracX, withAlpha);
                Color row1 = CubicInterpolateColor(GameUtils.GetMipPixelColor(texture, source, x0, y1, mipLevel), GameUtils.GetMipPixelColor(texture, source, x1, y1, mipLevel), GameUtils.GetMipPixelColor(texture, source, x2, y1, mipLevel), GameUtils.GetMipPixelColor(texture, source, x3, y1, mipLevel), fracX, withAlpha);
                Color row2 = CubicInterpolateColor(GameUtils.GetMipPixelColor(texture, source, x0, y2, mipLevel), GameUtils.GetMipPixelColor(texture, source, x1, y2, mipLevel), GameUtils.GetMipPixelColor(texture, source, x2, y2, mipLevel), GameUtils.GetMipPixelColor(texture, source, x3, y2, mipLevel), fracX, withAlpha);
                Color row3 = CubicInterpolateColor(GameUtils.GetMipPixelColor(texture, source, x0, y3, mipLevel), GameUtils.GetMipPixelColor(texture, source, x1, y3, mipLevel), GameUtils.GetMipPixelColor(texture, source, x2, y3, mipLevel), GameUtils.GetMipPixelColor(texture, source, x3, y3, mipLevel), fracX, withAlpha);
                target[i * newWidth + j] = CubicInterpolateColor(row0, row1, row2, row3, fracY, withAlpha);
            }
        }

        if (!createTexture)
        {
            return texture;
        }

        // The new texture has no mipmaps. Apply uploads it at once and leaves it readable.
        Texture2D texture2D = new Texture2D(newWidth, newHeight, TextureFormat.RGBA32, false);
        texture2D.SetPixels(target);
        texture2D.Apply(false, false);
        return texture2D;
    }

    /// <summary>
    /// Level i is scaled from level i-1, starting from the level 0 pixels, and each new level
    /// becomes the source of the next. The loop stops once either halved side reaches zero and
    /// leaves later levels untouched. SetPixels here changes only the CPU copy; uploading takes
    /// Texture2D.Apply with updateMipmaps false, since true would rebuild these levels.
    /// </summary>
    public static Texture2D GenerateMipMaps(this Texture2D texture, bool withAlpha, float sharpness = 1.75f, bool reserved = false)
    {
        Color[] pixels = texture.GetPixels();
        for (int i = 1; i < texture.mipmapCount; i++)
        {
            int size = (texture.width >> i) * (texture.height >> i);
            if (size == 0)
            {
                break;
            }

            Color[] mipPixels = new Color[size];
            Scale(texture, 0.5f, withAlpha, sharpness, i - 1, pixels, mipPixels);
            texture.SetPixels(mipPixels, i);
            pixels = mipPixels;
        }

        return texture;
    }
}
