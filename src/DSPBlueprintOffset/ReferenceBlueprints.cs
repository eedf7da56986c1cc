/*
 * Holds five fixed blueprint strings and returns one for a share index, so callers pick a
 * reference blueprint by number instead of naming a constant. Text is the only lookup path. It
 * maps indices 0 to 4 onto the constants, from the 1/50 share up to the 1/8 share, and returns
 * null for anything else. Nothing is parsed, checked or cached here: each string reaches the
 * caller exactly as written.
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
    // 内置参考蓝图：5 份蓝图文本（base64 编码），按份额索引取用。
    internal static class ReferenceBlueprints
    {
        // 索引：0:1/50 /1:1/40 /2:1/20 /3:1/10 /4:1/8。
        internal const string RefBp_1_50 = "QkxVRVBSSU5UOjEsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MjgyMDA2OTY4NDE3NTM2LDAuMTAuMzUuMjkxNTEsNTAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLCwsLCJINHNJQUFBQUFBQUFDaldNd1EzQ01BeEZYOUtrSnlBZ0ZZbmM0SWF2UFRORWhtQUl4bUVjVGtoTXdia3NZRndYTEgzNS9XOTlSMkF3dlZVMTJ4YlR5elJ6VDRDTHdVZlhiQWdSbXJsSmR4UmlCMWN2N3FsMENXN3VxcmxrN2J1NXA1NFl5UW9QOE9mTmQzRDEvR1pWWkVtM1JaYlRVQ1U2SEtwMERzZFJrc081U2Y0WDU0UXY2NXZMcjhJQUFBQT0iNTRDNTAwN0IxODczODMzMTA4NTRGRTY2QTI3QjZBMkM=";
        /// <summary>
        /// All five values are compile-time literals, so every Text call for the same index returns
        /// the same string instance and allocates nothing.
        /// </summary>
        internal const string RefBp_1_40 = "QkxVRVBSSU5UOjAsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MDQzMzYyMjExMjQ4NDA1LDAuMTAuMzMuMjcwMjYsNDAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLDQwJUU1JTg4JTg2JUU0JUI5JThCMSVFNyU5MCU4MyVFNSU5QyVCMCVFNSU5RiVCQSJINHNJQUFBQUFBQUFDaldOc1JIQ01BeEZYNXpFT1VKaENpaE1BVzNVbXBZaHdnNE13VGlNUThVRWRCVFVWSlJDVWNCMy8vU2VkZmNWZ0d4NXFtcTBlYkE4TEJOM1ZEQVlmSFRKZ2lyQTBleXRLeEtoaHRGdFkxWTNjRFo3NmRicW1oWXVibnV6MXJxdVpuY1ZDbEhoQm43cTVMUHlkUHhlMzh2OG01TE1xM1dTNEpDejFBNjdMSTNEVUtSMUtLUEVmOE8wNGd0QXhEU3MyUUFBQUE9PSJFNzlBREYxNDJGMUUzMUI3N0MyMERCMTFERjQ1NEI3Qg==";
        internal const string RefBp_1_20 = "QkxVRVBSSU5UOjAsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MDQzMzg5Mjk1NTIxMjcxLDAuMTAuMzMuMjcwMjYsMjAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLDIwJUU1JTg4JTg2JUU0JUI5JThCMSVFNyU5MCU4MyVFNSU5QyVCMCVFNSU5RiVCQSJINHNJQUFBQUFBQUFDaldOSVJMQ1FBeEZYM2UzN1lCWkE2SUdiR09MTFhkWTdsRHV3SEU0RG9vTDREQm9GREtrS1dUbVQ5NUxacElBREphbnFqYld6NWFIWmVhV0NucURqMjVaVVFVWXpkNjZKeE1pRkRjeGl3a21zNWNlNkVnMVhOeU9aclhkdXByZDlXU3ZHb1ViK0t2aXZmSzAvR3F6bG1XNnk3S3MraXpCWWVna09veWRKSWN5U08wd0ZXbitGK1lWWHh4SkcxN1pBQUFBIjdBMjIyNjIyNDgyQkZCMDVDRDM3QjBDQkVBNEZGOTNF";
        internal const string RefBp_1_10 = "QkxVRVBSSU5UOjEsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MjgyMDA0Njg3ODIxMDYxLDAuMTAuMzUuMjkxNTEsMTAlRTUlODglODYlRTQlQjklOEIxJUU3JTkwJTgzJUU1JTlDJUIwJUU1JTlGJUJBLCwsLCJINHNJQUFBQUFBQUFDaldOdXhIQ1FBd0YxK2ZmUU9MNE9yQlN4NmFIb3dmVGcrbkdkR01TR2lBaklYWkVLR1FkM013YjdaNW1uZ0l3V1Y2cTJ0aThXNTZXblZzSzZBMCtLaHdvQW94bW01N29DQ1VrdDdOWldlV2F0MTZJVkRYTWJsZXoycm9XczRmZUdHZ1VWdkJUeVdmaGFmbTkvaWo1ZCt3a3IxSW53V0dLVWpyTVVTcUhaWkRhWVUzUy9CdjJGVi9TQ0U4djJRQUFBQT09IjNDQjg4RTYzMTAzQzA1MTAxQ0NENjBGN0FCRDA3QUJB";
        internal const string RefBp_1_8 = "QkxVRVBSSU5UOjAsMTEsMTEzMSwwLDAsMCwwLDAsNjM5MDQzMzkwNDE4MDg4OTU1LDAuMTAuMzMuMjcwMjYsOCVFNSU4OCU4NiVFNCVCOSU4QjElRTclOTAlODMlRTUlOUMlQjAlRTUlOUYlQkEsOCVFNSU4OCU4NiVFNCVCOSU4QjElRTclOTAlODMlRTUlOUMlQjAlRTUlOUYlQkEiSDRzSUFBQUFBQUFBQ2pXTnZRM0NVQXdHNzczOENaclVid1BjaHBZTm9NZ1FZUWVhTUFhMGpCTWFGa2hIUTAyRkJJVnhITEQweVhlMlpFZWd0OXhWdGJUK3NZeVdpU3NDckF4ZXVtWkJpTEF4ZStxT21waEI2N1kzeTNMb3pCNTZKSkVYY0hBN214VjI2MkoyMHlzTnBjSUEvcXIxSGp3VnYycVdNayszdGN5cnJwYm8wQ2ZKSEU1SmNvZWhrY0xoM1VyNXZ6Q3QrQUk5NmVnNzJRQUFBQT09IkEzMDM3QjI1NjY3MDQ4NTg5NTAwOEE0QjgzMDZCNzVD";

        /// <summary>
        /// Maps a share index to its text; for example, Text(3) takes the case 3 arm and returns
        /// RefBp_1_10. There is no clamping, so an index computed from a list position or a slider
        /// must be range-checked, or its null result handled, by the caller.
        /// </summary>
        internal static string Text(int shareIdx)
        {
            switch (shareIdx)
            {
                case 0: return RefBp_1_50;
                case 1: return RefBp_1_40;
                case 2: return RefBp_1_20;
                case 3: return RefBp_1_10;
                case 4: return RefBp_1_8;
                // Indices outside 0..4, such as -1 or 5, land here and yield null instead of
                // throwing, so a caller that passes the result straight on will hand over null.
                default: return null;
            }
        }
    }
}
