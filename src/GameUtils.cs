/*
 * Gathers the program's general helpers in one static class: coroutine forwarding through a host
 * MonoBehaviour, opening links and local files, random numbers, frame timers, Unity object and
 * texture helpers with a TGA decoder, string scanners and number parsers for text settings, word
 * wrapping, culture handling and a reflection-based member copier. Most of the scanning helpers
 * share one convention: a position passed by ref moves past what was read and becomes -1 once the
 * text runs out. SkipBlanks, CharAtOrZero and NextLineStart are the small pieces the larger
 * scanners build on. State is shared through static fields: CoroutineHost must be assigned before
 * any coroutine call, RandomSource feeds the seeded random helpers, the time totals change only in
 * UpdateTimers, and SetCulture fills CurrentCulture for ToUpperCulture.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

using nn = n;

public static class GameUtils
{
public const string SteamPrefix = "Steam->";
/// <summary>
/// Host whose StartCoroutine and StopCoroutine back StartRoutine and StopRoutine; it must be
/// assigned before either is called, and coroutines started through it stop when it is destroyed or
/// disabled.
/// </summary>
public static MonoBehaviour CoroutineHost;
public static nn.IniFile Config;
public static int VersionYear = 2018;
public static int VersionMonth = 12;
public static int VersionRevision = 0;
public static ElapsedTimer Data = new ElapsedTimer();
public static bool IsReady;
public static string[] CachedLines = null;
public static string[] CachedTokens = null;
public const char SplitMarker = '^';
/// <summary>
/// Stop characters for a quoted token in ReadToken: the closing quote, or a line break if the quote
/// is never closed.
/// </summary>
public static readonly char[] QuoteBreakChars = new char[] { '"', '\r', '\n' };
/// <summary>
/// Stop characters for an unquoted token in ReadToken.
/// </summary>
public static readonly char[] WhitespaceChars = new char[] { ' ', '\t', '\r', '\n' };
/// <summary>
/// Used by SplitLines and by StripComments to find the end of a line comment.
/// </summary>
public static readonly char[] LineBreakChars = new char[] { '\r', '\n' };
public static uint RandomSeed;
/// <summary>
/// Generator behind RandomFloat, RandomIndex and RandomValue; the other random helpers draw from
/// UnityEngine.Random instead, so reseeding one source does not affect the other.
/// </summary>
public static XorShiftRandom RandomSource = new XorShiftRandom();

/// <summary>
/// Forwards to CoroutineHost, so the returned handle is only valid for StopRoutine on that same
/// host.
/// </summary>
public static UnityEngine.Coroutine StartRoutine( IEnumerator routine )
{
    return CoroutineHost.StartCoroutine( routine );
}

public static void StopRoutine( UnityEngine.Coroutine routine )
{
    CoroutineHost.StopCoroutine( routine );
}

public static void OpenPath( string path , bool resolveRelative = true )
{
    // A "DirectLink-" prefix skips every check below: the rest of the string is passed to the
    // shell as it is.
    if( StartsWithAt( path , "DirectLink-" ) )
    {
        path = path.Substring( "DirectLink-".Length );

        Debug.Log( "Direct-ShellOpen: " + path );
        
        Application.OpenURL( path );

        return;
    }

    // The prefix test is case-sensitive, so only lowercase "http..." strings take the URL route;
    // anything else is treated as a local path.
    if( StartsWithAt( path , "http" ) )
    {
        int hostStart = path.IndexOf( "://" );
        bool opened = false;

        if( hostStart >= 0 )
        {
            hostStart += "://".Length; // Jump
            // The host runs from just after "://" to the next '/', or to the end of the string
            // when there is no path part.
            int hostEnd = path.IndexOf( "/" , hostStart + 1 );

            if( hostEnd < 0 )
            {
                hostEnd = path.Length;
            }

            // The lowercased host is split on '.', so the test below compares whole labels rather
            // than substrings; a host that merely contains the allowed name inside a longer label
            // does not match.
            string[] hostParts = path.Substring( hostStart , hostEnd - hostStart ).ToLowerInvariant().SplitTokens( '.' );

            // Accepts the bare two-label domain or exactly one subdomain in front of it; deeper
            // subdomains, other hosts and a port after the host all fail and reach the warning.
            if( ( hostParts.Length == 2 && hostParts[0] == "gamesite" && hostParts[1] == "example" ) || ( hostParts.Length == 3 && hostParts[1] == "gamesite" && hostParts[2] == "example" ) )
            {
                Debug.Log( "ShellOpen: " + path );

                Application.OpenURL( path );

                opened = true;
            }
        }

        if( !opened )
        {
            Debug.LogWarningFormat( "Warning: trying to open an URL outside of gamesite.example => '{0}' ! ; contact DevSupport to see if this URL could be added to 'www.gamesite.example/Redir.php'\n" , path );
        }
    }
    else
    {
        // "~/" is expanded to the user's Documents folder; the substring keeps the slash, so
        // "~/a.html" becomes Documents + "/a.html".
        if( path.CharAtOrZero() == '~' && path.CharAtOrZero( 1 ) == '/' )
        {
            string documents = Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments );

            Debug.LogFormat( "Documents Path = {0}\n" , documents );

            path = documents + path.Substring( 1 );
        }
        else if( path.CharAtOrZero() != '/' && path.CharAtOrZero( 1 ) != ':' && resolveRelative )
        {
            Debug.LogFormat( "Current Working Directory = {0}\n" , Directory.GetCurrentDirectory() );

            path = ModFile.NormalizeSlashes( Path.GetFullPath( path ) );
        }

        if( EndsWithIgnoreCase( path , ".html" ) || EndsWithIgnoreCase( path , ".htm" ) )
        {
            path = "file:///" + path;

            Debug.Log( "FileOpen: " + path );

            Application.OpenURL( path.Replace( " " , "%20" ) );
        }
        else
        {
            Debug.Log( "Process.Start: " + path );

            System.Diagnostics.Process.Start( path );
        }
    }
}

/// <summary>
/// Float version of UnityEngine.Random.Range, so both ends are included: the result lies in
/// [-range, range].
/// </summary>
public static float RandomSymmetric( float range )
{
    return UnityEngine.Random.Range( -range , range );
}

/// <summary>
/// Scales a unit value, giving a result in [0, max]; a negative max gives [max, 0].
/// </summary>
public static float RandomUpTo( float max )
{
    return UnityEngine.Random.value * max;
}

/// <summary>
/// The int overload of UnityEngine.Random.Range excludes its upper bound, so the result is in [0,
/// max-1].
/// </summary>
public static int RandomInt( int max )
{
    return UnityEngine.Random.Range( 0 , max );
}

public static float RandomUnit()
{
    return UnityEngine.Random.value;
}

public static float RandomFloat( float bias , float min , float max )
{
    return RandomSource.NextSignedSkewedFloat( min , max , bias ); // Range [min,max]
}

public static int RandomIndex( int count )
{
    return RandomSource.NextInt( count ); // Range [0..count[
}

public static float RandomValue()
{
    return RandomSource.NextFloat();
}

/// <summary>
/// Pure function of its argument: each call advances a linear congruential step once from the given
/// seed and keeps 15 bits. Worked example with seed 0: 2531011 &gt;&gt; 8 is 9886, the 15-bit mask
/// leaves 9886, and 9886 / 32768 gives about 0.3017. The result always lies in [0, 1).
/// </summary>
public static float SeededRandom( int seed )
{
    seed = 214013 * seed + 2531011;

    return ( ( seed >> 8 ) & 32767 ) / 32768.0f;
}

/// <summary>
/// Unscaled seconds accumulated by UpdateTimers since the first call.
/// </summary>
public static double TotalTime;
/// <summary>
/// Same total in milliseconds, accumulated separately from TotalTime rather than derived from it.
/// </summary>
public static double TotalTimeMs;
/// <summary>
/// Advances with TotalTime except on calls made with advanceScaled false, so it lags behind while
/// those calls happen.
/// </summary>
public static double ScaledTime;

/// <summary>
/// Realtime reading from the previous UpdateTimers call, used to measure frames where
/// Time.deltaTime is zero.
/// </summary>
static float LastRealtime;

/// <summary>
/// Expected once per frame. When Time.deltaTime is zero, as when the time scale is 0, the step is
/// measured as the real time since the previous call instead, so the totals keep moving. On a first
/// call with a zero deltaTime, LastRealtime is still 0 and the whole time since startup is added at
/// once.
/// </summary>
public static void UpdateTimers( bool advanceScaled = true )
{
    float delta;

    if( MathHelper.ApproximatelyEqual( Time.deltaTime , 0f ) )
    {
        delta = Time.realtimeSinceStartup - LastRealtime;
    }
    else
    {
        delta = Time.deltaTime;
    }

    // Recorded on every call, not only on zero-delta frames, so a later fallback measures just one
    // frame and not the time since the last zero frame.
    LastRealtime = Time.realtimeSinceStartup;

    TotalTime += delta;
    TotalTimeMs += delta * 1000;

    if( advanceScaled )
    {
        ScaledTime += delta;
    }
}

public static long NowMilliseconds()
{
    // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds since the start of year 1
    // in local time; only differences between two readings are meaningful.
    return DateTime.Now.Ticks / 10000;
}

public static void LogTimestamp( string label )
{
    DateTime now = DateTime.Now;

    // Prints only the second and the millisecond, for example "On Load : Now = 12"045", which is
    // enough to compare events within the same minute.
    Debug.LogFormat( "On {0} : Now = {1}\"{2:000}\n" , label , now.Second , now.Millisecond );
}

public static void Swap<T>( ref T first , ref T second )
{
    T temp = first;

    first = second;
    second = temp;
}

public static bool IsNonZero( this int value )
{
    return ( value != 0 );
}

/// <summary>
/// Logical NOT as an int: 0 gives 1 and any other value gives 0.
/// </summary>
public static int NotToInt( this int value )
{
    return ( value != 0 ) ? 0 : 1;
}

public static int Index( this bool value )
{
    return value ? 1 : 0;
}

public static int InvertedIndex( this bool value )
{
    return value ? 0 : 1;
}

/// <summary>
/// Groups digits by three with an apostrophe. For 1234567 the first group is 7 % 3 = 1 digit,
/// giving "1", then "'234" and "'567", so "1'234'567". For 123456 the first group is empty, and the
/// length check below keeps a separator off the front, giving "123'456".
/// </summary>
public static string FormatWithThousands( int value , string suffix = null )
{
    string digits = string.Format( "{0:D}" , value );

    // Up to three digits, or a minus sign and up to three digits, need no separator.
    if( digits.Length <= 3 || ( ( digits[ 0 ] == '-' ) && ( digits.Length <= 4 ) ) )
    {
        return ( suffix != null ) ? ( digits + suffix ) : digits;
    }

    int pos = digits.Length % 3;
    char first = digits.CharAtOrZero();

    // Length of the leading sign, so a result holding only "-" does not get a separator: for
    // -123456 the first group is "-", then "123" is added without an apostrophe, then "'456",
    // giving "-123'456".
    int signLength;

    if( ( first == '-' ) || ( first == '+' ) )
    {
        signLength = 1;
    }
    else
    {
        signLength = 0;
    }

    string result = digits.Substring( 0 , pos );

    pos += 3;

    for( ; pos <= digits.Length ; pos += 3 )
    {
        if( result.Length > signLength )
        {
            result += '\'';
        }

        result += digits.Substring( pos - 3 , 3 );
    }

    if( suffix != null )
    {
        result += suffix;
    }
    
    return result;
}

public static string GetPlatformName()
{
    return "Win";
}

public static int GetZeroCode()
{
    return 0;
}

public static string FormatNumber( double value )
{
    // Values of 100000 or more are printed without decimals (123456.7 gives "123457") to keep
    // large numbers short; smaller and negative values use the general format with the current
    // culture.
    return value.ToString( ( value >= 100000.0 ) ? "F0" : "G" );
}

public static void Crash()
{
    // Writing index 1 of an empty array always throws IndexOutOfRangeException, so a call to this
    // method never returns normally.
    int[] values = new int[ 0 ];

    values[ 1 ] = values[ 0 ];
}

public static string GetLogFilePath()
{
    return Application.dataPath + "/output_log.txt";
}

/// <summary>
/// Grows target in place to the smallest rect covering both; other is passed by ref but left
/// unchanged.
/// </summary>
public static void UnionRect( ref Rect target , ref Rect other )
{
    target.min = Vector2.Min( target.min , other.min );
    target.max = Vector2.Max( target.max , other.max );
}

/// <summary>
/// Unity defers the actual destruction to the end of the frame; clearing the caller's reference
/// here stops it being used in the meantime, and a second call does nothing.
/// </summary>
public static void DestroyObject( ref GameObject obj )
{
    if( obj != null )
    {
        UnityEngine.Object.Destroy( obj );

        obj = null;
    }
}

public static void DestroyTransform( ref Transform transform )
{
    if( transform != null )
    {
        UnityEngine.Object.Destroy( transform.gameObject );

        transform = null;
    }
}

/// <summary>
/// unloadAsset picks Resources.UnloadAsset for textures that belong to a loaded asset; otherwise
/// the texture object is destroyed. Either way the caller's reference is cleared.
/// </summary>
public static void Free( ref Texture2D texture , bool unloadAsset )
{
    if( texture != null )
    {
        if( unloadAsset )
        {
            Resources.UnloadAsset( texture );
        }
        else
        {
            UnityEngine.Object.Destroy( texture );
        }

        texture = null;
    }
}

/// <summary>
/// Depth-first over the whole hierarchy, setting the node before its children.
/// </summary>
public static void SetLayerRecursive( this Transform root , int layer )
{
    int childCount = root.childCount;

    root.gameObject.layer = layer;

    for( int index = 0 ; index < childCount ; index++ )
    {
        root.GetChild( index ).SetLayerRecursive( layer );
    }
}

public static Vector3 GetBoundsSize( this GameObject obj )
{
    Renderer[] renderers = obj.GetComponentsInChildren<Renderer>();
    bool hasBounds = false;
    // The first renderer's bounds replace this placeholder instead of being merged into it, so the
    // world origin is not pulled into the result. With no renderers the size is zero.
    Bounds bounds = new Bounds( Vector3.zero , Vector3.zero );

    for( int index = 0 ; index < renderers.Length ; index++ )
    {
        Renderer renderer = renderers[ index ];

        if( hasBounds )
        {
            bounds.Encapsulate( renderer.bounds );
        }
        else
        {
            bounds = renderer.bounds;
            hasBounds = true;
        }
    }

    return bounds.size;
}

/// <summary>
/// Changes only the nodes that carry a Renderer, but still recurses through every child.
/// </summary>
public static void SetProbeUsageRecursive( this Transform root , UnityEngine.Rendering.LightProbeUsage lightUsage , UnityEngine.Rendering.ReflectionProbeUsage reflectionUsage )
{
    int childCount = root.childCount;
    Renderer renderer = root.GetComponent<Renderer>();

    if( renderer != null )
    {
        renderer.lightProbeUsage = lightUsage;
        renderer.reflectionProbeUsage = reflectionUsage;
    }

    for( int index = 0 ; index < childCount ; index++ )
    {
        root.GetChild( index ).SetProbeUsageRecursive( lightUsage , reflectionUsage );
    }
}

/// <summary>
/// The objects come from ObjectPool.CreateArray; SetParent with worldPositionStays false keeps each
/// object's local position, rotation and scale, so they sit relative to the new parent.
/// </summary>
public static GameObject[] CloneUnderParent( int count , Transform parent )
{
    GameObject[] objects = ObjectPool.CreateArray<GameObject>( count , true );

    if( parent != null )
    {
        for( int index = 0 ; index < count ; index++ )
        {
            objects[ index ].transform.SetParent( parent , false );
        }
    }

    return objects;
}

/// <summary>
/// Mirrors a row-major index vertically. With width 4 and height 3, index 1 is row 0 column 1 and
/// maps to (3-1-0)*4+1 = 9, the same column in the last row.
/// </summary>
public static int GetFlippedIndex( int index , int width , int height , bool flip )
{
    if( flip )
    {
        int row = index / width; // Quotient
        int column = index % width; // Remainder

        return ( ( height - 1 - row ) * width + column );
    }
    else
    {
        return index;
    }
}

public static void CopyColorProperty( this Material target , Material source , string property )
{
    target.SetColor( property , source.GetColor( property ) );
}

public static void CopyFloatProperty( this Material target , Material source , string property )
{
    target.SetFloat( property , source.GetFloat( property ) );
}

public static void CopyTextureProperty( this Material target , Material source , string property )
{
    target.SetTexture( property , source.GetTexture( property ) );
}

/// <summary>
/// Pixels are row-major with width as the stride; each byte channel is scaled to 0..1, so 255
/// becomes 1.0.
/// </summary>
public static Color GetPixelColor( this Texture2D texture , Color32[] pixels , int x , int y )
{
    Color32 pixel = pixels[ y * texture.width + x ];

    return new Color( pixel.r * ( 1.0f / 255 ) , pixel.g * ( 1.0f / 255 ) , pixel.b * ( 1.0f / 255 ) , pixel.a * ( 1.0f / 255 ) );
}

/// <summary>
/// The row stride shrinks by half per mip level: a 256-wide texture has a stride of 64 at mip 2.
/// The pixels array must be the one read for that level.
/// </summary>
public static Color GetMipPixelColor( this Texture2D texture , Color[] pixels , int x , int y , int mip = 0 )
{
    return pixels[ y * ( texture.width >> mip ) + x ];
}

public static Color32 GetPixel32( this Texture2D texture , Color32[] pixels , int x , int y )
{
    return pixels[ y * texture.width + x ];
}

public static void SetPixel32( this Texture2D texture , Color32[] pixels , int x , int y , Color32 color )
{
    pixels[ y * texture.width + x ] = color;
}

/// <summary>
/// Example: a 4x4 texture with 3 mip levels holds 16 + 4 + 1 = 21 pixels.
/// </summary>
public static int GetTotalPixelCount( this Texture2D texture ) // Returns the total number of pixels of an Image wioth all its mipmaps !
{
    int total = 0;

    for( int mip = 0 ; mip < texture.mipmapCount ; mip++ )
    {
        total += ( texture.width >> mip ) * ( texture.height >> mip );
    }

    return total;
}

/// <summary>
/// Reads the TGA header, decodes the pixel data into a Color32 array and uploads it with Apply.
/// Returns false on a bad header, a run that would pass the end of the image, or a palette index
/// out of range; failures after the header check leave the texture resized but not filled or
/// applied.
/// </summary>
public static bool LoadTga( this Texture2D texture , ModFile file , string name , bool makeNoLongerReadable = true )
{
    int idLength = file.ReadByte();
    int colorMapType = file.ReadByte();
    int imageType = file.ReadByte();
    int colorMapStart = file.ReadShort();
    int colorMapLength = file.ReadShort();
    int colorMapDepth = file.ReadByte();

    // Skips the 4 bytes of the x and y origin fields of the TGA header, which are not used here.
    file.Seek( 4L , SeekOrigin.Current );

    short width = file.ReadShort();
    short height = file.ReadShort();
    int bitsPerPixel = file.ReadByte();
    int descriptor = file.ReadByte();

    if( width <= 0 || height <= 0 || width > SystemInfo.maxTextureSize || height > SystemInfo.maxTextureSize || colorMapLength < 0 )
    {
        Debug.LogWarningFormat( "TGA texture '{0}' has an invalid header ({1}x{2}, ColorMap length {3})" , name , width , height , colorMapLength );

        return false;
    }

    // The image ID field follows the header and comes before any color map data.
    file.Seek( idLength , SeekOrigin.Current ); // Skip the ID entry

    // Descriptor bit 5 marks images stored top row first; Unity's pixel arrays start at the bottom
    // row, so these rows are written in reverse order.
    bool flipRows = ( descriptor & 32 ) != 0;

    // Type 3 is uncompressed greyscale and is read as one byte per pixel, whatever bitsPerPixel
    // says; alpha is set to opaque.
    if( imageType == 3 ) // Greyscale
    {
        Color32[] pixels = new Color32[ width * height ];

        texture.Resize( width , height );

        for( int row = 0 ; row < height ; row++ )
        {
            int offset = ( ( flipRows ? height - 1 - row : row ) * width );

            for( int column = 0 ; column < width ; column++ )
            {
                byte grey = file.ReadByte();

                pixels[ offset++ ] = new Color32( grey , grey , grey , 255 );
            }
        }

        texture.SetPixels32( pixels );
    }
    else
    {
        Color32[] pixels = new Color32[ width * height ];

        texture.Resize( width , height );
    
        // Type 10 is run-length compressed true color. Each packet header has a high bit choosing
        // a repeated color (set) or literal pixels (clear), and a low 7 bits holding the count
        // minus one: header 0x83 means one color repeated 4 times, 0x02 means 3 literal pixels.
        if( imageType == 10 )
        {
            int count = 0;

            while( count < width * height )
            {
                byte header = file.ReadByte();
                bool isRaw = ( header & 128 ) == 0;
                int runLength = ( header & 127 ) + 1;

                // A run longer than the pixels left would write past the array, so the load stops
                // here instead.
                if( runLength > width * height - count )
                {
                    Debug.LogWarningFormat( "TGA texture '{0}' has a run past the end of the image" , name );

                    return false;
                }

                if( isRaw )
                {
                    for( int index = 0 ; index < runLength ; index++ )
                    {
                        // TGA stores channels as blue, green, red, then alpha when there are 32
                        // bits per pixel; 24-bit pixels get opaque alpha.
                        byte blue = file.ReadByte();
                        byte green = file.ReadByte();
                        byte red = file.ReadByte();
                        byte alpha = ( bitsPerPixel == 24 ) ? ( byte )255 : file.ReadByte();

                        pixels[ GetFlippedIndex( count++ , width , height , flipRows ) ] = new Color32( red , green , blue , alpha );
                    }
                }
                else
                {
                    byte blue = file.ReadByte();
                    byte green = file.ReadByte();
                    byte red = file.ReadByte();
                    byte alpha = ( bitsPerPixel == 24 ) ? ( byte )255 : file.ReadByte();
                    Color32 color = new Color32( red , green , blue , alpha );

                    for( int index = 0 ; index < runLength ; index++ )
                    {
                        pixels[ GetFlippedIndex( count++ , width , height , flipRows ) ] = color;
                    }
                }
            }

            // The loop only ends at exactly width*height, because the length check above stops any
            // run that would overshoot.
            DebugAssert.Assert( ( count == width * height ) , string.Empty );
        }
        else if( ( bitsPerPixel == 24 ) || ( bitsPerPixel == 32 ) ) // RGB or ARGB (not sure that ARGB exists)
        {
            // Any other image type with 24 or 32 bits per pixel is read as uncompressed true
            // color, one row at a time.
            for( int row = 0 ; row < height ; row++ )
            {
                int offset = ( ( flipRows ? height - 1 - row : row ) * width );

                for( int column = 0 ; column < width ; column++ )
                {
                    byte blue = file.ReadByte();
                    byte green = file.ReadByte();
                    byte red = file.ReadByte();
                    byte alpha = ( bitsPerPixel == 24 ) ? ( byte )255 : file.ReadByte();

                    pixels[ offset++ ] = new Color32( red , green , blue , alpha );
                }
            }
        }
        else // ColorMapped
        {
            // The palette is sized by the header's color map length, checked non-negative earlier.
            // A depth other than 32 or 24 is only warned about: the entries keep their default
            // all-zero Color32 and the decode continues.
            Color32[] palette = new Color32[ colorMapLength ];

            if( colorMapDepth == 32 )
            {
                for( int index = 0 ; index < colorMapLength ; index++ )
                {
                    byte blue = file.ReadByte();
                    byte green = file.ReadByte();
                    byte red = file.ReadByte();

                    file.ReadByte(); // Ignore ; Should be Alpha = 255

                    palette[ index ] = new Color32( red , green , blue , 255 );
                }
            }
            else if( colorMapDepth == 24 )
            {
                for( int index = 0 ; index < colorMapLength ; index++ )
                {
                    byte blue = file.ReadByte();
                    byte green = file.ReadByte();
                    byte red = file.ReadByte();

                    palette[ index ] = new Color32( red , green , blue , 255 );
                }
            }
            else
            {
                Debug.LogWarningFormat( "TGA texture '{0}' has non 32/24 bit depth ColorMap" , name , colorMapType , colorMapStart );
            }

            // Type 9 is run-length compressed color-mapped data, with the same packet layout as
            // type 10 but one palette index byte per pixel.
            if( imageType == 9 ) // RLE & color map
            {
                int count = 0;

                while( count < width * height )
                {
                    byte header = file.ReadByte();
                    bool isRaw = ( header & 128 ) == 0;
                    int runLength = ( header & 127 ) + 1;

                    if( runLength > width * height - count )
                    {
                        Debug.LogWarningFormat( "TGA texture '{0}' has a run past the end of the image" , name );

                        return false;
                    }

                    if( isRaw )
                    {
                        for( int index = 0 ; index < runLength ; index++ )
                        {
                            byte paletteIndex = file.ReadByte();

                            // The same bounds check guards every palette lookup, including the
                            // repeated index of a run packet and the uncompressed path below.
                            if( paletteIndex >= palette.Length )
                            {
                                Debug.LogWarningFormat( "TGA texture '{0}' has a color index outside of its ColorMap" , name );

                                return false;
                            }

                            pixels[ GetFlippedIndex( count++ , width , height , flipRows ) ] = palette[ paletteIndex ];
                        }
                    }
                    else
                    {
                        byte paletteIndex = file.ReadByte();

                        if( paletteIndex >= palette.Length )
                        {
                            Debug.LogWarningFormat( "TGA texture '{0}' has a color index outside of its ColorMap" , name );

                            return false;
                        }

                        for( int index = 0 ; index < runLength ; index++ )
                        {
                            pixels[ GetFlippedIndex( count++ , width , height , flipRows ) ] = palette[ paletteIndex ];
                        }
                    }
                }
                
                DebugAssert.Assert( ( count == width * height ) , string.Empty );
            }
            else // ColorMap Only
            {
                for( int row = 0 ; row < height ; row++ )
                {
                    int offset = ( ( flipRows ? height - 1 - row : row ) * width );

                    for( int column = 0 ; column < width ; column++ )
                    {
                        byte paletteIndex = file.ReadByte();

                        if( paletteIndex >= palette.Length )
                        {
                            Debug.LogWarningFormat( "TGA texture '{0}' has a color index outside of its ColorMap" , name );

                            return false;
                        }

                        pixels[ offset++ ] = palette[ paletteIndex ];
                    }
                }
            }
        }
        
        texture.SetPixels32( pixels );
    }
    
    // Generates mipmaps and, with makeNoLongerReadable true, drops the CPU copy of the pixels,
    // after which the pixel-reading helpers above can no longer be used on this texture.
    texture.Apply( true , makeNoLongerReadable );

    return true;
}

public static Texture2D FillAll( this Texture2D texture , Color32 color )
{
    return texture.FillRect( color , 0 , 0 , texture.width , texture.height );
}

/// <summary>
/// The max coordinates are exclusive. SetPixel only changes the CPU copy, so the caller must call
/// Apply before the change is visible.
/// </summary>
public static Texture2D FillRect( this Texture2D texture , Color32 color , int xMin , int yMin , int xMax , int yMax )
{
    for( int y = yMin ; y < yMax ; y++ )
    {
        for( int x = xMin ; x < xMax ; x++ )
        {
            texture.SetPixel( x , y , color );
        }
    }

    return texture;
}

public static Texture2D MultiplyRect( this Texture2D texture , Color32 color , int xMin , int yMin , int xMax , int yMax )
{
    for( int y = yMin ; y < yMax ; y++ )
    {
        for( int x = xMin ; x < xMax ; x++ )
        {
            // Multiplies channel by channel, with the Color32 turned into 0..1 floats; a white
            // color leaves the pixels unchanged.
            texture.SetPixel( x , y , texture.GetPixel( x , y ) * color );
        }
    }

    return texture;
}

/// <summary>
/// Mipmaps are created only when the source has more than one level. GetPixels needs a readable
/// source.
/// </summary>
public static Texture2D CloneTexture( this Texture2D source , TextureFormat format , bool updateMipmaps = true , bool makeNoLongerReadable = true , bool linear = true )
{
    Texture2D copy = new UnityEngine.Texture2D( source.width , source.height , format , ( source.mipmapCount > 1 ) , linear );

    copy.SetPixels( source.GetPixels() );
    copy.Apply( updateMipmaps , makeNoLongerReadable );

    return copy;
}

/// <summary>
/// Lengths are compared first, so arrays of different sizes are never indexed past their end.
/// </summary>
public static bool SequenceEquals( this int[] first , int[] second )
{
    int length = first.Length;

    if( length != second.Length )
    {
        return false;
    }

    for( int index = 0 ; index < length ; index++ )
    {
        if( first[ index ] != second[ index ] )
        {
            return false;
        }
    }

    return true;
}

public static string StripComments( this string text , bool filterEmptyLines , bool trimLines , bool removeComments = true , bool protectPunctuation = false ) // filterEmptyLines = true & trimLines = false => Used for item dialogs
{
    bool inQuote = false; // QuoteMode
    bool lineEmpty = true; // bEmpty
    string newLine = "\n"; // Default
    StringBuilder builder = new StringBuilder( text.Length );

    for( int pos = 0 ; pos < text.Length ; pos++ )
    {
        char ch = text[ pos ];

        // Quote mode is reset at every line break, so an unclosed quote cannot shield comments on
        // later lines.
        if( ch == '\n' || ch == '\r' )
        {
            if( !lineEmpty || !( filterEmptyLines ) )
            {
                // A two-character break, \r\n or \n\r, is consumed as one and becomes the break
                // used for every line written after it.
                if( ch == '\r' && ( pos < text.Length - 1 ) && ( text[ pos + 1 ] == '\n' ) )
                {
                    newLine = "\r\n";
                    pos++;
                }
                else if( ch == '\n' && ( pos < text.Length - 1 ) && ( text[ pos + 1 ] == '\r' ) )
                {
                    newLine = "\n\r";
                    pos++;
                }

                // Keeps an empty line by writing its break now; the line before it was ended by
                // the break written lazily, so the count of lines is kept.
                if( lineEmpty && !( filterEmptyLines ) && ( builder.Length > 0 ) )
                {
                    builder.Append( newLine );
                }
            }

            lineEmpty = true;
            inQuote = false;
        }
        else
        {
            // The quote characters themselves are still copied; they only switch comment detection
            // off and on.
            if( ch == '"' )
            {
                inQuote = !inQuote;
            }
            else if( !inQuote )
            {
                if( ch == '/' )
                {
                    char next = ( pos < text.Length - 1 ) ? text[ pos + 1 ] : '\0';

                    if( next == '*' ) // Block comment
                    {
                        if( pos < text.Length - 2 )
                        {
                            pos = text.IndexOf( "*/" , pos + 2 );

                            if( pos >= 0 )
                            {
                                pos++;
                                continue;
                            }
                        }

                        break;
                    }
                    else if( next == '/' && ( pos == 0 || text[ pos - 1 ] != ':' ) ) // Comment
                    {
                        if( removeComments )
                        {
                            if( pos < text.Length - 2 )
                            {
                                pos = text.IndexOfAny( LineBreakChars , pos + 2 );

                                if( pos >= 0 )
                                {
                                    // Steps back one so the loop increment lands on the line
                                    // break, which is then handled as a normal break.
                                    pos--;
                                    continue;
                                }
                            }

                            // A line comment with no line break after it runs to the end of the
                            // text, so copying stops.
                            break;
                        }
                        else // KEEP COMMENT !
                        {
                            // Keeping a comment copies it up to the line break, or to the end of the
                            // last line.
                            int lineEnd = text.IndexOfAny( LineBreakChars , pos );

                            if( lineEnd < 0 )
                            {
                                lineEnd = text.Length;
                            }

                            if( lineEmpty && ( builder.Length > 0 ) )
                            {
                                builder.Append( newLine );
                            }

                            lineEmpty = false;

                            builder.Append( text.Substring( pos , lineEnd - pos ) );

                            pos = lineEnd - 1;

                            continue;
                        }
                    }
                }
                else if( lineEmpty && trimLines && ( ch == '\t' || ch == ' ' ) )
                {
                    continue;
                }
            }

            // Writes the pending break of the previous line before the first character kept on
            // this line; nothing is written before the first line.
            if( lineEmpty && ( builder.Length > 0 ) )
            {
                builder.Append( newLine );
            }

            // Turns a space before ! ; : or ? into a no-break space so a line is not broken
            // between a word and that mark.
            if( protectPunctuation && ( ch == ' ' ) )
            {
                char following = ( pos < text.Length - 1 ) ? text[ pos + 1 ] : '\0';

                if( following == '!' || following == ';' || following == ':' || following == '?' )
                {
                    ch = '\u00A0'; // unbreakable space
                }
            }

            lineEmpty = false;

            builder.Append( ch );
        }
    }

    // A text ending on an empty line keeps one trailing break when empty lines are not filtered.
    if( lineEmpty && !( filterEmptyLines ) && ( text.Length > 0 ) )
    {
        builder.Append( newLine );
    }

    return builder.ToString();
}

/// <summary>
/// Counts matches from start with end inclusive; end -1 means to the end of the text. For "a,b,c"
/// with ',' and end 2, only the comma at 1 counts, because the one at 3 is past 2.
/// </summary>
public static int CountChar( this string text , char ch , int start = 0 , int end = -1 )
{
    int count = 0;

    while( ( start = text.IndexOf( ch , start ) ) != -1 )
    {
        if( end != -1 )
        {
            if( start > end )
            {
                break;
            }
        }

        count++;
        start++;
    }

    return count;
}

/// <summary>
/// Returns '\0' for any index outside the string, so callers can look ahead without a length check.
/// </summary>
public static char CharAtOrZero( this string text , int index = 0 )
{
    if( index < 0 || index >= text.Length )
    {
        return '\0';
    }

    return text[ index ];
}

/// <summary>
/// Returns the index of the first character that is neither space nor tab, or -1 when the position
/// is negative or the end of the text is reached.
/// </summary>
public static int SkipBlanks( this string text , int pos = 0 ) // Equivalent of SkipSpaces() // Skips spaces AND TABS ! (Because VimEditor can replace multiple spaces with letabs)
{
    if( pos < 0 )
        return -1;

    for( ; ; )
    {
        if( pos >= text.Length )
        {
            return -1;
        }

        switch( text[ pos ] )
        {
        case ' ':
        case '\t':
            pos++;
            break;

        default:
            return pos;
        }
    }
}

/// <summary>
/// Returns the index just after the next '\n', also stepping over a '\r' that follows it, or -1
/// when there is no further line or nothing after the break.
/// </summary>
public static int NextLineStart( this string text , int pos = 0 ) // Equivalent of NextLine()
{
    if( pos < 0 )
        return -1;

    int next = text.IndexOf( '\n' , Mathf.Min( text.Length - 1 , pos ) );

    if( next >= 0 ) // Could have returned -1 !
    {
        next++;

        if( next >= text.Length )
        {
            next = -1;
        }
        else if( text[ next ] == '\r' )
        {
            next++;

            if( next >= text.Length )
            {
                next = -1; // We have no more place for skipping '\r'
            }
        }
    }

    return next;
}

/// <summary>
/// Finds the next line whose first non-blank character is '{' and returns that index, or -1. A
/// brace later in a line is never found, because each line is checked only at its first non-blank
/// character.
/// </summary>
public static int FindOpenBrace( this string text , int pos )  // Search Next Opening Brace
{
    for( ; ; )
    {
        pos = text.SkipBlanks( pos );

        if( pos < 0 ) // No more tokens !
        {
            return -1; // End of code !
        }

        if( text[ pos ] == '{' )
        {
            return pos;
        }

        pos = text.NextLineStart( pos );
    }
}

/// <summary>
/// Failure and a real zero both return 0, so callers cannot tell them apart.
/// </summary>
public static int ParseIntOrZero( this string text ) // NEW => No more Error Report
{
    int value;

    if( int.TryParse( text , out value ) )
    {
        return value;
    }

    return 0;
}

public static string ReadTokenLower( this string text , ref int pos , bool skipSpaces = true , bool warnIfEmpty = false )
{
    return text.ReadToken( ref pos , skipSpaces , warnIfEmpty ).ToLowerInvariant();
}

/// <summary>
/// Reads one token, quoted or not. Quoted tokens run to the closing quote or the line break;
/// unquoted ones to the next blank or line break. pos ends on the terminator, past a closing quote,
/// or at -1 at the end of the text. For `set "a b" c` successive calls give "set", "a b" and "c",
/// and a fourth call gives "".
/// </summary>
public static string ReadToken( this string text , ref int pos , bool skipSpaces = true , bool warnIfEmpty = false )
{
    if( skipSpaces )
    {
        pos = text.SkipBlanks( pos ); // Skip spaces
    }

    // A pos of -1 from an earlier call lands here, so reading past the end keeps returning an
    // empty token.
    if( pos >= text.Length || pos < 0 )
    {
        return string.Empty;
    }

    bool quoted = text[ pos ] == '"';

    if( quoted ) // A quote has been found
    {
        pos++; // Skip the quote
    }

    int start = pos;

    if( quoted )
    {
        pos = text.IndexOfAny( QuoteBreakChars , start );
    }
    else
    {
        pos = text.IndexOfAny( WhitespaceChars , start );
    }

    int end = ( pos < 0 ) ? text.Length : pos;
    string token = text.Substring( start , end - start );

    if( quoted && ( text.CharAtOrZero( end ) == '"' ) )
    {
        pos++; // Skip the quote
    }

    if( warnIfEmpty && token.Length == 0 )
    {
        Debug.LogWarning( "Not enough parameters in '" + text + "'" );
    }

    return token;
}

/// <summary>
/// Returns the text from pos up to the delimiter, which is not included. pos is left on the
/// delimiter, not after it, so the caller must step past it before the next call; pos becomes -1
/// when no delimiter remains and the rest of the text is returned.
/// </summary>
public static string ReadUntil( this string text , ref int pos , char delimiter = '<' ) // Like strtok
{
    string segment;
    int end = text.IndexOf( delimiter , pos );
    
    if( end < 0 )
    {
        segment = text.Substring( pos );
    }
    else
    {
        segment = text.Substring( pos , end - pos );
    }

    pos = end;

    return segment;
}

/// <summary>
/// Reads up to stopChar, a line break or a "//" comment, and sets pos to -1 when the text runs out.
/// The start is taken before blanks are skipped, so any leading blanks stay in the result. The
/// default stopChar is a character not expected in ordinary text, so by default only line breaks
/// and comments stop the read.
/// </summary>
public static string ReadSegment( this string text , ref int pos , bool skipSpaces = true , char stopChar = '\uFFFF' , bool stopOnlyBeforeLetter = false )
{
    int start = pos;

    if( skipSpaces )
    {
        pos = text.SkipBlanks( pos ); // Skip spaces

        if( pos < 0 )
        {
            return string.Empty;
        }
    }

    while( pos < text.Length )
    {
        char ch = text[ pos ];

        if( ch == stopChar )
        {
            // With stopOnlyBeforeLetter, the stop character ends the segment only when an ASCII
            // letter follows it, in either case, so a lone occurrence is kept as text.
            if( stopOnlyBeforeLetter )
            {
                char next = text.CharAtOrZero( pos + 1 ).ToLowerChar();

                if( next >= 'a' && next <= 'z' )
                {
                    break; // Detected a color to dye !
                }
            }
            else
            {
                break;
            }
        }

        if( ch == '\n' || ch == '\r' )
        {
            break;
        }

        // As in StripComments, "//" right after ':' is kept so URLs are not cut; at the very start
        // of the segment there is no previous character to check.
        if( ch == '/' && text.CharAtOrZero( pos + 1 ) == '/' && ( pos == start || text[ pos - 1 ] != ':' ) ) // Ignores Comments but not Webserver links
        {
            break;
        }

        pos++;
    }

    string segment = text.Substring( start , pos - start );

    if( pos >= text.Length )
    {
        pos = -1;
    }

    return segment;
}

/// <summary>
/// Keeps empty tokens, so "a, b,,c" split on ',' gives "a", "b", "", "c". Tokens are trimmed unless
/// the separator is a space, so with spaces doubled spaces give empty tokens.
/// </summary>
public static string[] SplitTokens( this string text , char separator = ' ' )
{
    string[] tokens = text.Split( separator );

    if( separator != ' ' )
    {
        for( int index = 0 ; index < tokens.Length ; index++ )
        {
            tokens[ index ] = tokens[ index ].Trim();
        }
    }

    return tokens;
}

/// <summary>
/// Empty entries are dropped, so \r\n pairs and blank lines produce no empty strings.
/// </summary>
public static string[] SplitLines( this string text )
{
    return text.Split( LineBreakChars , StringSplitOptions.RemoveEmptyEntries );
}

public static string[] SplitTrimmed( this string text , char[] separators )
{
    // Empty entries are removed before trimming, so a token made only of spaces comes out as ""
    // and stays in the array.
    string[] tokens = text.Split( separators , StringSplitOptions.RemoveEmptyEntries );

    if( separators.Length != 1 || separators[ 0 ] != ' ' )
    {
        for( int index = 0 ; index < tokens.Length ; index++ )
        {
            tokens[ index ] = tokens[ index ].Trim();
        }
    }

    return tokens;
}

/// <summary>
/// Tokens are trimmed, then the empty ones are dropped.
/// </summary>
public static string[] SplitTrimmedBy( this string text , char separator ) // WARNING => Remove empty entries !!
{
    // Example: " a , ,b" on ',' splits into " a ", " ", "b", trims to "a", "", "b" and keeps "a",
    // "b".
    string[] tokens = text.Split( new char[] { separator } , StringSplitOptions.RemoveEmptyEntries );

    if( separator != ' ' )
    {
        for( int index = 0 ; index < tokens.Length ; index++ )
        {
            tokens[ index ] = tokens[ index ].Trim();
        }
    }

    return Array.FindAll( tokens , token => token.Length > 0 );
}

public static int[] ParseIntTokens( this string text , char separator = ' ' )
{
    string[] tokens = SplitTokens( text , separator );
    int[] values = new int[ tokens.Length ];

    for( int index = 0 ; index < tokens.Length ; index++ )
    {
        // A token that fails to parse is left as 0 by TryParse; the warning is the only sign of
        // it.
        if( !int.TryParse( tokens[ index ] , out values[ index ] ) )
        {
            Debug.LogWarningFormat( "Token #{0} '{1}' in '{2}' isn't a number" , index , tokens[ index ] , text );
        }
    }

    return values;
}

public static string[] ToLowerCopy( this string[] values )
{
    if( values == null )
    {
        return null;
    }

    string[] copy = new string[ values.Length ];

    for( int index = 0 ; index < values.Length ; index++ )
    {
        copy[ index ] = values[ index ].ToLowerInvariant();
    }

    return copy;
}

public static string[] ToLowerInPlace( this string[] values )
{
    if( values == null )
    {
        return null;
    }

    for( int index = 0 ; index < values.Length ; index++ )
    {
        values[ index ] = values[ index ].ToLowerInvariant();
    }

    return values;
}

/// <summary>
/// A lone "-" also counts as numeric, since only the first character is checked.
/// </summary>
public static bool StartsNumeric( this string text )
{
    if( text.Length == 0 )
    {
        return false;
    }

    char first = text[ 0 ];

    return ( ( first >= '0' && first <= '9' ) || ( first == '-' ) );
}

/// <summary>
/// These narrowing wrappers parse through TryParseHex and keep only the low bits of the result:
/// "0xFFFF" gives 65535 as ushort and -1 as short.
/// </summary>
public static bool TryParseUInt( this string text , out uint value , bool requirePrefix = true )
{
    long parsed;
    bool success = text.TryParseHex( out parsed , requirePrefix );

    value = unchecked( ( uint )parsed );

    return success;
}

public static bool TryParseInt( this string text , out int value , bool requirePrefix = true )
{
    long parsed;
    bool success = text.TryParseHex( out parsed , requirePrefix );

    value = unchecked( ( int )parsed );

    return success;
}

public static bool TryParseUShort( this string text , out ushort value , bool requirePrefix = true )
{
    long parsed;
    bool success = text.TryParseHex( out parsed , requirePrefix );

    value = unchecked( ( ushort )parsed );

    return success;
}

public static bool TryParseShort( this string text , out short value , bool requirePrefix = true )
{
    long parsed;
    bool success = text.TryParseHex( out parsed , requirePrefix );

    value = unchecked( ( short )parsed );

    return success;
}

public static bool TryParseSByte( this string text , out sbyte value , bool requirePrefix = true )
{
    long parsed;
    bool success = text.TryParseHex( out parsed , requirePrefix );

    value = unchecked( ( sbyte )parsed );

    return success;
}

public static bool TryParseByte( this string text , out byte value , bool requirePrefix = true )
{
    long parsed;
    bool success = text.TryParseHex( out parsed , requirePrefix );

    value = unchecked( ( byte )parsed );

    return success;
}

/// <summary>
/// Parses hexadecimal into a 64-bit value. With requirePrefix the text must start with a lowercase
/// "0x", and "0x" alone succeeds with 0. Example "0x1F": '1' gives 1, then 'F' gives 1*16 + 15 =
/// 31.
/// </summary>
public static bool TryParseHex( this string text , out long value , bool requirePrefix = true )
{
    value = 0;

    if( requirePrefix )
    {
        if( text.Length < 2 || text[ 0 ] != '0' || text[ 1 ] != 'x' )
        {
            return false;
        }
    }

    for( uint pos = ( uint )( requirePrefix ? 2 : 0 ) ; pos < text.Length ; pos++ )
    {
        uint digit = ( uint )text[ ( int )pos ];

        if( digit >= '0' && digit <= '9' )
        {
            value = value << 4;
            value = value + ( digit - '0' );
        }
        else
        {
            // Setting bit 5 folds ASCII 'A'-'F' onto 'a'-'f'; digits were handled above, and other
            // characters fail the range test that follows.
            digit = digit | 32u;

            if( digit >= 'a' && digit <= 'f' )
            {
                value = value << 4;
                value = value + ( digit - 'a' + 10u );
            }
            else
            {
                return false;
            }
        }
    }

    return true;
}

/// <summary>
/// Reads an optional '-' and the digits that follow, stopping at the first non-digit: "-42px" gives
/// -42, and text not starting with a digit or '-' gives 0.
/// </summary>
public static int ParseLeadingInt( this string text , int pos = 0 )
{
    if( text.Length <= pos )
    {
        return 0;
    }

    int result = 0;
    bool negative = false;

    if( text[ pos ] == '-' )
    {
        if( text.Length == 1 )
        {
            return 0;
        }

        pos++;
        negative = true;
    }

    uint digit;

    do
    {
        // Casting to uint makes characters below '0' wrap to huge values, so one test against 9
        // rejects characters on both sides of the digit range.
        digit = ( uint )( text[ pos ] - '0' );

        if( digit > 9 )
        {
            break;
        }

        // (result << 3) + (result << 1) is result * 8 + result * 2, that is result * 10.
        result = ( result << 3 ) + ( result << 1 );
        result = result + unchecked( ( int )digit );
    } while( ++pos < text.Length );

    if( negative )
    {
        result = -result;
    }

    return result;
}

/// <summary>
/// Same parse as ParseLeadingInt, but pos is left on the first character after the number, or at
/// the text length, so the caller can continue scanning.
/// </summary>
public static int ParseLeadingIntRef( this string text , ref int pos )
{
    if( text.Length <= pos )
    {
        return 0;
    }

    int result = 0;
    bool negative = false;

    if( text[ pos ] == '-' )
    {
        if( text.Length == 1 )
        {
            return 0;
        }

        pos++;
        negative = true;
    }

    uint digit;

    do
    {
        digit = ( uint )( text[ pos ] - '0' );

        if( digit > 9 )
        {
            break;
        }

        result = ( result << 3 ) + ( result << 1 );
        result += unchecked( ( int )digit );
    } while( ++pos < text.Length );

    if( negative )
    {
        result = -result;
    }

    return result;
}

public static float ParseFloat( this string text ) // NEW => No more Error Report
{
    float value;

    if( MathHelper.TryParseFloat( text , out value ) )
    {
        return value;
    }

    return 0;
}

/// <summary>
/// Hand-written decimal parse with no exponent and no culture: it stops at the first non-digit or a
/// second '.'. Each fractional digit is scaled by a factor a little above 0.1, so "3.25" gives 3 +
/// 0.2 + 0.05, only close to 3.25. Text not starting with a digit, '-' or '.' gives 0.
/// </summary>
public static double ParseDouble( this string text , int pos = 0 )
{
    if( text.Length <= pos )
    {
        return 0;
    }

    double result = 0;
    double scale = 0;
    bool negative = false;

    if( text[ pos ] == '-' )
    {
        if( text.Length == 1 )
        {
            return 0;
        }

        pos++;
        negative = true;
    }

    char ch;
    uint digit;

    do
    {
        ch = text[ pos ];

        if( ch == '.' )
        {
            if( scale != 0 )
            {
                break;
            }

            scale = 1;
        }
        else
        {
            digit = ( uint )( ch - '0' );

            if( digit > 9 )
            {
                break;
            }

            if( scale != 0 )
            {
                scale *= 0.10000000149011612;
            }

            if( scale == 0 )
            {
                result *= 10;
                result = result + unchecked( ( int )digit );
            }
            else
            {
                result = result + ( scale * unchecked( ( int )digit ) );
            }
        }
    } while( ++pos < text.Length );

    if( negative )
    {
        result = -result;
    }

    return result;
}

public static Vector3 ParseVector3( this string text )
{
    // Needs exactly three tokens separated by single spaces after trimming; "1  2 3" yields an
    // empty token and is rejected. A component that fails to parse stays 0.
    string[] parts = text.Trim().SplitTokens( ' ' );

    if( parts.Length != 3 )
    {
        Debug.LogWarningFormat( "'{0}' isn't a Vector3 (required separator is space)\n" , text );

        return Vector3.zero;
    }

    Vector3 result = new Vector3();

    for( int index = 0 ; index < 3 ; index++ ) // No casting !
    {
        float value;

        if( MathHelper.TryParseFloat( parts[ index ] , out value ) )
        {
            result[ index ] = value;
        }
        else
        {
            Debug.LogWarningFormat( "'{0}' for Vector3 '{1}' isn't a float\n" , parts[ index ] , text );
        }
    }

    return result;
}

/// <summary>
/// Same token rule as ParseVector3, but each component is built by FixedPoint's string constructor;
/// on a wrong count the default-constructed value is returned.
/// </summary>
public static VectorValue ParseVectorValue( this string text )
{
    string[] parts = text.Trim().SplitTokens( ' ' );
    VectorValue result = new VectorValue();

    if( parts.Length != 3 )
    {
        Debug.LogWarningFormat( "'{0}' isn't a Vector3 (required separator is space)\n" , text );

        return result;
    }

    for( int index = 0 ; index < 3 ; index++ ) // No casting !
    {
        result[ index ] = new FixedPoint( parts[ index ] );
    }

    return result;
}

/// <summary>
/// Returns the greatest position at or before start where any pattern begins, and the length of
/// that pattern, or -1 with length 0. On a tie the pattern listed first wins, because only a
/// strictly greater position replaces the best.
/// </summary>
public static int FindLastOf( this string text , string[] patterns , int start , out int matchLength )
{
    int best = -1;

    matchLength = 0;

    for( int index = 0 ; index < patterns.Length ; index++ )
    {
        int found = text.LastIndexOf( patterns[ index ] , start );

        if( found >= 0 && found > best )
        {
            matchLength = patterns[ index ].Length;
            best = found;
        }
    }

    return best;
}

/// <summary>
/// Compares characters exactly, with no culture rules; an empty suffix always matches.
/// </summary>
public static bool EndsWithAt( string text , string suffix )
{
    int length = suffix.Length;

    if( length > text.Length )
    {
        return false;
    }

    int pos = text.Length - length;

    for( int index = 0 ; index < length ; index++ )
    {
        if( text[ pos ] != suffix[ index ] )
        {
            return false;
        }

        pos++;
    }

    return true;
}

/// <summary>
/// Exact character test of prefix at pos, with no culture rules.
/// </summary>
public static bool StartsWithAt( string text , string prefix , int pos = 0 )
{
    int length = prefix.Length;

    if( length > ( text.Length - pos ) )
    {
        return false;
    }

    for( int index = 0 ; index < length ; index++ )
    {
        if( text[ pos ] != prefix[ index ] )
        {
            return false;
        }

        pos++;
    }

    return true;
}

/// <summary>
/// ASCII-only case change; other letters are returned as they are. The IgnoreCase helpers below
/// rely on it, so they only fold A-Z.
/// </summary>
public static char ToLowerChar( this char ch )
{
    if( ( ch >= 'A' && ch <= 'Z' ) )
    {
        return unchecked( ( char )( ch + 32 ) );
    }

    return ch;
}

public static char ToUpperChar( this char ch )
{
    if( ( ch >= 'a' && ch <= 'z' ) )
    {
        return unchecked( ( char )( ch + ( 'A' - 'a' ) ) );
    }

    return ch;
}

public static bool IsUpperChar( this char ch )
{
    return ( ch >= 'A' && ch <= 'Z' );
}

public static bool EndsWithIgnoreCase( string text , string suffix )
{
    int length = suffix.Length;

    if( length > text.Length )
    {
        return false;
    }

    int pos = text.Length - length;

    for( int index = 0 ; index < length ; index++ )
    {
        char left = text[ pos ];
        char right = suffix[ index ];

        if( left != right && left.ToLowerChar() != right.ToLowerChar() )
        {
            return false;
        }

        pos++;
    }

    return true;
}

public static bool StartsWithIgnoreCase( string text , string prefix , int pos = 0 )
{
    int length = prefix.Length;

    if( length > ( text.Length - pos ) )
    {
        return false;
    }

    for( int index = 0 ; index < length ; index++ )
    {
        char left = text[ pos ];
        char right = prefix[ index ];

        if( left != right && left.ToLowerChar() != right.ToLowerChar() )
        {
            return false;
        }

        pos++;
    }

    return true;
}

/// <summary>
/// Buffer reused by every WrapText call made without an output builder; the result is copied out as
/// a new string before returning.
/// </summary>
static TextBuilder WrapBuffer;
/// <summary>
/// Characters that a line may not start with: a space just before one of them is never used as a
/// wrap point.
/// </summary>
public static string PunctuationChars = "?!;:";

/// <summary>
/// Wraps at maxLength visible characters, preferring to break at the last space. A word with no
/// space is cut and ends in '-'. Inline tags starting with '&lt;' and a '/' or lowercase letter are
/// copied but not counted. With a caller's builder the text is appended to it and null is returned;
/// otherwise the wrapped string is returned, unchanged if already short enough.
/// </summary>
public static string WrapText( this string text , int maxLength , TextBuilder output = null )
{
    bool ownBuffer = false;

    if( output == null )
    {
        if( text.Length < maxLength )
        {
            return text;
        }

        ownBuffer = true;

        if( WrapBuffer == null )
        {
            WrapBuffer = new TextBuilder( 1024 );
        }

        output = WrapBuffer;
        output.Length = 0;
    }

    int column = 0;
    int wordColumn = 0;
    int lastSpace = -1;
    int lineStart = 0;
    bool inTag = false; // DyeColorMode

    for( int pos = 0 ; pos < text.Length ; pos++ )
    {
        char ch = text[ pos ];

        if( inTag )
        {
            if( ch == '>' )
            {
                inTag = false;
            }
        }
        else
        {
            if( ch == '<' )
            {
                if( pos < text.Length - 1 )
                {
                    char next = text[ pos + 1 ];

                    if( next == '/' || ( next >= 'a' && next <= 'z' ) )
                    {
                        inTag = true;
                        pos++;
                        continue;
                    }
                }
            }
            else if( ch == ' ' )
            {
                // Example with maxLength 6: in "aaa bbbb" the space at 3 is recorded; at the sixth
                // counted character "aaa" is written with a break, and the next line starts at
                // "bbbb" with the two 'b's already counted.
                if( pos >= text.Length - 1 || PunctuationChars.IndexOf( text[ pos + 1 ] ) < 0 ) // Do not split before a question mark
                {
                    lastSpace = pos; // Last position of a space
                    wordColumn = 0;
                }
            }
            else if( ch == '\n' )
            {
                // An existing line break flushes the line with its break and resets the count.
                output += text.Substring( lineStart , pos - lineStart + 1 );

                lastSpace = -1;
                lineStart = pos + 1;
                column = 0;

                continue;
            }

            if( ( ++column ) == maxLength )
            {
                if( lastSpace < 0 ) // No spaces => Put hypen '-'
                {
                    // No space on this line: the line is cut after the current character and a
                    // hyphen is added.
                    output += text.Substring( lineStart , pos - lineStart + 1 );
                    output += "-";

                    lineStart = pos + 1;
                    column = 0;
                }
                else // Bring back to the last space
                {
                    // The space itself is dropped; the next line starts just after it, and its
                    // count starts at the characters already read since that space.
                    output += text.Substring( lineStart , lastSpace - lineStart );

                    lineStart = lastSpace + 1;
                    column = wordColumn;
                }

                output += "\n";

                lastSpace = -1;
            }

            wordColumn++;
        }
    }

    output += text.Substring( lineStart , text.Length - lineStart );

    if( ownBuffer )
    {
        return output.ToString();
    }

    return null;
}

/// <summary>
/// Always shows a sign on non-zero values: 3 gives "+3" and -2 gives "-2" as integers; 1.5 gives
/// "+1.5" in the float form. Zero prints as "0".
/// </summary>
public static string FormatSigned( float value , bool asInteger = false )
{
    if( asInteger )
    {
        return Mathf.RoundToInt( value ).ToString( "+#;-#;0" );
    }
    else
    {
        return value.ToString( "+0.0;-0.0;0" );
    }
}

public static string AppendContext( string message , string context )
{
    if( context != null )
    {
        message = message + " (in " + context + ")";
    }
    
    return message;
}

/// <summary>
/// A null value returns defaultIndex without a warning. An unknown value logs a warning, with
/// context if given, plus the list of allowed values, and also returns defaultIndex.
/// </summary>
public static int IndexOfOrWarn( string value , string[] values , string typeName , string context = null , int defaultIndex = 0 )
{
    if( value == null )
    {
        return defaultIndex;
    }
    
    for( int index = 0 ; index < values.Length ; index++ )
    {
        if( values[ index ] == value )
        {
            return index;
        }
    }
    
    Debug.LogWarning( AppendContext( "'" + value + "' isn't a " + typeName , context ) );

    string message = "Possible Values: ";

    for( int index = 0 ; index < values.Length ; index++ )
    {
        message += ( ' ' + values[ index ] );
    }

    Debug.Log( message );

    return defaultIndex;
}

/// <summary>
/// Turns "/a/b+c" into "{a.b}+c": the first two path parts become a braced, dot-joined pair and the
/// rest from the first '+' is kept. '-' is used only when there is no '+'; paths with neither sign
/// are returned as they are.
/// </summary>
public static string ToBracedPath( this string path )
{
    if( path[ 0 ] == '/' )
    {
        int slash = path.IndexOf( '/' , 1 );
        if( slash >= 0 )
        {
            int sign = path.IndexOf( '+' , slash );
            if( sign < 0 )
            {
                sign = path.IndexOf( '-' , slash );
            }
            if( sign >= 0 && sign > slash )
            {
                path = '{' + path.Substring( 1 , slash - 1 ) + '.' + path.Substring( slash + 1 , sign - ( slash + 1 ) ) + '}' + path.Substring( sign );
            }
        }
    }
    return path;
}

/// <summary>
/// Like ToBracedPath, but a path with no sign is still braced to its end: "/a/b" becomes "{a.b}".
/// </summary>
public static string ToBracedPathLoose( this string path )
{
    if( path[ 0 ] == '/' )
    {
        int slash = path.IndexOf( '/' , 1 );
        if( slash >= 0 )
        {
            int sign = path.IndexOf( '+' , slash );
            if( sign < 0 )
            {
                sign = path.IndexOf( '-' , slash );
            }
            if( sign < 0 )
            {
                sign = path.Length;
            }
            path = '{' + path.Substring( 1 , slash - 1 ) + '.' + path.Substring( slash + 1 , sign - ( slash + 1 ) ) + '}' + path.Substring( sign );
        }
    }
    return path;
}

/// <summary>
/// Reverses the braced form: "{a.b}+c" gives "a", "b". The first character is assumed to be the
/// opening brace; without a closing brace the result is null.
/// </summary>
public static string[] SplitBracedPath( this string path )
{
    int close = path.IndexOf( '}' , 1 );
    if( close >= 0 )
    {
        return path.Substring( 1 , close - 1 ).SplitTokens( '.' );
    }
    return null;
}

/// <summary>
/// Adds enough tabs to cover the missing width, one per started 8 columns: length 5 and width 16
/// gives (11 + 7) / 8 = 2 tabs.
/// </summary>
public static string PadToTabStop( this string text , int width )
{
    if( text.Length >= width )
    {
        return text;
    }
    for( int tabs = ( width - text.Length + 7 ) / 8 , index = 0 ; index < tabs ; index++ )
    {
        text += '\t';
    }
    return text;
}

public static string Reverse( this string text )
{
    char[] chars = new char[ text.Length ];
    for( int index = 0 ; index < text.Length ; index++ )
    {
        chars[ index ] = text[ text.Length - index - 1 ];
    }
    return new string( chars );
}

public static string SetCharAt( this string text , int index , char ch )
{
    char[] chars = text.ToCharArray();
    chars[ index ] = ch;
    return new string( chars );
}

/// <summary>
/// The offset is added modulo 65536: 'a' with 1 gives 'b', and -1 becomes 65535 as ushort, which
/// turns 'b' back into 'a'.
/// </summary>
public static string OffsetCharAt( this string text , int index , int offset )
{
    char[] chars = text.ToCharArray();
    chars[ index ] = unchecked( ( char )( chars[ index ] + ( ushort )offset ) );
    return new string( chars );
}

/// <summary>
/// Pads toward column 24 in steps of 8, counting offset as already used: a 5-character text gets
/// tabs at 5, 13 and 21, so three tabs.
/// </summary>
public static string PadTabs( this string text , int offset = 0 )
{
    for( int column = text.Length + offset ; column < 24 ; column += 8 )
    {
        text += '\t';
    }
    return text;
}


/// <summary>
/// Pads the key toward column 16 the same way, then adds "=", a tab, the value and a line break:
/// "abc" gives "abc\t\t=\tvalue\n".
/// </summary>
public static string FormatKeyValue( this string key , string value , int offset = 0 )
{
    for( int column = key.Length + offset ; column < 16 ; column += 8 )
    {
        key += '\t';
    }
    return key + "=" + '\t' + value + '\n';
}

public static string FormatKeyFloat( this string key , float value , int offset = 0 )
{
    // Invariant culture with up to three decimals: 1.5 gives "1.5", 2 gives "2" and 0.12345 gives
    // "0.123", whatever the player's locale.
    return key.FormatKeyValue( value.ToString( "0.###" , CultureInfo.InvariantCulture ) , offset );
}

/// <summary>
/// Keeps each character not listed in Param, in order, writing into a buffer the size of the input
/// and cutting it to the kept count.
/// </summary>
public static string RemoveChars( this string text , params char[] Param )
{
    int length = text.Length;
    int count = 0;
    int paramCount = Param.Length;
    char[] result = new char[ length ];
    for( int pos = 0 ; pos < length ; pos++ )
    {
        char ch = text[ pos ];
        int index = 0;

        for( ; index < paramCount ; index++ )
        {
            if( ch == Param[ index ] )
            {
                break;
            }
        }
        if( index == paramCount )
        {
            result[ ( count++ ) ] = ch;
        }
    }
    return new string( result , 0 , count );
}

public static string RemoveChar( this string text , char ch )
{
    return text.RemoveChars( ch );
}

public static string ReplaceFirst( this string text , string oldValue , string newValue )
{
    int pos;

    pos = text.IndexOf( oldValue );

    if( pos < 0 )
        return text;

    return text.Substring( 0 , pos ) + newValue + text.Substring( pos + oldValue.Length );
}

public static CultureInfo CurrentCulture;
/// <summary>
/// An empty name or the literal "LanguageCode" selects French (France). An unknown name only logs a
/// warning and leaves CurrentCulture as it was.
/// </summary>
public static void SetCulture( string languageCode )
{
    if( string.IsNullOrEmpty( languageCode ) || languageCode == "LanguageCode" )
    {
        CurrentCulture = new CultureInfo( "fr-FR" );
    }
    else
    {
        try
        {
            CurrentCulture = new CultureInfo( languageCode );
        }
        catch( System.Exception exception )
        {
            Debug.LogWarningFormat( "Warning: culture '{0}' doesn't exist ? Error = '{1}'" , languageCode , exception );
        }
    }
}

/// <summary>
/// Uses CurrentCulture when SetCulture has filled it, otherwise invariant rules.
/// </summary>
public static string ToUpperCulture( this string text )
{
    if( CurrentCulture != null )
    {
        return text.ToUpper( CurrentCulture );
    }
    
    return text.ToUpperInvariant();
}

public static bool IsPathStart( this char ch )
{
    return ( ch == '/' || ch == '$' || ch == '{' );
}

public static int IndexAfter( this string text , string pattern , int start = 0 )
{
    int pos = text.IndexOf( pattern , start );

    if( pos >= 0 )
    {
        pos += pattern.Length;
    }

    return pos;
}

/// <summary>
/// Each hit moves only one character past where the match begins, not past the whole pattern, so
/// the result is one after the start of the count-th match: in "a,b,c" with "," and 2 it is 4.
/// Fewer matches give -1.
/// </summary>
public static int IndexAfterNth( this string text , string pattern , int count , int pos = 0 )
{
    for( int index = 0 ; index < count ; index++ )
    {
        pos = text.IndexOf( pattern , pos );

        if( pos < 0 )
        {
            break;
        }

        pos++;
    }

    return pos;
}

/// <summary>
/// Compares pattern with data starting at offset; false when too few bytes remain after offset.
/// </summary>
public static bool Match( this byte[] data , byte[] pattern , int offset = 0 )
{
    if( ( data.Length - offset ) < pattern.Length )
    {
        return false;
    }

    for( int index = 0 ; index < pattern.Length ; index++ )
    {
        if( pattern[ index ] != data[ index + offset ] )
        {
            return false;
        }
    }

    return true;
}

public static string RemoveRegex( this string text , string pattern )
{
    return Regex.Replace( text , pattern , string.Empty );
}

public static string ReplaceRegex( this string text , string pattern , string replacement )
{
    return Regex.Replace( text , pattern , replacement );
}

public static string EscapeUrl( this string text )
{
    return WWW.EscapeURL( text );
}

public static string GetDownloadText( this UnityWebRequest request )
{
    return ( request.downloadHandler != null ) ? request.downloadHandler.text : null;
}

/// <summary>
/// Copies public and non-public instance members, with nothing excluded.
/// </summary>
public static void CopyPublicMembers( object source , object target )
{
    CopyMembers( source , target , string.Empty , BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance );
}

/// <summary>
/// Copies same-named fields and properties from source onto target, skipping the names listed
/// comma-separated in excluded. Reference-type properties are copied recursively by the helpers
/// below, so nested objects and arrays get new instances on the target, not shared references.
/// </summary>
public static void CopyMembers( object source , object target , string excluded , System.Reflection.BindingFlags flags )
{
    string[] excludedNames = null;

    if( !string.IsNullOrEmpty( excluded ) )
    {
        excludedNames = excluded.Split( new char[] { ',' } , StringSplitOptions.RemoveEmptyEntries );
    }

    MemberInfo[] members = target.GetType().GetMembers( flags );

    foreach( MemberInfo member in members )
    {
        string name = member.Name;

        if( !string.IsNullOrEmpty( excluded ) )
        {
            bool skip = false;

            foreach( string excludedName in excludedNames )
            {
                if( excludedName == name )
                {
                    skip = true;

                    break;
                }
            }

            if( skip )
            {
                continue;
            }
        }
        
        if( member.MemberType == MemberTypes.Field )
        {
            // The source field is looked up with GetField(name), which only sees public fields,
            // even when flags include non-public ones.
            FieldInfo sourceField = source.GetType().GetField( name );

            if( sourceField == null )
            {
                continue;
            }

            object value = sourceField.GetValue( source );

            ( ( FieldInfo )member ).SetValue( target , value );
        }
        else if( member.MemberType == MemberTypes.Property )
        {
            PropertyInfo targetProperty = ( PropertyInfo )member;
            PropertyInfo sourceProperty = source.GetType().GetProperty( name , flags );
            
            if( sourceProperty == null )
            {
                continue;
            }

            // Only plain, non-indexed properties that can be read on the source and written on the
            // target are copied.
            if( targetProperty.CanWrite && sourceProperty.CanRead && targetProperty.GetIndexParameters().Length == 0 && sourceProperty.GetIndexParameters().Length == 0 )
            {
                object targetValue = targetProperty.GetValue( target , null );
                object sourceValue = sourceProperty.GetValue( source , null );

                // A null source value is skipped, so the target keeps its current value.
                if( sourceValue == null )
                {
                    continue;
                }
                
                if( sourceProperty.PropertyType.IsArray && targetProperty.PropertyType.IsArray && ( sourceValue != null ) )
                {
                    CopyArrayProperty( source , target , flags , targetProperty , sourceProperty , sourceValue );
                }
                else
                {
                    CopyPropertyValue( source , target , flags , targetProperty , sourceProperty , targetValue , sourceValue );
                }
            }
        }
    }
}

/// <summary>
/// For a reference type other than string, a missing target object is created with its
/// parameterless constructor and filled recursively. Value types and strings are assigned directly
/// when both sides have the same type name; otherwise the existing target value is filled member by
/// member and set back.
/// </summary>
static void CopyPropertyValue( object source , object target , BindingFlags flags , PropertyInfo targetProperty , PropertyInfo sourceProperty , object targetValue , object sourceValue )
{
    if( ( targetValue == null ) && !targetProperty.PropertyType.IsValueType && ( targetProperty.PropertyType != typeof( string ) ) )
    {
        if( targetProperty.PropertyType.IsArray )
        {
            targetValue = Activator.CreateInstance( targetProperty.PropertyType.GetElementType() );
        }
        else
        {
            targetValue = Activator.CreateInstance( targetProperty.PropertyType );
        }
    }

    if( !targetProperty.PropertyType.IsValueType && ( targetProperty.PropertyType != typeof( string ) ) )
    {
        CopyMembers( sourceValue , targetValue , string.Empty , flags );

        targetProperty.SetValue( target , targetValue , null );
    }
    else
    {
        if( targetProperty.PropertyType.FullName == sourceProperty.PropertyType.FullName )
        {
            object value = sourceProperty.GetValue( source , null );

            targetProperty.SetValue( target , value , null );
        }
        else
        {
            if( targetValue != null )
            {
                CopyMembers( sourceValue , targetValue , string.Empty , flags );

                targetProperty.SetValue( target , targetValue , null );
            }
        }
    }
}

/// <summary>
/// Builds a new array of the target element type, as long as the source array. Primitive and string
/// elements are copied as they are; any other element is a new instance, made with its
/// parameterless constructor and filled recursively.
/// </summary>
static void CopyArrayProperty( object source , object target , BindingFlags flags , PropertyInfo targetProperty , PropertyInfo sourceProperty , object sourceArray )
{
    int length = ( int )sourceArray.GetType().InvokeMember( "Length" , BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty , null , sourceArray , null );
    Array copy = Array.CreateInstance( targetProperty.PropertyType.GetElementType() , length );
    Array items = ( Array )sourceProperty.GetValue( source , null );
    Type elementType = targetProperty.PropertyType.GetElementType();

    for( int index = 0 ; index < items.Length ; index++ )
    {
        object item = items.GetValue( index );

        if( elementType.IsPrimitive || elementType == typeof( string ) )
        {
            copy.SetValue( item , index );
            continue;
        }

        object itemCopy = Activator.CreateInstance( targetProperty.PropertyType.GetElementType() );

        CopyMembers( item , itemCopy , string.Empty , flags );
        copy.SetValue( itemCopy , index );
    }

    targetProperty.SetValue( target , copy , null );
}

/// <summary>
/// Raises the m_Quitted flag before asking Unity to quit; runInBackground is switched on before
/// Application.Quit.
/// </summary>
public static void QuitApplication()
{
    Application.runInBackground = true;

    CGameSys.m_Quitted = true;

    Application.Quit();
}

}
