/*
 * Produces the funnel Sprite lazily. The first FunnelSprite call rasterises a six-point outline
 * through PointInPoly, packs the result into a texture and caches the Sprite, and every later call
 * returns that cached object.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using DSPBlueprintOffset;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Logger = UnityEngine.Logger;
using Object = UnityEngine.Object;

namespace DSPBlueprintOffset
{
    // 抗锯齿漏斗 Sprite：64×64，先在 256×256 高分辨率上按 2×2 子采样求覆盖率，再 4×4 降采样；
    // 白色 RGBA + 边缘覆盖率 alpha，静态缓存；纯算法（点-多边形判定）自写，不引外部贴图资产。
    internal static class SpriteGen
    {
        private static Sprite _funnel;

        internal static Sprite FunnelSprite()
        {
            if (_funnel != null) return _funnel;
            const int size = 64;
            const int ss = 4;
            const int hi = size * ss;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = "FD_Funnel";
            Vector2[] poly = new Vector2[]
            {
                new Vector2(9f, 12f), new Vector2(55f, 12f), new Vector2(38f, 33f),
                new Vector2(38f, 52f), new Vector2(26f, 52f), new Vector2(26f, 33f)
            };
            Color32[] hiPix = new Color32[hi * hi];
            float inv = 1f / ss;
            for (int py = 0; py < hi; py++)
            {
                for (int px = 0; px < hi; px++)
                {
                    float sx = (px + 0.5f) * inv;
                    // Flips rows: fine row 0 maps to y just under 64, for example py=0 gives 64 -
                    // 0.125 = 63.875. Texture row 0 is the bottom row in Unity, so the outline's
                    // wide y=12 rim ends up near the top of the icon and its stem near the bottom.
                    float sy = size - (py + 0.5f) * inv;
                    int cov = 0;
                    for (int j = 0; j < 2; j++)
                        for (int i = 0; i < 2; i++)
                        {
                            // Each fine pixel is a quarter unit wide, and its four samples sit
                            // 0.225 units either side of its centre, so a fine pixel straddling an
                            // edge scores 1 to 3 hits.
                            float ssx = sx + (i - 0.5f) * 0.45f;
                            float ssy = sy + (j - 0.5f) * 0.45f;
                            if (PointInPoly(ssx, ssy, poly)) cov++;
                        }
                    // Coverage 0, 1, 2, 3 or 4 becomes alpha 0, 64, 128, 191 or 255.
                    byte a = (byte)Mathf.RoundToInt(255f * cov / 4f);
                    hiPix[py * hi + px] = new Color32(255, 255, 255, a);
                }
            }
            Color32[] pix = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int r = 0, g = 0, b = 0, aSum = 0;
                    for (int j = 0; j < ss; j++)
                        for (int i = 0; i < ss; i++)
                        {
                            // Fine rows y*4..y*4+3 and columns x*4..x*4+3 feed texel (x, y), so 64
                            // samples decide one texel's alpha. The sum is truncated by the
                            // integer division, and RGB stays 255 because every fine pixel is
                            // white.
                            Color32 c = hiPix[(y * ss + j) * hi + (x * ss + i)];
                            r += c.r; g += c.g; b += c.b; aSum += c.a;
                        }
                    int div = ss * ss;
                    pix[y * size + x] = new Color32((byte)(r / div), (byte)(g / div), (byte)(b / div), (byte)(aSum / div));
                }
            tex.SetPixels32(pix);
            // No mipmaps are built, and the second argument drops the CPU-side copy, so this
            // texture's pixels cannot be read back later.
            tex.Apply(false, true);
            _funnel = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            _funnel.name = "FD_Funnel";
            return _funnel;
        }

        private static bool PointInPoly(float px, float py, Vector2[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 vi = poly[i];
                Vector2 vj = poly[j];
                // Only edges whose two ends lie on opposite sides of py count. This skips
                // horizontal edges, so the division never has a zero denominator, and a vertex
                // lying exactly on the ray toggles once rather than twice.
                if ((vi.y > py) != (vj.y > py))
                {
                    float xInt = vi.x + (py - vi.y) / (vj.y - vi.y) * (vj.x - vi.x);
                    if (px < xInt) inside = !inside;
                }
            }
            return inside;
        }
    }
}
