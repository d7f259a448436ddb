using Windows.Win32.Foundation;

namespace Windows.Win32.Graphics.DirectWrite;

/// <summary>Layouts as in dwrite.h; the field order is the native one.</summary>
internal struct DWRITE_FONT_METRICS
{
    internal ushort designUnitsPerEm;
    internal ushort ascent;
    internal ushort descent;
    internal short lineGap;
    internal ushort capHeight;
    internal ushort xHeight;
    internal short underlinePosition;
    internal ushort underlineThickness;
    internal short strikethroughPosition;
    internal ushort strikethroughThickness;
}

internal struct DWRITE_GLYPH_METRICS
{
    internal int leftSideBearing;
    internal uint advanceWidth;
    internal int rightSideBearing;
    internal int topSideBearing;
    internal uint advanceHeight;
    internal int bottomSideBearing;
    internal int verticalOriginY;
}

internal struct DWRITE_GLYPH_OFFSET
{
    internal float advanceOffset;
    internal float ascenderOffset;
}

internal struct DWRITE_MATRIX
{
    internal float m11;
    internal float m12;
    internal float m21;
    internal float m22;
    internal float dx;
    internal float dy;
}

internal struct DWRITE_TRIMMING
{
    internal DWRITE_TRIMMING_GRANULARITY granularity;
    internal uint delimiter;
    internal uint delimiterCount;
}

/// <summary>
/// The font face is a COM reference, so this struct is marshalled (passed with <c>in</c>, not by
/// pointer); the glyph arrays are raw pointers the caller keeps pinned for the call.
/// </summary>
internal unsafe struct DWRITE_GLYPH_RUN
{
    internal IDWriteFontFace fontFace;
    internal float fontEmSize;
    internal uint glyphCount;
    internal ushort* glyphIndices;
    internal float* glyphAdvances;
    internal DWRITE_GLYPH_OFFSET* glyphOffsets;
    internal BOOL isSideways;
    internal uint bidiLevel;
}

internal struct DWRITE_INLINE_OBJECT_METRICS
{
    internal float width;
    internal float height;
    internal float baseline;
    internal BOOL supportsSideways;
}

/// <summary>How far the drawn ink reaches past each edge of the layout box, in DIPs; a negative
/// value means the ink stays inside that edge.</summary>
internal struct DWRITE_OVERHANG_METRICS
{
    internal float left;
    internal float top;
    internal float right;
    internal float bottom;
}

internal struct DWRITE_FONT_FEATURE
{
    internal DWRITE_FONT_FEATURE_TAG nameTag;
    internal uint parameter;
}

internal struct DWRITE_TEXT_RANGE
{
    internal uint startPosition;
    internal uint length;
}

internal struct DWRITE_LINE_METRICS
{
    internal uint length;
    internal uint trailingWhitespaceLength;
    internal uint newlineLength;
    internal float height;
    internal float baseline;
    internal BOOL isTrimmed;
}

internal struct DWRITE_TEXT_METRICS
{
    internal float left;
    internal float top;
    internal float width;
    internal float widthIncludingTrailingWhitespace;
    internal float height;
    internal float layoutWidth;
    internal float layoutHeight;
    internal uint maxBidiReorderingDepth;
    internal uint lineCount;
}

internal struct DWRITE_SCRIPT_ANALYSIS
{
    internal ushort script;
    internal DWRITE_SCRIPT_SHAPES shapes;
}

/// <summary>Bit fields in one byte: breakConditionBefore (2 bits), breakConditionAfter (2),
/// isWhitespace (1), isSoftHyphen (1), padding (2).</summary>
internal struct DWRITE_LINE_BREAKPOINT
{
    internal byte _bitfield;
}

internal unsafe struct DWRITE_TYPOGRAPHIC_FEATURES
{
    internal DWRITE_FONT_FEATURE* features;
    internal uint featureCount;
}

/// <summary>Bit fields in 16 bits: isShapedAlone (1), reserved1 (1), canBreakShapingAfter (1),
/// reserved (13).</summary>
internal struct DWRITE_SHAPING_TEXT_PROPERTIES
{
    internal ushort _bitfield;
}

/// <summary>Bit fields in 16 bits: justification (4), isClusterStart (1), isDiacritic (1),
/// isZeroWidthSpace (1), reserved (9).</summary>
internal struct DWRITE_SHAPING_GLYPH_PROPERTIES
{
    internal ushort _bitfield;
}
