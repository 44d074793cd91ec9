/*
 * Loads menu images described by sections of Ini/Images.ini, keeps one shared, reference-counted
 * instance per name in ImageCache, and draws them through Unity's GUI, Graphics.DrawTexture or
 * immediate-mode GL. GetImage is the entry point: it returns a cached image with an extra
 * reference or builds one. The constructor resolves up to eight texture stages, each with colour
 * generators and texture-coordinate modifiers, picks a material and links optional Before and
 * After images. Initialize has to run first, and at draw time ApplyColors stores the animation
 * time and entity colour in static fields that EvaluateWave, ApplyDeform and the ImageStage
 * generators then read, so those rely on running right after it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MenuImage : RefCounted
{
    /// <summary>
    /// Null until Initialize loads it; the constructor calls GetSection on it unconditionally, so
    /// no image can be built before Initialize.
    /// </summary>
    private static n.IniFile imagesIni;
    /// <summary>
    /// Keyed by image name, with Suffix3D appended for images built with the 3D switch; GetImage
    /// reads it and OnLastRelease removes the entry when the last reference goes.
    /// </summary>
    public static Dictionary<string, MenuImage> ImageCache = new Dictionary<string, MenuImage>();
    /// <summary>
    /// Filled from OpaqueFormatList by Initialize; only key presence matters, as IsOpaqueFormat
    /// checks ContainsKey and every stored value is true.
    /// </summary>
    public static Dictionary<TextureFormat, bool> OpaqueFormats = new Dictionary<TextureFormat, bool>();
    /// <summary>
    /// A stage-0 texture whose format is listed here gets ImageFlags.jhg unless its section sets
    /// Opaque to true; jhg turns on alpha blending in the plain GUI draw and selects the Blend auto
    /// material.
    /// </summary>
    public static TextureFormat[] OpaqueFormatList = new TextureFormat[]
    {
        TextureFormat.Alpha8,
        TextureFormat.ARGB4444,
        TextureFormat.RGBA32,
        TextureFormat.ARGB32,
        TextureFormat.DXT5,
        TextureFormat.RGBA4444,
        TextureFormat.BGRA32,
        TextureFormat.RGBAHalf,
        TextureFormat.RGBAFloat,
        TextureFormat.DXT5Crunched,
        TextureFormat.PVRTC_RGBA2,
        TextureFormat.PVRTC_RGBA4,
        TextureFormat.ETC2_RGBA1,
        TextureFormat.ETC2_RGBA8,
        TextureFormat.ASTC_RGBA_4x4,
        TextureFormat.ASTC_RGBA_5x5,
        TextureFormat.ASTC_RGBA_6x6,
        TextureFormat.ASTC_RGBA_8x8,
        TextureFormat.ASTC_RGBA_10x10,
        TextureFormat.ASTC_RGBA_12x12,
        TextureFormat.BC7
    };
    /// <summary>
    /// Prefix for texture paths passed to ModFile.LoadTexture; the three names starting with '#'
    /// bypass it.
    /// </summary>
    public const string ArtFolder = "Menu/Art/";
    private const int MaxStages = 8;
    /// <summary>
    /// Shader property ids per stage, filled by Initialize: index 0 is _MainTex and _Color, index n
    /// is _Texture{n+1} and _Color{n+1}, so eight entries match the eight-stage limit.
    /// </summary>
    public static readonly int[] TextureIds = new int[8];
    public static readonly int[] ColorIds = new int[8];
    public static int MainTexId;
    public static int MetallicGlossMapId;
    /// <summary>
    /// Incremented by each top-level Draw that follows a Before or After link; images compare
    /// LastDrawSerial with it so a link cycle is followed only once per pass.
    /// </summary>
    private static int drawSerial;
    /// <summary>
    /// The colour passed to ApplyColors, saved before gamma conversion or any generator; the Entity
    /// and OneMinusEntity generators read it.
    /// </summary>
    private static Color entityColor;
    /// <summary>
    /// Colour of the stage before the one ApplyColors is processing, read by the Prev generator.
    /// </summary>
    private static Color previousColor;
    /// <summary>
    /// Material named Blend, loaded by Initialize and used by DrawQuad when the caller passes none.
    /// </summary>
    private static Material defaultMaterial;
    private const bool Enabled = true;
    public string ImageName;
    /// <summary>
    /// After construction it holds at least one stage until OnLastRelease sets it to null; stage 0
    /// supplies the texture GetTexture returns and shapes the draw colour.
    /// </summary>
    public ImageStage[] Stages;
    /// <summary>
    /// Null selects the plain GUI draw path; multi-stage images or ones with texture modifiers get
    /// an auto material built from the names Blend and Opaque.
    /// </summary>
    public Material Material;
    /// <summary>
    /// Corner sizes for nine-slice drawing, measured in texels of the source texture since
    /// DrawRounded divides them by the texture size; the Scale values multiply them into the
    /// on-screen corner size.
    /// </summary>
    public float RoundSize;
    public float RoundSizeV;
    public float RoundScale;
    public float RoundScaleV;
    /// <summary>
    /// Serial of the last draw pass in which this image followed its Before or After link.
    /// </summary>
    public int LastDrawSerial;
    /// <summary>
    /// Singly linked list of vertex deforms, applied by ApplyDeform in the order they appear in the
    /// DeformVertexes key.
    /// </summary>
    public DeformVertex DeformChain;
    /// <summary>
    /// Images drawn right before and after this one with the caller's original rect and colour;
    /// each link holds its own reference taken through GetImage.
    /// </summary>
    public MenuImage BeforeImage;
    public MenuImage AfterImage;
    /// <summary>
    /// Appended to the cache key when the 3D switch is on, so two images with the same name but
    /// different switches are cached apart.
    /// </summary>
    private const string Suffix3D = "§3D";
    /// <summary>
    /// GUI.matrix saved before a rotation or deform changes it and restored after drawing.
    /// </summary>
    private static Matrix4x4 savedGuiMatrix;
    /// <summary>
    /// Source rectangle reused by element draws; Draw sets its width and height on each such call
    /// while x and y stay 0.
    /// </summary>
    private static Rect sourceRect = new Rect(0f, 0f, 1f, 1f);
    /// <summary>
    /// Animation time set by ApplyColors and read by EvaluateWave, ApplyDeform and BuildTexMatrix.
    /// </summary>
    private static float currentTime;

    /// <summary>
    /// Builds an empty image with no stages, flags or reference taken.
    /// </summary>
    public MenuImage() { }

    /// <summary>
    /// Builds an image from its Images.ini section: a is the name, b turns on warnings for textures
    /// that fail to load, c sets ImageFlags.jhs and the Suffix3D cache key. The closing AddRef
    /// gives the new image one reference, which GetImage hands back to its caller.
    /// </summary>
    public MenuImage(string a, bool b, bool c)
    {
        ImageName = a;
        // The jhs bit is set first so OnLastRelease later removes the suffixed cache key.
        if (c)
        {
            grf |= ImageFlags.jhs;
        }

        n.IniFile.CSection i = imagesIni.GetSection(a, false, false);
        // With no exact section, the path is walked up at each '/' from the right: for "A/B/C" it
        // tries "A/B", then "A". On a match a keeps only the part after that slash ("C" or "B/C"),
        // which later fills texture names ending in '/'.
        if (i == null)
        {
            for (var j = a.LastIndexOf("/"); ; j = a.LastIndexOf("/", j - 1))
            {
                if (j == -1)
                {
                    break;
                }

                i = imagesIni.GetSection(a.Substring(0, j), false, false);
                if (i != null)
                {
                    a = a.Substring(j + 1);
                    break;
                }

                // A slash at index 0 was the last prefix to try, as nothing lies to its left.
                if (j == 0)
                {
                    break;
                }
            }
        }

        string k = null;
        if (i != null)
        {
            // An empty Material value counts as none, so k stays null and the automatic material
            // choice below applies.
            var l = i.GetString4("Material", null, true);
            if (l != null && l.Length > 0)
            {
                k = l;
            }
        }

        if (i != null)
        {
            RoundSize = i.GetFloat("RoundSize", 0f, true);
            // RoundSizeV and RoundScaleV default to the horizontal values, so a square corner
            // needs only RoundSize.
            RoundSizeV = i.GetFloat("RoundSizeV", RoundSize, true);
            RoundScale = i.GetFloat("RoundScale", 1f, true);
            RoundScaleV = i.GetFloat("RoundScaleV", RoundScale, true);
            // ParseDeformVertexes appends to DeformChain and may set ImageFlags.jhp; a missing key
            // leaves the image without deforms.
            ParseDeformVertexes(i.GetString4("DeformVertexes", null, true));
            // Stage count is 1 plus the run of consecutive Texture2 to Texture8 keys, ended by the
            // first gap: with Texture, Texture2 and Texture4 present, m is 2 and Texture4 is
            // ignored.
            var m = 1;
            for (var o = 2; o <= 8; o++)
            {
                if (i.GetString4("Texture" + o, null, true) == null)
                    break;
                ++m;
            }

            Stages = new ImageStage[m];
        }
        else
        {
            // Without a section there is a single stage, whose texture path is the image name
            // itself.
            Stages = new ImageStage[1];
        }

        // -1 means no wrap mode chosen yet; each stage with a texture key overwrites it, and a
        // later stage without one inherits the value left by the stage before.
        var p = (TextureWrapMode)(-1);
        for (var q = 0; q < Stages.Length; ++q)
        {
            var r = a;
            string s = null;
            if (i != null)
            {
                var t = "Texture";
                if (q > 0)
                {
                    t += q + 1;
                }
                // Stage 0 reads "Texture" and stage n reads "Texture{n+1}", matching the counting
                // loop above.
                var u = i.GetString4(t, null, true);
                if (u != null && u.Length > 0)
                {
                    // The optional "_Repeat" integer is cast straight to TextureWrapMode; a
                    // missing key gives -1, which is resolved after loading.
                    p = (TextureWrapMode)i.GetInt(t + "_Repeat", -1, true);
                    // A value ending in '/' on an exact section match loads nothing: the folder is
                    // kept as TextureName and the stage gets a null texture.
                    if (u[u.Length - 1] == '/' && ImageName == i.Name)
                    {
                        r = null;
                        s = u;
                    }
                    else
                    {
                        // Otherwise a trailing '/' marks a folder, and the result of
                        // ModFile.GetFileName(a) is appended to it; a value of just "/" uses that
                        // result alone.
                        r = u;
                        if (r[r.Length - 1] == '/')
                        {
                            if (r.Length > 1)
                            {
                                r += ModFile.GetFileName(a);
                            }
                            else
                            {
                                r = ModFile.GetFileName(a);
                            }
                        }
                    }
                }
            }

            Texture2D v = null;
            if (r != null)
            {
                // Names starting with '#' pick Unity's built-in textures and set ImageFlags.jhq,
                // which keeps OnLastRelease from freeing them; #invisible also sets jhh.
                if (r.Equals("#invisible", StringComparison.OrdinalIgnoreCase))
                {
                    v = Texture2D.whiteTexture;
                    grf |= ImageFlags.jhh | ImageFlags.jhq;
                }
                else if (r.Equals("#white", StringComparison.OrdinalIgnoreCase))
                {
                    v = Texture2D.whiteTexture;
                    grf |= ImageFlags.jhq;
                }
                else if (r.Equals("#black", StringComparison.OrdinalIgnoreCase))
                {
                    v = Texture2D.blackTexture;
                    grf |= ImageFlags.jhq;
                }
                else
                {
                    // ImageFlags.jhr is set when ModFile reports LastTextureFound after this load,
                    // and OnLastRelease later passes it to GameUtils.Free.
                    r = ArtFolder + r;
                    v = ModFile.LoadTexture(r, false, false, true, true);
                    if (ModFile.LastTextureFound)
                    {
                        grf |= ImageFlags.jhr;
                    }
                }

                // A failed load falls back to the white texture and is flagged jhq like the
                // built-ins, so nothing is freed for it.
                if (v == null)
                {
                    v = Texture2D.whiteTexture;
                    grf |= ImageFlags.jhq;
                    if (b)
                    {
                        Debug.LogWarningFormat("Can't load texture '{0}' for Image '{1}'{2}", r, ImageName,
                            MenuItem.DescribeLocation());
                    }
                }
            }

            // The stage parses its own colour generators and TcMod keys from the same section,
            // using index q for key suffixes.
            Stages[q] = new ImageStage(ImageName, s, v, i, q);
            // Wrap mode is written only when the image has neither jhq nor jhr; these flags are
            // image-wide, so once any earlier stage set one, later stages skip this step as well.
            if (!HasFlag(ImageFlags.jhq | ImageFlags.jhr) && v != null)
            {
                var w = Stages[q].TexMods;
                // With no _Repeat value the mode is Clamp, or Repeat when the stage has a Scroll
                // (jja) modifier, whose offset keeps growing with time.
                if ((int)p == -1)
                {
                    p = TextureWrapMode.Clamp;
                    for (var x = 0; w != null && x < w.Length; ++x)
                    {
                        if (w[x].Function == ImageStage.TexModKind.jja)
                        {
                            p = TextureWrapMode.Repeat;
                            break;
                        }
                    }
                }

                v.wrapMode = p;
            }
        }

        // Materials are loaded from Resources under Menu/Materials; a missing one logs a warning
        // and falls back to the automatic choice.
        Material = k == null ? null : Resources.Load("Menu/Materials/" + k) as Material;
        if (Material == null)
        {
            if (k != null)
            {
                Debug.LogWarningFormat("Can't load material '{0}' for Image '{1}'", k, ImageName);
            }

            // jhg is set when stage 0 has no texture, or its format is listed in OpaqueFormatList
            // and no section overrides it; a section can also force jhg on any format with Opaque
            // set to false.
            if (Stages[0].StageTexture == null || (i == null && IsOpaqueFormat(Stages[0].StageTexture.format) || i != null && !i.GetBool("Opaque", !IsOpaqueFormat(Stages[0].StageTexture.format))))
            {
                grf |= ImageFlags.jhg;
            }

            // The auto material name is Blend or Opaque plus one Blend per extra stage, so three
            // stages with jhg load "BlendBlendBlend"; a single stage without modifiers keeps
            // Material null and draws through GUI.
            if (Stages.Length > 1 || Stages[0].TexMods != null)
            {
                k = HasFlag(ImageFlags.jhg) ? "Blend" : "Opaque";
                for (var y = 1; y < Stages.Length; ++y)
                {
                    k += "Blend";
                }
                Material = Resources.Load("Menu/Materials/" + k) as Material;
            }

            if (Material == null && k != null)
            {
                Debug.LogWarningFormat("Can't load auto-material '{0}' for Image '{1}'", k, ImageName);
            }
        }
        else if (Material.shader.renderQueue >= 3000)
        {
            // A material loaded by name decides blending from its shader's render queue, where
            // 3000 and up is Unity's transparent range.
            grf |= ImageFlags.jhg;
        }

        if (i != null)
        {
            // Cached before its Before/After are looked up, so an image linked back to itself is found.
            ImageCache[ImageName + (c ? Suffix3D : string.Empty)] = this;
            // Before and After are fetched as images without the 3D switch and with warnings on;
            // each GetImage adds a reference this image keeps.
            var z = i.GetString4("Before", null, true);
            if (z != null)
            {
                BeforeImage = GetImage(z, true, false);
            }
            z = i.GetString4("After", null, true);
            if (z != null)
            {
                AfterImage = GetImage(z, true, false);
            }
        }

        AddRef();
    }

    /// <summary>
    /// Fills the format table, loads Images.ini if not yet loaded, caches shader property ids and
    /// loads the default material. A second call would pass formats already present to
    /// Dictionary.Add, which throws.
    /// </summary>
    public static void Initialize()
    {
        FillOpaqueFormats();

        if (imagesIni == null)
        {
            imagesIni = new n.IniFile("Ini/Images.ini", true, false);
        }

        // For i = 0 the names are _MainTex and _Color; for i = 2 they are _Texture3 and _Color3.
        for (var i = 0; i < TextureIds.Length; ++i)
        {
            var j = "_Texture";
            var k = "_Color";
            if (i > 0)
            {
                j += i + 1;
                k += i + 1;
            }
            else
            {
                j = "_MainTex";
            }
            TextureIds[i] = Shader.PropertyToID(j);
            ColorIds[i] = Shader.PropertyToID(k);
        }
        MainTexId = Shader.PropertyToID("_MainTex");
        MetallicGlossMapId = Shader.PropertyToID("_MetallicGlossMap");

        defaultMaterial = Resources.Load("Menu/Materials/Blend") as Material;
    }

    private static void FillOpaqueFormats()
    {
        foreach (var i in OpaqueFormatList)
        {
            OpaqueFormats.Add(i, true);
        }
    }

    /// <summary>
    /// The result feeds the constructor's choice of ImageFlags.jhg.
    /// </summary>
    public static bool IsOpaqueFormat(TextureFormat a)
    {
        return OpaqueFormats.ContainsKey(a);
    }

    public override string ToString()
    {
        return ImageName ?? "--null--";
    }

    /// <summary>
    /// Runs when the reference count drops to zero: it releases stage textures and removes the
    /// cache entry, rebuilding the key with Suffix3D when jhs is set so it matches the key GetImage
    /// used.
    /// </summary>
    public override void OnLastRelease()
    {
        if (Stages != null)
        {
            for (var i = 0; i < Stages.Length; ++i)
            {
                if (Stages[i].StageTexture != null)
                {
                    // With jhq the reference is just dropped, otherwise GameUtils.Free gets the
                    // texture and the jhr flag; because flags are image-wide, one jhq stage makes
                    // every stage take the first branch.
                    if (HasFlag(ImageFlags.jhq))
                    {
                        Stages[i].StageTexture = null;
                    }
                    else
                    {
                        GameUtils.Free(ref Stages[i].StageTexture, HasFlag(ImageFlags.jhr));
                    }
                }
            }
            Stages = null;
        }

        var j = ImageName;
        if (HasFlag(ImageFlags.jhs))
        {
            j += Suffix3D;
        }
        ImageCache.Remove(j);
    }

    /// <summary>
    /// Only RoundSize counts, so a RoundSizeV alone does not enable nine-slice drawing.
    /// </summary>
    public bool HasRoundCorners()
    {
        return RoundSize != 0f;
    }

    public float GetRoundWidth()
    {
        return RoundSize * RoundScale;
    }

    public float GetRoundHeight()
    {
        return RoundSizeV * RoundScaleV;
    }

    /// <summary>
    /// True when any of the given bits is set: HasFlag(jhq | jhr) holds if either is.
    /// </summary>
    public bool HasFlag(ImageFlags a)
    {
        return (a & grf) != 0;
    }

    /// <summary>
    /// Returns the cached image for the key with a new reference, or builds one. The constructor
    /// already holds one reference and, when a section exists, has cached itself, so the assignment
    /// here matters for images without a section.
    /// </summary>
    public static MenuImage GetImage(string a, bool b = true, bool c = false)
    {
        MenuImage i;
        var j = a;
        if (c)
        {
            j += Suffix3D;
        }
        if (ImageCache.TryGetValue(j, out i))
        {
            i.AddRef();
            return i;
        }

        i = new MenuImage(a, b, c);
        ImageCache[j] = i;
        return i;
    }

    /// <summary>
    /// Reads the next token of a from position b, advancing b, and maps Sin, Triangle, Square,
    /// Sawtooth and InverseSawtooth, ignoring case, to WaveKind values. An empty or unknown token
    /// logs a warning naming c and returns jht, which each caller treats as a failed entry.
    /// </summary>
    private static WaveKind ParseWave(string a, ref int b, string c)
    {
        var i = GameUtils.ReadToken(a, ref b, true, false);
        if (i.Equals("Sin", StringComparison.OrdinalIgnoreCase))
        {
            return WaveKind.jhu;
        }
        if (i.Equals("Triangle", StringComparison.OrdinalIgnoreCase))
        {
            return WaveKind.jhv;
        }
        if (i.Equals("Square", StringComparison.OrdinalIgnoreCase))
        {
            return WaveKind.jhw;
        }
        if (i.Equals("Sawtooth", StringComparison.OrdinalIgnoreCase))
        {
            return WaveKind.jhx;
        }
        if (i.Equals("InverseSawtooth", StringComparison.OrdinalIgnoreCase))
        {
            return WaveKind.jhy;
        }

        if (i.Length == 0)
        {
            Debug.LogWarningFormat("Warning: no Wave function specified in '{0}' (of Image '{1}')\n", a, c);
        }
        else
        {
            Debug.LogWarningFormat(
                "Warning: '{0}' is not a recognized Wave function (in '{1}' of Image '{2}')\n", i, a,
                c);
        }

        return WaveKind.jht;
    }

    /// <summary>
    /// One row of the deform lookup table: keyword, deform kind, the count of the kind's own
    /// values, whether a wave name and four wave values come first, and whether a match sets
    /// ImageFlags.jhp.
    /// </summary>
    private class DeformEntry
    {
        public DeformKind Kind;
        public string Name;
        public int ArgCount;
        public bool Wave;
        public bool SetsDeformFlag;
    }

    /// <summary>
    /// Matched in order by name, ignoring case. For wave rows ArgCount counts only values after the
    /// four wave values (base, amplitude, phase, frequency), so Move reads 7 numbers and Skew 6;
    /// Rotate reads 4 of which ApplyDeform uses the first.
    /// </summary>
    private static readonly DeformEntry[] deformEntries = new[]
    {
        new DeformEntry
        {
            Kind = DeformKind.jia,
            Name = "None",
            ArgCount = -1,
            Wave = false,
            SetsDeformFlag = false
        },
        new DeformEntry
        {
            Kind = DeformKind.jib,
            Name = "Scale",
            ArgCount = 0,
            Wave = true,
            SetsDeformFlag = true
        },
        new DeformEntry
        {
            Kind = DeformKind.jic,
            Name = "Move",
            ArgCount = 3,
            Wave = true,
            SetsDeformFlag = false
        },
        new DeformEntry
        {
            Kind = DeformKind.jie,
            Name = "Rotate",
            ArgCount = 4,
            Wave = false,
            SetsDeformFlag = true
        },
        new DeformEntry
        {
            Kind = DeformKind.jid,
            Name = "RotateWave",
            ArgCount = 0,
            Wave = true,
            SetsDeformFlag = true
        },
        new DeformEntry
        {
            Kind = DeformKind.jia,
            Name = null,
            ArgCount = 0,
            Wave = false,
            SetsDeformFlag = false
        },
        new DeformEntry
        {
            Kind = DeformKind.jif,
            Name = "Skew",
            ArgCount = 2,
            Wave = true,
            SetsDeformFlag = true
        }
    };

    /// <summary>
    /// Parameters holds the wave values at 0 to 3 for wave kinds, followed by the kind's own
    /// values.
    /// </summary>
    public class DeformVertex
    {
        public DeformKind Function;
        public DeformVertex Next;
        public WaveKind WaveFunction;
        public float[] Parameters;
    }

    /// <summary>
    /// Parses a ';'-separated list such as "Scale Sin 1 0.1 0 2; RotateWave Sin 0 10 0 1" and
    /// appends each valid entry to the tail of DeformChain, so repeated calls extend the chain.
    /// </summary>
    public void ParseDeformVertexes(string a)
    {
        if (a == null)
        {
            return;
        }

        var i = GameUtils.SplitTokens(a, ';');
        for (var j = 0; j < i.Length; ++j)
        {
            int k, l;
            var m = 0;
            a = i[j];
            var o = GameUtils.ReadToken(a, ref m, true, false);
            // An entry without a function name (as after a trailing ';') is skipped.
            if (o.Length == 0)
            {
                continue;
            }

            var p = new DeformVertex();

            l = -1;
            for (k = 0; k < deformEntries.Length; ++k)
            {
                if (o.Equals(deformEntries[k].Name, StringComparison.OrdinalIgnoreCase))
                {
                    p.Function = deformEntries[k].Kind;
                    l = deformEntries[k].ArgCount;
                    // jhp is set as soon as the name matches, before the wave is checked, so it
                    // stays set even if the wave then fails.
                    if (deformEntries[k].SetsDeformFlag)
                    {
                        grf |= ImageFlags.jhp;
                    }

                    if (!deformEntries[k].Wave)
                    {
                        break;
                    }

                    l += 4;
                    p.WaveFunction = ParseWave(a, ref m, ImageName);
                    if (p.WaveFunction == WaveKind.jht)
                    {
                        p.Function = DeformKind.jia;
                        l = -1;
                    }

                    break;
                }
            }

            // An unknown name leaves Function at jia and l at -1, so the entry is not added.
            if (k == deformEntries.Length)
            {
                Debug.LogWarningFormat(
                    "Warning: '{0}' is not a recognized DeformVertex function (of Image '{1}')\n", o,
                    ImageName);
            }
            else if (DeformChain != null && p.Function == DeformKind.jia)
            {
                // None, or a failed wave, after earlier deforms logs this and is dropped; as the
                // first entry it is dropped without this warning through l of -1.
                Debug.LogWarningFormat(
                    "Warning: DeformVertex function '{0}' must be used alone (of Image '{1}')\n",
                    deformEntries[k].Name, ImageName);
                l = -1;
            }

            // Only entries with l of zero or more are kept; a short list logs a warning and leaves
            // the unread values at 0, the array default.
            if (l >= 0)
            {
                p.Parameters = new float[l];

                for (k = 0; k < l; ++k)
                {
                    o = GameUtils.ReadToken(a, ref m, true, false);
                    if (o.Length == 0)
                    {
                        Debug.LogWarningFormat(
                            "Warning: not enough parameters specified for DeformVertex function (of Image '{0}') (found: {1:D}; needed: {2:D})\n",
                            ImageName, k, l);
                        break;
                    }

                    if (!MathHelper.TryParseFloat(o, out p.Parameters[k]))
                    {
                        Debug.LogWarningFormat(
                            "Warning: wrong parameter format for '{0}' specified for DeformVertex function (of Image '{1}') (found: {2:D}; needed: {3:D})\n",
                            o, ImageName, k, l);
                    }
                }

                // Appending at the tail keeps the chain in the order of the string.
                if (DeformChain != null)
                {
                    for (var q = DeformChain; ; q = q.Next)
                    {
                        if (q.Next == null)
                        {
                            q.Next = p;
                            break;
                        }
                    }
                }
                else
                {
                    DeformChain = p;
                }
            }
        }
    }

    /// <summary>
    /// Only stage 0; later stages reach the material through ApplyColors.
    /// </summary>
    public Texture2D GetTexture()
    {
        return Stages[0].StageTexture;
    }

    /// <summary>
    /// Replaces only stage 0's texture; the flags from loading are unchanged, and OnLastRelease
    /// still decides by them whether to free what is there.
    /// </summary>
    public void SetTexture(Texture2D a)
    {
        Stages[0].StageTexture = a;
    }

    /// <summary>
    /// Draws with white, or the current font's border colour when b is true, and no element.
    /// </summary>
    public void Draw(Rect a, bool b = false)
    {
        Draw(a, b ? GuiHelper.m_Font.BorderColor : Color.white, null, false);
    }

    public void Draw(Rect a, MenuElement b)
    {
        Draw(a, GuiHelper.m_Font.BorderColor, b, false);
    }

    /// <summary>
    /// Writes this image's stage textures, colours and texture matrix into material a instead of
    /// Material, restores Material, then sets a.color to the computed colour; nothing is drawn, and
    /// the material branch of ApplyColors runs even when Material is null.
    /// </summary>
    public void DrawWithMaterial(Material a, Color b, MenuElement c = null)
    {
        var i = Material;
        Material = a;
        ApplyColors(ref b, c);
        Material = i;
        a.color = b;
    }

    /// <summary>
    /// Computes the draw colour into a and, when a material is set, pushes stages 1 and up into it;
    /// the input colour is kept in entityColor before stage 0's generators rewrite a.
    /// </summary>
    public void ApplyColors(ref Color a, MenuElement b = null)
    {
        // The time value wraps to 0 every 900 units of scaled time; an element's Spacing offsets
        // it, so elements with different Spacing animate out of step.
        currentTime = (float)(GameUtils.ScaledTime % 900d);
        if (b != null)
        {
            currentTime += b.Spacing;
        }
        entityColor = a;
        if (Material != null)
        {
            // With a material the colour goes to gamma space before stage 0's generators run, and
            // each later stage's colour is converted the same way when set on the material.
            a = a.gamma;
            Stages[0].ApplyRgb(ref a);
            Stages[0].ApplyAlpha(ref a);
            // Two stages share one Matrix4x4, even stages in rows 0 and 1 and odd stages in rows 2
            // and 3. Only the matrix holding stages 0 and 1 is sent as _TextureMatrix: at k == 1
            // for two or more stages, or after the loop for a single stage.
            var i = Matrix4x4.zero;
            Stages[0].BuildTexMatrix(0, ref i);
            var j = a;
            for (var k = 1; k < Stages.Length; ++k)
            {
                // Each later stage starts from white and can copy the previous stage's colour
                // through its Prev generator.
                previousColor = j;
                j = Color.white;
                Stages[k].ApplyRgb(ref j);
                Stages[k].ApplyAlpha(ref j);
                Material.SetTexture(TextureIds[k], Stages[k].StageTexture);
                Material.SetColor(ColorIds[k], j.gamma);
                Stages[k].BuildTexMatrix(k, ref i);
                if ((k & 1) == 1)
                {
                    if (k < 2)
                    {
                        Material.SetMatrix("_TextureMatrix", i);
                    }
                    if (k < Stages.Length - 1)
                    {
                        i = Matrix4x4.zero;
                    }
                }
            }
            if ((Stages.Length & 1) == 1 && Stages.Length <= 2)
            {
                Material.SetMatrix("_TextureMatrix", i);
            }
        }
        else
        {
            // Without a material only stage 0's generators shape the colour, with no gamma
            // conversion.
            Stages[0].ApplyRgb(ref a);
            Stages[0].ApplyAlpha(ref a);
        }
    }

    /// <summary>
    /// Draws the image into rect a tinted by b: the Before image, then this one as nine-slice, GUI
    /// texture or Graphics.DrawTexture, then the After image. c supplies per-element scaling,
    /// rotation and time offset; d marks a nested call made through a Before or After link.
    /// </summary>
    public void Draw(Rect a, Color b, MenuElement c = null, bool d = false)
    {
        // The untouched rect and colour are kept for the After image, since a and b are changed
        // below.
        var i = a;
        var j = false;
        var e = b;
        // A top-level call opens a new serial; a nested call follows a link only if this image is
        // not yet stamped with the current serial, then stamps it. With A and B each other's
        // Before, drawing A reaches B and then A again, where the stamp stops the recursion.
        if (BeforeImage != null)
        {
            if (!d)
            {
                LastDrawSerial = ++drawSerial;
                BeforeImage.Draw(a, b, c, true);
            }
            else if (LastDrawSerial != drawSerial)
            {
                LastDrawSerial = drawSerial;
                BeforeImage.Draw(a, b, c, true);
            }
        }

        ApplyColors(ref b, c);
        // Nine-slice is used only when the rect is taller and wider than about two corners; a smaller
        // rect falls back to a plain stretch.
        var k = HasRoundCorners() && Mathf.Abs(a.height) > GetRoundHeight() * 1.95f && Mathf.Abs(a.width) > GetRoundWidth() * 1.95f;
        // With WidthPercent or HeightPercent the rect shrinks by SharedScale, clamped to 0..1, and
        // sourceRect crops the texture by the same fraction instead of squashing it: SharedScale
        // 0.4 draws a 200-wide rect 80 wide showing the left 40% of the texture.
        if (!k && c != null)
        {
            MenuElement.SharedScale = Mathf.Clamp01(MenuElement.SharedScale);
            if ((c.Flags & MenuElement.MenuFlags.WidthPercent) != 0)
            {
                a.width *= MenuElement.SharedScale;
                sourceRect.width = MenuElement.SharedScale;
            }
            else
            {
                sourceRect.width = 1f;
            }

            if ((c.Flags & MenuElement.MenuFlags.HeightPercent) != 0)
            {
                a.height *= MenuElement.SharedScale;
                sourceRect.height = MenuElement.SharedScale;
            }
            else
            {
                sourceRect.height = 1f;
            }
        }

        // GUI.matrix is saved before GuiHelper.cpy is called and restored after drawing; j records
        // that a restore is due.
        if (c != null && c.Rotation != 0f)
        {
            j = true;
            savedGuiMatrix = GUI.matrix;
            GuiHelper.cpy(c.Rotation, a.position + c.TextExtent);
        }

        // Deforms also change GUI.matrix, so it is saved here unless the rotation step already
        // did.
        if (DeformChain != null)
        {
            if (!j)
            {
                j = true;
                savedGuiMatrix = GUI.matrix;
            }
            ApplyDeform(a.center);
        }

        var l = !j && !GuiHelper.m_CurrentScreen.gwn;
        if (k)
        {
            // Graphics.DrawTexture treats 0.5 as its neutral colour, so without a material the
            // tint is halved before DrawRounded passes it there.
            if (Material == null)
            {
                b *= 0.5f;
            }
            DrawRounded(a, b, l);
        }
        else if (c == null)
        {
            // Plain draw: GUI.DrawTexture alpha-blends only when jhg is set, while a material draw
            // passes the tint as _Color.
            if (Material == null)
            {
                GUI.color = b;
                GUI.DrawTexture(GuiHelper.ToScreenRect(a), GetTexture(), ScaleMode.StretchToFill, HasFlag(ImageFlags.jhg));
            }
            else
            {
                Material.SetColor(ColorIds[0], b);
                Graphics.DrawTexture(GuiHelper.ToScreenRect(a), GetTexture(), Material);
            }
        }
        else
        {
            // Element draws always go through Graphics.DrawTexture with sourceRect, so the tint is
            // halved when no material takes it.
            if (Material == null)
            {
                b *= 0.5f;
            }
            else
            {
                Material.SetColor(ColorIds[0], b);
            }
            Graphics.DrawTexture(GuiHelper.ToScreenRect(a), GetTexture(), sourceRect, 0, 0, 0, 0, b, Material);
        }

        if (j)
        {
            GUI.matrix = savedGuiMatrix;
        }

        // The After image gets the rect and colour saved at the start, not the scaled or
        // generator-adjusted ones.
        if (AfterImage != null)
        {
            if (!d)
            {
                LastDrawSerial = ++drawSerial;
                AfterImage.Draw(i, e, c, true);
            }
            else if (LastDrawSerial != drawSerial)
            {
                LastDrawSerial = drawSerial;
                AfterImage.Draw(i, e, c, true);
            }
        }
    }

    /// <summary>
    /// Nine-slice draw: splits rect and texture into a 3×3 grid whose corners keep a fixed size
    /// while edges and centre stretch. Screen sizes come from RoundSize times RoundScale through
    /// GuiHelper.cqy and cqz; texture fractions come from RoundSize over the texture size, so
    /// RoundSize 16 on a 64-texel-wide texture gives 0.25-wide corner columns and a 0.5 middle
    /// column.
    /// </summary>
    public void DrawRounded(Rect a, Color b, bool c)
    {
        var i = GetTexture();
        var j = new Rect();
        var k = new Rect();
        var l = GuiHelper.cqy(RoundSize * RoundScale);
        var m = GuiHelper.cqz(RoundSizeV * RoundScaleV);
        var o = RoundSize / i.width;
        var p = RoundSizeV / i.height;
        a.x = GuiHelper.cra(a.x);
        a.width = GuiHelper.cqy(a.width);
        a.height = GuiHelper.cqz(a.height);
        j.y = GuiHelper.crb(a.y);
        // Texture v runs upward in Unity while rows are drawn top-down, so k.y starts at 1 and
        // each row first steps it down by its own height.
        k.y = 1f;
        // With a material the tint goes through Material.color, which is reset to white after the
        // grid.
        if (Material != null)
        {
            Material.color = b;
        }

        for (var q = 0; q < 3; ++q)
        {
            switch (q)
            {
                case 0:
                    j.height = m;
                    k.height = p;
                    break;
                case 1:
                    j.height = a.height - 2f * m;
                    k.height = 1f - 2f * p;
                    break;
                case 2:
                    j.height = m;
                    k.height = p;
                    break;
            }

            k.y -= k.height;
            // Rows and cells of size 0.1 or less are skipped, but positions still advance past
            // them.
            if (Mathf.Abs(j.height) > 0.1f)
            {
                j.x = a.x;
                k.x = 0f;
                for (var r = 0; r < 3; ++r)
                {
                    switch (r)
                    {
                        case 0:
                            j.width = l;
                            k.width = o;
                            break;
                        case 1:
                            j.width = a.width - 2f * l;
                            k.width = 1f - 2f * o;
                            break;
                        case 2:
                            j.width = l;
                            k.width = o;
                            break;
                    }

                    if (Mathf.Abs(j.width) > 0.1f)
                    {
                        if (Material != null)
                        {
                            Graphics.DrawTexture(j, i, k, 0, 0, 0, 0, Material);
                        }
                        else
                        {
                            Graphics.DrawTexture(j, i, k, 0, 0, 0, 0, b);
                        }
                    }
                    j.x += j.width;
                    k.x += k.width;
                }
            }
            j.y += j.height;
        }

        if (Material != null)
        {
            Material.color = Color.white;
        }
    }

    /// <summary>
    /// Applies each deform in chain order to GUI.matrix around pivot a, converted to a screen point
    /// first; wave kinds evaluate their wave from Parameters 0 to 3 and use the result as scale
    /// factor, offset multiplier, angle in degrees or skew amount.
    /// </summary>
    public void ApplyDeform(Vector2 a)
    {
        a = GuiHelper.ToScreenPoint(a);
        float i;
        for (var j = DeformChain; j != null; j = j.Next)
        {
            switch (j.Function)
            {
                case DeformKind.jib:
                    i = EvaluateWave(j.WaveFunction, j.Parameters[2], j.Parameters[3], j.Parameters[0], j.Parameters[1]);
                    GUIUtility.ScaleAroundPivot(new Vector2(i, i), a);
                    break;
                // Move scales the vector in Parameters 4 to 6 by the wave: a wave of 0.5 with (10,
                // 0, 0) gives an x offset of 5. The pivot for later deforms shifts by this raw
                // offset, while the translation uses it after GuiHelper.cqy and cqz.
                case DeformKind.jic:
                    i = EvaluateWave(j.WaveFunction, j.Parameters[2], j.Parameters[3], j.Parameters[0], j.Parameters[1]);
                    var m = new Vector3(i * j.Parameters[4], i * j.Parameters[5], i * j.Parameters[6]);
                    a.x -= m.x;
                    a.y -= m.y;
                    m.x = GuiHelper.cqy(m.x);
                    m.y = GuiHelper.cqz(m.y);
                    GUI.matrix *= Matrix4x4.Translate(m);
                    break;
                case DeformKind.jid:
                    i = EvaluateWave(j.WaveFunction, j.Parameters[2], j.Parameters[3], j.Parameters[0], j.Parameters[1]);
                    GUIUtility.RotateAroundPivot(i, a);
                    break;
                // Rotate spins at a fixed rate of Parameters[0] degrees per time unit, so 90 gives
                // 180 degrees at time 2.
                case DeformKind.jie:
                    i = currentTime * j.Parameters[0];
                    GUIUtility.RotateAroundPivot(i, a);
                    break;
                // Skew shifts x by Parameters[4] times the wave per unit of y and y by
                // Parameters[5] times the wave per unit of x, wrapped in translations so the pivot
                // stays in place.
                case DeformKind.jif:
                    i = EvaluateWave(j.WaveFunction, j.Parameters[2], j.Parameters[3], j.Parameters[0], j.Parameters[1]);
                    var o = j.Parameters[4];
                    var p = j.Parameters[5];
                    var q = Matrix4x4.identity;
                    q.m01 = o * i;
                    q.m10 = p * i;
                    GUI.matrix *= Matrix4x4.Translate(a) * q * Matrix4x4.Translate(-a);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Returns base d plus amplitude e times a wave value in [0, 1], at phase b plus time times
    /// frequency c, measured in periods. Sin with d 1, e 0.5, b 0, c 1 at time 0.5 gives angle π,
    /// wave 1 and result 1.5; an unknown kind asserts and returns d.
    /// </summary>
    public static float EvaluateWave(WaveKind a, float b, float c, float d, float e)
    {
        var i = (b + currentTime * c) * 6.2831855f;
        // The angle is wrapped into one period first, so negative time or phase stays in [0,1].
        i -= Mathf.Floor(i / 6.2831855f) * 6.2831855f;
        var j = 0f;
        switch (a)
        {
            case WaveKind.jhu:
                // The sine is shifted a quarter period so it is 0 at phase 0, reaches 1 at half a
                // period and returns to 0.
                j = (Mathf.Sin(i - 1.5707964f) + 1f) * 0.5f;
                break;
            case WaveKind.jhv:
                // Triangle rises from 0 to 1 over the first half period and falls back over the
                // second; Square is 0 for the first half and 1 for the second.
                i %= 6.2831855f;
                j = i < 3.1415927f ? i / 3.1415927f : 1f - (i - 3.1415927f) / 3.1415927f;
                break;
            case WaveKind.jhw:
                i %= 6.2831855f;
                j = i < 3.1415927f ? 0f : 1f;
                break;
            // Sawtooth ramps from 0 toward 1 over each period; the inverse ramps from 1 down
            // toward 0.
            case WaveKind.jhx:
                j = i % 6.2831855f / 6.2831855f;
                break;
            case WaveKind.jhy:
                j = 1f - i % 6.2831855f / 6.2831855f;
                break;
            default:
                DebugAssert.Assert(false, string.Empty);
                break;
        }
        return j * e + d;
    }

    /// <summary>
    /// Draws texture b over GUI rect a with texture area c through immediate-mode GL, using
    /// material e or the default Blend material. f snaps each edge to a whole pixel on its own: x
    /// 10.4 with width 5.3 becomes x 10 with width 6, since xMax 15.7 rounds to 16.
    /// </summary>
    public static void DrawQuad(Rect a, Texture b, Rect c, Color d, Material e, bool f = false)
    {
        if (e == null)
        {
            e = defaultMaterial;
        }

        if (f)
        {
            var i = a.xMax;
            a.x = Mathf.Round(a.x);
            a.width = Mathf.Round(i) - a.x;
            var j = a.yMax;
            a.y = Mathf.Round(a.y);
            a.height = Mathf.Round(j) - a.y;
        }

        e.SetTexture(TextureIds[0], b);
        e.color = d * 2f;
        GL.PushMatrix();
        e.SetPass(0);
        GL.Color(Color.white);
        GL.LoadOrtho();
        // LoadOrtho maps 0..1 to the screen with y up, and this matrix turns GUI pixels with y
        // down into that space: with GUI.matrix at identity, GUI point (0, 0) lands at (0, 1), the
        // top-left, and (Screen.width, Screen.height) at (1, 0).
        var k = Matrix4x4.identity;
        k.m00 = 1f / Screen.width;
        k.m11 = -1f / Screen.height;
        k.m13 = 1f;
        GL.MultMatrix(k * GUI.matrix);
        GL.Begin(GL.QUADS);
        // The top edge takes v from c.yMax, matching Unity's bottom-up texture coordinates;
        // vertices run clockwise on screen from the top-left.
        GL.TexCoord2(c.x, c.yMax);
        GL.Vertex3(a.x, a.y, 0f);
        GL.TexCoord2(c.xMax, c.yMax);
        GL.Vertex3(a.xMax, a.y, 0f);
        GL.TexCoord2(c.xMax, c.y);
        GL.Vertex3(a.xMax, a.yMax, 0f);
        GL.TexCoord2(c.x, c.y);
        GL.Vertex3(a.x, a.yMax, 0f);
        GL.End();
        GL.PopMatrix();
    }

    /// <summary>
    /// Image-wide flag bits, ORed in by the constructor and ParseDeformVertexes and tested with
    /// HasFlag, so a bit set while loading one stage applies to every stage.
    /// </summary>
    public ImageFlags grf;

    /// <summary>
    /// jhg: blended (needs alpha); jhh: the #invisible image, never drawn; jhp: has vertex deforms; jhq: a shared
    /// built-in texture, never freed; jhr: the texture came from Resources; jhs: the 3D variant.
    /// </summary>
    [Flags]
    public enum ImageFlags
    {
        jhg = 1,
        jhh = 2,
        jhp = 4,
        jhq = 8,
        jhr = 16,
        jhs = 32,
        Opaque = 64,
    }

    /// <summary>
    /// Periodic functions: none, sine, triangle, square, sawtooth, inverse sawtooth.
    /// </summary>
    public enum WaveKind
    {
        /// <summary>
        /// jht is what ParseWave returns for a missing or unknown name; each parser that gets it
        /// resets the entry to its none kind and reads no values.
        /// </summary>
        jht = 0,
        jhu,
        jhv,
        jhw,
        jhx,
        jhy,
    }

    /// <summary>
    /// Vertex deforms: none, scale, move, rotate by a wave, rotate at a speed, skew.
    /// </summary>
    public enum DeformKind
    {
        /// <summary>
        /// jia is the default for a new DeformVertex, so an unmatched name leaves it, and
        /// ApplyDeform does nothing for it.
        /// </summary>
        jia = 0,
        jib,
        jic,
        jid,
        jie,
        jif,
    }

    /// <summary>
    /// The colour channels a stage generates, in this order: RGB, red, green, blue, alpha.
    /// </summary>
    public enum ColorStage
    {
        /// <summary>
        /// Values index ColorFuncs and colorStageKeys; for jih to jij, the value minus 1 is the
        /// Color channel index.
        /// </summary>
        jig = 0,
        jih = 1,
        jii = 2,
        jij = 3,
        jik = 4,
    }

    /// <summary>
    /// Colour generators: none (hqy), identity, wave, entity, one minus entity, previous stage, fixed.
    /// </summary>
    public enum ColorFuncKind
    {
        /// <summary>
        /// hqy is left by an unknown name or a failed wave; ApplyRgb and ApplyAlpha have no case
        /// for it, so the colour passes unchanged.
        /// </summary>
        hqy = 0,
        jil,
        jim,
        jin,
        jio,
        jip,
        jiq,
    }

    public partial class ImageStage
    {
        /// <summary>
        /// Texture coordinate modifiers: none (the default), rotate, scale, scroll, stretch, transform, turbulence,
        /// and jje, a kind no stage supports.
        /// </summary>
        public enum TexModKind
        {
            /// <summary>
            /// jjf is the default for a new TexModState, so an empty or unknown TcMod entry acts as
            /// identity in BuildTexMatrix.
            /// </summary>
            jjf = 0,
            jiy,
            jiz,
            jja,
            jjb,
            jjc,
            jjd,
            jje,
        }

        /// <summary>
        /// May be a Unity built-in texture shared with other images; OnLastRelease decides from the
        /// image flags whether to free it.
        /// </summary>
        public Texture2D StageTexture;
        /// <summary>
        /// Set only when a Texture value ending in '/' matched the image's own section exactly; the
        /// stage then has no texture loaded.
        /// </summary>
        public string TextureName;
        /// <summary>
        /// Created by the first colour key that names a function, with five slots indexed by
        /// ColorStage; a null slot leaves that channel as it is.
        /// </summary>
        public ColorFuncState[] ColorFuncs;
        /// <summary>
        /// One entry per ';' piece of the stage's TcMod key, composed in order by BuildTexMatrix;
        /// null when the key is missing.
        /// </summary>
        public TexModState[] TexMods;

        private class ColorFuncEntry
        {
            public ColorFuncKind Kind;
            public string Name;
            public int ArgCount;
            public bool Wave;
        }

        /// <summary>
        /// Looked up by name, ignoring case. Here the Wave row's ArgCount of 4 already counts the
        /// wave values (base, amplitude, phase, frequency), unlike the deform table; Fixed reads
        /// one number except under RgbGen, where a hex colour token is read instead.
        /// </summary>
        private static readonly ColorFuncEntry[] colorFuncEntries = new[]
        {
            new ColorFuncEntry
            {
                Kind = ColorFuncKind.jil,
                Name = "Identity",
                ArgCount = 0,
                Wave = false
            },
            new ColorFuncEntry
            {
                Kind = ColorFuncKind.jim,
                Name = "Wave",
                ArgCount = 4,
                Wave = true
            },
            new ColorFuncEntry
            {
                Kind = ColorFuncKind.jin,
                Name = "Entity",
                ArgCount = 0,
                Wave = false
            },
            new ColorFuncEntry
            {
                Kind = ColorFuncKind.jio,
                Name = "OneMinusEntity",
                ArgCount = 0,
                Wave = false
            },
            new ColorFuncEntry
            {
                Kind = ColorFuncKind.jip,
                Name = "Prev",
                ArgCount = 0,
                Wave = false
            },
            new ColorFuncEntry
            {
                Kind = ColorFuncKind.jiq,
                Name = "Fixed",
                ArgCount = 1,
                Wave = false
            },
            new ColorFuncEntry
            {
                Kind = ColorFuncKind.jip,
                Name = null,
                ArgCount = 0,
                Wave = false
            }
        };

        /// <summary>
        /// Values holds the parsed numbers, wave values at 0 to 3 or a Fixed level at 0; FixedColor
        /// is used only by a Fixed RgbGen.
        /// </summary>
        public class ColorFuncState
        {
            public ColorFuncKind Function;
            public WaveKind WaveFunction;
            public float[] Values;
            public Color FixedColor;
        }

        /// <summary>
        /// Key names in ColorStage order; stage n above 0 appends n+1, so stage 1's alpha key is
        /// "AlphaGen2".
        /// </summary>
        private static readonly string[] colorStageKeys = new[]
        {
            "RgbGen", "RedGen", "GreenGen", "BlueGen", "AlphaGen"
        };

        /// <summary>
        /// Values keeps the numbers in the order the TcMod string gives them for its kind.
        /// </summary>
        public class TexModState
        {
            public TexModKind Function;
            public float[] Values;
            public WaveKind WaveFunction;
        }

        private class TexModEntry
        {
            public TexModKind Kind;
            public string Name;
            public int ArgCount;
            public bool Wave;
        }

        /// <summary>
        /// Name lookup for TcMod keywords, where Stretch's ArgCount of 4 is its wave values. Rotate
        /// takes a speed in degrees per time unit and a start angle, Scale u and v factors, Scroll
        /// u and v speeds, Transform four matrix entries row by row then two offsets, Turb base,
        /// amplitude, phase and frequency.
        /// </summary>
        private static readonly TexModEntry[] texModEntries = new[]
        {
            new TexModEntry
            {
                Kind = TexModKind.jiy,
                Name = "Rotate",
                ArgCount = 2,
                Wave = false
            },
            new TexModEntry
            {
                Kind = TexModKind.jiz,
                Name = "Scale",
                ArgCount = 2,
                Wave = false
            },
            new TexModEntry
            {
                Kind = TexModKind.jja,
                Name = "Scroll",
                ArgCount = 2,
                Wave = false
            },
            new TexModEntry
            {
                Kind = TexModKind.jjb,
                Name = "Stretch",
                ArgCount = 4,
                Wave = true
            },
            new TexModEntry
            {
                Kind = TexModKind.jjc,
                Name = "Transform",
                ArgCount = 6,
                Wave = false
            },
            new TexModEntry
            {
                Kind = TexModKind.jjd,
                Name = "Turb",
                ArgCount = 4,
                Wave = false
            },
            new TexModEntry
            {
                Kind = TexModKind.jjf,
                Name = "None",
                ArgCount = 0,
                Wave = false
            }
        };

        /// <summary>
        /// Scratch 2×4 matrices for BuildTexMatrix, each row holding u or v coefficients in columns
        /// 0 and 1 and an offset in column 3; they are static and shared by all stages and images,
        /// so builds must not overlap.
        /// </summary>
        private static float[][] tempMatrix = new float[2][]
        {
            new float[4],
            new float[4]
        };

        /// <summary>
        /// Holds the running product; BuildTexMatrix swaps it with tempMatrix instead of copying.
        /// </summary>
        private static float[][] accumMatrix = new float[2][]
        {
            new float[4],
            new float[4]
        };

        /// <summary>
        /// Result buffer for MultiplyMatrix, so its output may be the same array as either input.
        /// </summary>
        private static readonly float[][] productMatrix = new float[2][]
        {
            new float[4],
            new float[4]
        };

        /// <summary>
        /// Builds one stage around texture c; with section d it reads the five colour keys and the
        /// TcMod key for stage index e, appending e+1 to key names above stage 0, as in "TcMod2"
        /// for stage 1.
        /// </summary>
        public ImageStage(string a, string b, Texture2D c, n.IniFile.CSection d, int e = 0)
        {
            StageTexture = c;
            TextureName = b;
            if (d != null)
            {
                for (var i = ColorStage.jig; i <= ColorStage.jik; ++i)
                {
                    ParseColorFunc(a, d, e, i);
                }

                var j = "TcMod";
                if (e > 0)
                {
                    j += e + 1;
                }
                ParseTexMods(a, d.GetString4(j, null, true), e);
            }
        }

        /// <summary>
        /// Parses one colour key whose value starts with a function name: AlphaGen = "Wave Sin 0.5
        /// 0.5 0 1" gives alpha 0.5 plus 0.5 times the sine, between 0.5 and 1. A missing key or an
        /// empty value leaves the slot null, the latter with a warning.
        /// </summary>
        private void ParseColorFunc(string a, n.IniFile.CSection b, int c, ColorStage d)
        {
            var i = colorStageKeys[(int)d];
            var j = i;
            if (c > 0)
            {
                j += c + 1;
            }
            var k = b.GetString4(j, null, true);
            if (k == null)
            {
                return;
            }

            int l, m;
            var o = 0;
            var p = GameUtils.ReadToken(k, ref o, true, false);
            if (p.Length == 0)
            {
                Debug.LogWarningFormat("Warning: no func specified after {0} (in Stage {1:D} of Image '{2}')\n",
                    i, c + 1, a);
                return;
            }

            if (ColorFuncs == null)
            {
                ColorFuncs = new ColorFuncState[5];
            }

            // The slot is filled before the name is checked, so an unknown name leaves a state of
            // kind hqy.
            var q = ColorFuncs[(int)d] = new ColorFuncState();
            m = -1;

            for (l = 0; l < colorFuncEntries.Length; ++l)
            {
                if (p.Equals(colorFuncEntries[l].Name, StringComparison.OrdinalIgnoreCase))
                {
                    q.Function = colorFuncEntries[l].Kind;
                    m = colorFuncEntries[l].ArgCount;
                    if (!colorFuncEntries[l].Wave)
                    {
                        break;
                    }

                    q.WaveFunction = MenuImage.ParseWave(k, ref o, a);
                    if (q.WaveFunction == WaveKind.jht)
                    {
                        q.Function = ColorFuncKind.hqy;
                        m = -1;
                    }

                    break;
                }
            }

            if (l == colorFuncEntries.Length)
            {
                Debug.LogWarningFormat("Warning: '{0}' is not a recognized {1} func (in Stage {2:D} of Image '{3}')\n",
                    p, i, c + 1, a);
            }
            else if (q.Function == ColorFuncKind.jip && d != ColorStage.jig)
            {
                // Prev on a single channel or on alpha logs this warning and reads no values.
                Debug.LogWarningFormat(
                    "Warning: '{0}' function can't be used with {1} (in Stage {2:D} of Image '{3}')\n",
                    colorFuncEntries[l].Name, i, c + 1, a);
                m = -1;
            }

            // A Fixed RgbGen takes its colour from the next token through n.CMenu.ParseHexColor;
            // under the other keys Fixed reads one number.
            if (q.Function == ColorFuncKind.jiq && d == ColorStage.jig)
            {
                p = GameUtils.ReadToken(k, ref o, true, false);
                q.FixedColor = n.CMenu.ParseHexColor(p);
            }
            else if (m > 0)
            {
                q.Values = new float[m];

                // Missing values end the read with a warning and stay 0.
                for (l = 0; l < m; ++l)
                {
                    p = GameUtils.ReadToken(k, ref o, true, false);
                    if (p.Length == 0)
                    {
                        Debug.LogWarningFormat(
                            "Warning: not enough parameters specified for {0} func (Need {3}) (in Stage {1:D} of Image '{2}')\n",
                            i, c + 1, a, m);
                        break;
                    }

                    MathHelper.TryParseFloat(p, out q.Values[l]);
                }
            }
        }

        /// <summary>
        /// RgbGen sets red, green and blue together, then RedGen, GreenGen and BlueGen override
        /// single channels: RgbGen Entity with RedGen Identity gives (1, entity green, entity
        /// blue). Alpha is left to ApplyAlpha.
        /// </summary>
        public void ApplyRgb(ref Color a)
        {
            if (ColorFuncs == null)
            {
                return;
            }

            ColorFuncState i = ColorFuncs[0];
            if (i != null)
            {
                switch (i.Function)
                {
                    case ColorFuncKind.jil:
                        a.r = a.g = a.b = 1f;
                        break;
                    case ColorFuncKind.jin:
                        a.r = entityColor.r;
                        a.g = entityColor.g;
                        a.b = entityColor.b;
                        break;
                    case ColorFuncKind.jio:
                        a.r = 1f - entityColor.r;
                        a.g = 1f - entityColor.g;
                        a.b = 1f - entityColor.b;
                        break;
                    case ColorFuncKind.jip:
                        a.r = previousColor.r;
                        a.g = previousColor.g;
                        a.b = previousColor.b;
                        break;
                    case ColorFuncKind.jim:
                        // Wave results are clamped to [0, 1], while Fixed values are used as
                        // parsed.
                        a.r = a.g = a.b = Mathf.Clamp01(MenuImage.EvaluateWave(i.WaveFunction, i.Values[2], i.Values[3], i.Values[0], i.Values[1]));
                        break;
                    case ColorFuncKind.jiq:
                        for (var l = 0; l < 3; ++l)
                        {
                            a[l] = i.FixedColor[l];
                        }
                        break;
                }
            }

            for (var m = ColorStage.jih; m <= ColorStage.jij; ++m)
            {
                var i2 = ColorFuncs[(int)m];
                if (i2 == null)
                {
                    continue;
                }
                var o = (int)m - 1;
                switch (i2.Function)
                {
                    case ColorFuncKind.jil:
                        a[o] = 1f;
                        break;
                    case ColorFuncKind.jin:
                        a[o] = entityColor[o];
                        break;
                    case ColorFuncKind.jio:
                        a[o] = 1f - entityColor[o];
                        break;
                    case ColorFuncKind.jip:
                        a[o] = previousColor[o];
                        break;
                    case ColorFuncKind.jim:
                        a[o] = Mathf.Clamp01(MenuImage.EvaluateWave(i2.WaveFunction, i2.Values[2], i2.Values[3], i2.Values[0], i2.Values[1]));
                        break;
                    case ColorFuncKind.jiq:
                        a[o] = i2.Values[0];
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the AlphaGen slot, index 4, with the same generator kinds as ApplyRgb.
        /// </summary>
        public void ApplyAlpha(ref Color a)
        {
            if (ColorFuncs == null)
            {
                return;
            }

            ColorFuncState c = ColorFuncs[4];
            if (c == null)
            {
                return;
            }

            switch (c.Function)
            {
                case ColorFuncKind.jil:
                    a.a = 1f;
                    break;
                case ColorFuncKind.jin:
                    a.a = entityColor.a;
                    break;
                case ColorFuncKind.jio:
                    a.a = 1f - entityColor.a;
                    break;
                case ColorFuncKind.jip:
                    a.a = previousColor.a;
                    break;
                case ColorFuncKind.jim:
                    a.a = Mathf.Clamp01(MenuImage.EvaluateWave(c.WaveFunction, c.Values[2], c.Values[3], c.Values[0], c.Values[1]));
                    break;
                case ColorFuncKind.jiq:
                    a.a = c.Values[0];
                    break;
            }
        }

        /// <summary>
        /// Splits the TcMod value on ';' and parses each piece as a function name followed by
        /// numbers, as in "Scroll 0.1 0; Rotate 30"; a null value or an empty split leaves TexMods
        /// null.
        /// </summary>
        public void ParseTexMods(string a, string b, int c)
        {
            if (b == null)
            {
                return;
            }

            var i = GameUtils.SplitTokens(b, ';');
            if (i.Length == 0)
            {
                return;
            }
            // Sized to the piece count up front, so every slot, even a failed one, holds a state.
            TexMods = new TexModState[i.Length];

            for (var j = 0; j < i.Length; ++j)
            {
                int k, l;
                var m = 0;
                b = i[j];
                var o = GameUtils.ReadToken(b, ref m, true, false);
                // An empty entry (a trailing ';') stays a TexModState of kind None (jjf).
                var p = TexMods[j] = new TexModState();
                if (o.Length == 0)
                {
                    Debug.LogWarningFormat(
                        "Warning: no function specified after TcMod (in '{0}' of Image '{1}')\n",
                        b, a);
                    continue;
                }
                l = -1;

                for (k = 0; k < texModEntries.Length; ++k)
                {
                    if (o.Equals(texModEntries[k].Name, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Function = texModEntries[k].Kind;
                        l = texModEntries[k].ArgCount;
                        if (!texModEntries[k].Wave)
                        {
                            break;
                        }

                        p.WaveFunction = MenuImage.ParseWave(b, ref m, "TcMod");
                        if (p.WaveFunction == WaveKind.jht)
                        {
                            p.Function = TexModKind.jjf;
                            l = -1;
                        }

                        break;
                    }
                }

                if (k == texModEntries.Length)
                {
                    Debug.LogWarningFormat(
                        "Warning: '{0}' is not a recognized TcMod function (in '{1}' of Image '{2}')\n",
                        o, b, a);
                }
                else if (p.Function == TexModKind.jjf && i.Length > 1)
                {
                    // None is only valid as the sole entry; mixed with others it logs this and
                    // reads no values.
                    Debug.LogWarningFormat(
                        "Warning: '{0}' TcMod function must be used alone (in '{1}' of Image '{2}')\n",
                        texModEntries[k].Name, c + 1, a);
                    l = -1;
                }

                // None and failed entries keep Values null, and BuildTexMatrix treats them through
                // its identity default.
                if (l <= 0)
                {
                    continue;
                }
                p.Values = new float[l];

                for (k = 0; k < l; ++k)
                {
                    o = GameUtils.ReadToken(b, ref m, true, false);
                    if (o.Length == 0)
                    {
                        // Rotate may omit its second value, the start angle, which then stays 0
                        // without a warning.
                        if (p.Function != TexModKind.jiy || k != 1)
                        {
                            Debug.LogWarningFormat(
                                "Warning: not enough parameters specified for TcMod function (in '{0}' of Image '{1}')\n",
                                b, a);
                        }
                        break;
                    }

                    MathHelper.TryParseFloat(o, out p.Values[k]);
                }
            }
        }

        /// <summary>
        /// Composes two 2D affine transforms stored as 2×4 rows into a = b × c, so b applies after
        /// c and the offset column adds b's own offset. The result goes through productMatrix
        /// first, so a may be the same array as b or c, as in BuildTexMatrix.
        /// </summary>
        private void MultiplyMatrix(float[][] a, float[][] b, float[][] c)
        {
            for (var i = 0; i < 2; ++i)
            {
                productMatrix[i][0] = (b[i][0] * c[0][0]) + (b[i][1] * c[1][0]);
                productMatrix[i][1] = (b[i][0] * c[0][1]) + (b[i][1] * c[1][1]);
                productMatrix[i][2] = (b[i][0] * c[0][2]) + (b[i][1] * c[1][2]);
                productMatrix[i][3] = (b[i][0] * c[0][3]) + (b[i][1] * c[1][3]) + b[i][3];
            }

            for (var j = 0; j < 2; ++j)
            {
                for (var k = 0; k < 4; ++k)
                {
                    a[j][k] = productMatrix[j][k];
                }
            }
        }

        /// <summary>
        /// Builds stage a's texture transform from its TexMods and writes it into two rows of b,
        /// rows 0 and 1 for even stages and 2 and 3 for odd ones, leaving the other pair untouched;
        /// columns 0 and 1 hold u and v coefficients and column 3 the offset.
        /// </summary>
        public void BuildTexMatrix(int a, ref Matrix4x4 b)
        {
            float i, j;
            var k = (a & 1) << 1;
            // No modifiers gives an identity in this stage's rows; other entries in them stay as
            // the caller left them.
            if (TexMods == null)
            {
                b[k, 0] = b[k + 1, 1] = 1f;
                return;
            }

            for (var m = 0; m < TexMods.Length; ++m)
            {
                var o = TexMods[m];

                for (var p = 0; p < 4; ++p)
                {
                    tempMatrix[0][p] = tempMatrix[1][p] = 0f;
                }

                switch (o.Function)
                {
                    case TexModKind.jiy:
                        // Rotate turns by minus (time times speed plus start) degrees, converted
                        // with π/180: speed 90 and start 0 at time 1 give -90 degrees and rows (0,
                        // 1) and (-1, 0).
                        j = -((MenuImage.currentTime * o.Values[0]) + o.Values[1]) * 0.017453292f;

                        tempMatrix[0][0] = Mathf.Cos(j);
                        tempMatrix[0][1] = -Mathf.Sin(j);
                        tempMatrix[1][0] = Mathf.Sin(j);
                        tempMatrix[1][1] = Mathf.Cos(j);
                        break;
                    case TexModKind.jiz:
                        tempMatrix[0][0] = o.Values[0];
                        tempMatrix[1][1] = o.Values[1];
                        break;
                    case TexModKind.jja:
                        tempMatrix[0][0] = tempMatrix[1][1] = 1f;
                        // Scroll's offset grows with time, so speed 0.5 at time 4 gives an offset
                        // of 2; the constructor gives textures with a Scroll modifier Repeat
                        // wrapping.
                        tempMatrix[0][3] = MenuImage.currentTime * o.Values[0];
                        tempMatrix[1][3] = MenuImage.currentTime * o.Values[1];
                        break;
                    case TexModKind.jjc:
                        tempMatrix[0][0] = o.Values[0];
                        tempMatrix[0][1] = o.Values[1];
                        tempMatrix[1][0] = o.Values[2];
                        tempMatrix[1][1] = o.Values[3];
                        tempMatrix[0][3] = o.Values[4];
                        tempMatrix[1][3] = o.Values[5];
                        break;
                    case TexModKind.jjd:
                        // Turb scales each axis by base plus amplitude times the sine or cosine of
                        // its phase angle and offsets by the same amplitude terms, so the texture
                        // wobbles around the base scale.
                        j = ((o.Values[2] + (MenuImage.currentTime * o.Values[3])) * 6.2831855f);

                        tempMatrix[0][0] = (o.Values[1] * Mathf.Sin(j)) + o.Values[0];
                        tempMatrix[1][1] = (o.Values[1] * Mathf.Cos(j)) + o.Values[0];
                        tempMatrix[0][3] = o.Values[1] * Mathf.Cos(j);
                        tempMatrix[1][3] = o.Values[1] * Mathf.Sin(j);
                        break;
                    case TexModKind.jje:
                        DebugAssert.Assert(false, string.Empty);
                        break;
                    case TexModKind.jjb:
                        // Stretch scales u and v alike by the wave value.
                        i = MenuImage.EvaluateWave(o.WaveFunction, o.Values[2], o.Values[3], o.Values[0], o.Values[1]);

                        tempMatrix[0][0] = tempMatrix[1][1] = i;
                        break;
                    default:
                        tempMatrix[0][0] = tempMatrix[1][1] = 1f;
                        break;
                }

                // The first modifier's matrix becomes the accumulator by swapping arrays; each
                // later one is applied after the product so far.
                if (m > 0)
                {
                    MultiplyMatrix(accumMatrix, tempMatrix, accumMatrix);
                }
                else
                {
                    var r = tempMatrix;
                    tempMatrix = accumMatrix;
                    accumMatrix = r;
                }
            }
            // Only this stage's two rows of b are overwritten.
            for (var s = 0; s < 2; ++s)
            {
                var t = k + s;
                for (var u = 0; u < 4; ++u)
                {
                    b[t, u] = accumMatrix[s][u];
                }
            }
        }
    }
}
