namespace Windows.Win32.Graphics.Gdi;

internal unsafe partial struct LOGFONTW
{
    internal int lfHeight;

    internal int lfWidth;

    internal int lfEscapement;

    internal int lfOrientation;

    internal int lfWeight;

    internal byte lfItalic;

    internal byte lfUnderline;

    internal byte lfStrikeOut;

    internal byte lfCharSet;

    internal byte lfOutPrecision;

    internal byte lfClipPrecision;

    internal byte lfQuality;

    internal byte lfPitchAndFamily;

    /// <summary>LF_FACESIZE (32) characters, null-terminated.</summary>
    internal fixed char lfFaceName[32];
}
