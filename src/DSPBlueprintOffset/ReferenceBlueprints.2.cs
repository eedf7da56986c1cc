/*
 * Supplies the built-in reference splitter blueprints by share index. It also draws a white funnel
 * icon sprite once, with its alpha set by antialiased coverage. Text is a plain lookup over the
 * five constants. FunnelSprite tests a six-point polygon with PointInPoly on a 256x256 grid at 2x2
 * samples per cell, then averages 4x4 blocks down to 64x64. It caches the resulting sprite in
 * _funnel, so later calls return the same object.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DSPBlueprintOffset
{
    /// <summary>
    /// Holds the strings as compile-time constants; callers reach them by name or through Text.
    /// </summary>
    internal static class ReferenceBlueprints
    {
        // Embedded pure-splitter reference blueprints (50/40/20/10/8%)
        internal const string RefBp_1_50 = "QkxVRVBSSU5UOjEsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MjgyMDA2OTY4NDE3NTM2LDAuMTAuMzUuMjkxNTEsNTAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLCwsLCJINHNJQUFBQUFBQUFDaldNd1EzQ01BeEZYOUtrSnlBZ0ZZbmM0SWF2UFRORWhtQUl4bUVjVGtoTXdia3NZRndYTEgzNS9XOTlSMkF3dlZVMTJ4YlR5elJ6VDRDTHdVZlhiQWdSbXJsSmR4UmlCMWN2N3FsMENXN3VxcmxrN2J1NXA1NFl5UW9QOE9mTmQzRDEvR1pWWkVtM1JaYlRVQ1U2SEtwMERzZFJrc081U2Y0WDU0UXY2NXZMcjhJQUFBQT0iNTRDNTAwN0IxODczODMzMTA4NTRGRTY2QTI3QjZBMkM=";
        internal const string RefBp_1_40 = "QkxVRVBSSU5UOjAsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MDQzMzYyMjExMjQ4NDA1LDAuMTAuMzMuMjcwMjYsNDAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLDQwJUU1JTg4JTg2JUU0JUI5JThCMSVFNyU5MCU4MyVFNSU5QyVCMCVFNSU5RiVCQSJINHNJQUFBQUFBQUFDaldOc1JIQ01BeEZYNXpFT1VKaENpaE1BVzNVbXBZaHdnNE13VGlNUThVRWRCVFVWSlJDVWNCMy8vU2VkZmNWZ0d4NXFtcTBlYkE4TEJOM1ZEQVlmSFRKZ2lyQTBleXRLeEtoaHRGdFkxWTNjRFo3NmRicW1oWXVibnV6MXJxdVpuY1ZDbEhoQm43cTVMUHlkUHhlMzh2OG01TE1xM1dTNEpDejFBNjdMSTNEVUtSMUtLUEVmOE8wNGd0QXhEU3MyUUFBQUE9PSJFNzlBREYxNDJGMUUzMUI3N0MyMERCMTFERjQ1NEI3Qg==";
        internal const string RefBp_1_20 = "QkxVRVBSSU5UOjAsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MDQzMzg5Mjk1NTIxMjcxLDAuMTAuMzMuMjcwMjYsMjAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLDIwJUU1JTg4JTg2JUU0JUI5JThCMSVFNyU5MCU4MyVFNSU5QyVCMCVFNSU5RiVCQSJINHNJQUFBQUFBQUFDaldOSVJMQ1FBeEZYM2UzN1lCWkE2SUdiR09MTFhkWTdsRHV3SEU0RG9vTDREQm9GREtrS1dUbVQ5NUxacElBREphbnFqYld6NWFIWmVhV0NucURqMjVaVVFVWXpkNjZKeE1pRkRjeGl3a21zNWNlNkVnMVhOeU9aclhkdXByZDlXU3ZHb1ViK0t2aXZmSzAvR3F6bG1XNnk3S3MraXpCWWVna09veWRKSWN5U08wd0ZXbitGK1lWWHh4SkcxN1pBQUFBIjdBMjIyNjIyNDgyQkZCMDVDRDM3QjBDQkVBNEZGOTNF";
        internal const string RefBp_1_10 = "QkxVRVBSSU5UOjEsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MjgyMDA0Njg3ODIxMDYxLDAuMTAuMzUuMjkxNTEsMTAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLCwsLCJINHNJQUFBQUFBQUFDaldOdXhIQ1FBd0YxK2ZmUU9MNE9yQlN4NmFIb3dmVGcrbkdkR01TR2lBaklYWkVLR1FkM013YjdaNW1uZ0l3V1Y2cTJ0aThXNTZXblZzSzZBMCtLaHdvQW94bW01N29DQ1VrdDdOWldlV2F0MTZJVkRYTWJsZXoycm9XczRmZUdHZ1VWdkJUeVdmaGFmbTkvaWo1ZCt3a3IxSW53V0dLVWpyTVVTcUhaWkRhWVUzUy9CdjJGVi9TQ0U4djJRQUFBQT09IjNDQjg4RTYzMTAzQzA1MTAxQ0NENjBGN0FCRDA3QUJB";
        internal const string RefBp_1_8 = "QkxVRVBSSU5UOjAsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MDQzMzkwNDE4MDg4OTU1LDAuMTAuMzMuMjcwMjYsOCVFNSU4OCU4NiVFNCVCOSU4QjElRTclOTAlODMlRTUlOUMlQjAlRTUlOUYlQkEsOCVFNSU4OCU4NiVFNCVCOSU4QjElRTclOTAlODMlRTUlOUMlQjAlRTUlOUYlQkEiSDRzSUFBQUFBQUFBQ2pXTnZRM0NVQXdHNzczOENaclVid1BjaHBZTm9NZ1FZUWVhTUFhMGpCTWFGa2hIUTAyRkJJVnhITEQweVhlMlpFZWd0OXhWdGJUK3NZeVdpU3NDckF4ZXVtWkJpTEF4ZStxT21waEI2N1kzeTNMb3pCNTZKSkVYY0hBN214VjI2MkoyMHlzTnBjSUEvcXIxSGp3VnYycVdNayszdGN5cnJwYm8wQ2ZKSEU1SmNvZWhrY0xoM1VyNXZ6Q3QrQUk5NmVnNzJRQUFBQT09IkEzMDM3QjI1NjY3MDQ4NTg5NTAwOEE0QjgzMDZCNzVD";

        // Maps a share index to its embedded string (null if not a stock share).
        internal static string Text(int shareIdx)
        {
            // Indexes map in falling order: 0 to RefBp_1_50, 1 to RefBp_1_40, 2 to RefBp_1_20, 3
            // to RefBp_1_10 and 4 to RefBp_1_8.
            switch (shareIdx)
            {
                case 0: return RefBp_1_50;
                case 1: return RefBp_1_40;
                case 2: return RefBp_1_20;
                case 3: return RefBp_1_10;
                case 4: return RefBp_1_8;
                // Any other index, including negatives and 5 or more, returns null, so callers
                // must treat null as having no built-in layout.
                default: return null;
            }
        }
    }
    // Tiny procedural sprite set.
    internal static class SpriteGen
    {
        /// <summary>
        /// Cache for the built sprite; Unity's overloaded null test also treats a destroyed sprite
        /// as null, so a destroyed icon is rebuilt on the next call.
        /// </summary>
        private static Sprite _funnel;
        /// <summary>
        /// S is the side of the working grid, four times the 64-pixel output, so each output pixel
        /// later averages a 4x4 block of it.
        /// </summary>
        internal static Sprite FunnelSprite() { if (_funnel != null) return _funnel; int S = 256; Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false); t.name = "FD_Funnel";
            // Vertices in 64x64 icon units with y growing downward: a wide rim at y=12 narrowing
            // to a spout from x=26 to x=38 that ends at y=52.
            Vector2[] pts = new Vector2[] {
                new Vector2(9,12), new Vector2(55,12), new Vector2(38,33), new Vector2(38,52), new Vector2(26,52), new Vector2(26,33)
            };
            Color32[] big = new Color32[S*S];
            for (int yy = 0; yy < S; yy++)
                for (int xx = 0; xx < S; xx++)
                {
                    // Converts a grid cell to icon units by dividing by 4 and sampling the cell
                    // centre, so column 0 maps to x=0.125.
                    float px = (xx + 0.5f) / 4f;
                    // Texture rows count up from the bottom in Unity, so y is flipped: row 0
                    // becomes y=63.875 at the icon's bottom, which keeps the rim at the top.
                    float py = 64f - (yy + 0.5f) / 4f;
                    // 2x2 supersample inside/outside test against the polygon
                    int cnt = 0;
                    for (int sy = 0; sy < 2; sy++)
                        for (int sx = 0; sx < 2; sx++)
                        {
                            // The four subsamples sit 0.225 units on either side of the cell
                            // centre in both x and y.
                            float x = px + (sx - 0.5f) * 0.45f;
                            float y = py + (sy - 0.5f) * 0.45f;
                            if (PointInPoly(x, y, pts)) cnt++;
                        }
                    // Coverage becomes alpha while the colour stays white; for example, 3 of 4
                    // samples inside gives 255*3/4=191.25, which rounds to 191.
                    big[yy * S + xx] = new Color32(255,255,255, (byte)Mathf.RoundToInt(255f * cnt / 4f));
                }
            Color32[] small = new Color32[64*64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    int r=0,g=0,b=0,a=0;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Reads the 4x4 block behind output pixel (x, y); row y*4 of the big
                            // grid lines up with row y of the small one, so the vertical flip
                            // carries over.
                            Color32 c = big[(y*4+sy)*S + (x*4+sx)];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                        }
                    // A block holds 16 samples; each sum is at most 16*255=4080, which fits in an
                    // int, and the average fits in a byte.
                    int d = 16;
                    small[y*64 + x] = new Color32((byte)(r/d),(byte)(g/d),(byte)(b/d),(byte)(a/d));
                }
            t.SetPixels32(small);
            // Generates no mipmaps, and the second argument drops the CPU copy of the pixels after
            // upload, so the texture cannot be read back afterwards.
            t.Apply(false, true);
            // Uses the whole texture, with the pivot at its centre and 100 pixels per unit.
            _funnel = Sprite.Create(t, new Rect(0,0,64,64), new Vector2(0.5f,0.5f), 100f);
            _funnel.name = "FD_Funnel";
            return _funnel; }
        /// <summary>
        /// Even-odd ray test: casts a ray from the point toward +x and counts the polygon edges it
        /// crosses; an odd count means inside.
        /// </summary>
        private static bool PointInPoly(float px, float py, Vector2[] poly)
        {
            bool inside = false;
            int j = poly.Length - 1;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 pi = poly[i], pj = poly[j];
                // Half-open straddle test: an edge counts only when exactly one end is above py,
                // so a vertex on the ray is counted once and horizontal edges never are; this also
                // guarantees pj.y != pi.y in the division below.
                if ((pi.y > py) != (pj.y > py))
                {
                    // Finds the x where the edge meets the horizontal line through py, by linear
                    // interpolation along the edge.
                    float x = pi.x + (py - pi.y) / (pj.y - pi.y) * (pj.x - pi.x);
                    if (px < x) inside = !inside;
                }
                // j trails i, so each pass tests the edge from the previous vertex to the current
                // one, starting with the closing edge from the last vertex to the first.
                j = i;
            }
            return inside;
        }
    }
}
