using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.DirectWrite;

/// <summary>
/// Receives the drawing calls of IDWriteTextLayout.Draw (dwrite.h); only passed as a parameter,
/// no method is called, so no vtable slot is declared.
/// </summary>
[ComImport]
[Guid("EF8A8135-5CC6-45FE-8825-C5A0724EB819")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDWriteTextRenderer
{
}

/// <summary>OpenType feature settings for a text range; only passed as a parameter.</summary>
[ComImport]
[Guid("55F1112B-1DC2-4B3C-9541-F46894ED85B6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDWriteTypography
{
}

/// <summary>How digits are substituted for a locale; only passed as a parameter.</summary>
[ComImport]
[Guid("14885CC9-BAB0-4F90-B6ED-5C366A2CD03D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDWriteNumberSubstitution
{
}
