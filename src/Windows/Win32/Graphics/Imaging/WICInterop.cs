/*
 * Declares managed views of Windows Imaging Component COM interfaces, plus the enums and structs
 * their methods take, so the runtime can call native imaging objects through their vtables.
 * IWICImagingFactory is the starting point: its Create methods return decoders, encoders, bitmaps,
 * streams, palettes, color contexts and transform objects such as the scaler, format converter and
 * flip-rotator. Decoding goes from a decoder to its frames, which are IWICBitmapSource objects.
 * Transform objects are initialized with a source and are sources themselves, so they chain until
 * CopyPixels pulls the final pixels into a caller buffer. Encoding goes the other way, from an
 * encoder bound to a stream down to frames that are committed before the encoder.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.Com;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32.Graphics.Imaging
{
    /// <summary>
    /// Implicit values 0, 1 and 2 follow declaration order and are passed unchanged to
    /// IWICBitmapEncoder.Initialize, so inserting or reordering members changes what the native
    /// encoder receives.
    /// </summary>
    internal enum WICBitmapEncoderCacheOption { WICBitmapEncoderCacheInMemory, WICBitmapEncoderCacheTempFile, WICBitmapEncoderNoCache };
    /// <summary>
    /// None and Solid share the value 0 and are interchangeable. The value reaches native code
    /// through IWICFormatConverter.Initialize.
    /// </summary>
    internal enum WICBitmapDitherType
    {
        WICBitmapDitherTypeNone = 0x00000000, // Solid color
        WICBitmapDitherTypeSolid = 0x00000000,
        WICBitmapDitherTypeOrdered4x4 = 0x00000001, // 4x4 ordered dither
        WICBitmapDitherTypeOrdered8x8 = 0x00000002, // 8x8 ordered dither
        WICBitmapDitherTypeOrdered16x16 = 0x00000003, // 16x16 ordered dither
        WICBitmapDitherTypeSpiral4x4 = 0x00000004, // 4x4 spiral dither
        WICBitmapDitherTypeSpiral8x8 = 0x00000005, // 8x8 spiral dither
        WICBitmapDitherTypeDualSpiral4x4 = 0x00000006, // 4x4 dual spiral dither
        WICBitmapDitherTypeDualSpiral8x8 = 0x00000007, // 8x8 dual spiral dither
        WICBitmapDitherTypeErrorDiffusion = 0x00000008, // Error diffusion
    }
    /// <summary>
    /// Read back through IWICColorContext.GetType. Zero means none of the InitializeFrom methods
    /// has been applied to the context yet.
    /// </summary>
    internal enum WICColorContextType
    {
        WICColorContextUninitialized = 0x00000000,
        WICColorContextProfile = 0x00000001,
        WICColorContextExifColorSpace = 0x00000002
    }
    /// <summary>
    /// Used by IWICPalette.InitializePredefined, GetType and the converter's paletteTranslate
    /// argument. Custom (0) pairs with colors supplied through InitializeCustom rather than a fixed
    /// table.
    /// </summary>
    internal enum WICBitmapPaletteType
    {
        WICBitmapPaletteTypeCustom = 0x00000000, // Arbitrary custom palette provided by client.
        WICBitmapPaletteTypeMedianCut = 0x00000001, // Median cut palette.
        WICBitmapPaletteTypeFixedBW = 0x00000002, // Fixed black and white palette.
        WICBitmapPaletteTypeFixedHalftone8 = 0x00000003, // Fixed 8 color halftone palette.
        WICBitmapPaletteTypeFixedHalftone27 = 0x00000004, // Fixed 27 color halftone palette.
        WICBitmapPaletteTypeFixedHalftone64 = 0x00000005, // Fixed 64 color halftone palette.
        WICBitmapPaletteTypeFixedHalftone125 = 0x00000006, // Fixed 125 color halftone palette.
        WICBitmapPaletteTypeFixedHalftone216 = 0x00000007, // Fixed 216 color halftone palette.
        /// <summary>
        /// FixedWebPalette reuses the value 7 of FixedHalftone216, so a C# switch cannot give both
        /// names their own case labels; duplicate constant labels do not compile.
        /// </summary>
        WICBitmapPaletteTypeFixedWebPalette = WICBitmapPaletteTypeFixedHalftone216, // Fixed Web palette.
        WICBitmapPaletteTypeFixedHalftone252 = 0x00000008, // Fixed 252 color halftone palette.
        WICBitmapPaletteTypeFixedHalftone256 = 0x00000009, // Fixed 256 color halftone palette.
        WICBitmapPaletteTypeFixedGray4 = 0x0000000A, // Fixed 4 color grayscale palette.
        WICBitmapPaletteTypeFixedGray16 = 0x0000000B, // Fixed 16 color grayscale palette.
        WICBitmapPaletteTypeFixedGray256 = 0x0000000C  // Fixed 256 color grayscale palette.
    }

    /// <summary>
    /// Each component kind is a single bit, so kinds combine with OR. WICAllComponents is
    /// 0x01|0x02|0x04|0x08|0x10|0x20 = 0x3F, all six together. CreateComponentEnumerator takes the
    /// mask as a uint, so callers cast it.
    /// </summary>
    internal enum WICComponentType
    {
        WICDecoder = 0x00000001,
        WICEncoder = 0x00000002,
        WICPixelFormatConverter = 0x00000004,
        WICMetadataReader = 0x00000008,
        WICMetadataWriter = 0x00000010,
        WICPixelFormat = 0x00000020,
        WICAllComponents = 0x0000003F,
    }

    /// <summary>
    /// The explicit int base matches the 32-bit value the decoder-creating factory methods and
    /// IWICBitmapDecoder.Initialize expect.
    /// </summary>
    internal enum WICDecodeOptions : int
    {
        WICDecodeMetadataCacheOnDemand = 0x00000000,
        WICDecodeMetadataCacheOnLoad = 0x00000001,
    }

    /// <summary>
    /// Passed to CreateBitmapFromHBITMAP to say how the source bitmap's alpha channel is treated.
    /// </summary>
    internal enum WICBitmapAlphaChannelOption
    {
        WICBitmapUseAlpha = 0x00000000,
        WICBitmapUsePremultipliedAlpha = 0x00000001,
        WICBitmapIgnoreAlpha = 0x00000002,
    }

    /// <summary>
    /// Passed to CreateBitmap and CreateBitmapFromSource. The numeric values, not the names, reach
    /// native code, so they must stay as declared.
    /// </summary>
    internal enum WICBitmapCreateCacheOption
    {
        WICBitmapNoCache = 0x00000000,
        WICBitmapCacheOnDemand = 0x00000001,
        WICBitmapCacheOnLoad = 0x00000002,
    }
    /// <summary>
    /// Field order X, Y, Width, Height is the native layout, and a struct's default sequential
    /// layout keeps it, so a pointer to a local WICRect can go straight to CopyPixels or
    /// WriteSource. Width and Height are extents: a rect at (10, 20) sized 30 by 40 covers columns
    /// 10 to 39 and rows 20 to 59.
    /// </summary>
    internal struct WICRect
    {
        public int X, Y, Width, Height;
    }

    /// <summary>
    /// Sequential layout keeps the fields in native order. The raw pointers make this an unmanaged
    /// struct that owns nothing, so the bytes behind Pattern and Mask must stay valid for as long
    /// as native code reads them. CharSet has no effect because there are no string fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct WICBitmapPattern
    {
        public ulong Position;
        public uint Length;
        public byte* Pattern;
        public byte* Mask;
        public BOOL EndOfStream;
    }


    /// <summary>
    /// Implicit values 0 to 4 follow declaration order and go unchanged to
    /// IWICBitmapScaler.Initialize.
    /// </summary>
    internal enum WICBitmapInterpolationMode
    {
        WICBitmapInterpolationModeNearestNeighbor,
        WICBitmapInterpolationModeLinear,
        WICBitmapInterpolationModeCubic,
        WICBitmapInterpolationModeFant,
        WICBitmapInterpolationModeHighQualityCubic,
    }

    /// <summary>
    /// Rotations use the low values 0 to 3, and the two flips use the separate bits 0x08 and 0x10,
    /// so one rotation and flips can be ORed together. For example, Rotate90 | FlipVertical gives
    /// 0x11.
    /// </summary>
    internal enum WICBitmapTransformOptions
    {

        WICBitmapTransformRotate0 = 0x00000000,
        WICBitmapTransformRotate90 = 0x00000001,
        WICBitmapTransformRotate180 = 0x00000002,
        WICBitmapTransformRotate270 = 0x00000003,
        WICBitmapTransformFlipHorizontal = 0x00000008,
        WICBitmapTransformFlipVertical = 0x00000010,
    }

    /// <summary>
    /// No method here uses PreserveSig, so a failing HRESULT is thrown as an exception. A method
    /// declared with a return value maps that value to the native method's trailing out pointer,
    /// for example the decoder that CreateDecoderFromFilename returns.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("EC5EC8A9-C395-4314-9C77-54D7A935FF70")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICImagingFactory
    {
        /// <summary>
        /// The vendor Guid is a raw pointer so it can be null, meaning no preferred vendor.
        /// Otherwise callers pass the address of a local Guid.
        /// </summary>
        public unsafe IWICBitmapDecoder CreateDecoderFromFilename(
            [In] PCWSTR wzFilename,
            [In, Optional] Guid* pguidVendor,
            [In] GENERIC_ACCESS_RIGHTS dwDesiredAccess,
            [In] WICDecodeOptions metadataOptions
        );
        public unsafe IWICBitmapDecoder CreateDecoderFromStream(
            [In] IStream pIStream,
            [In, Optional] Guid* pguidVendor,
            [In] WICDecodeOptions metadataOptions);
        /// <summary>
        /// hFile is a native file handle passed as a pointer-sized integer. The decoder reads
        /// through it, so the caller keeps it open while the decoder is used.
        /// </summary>
        public unsafe IWICBitmapDecoder CreateDecoderFromFileHandle(
            [In] nuint hFile,
            [In, Optional] Guid* pguidVendor,
            [In] WICDecodeOptions metadataOptions);
        /// <summary>
        /// clsidComponent points at the class id of the component to describe. The info object
        /// comes back through the out parameter instead of a return value.
        /// </summary>
        public unsafe void CreateComponentInfo(
            [In] Guid* clsidComponent,
            [Out] out IWICComponentInfo ppIInfo);
        public unsafe IWICBitmapDecoder CreateDecoder(
            [In] Guid* guidContainerFormat,
            [In] Guid* pguidVendor);
        public unsafe IWICBitmapEncoder CreateEncoder(
            [In] Guid* guidContainerFormat,
            [In] Guid* pguidVendor);
        public void CreatePalette(
            [Out] out IWICPalette ppIPalette);
        public void CreateFormatConverter(
            [Out] out IWICFormatConverter ppIFormatConverter);
        public void CreateBitmapScaler(
            [Out] out IWICBitmapScaler ppIBitmapScaler);
        public void CreateBitmapClipper(
            [Out] out IWICBitmapClipper ppIBitmapClipper);
        public void CreateBitmapFlipRotator(
             [Out] out IWICBitmapFlipRotator ppIBitmapFlipRotator);
        public void CreateStream(
             [Out] out IWICStream ppIWICStream);
        public void CreateColorContext(
             [Out] out IWICColorContext ppIWICColorContext);
        public void CreateColorTransformer(
             [Out] out IWICColorTransform ppIWICColorTransform);
        /// <summary>
        /// Allocates a bitmap of uiWidth by uiHeight in the format that pixelFormat points to.
        /// option controls when its pixel memory is allocated.
        /// </summary>
        public unsafe void CreateBitmap(
            [In] uint uiWidth,
            [In] uint uiHeight,
            [In] Guid* pixelFormat,
            [In] WICBitmapCreateCacheOption option,
           [Out] out IWICBitmap ppIBitmap);

        public void CreateBitmapFromSource(
            [In] IWICBitmapSource pIBitmapSource,
            [In] WICBitmapCreateCacheOption option,
           [Out] out IWICBitmap ppIBitmap
);
        public void CreateBitmapFromSourceRect(
            [In] IWICBitmapSource pIBitmapSource,
            [In] uint x,
            [In] uint y,
            [In] uint width,
            [In] uint height,
           [Out] out IWICBitmap ppIBitmap
);
        /// <summary>
        /// SizeParamIndex 4 makes cbBufferSize the marshalled length of pbBuffer. cbStride is bytes
        /// per row, so 100 pixels at 4 bytes each give a stride of 400, and 50 rows need a buffer
        /// of at least 400 * 50 = 20000 bytes.
        /// </summary>
        public unsafe void CreateBitmapFromMemory(
               [In] uint uiWidth,
               [In] uint uiHeight,
               [In] Guid* pixelFormat,
               [In] uint cbStride,
               [In] uint cbBufferSize,
               [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] pbBuffer,
               [Out] out IWICBitmap ppIBitmap
            );
        /// <summary>
        /// Copies a GDI bitmap into a new WIC bitmap. The palette handle applies to palettized
        /// bitmaps, and options decides how alpha is read.
        /// </summary>
        public void CreateBitmapFromHBITMAP(
            [In] HBITMAP hBitmap,
            [In] HPALETTE hPalette,
            [In] WICBitmapAlphaChannelOption options,
           [Out] out IWICBitmap ppIBitmap);

        public void CreateBitmapFromHICON(
            [In] HICON hIcon,
           [Out] out IWICBitmap ppIBitmap);


        /// <summary>
        /// Takes WICComponentType bits as a plain uint, so callers cast the enum. The result is a
        /// generic enumerator whose items must be queried for the specific component interface.
        /// </summary>
        public void CreateComponentEnumerator(
            [In] uint componentTypes,
            [In] uint options,
           [Out] out IEnumUnknown ppIEnumUnknown);

        /// <summary>
        /// Both fast-encoder creators return an IWICFastMetadataEncoder tied to the given decoder
        /// or frame. Metadata written through its query writer takes effect on its Commit.
        /// </summary>
        public void CreateFastMetadataEncoderFromDecoder(
            [In] IWICBitmapDecoder pIDecoder,
           [Out] out IWICFastMetadataEncoder ppIFastEncoder);
        public void CreateFastMetadataEncoderFromFrameDecode(
            [In] IWICBitmapFrameDecode pIFrameDecoder,
           [Out] out IWICFastMetadataEncoder ppIFastEncoder);
        public unsafe void CreateQueryWriter(
            [In] Guid* guidMetadataFormat,
            [In] Guid* pguidVendor,
           [Out] out IWICMetadataQueryWriter ppIQueryWriter);
        /// <summary>
        /// Builds a writer pre-filled with the reader's metadata, which lets callers copy metadata
        /// from a decoded frame to one being encoded.
        /// </summary>
        public unsafe void CreateQueryWriterFromReader(
            [In] IWICMetadataQueryReader pIQueryReader,
            [In] Guid* pguidVendor,
           [Out] out IWICMetadataQueryWriter ppIQueryWriter);
    }
    /// <summary>
    /// Describes a registered codec or other component, obtained from CreateComponentInfo or from a
    /// decoder's or encoder's GetxxxInfo.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("23BC3F0A-698B-4357-886B-F24D50671334")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICComponentInfo
    {
        public unsafe void GetComponentType(
             [Out] WICComponentType* pType);
        public unsafe void GetCLSID(
   [Out] Guid* pclsid);
        public void GetSigningStatus(
    [Out] out uint pStatus);
        /// <summary>
        /// The string getters share a two-call pattern: pass 0 and a null buffer to learn the
        /// needed length in pcchActual, then allocate that many chars and call again. The buffer is
        /// optional for that first call.
        /// </summary>
        public void GetAuthor(
    [In] uint cchAuthor,
    [In, Optional] Windows.Win32.Foundation.PWSTR wzAuthor,
    [Out] out uint pcchActual);
        public unsafe void GetVendorGUID(
             [Out] Guid* pguidVendor);
        public void GetVersion(
         [In] uint cchVersion,
         [In, Optional] Windows.Win32.Foundation.PWSTR wzVersion,
         [Out] out uint pcchActual);
        public void GetSpecVersion(
         [In] uint cchSpecVersion,
         [In, Optional] Windows.Win32.Foundation.PWSTR wzSpecVersion,
         [Out] out uint pcchActual);
        public void GetFriendlyName(
         [In] uint cchFriendlyName,
         [In, Optional] Windows.Win32.Foundation.PWSTR wzFriendlyName,
         [Out] out uint pcchActual);
    }

    /// <summary>
    /// Base of every pixel-producing interface. Derived declarations repeat these five members
    /// first so their positions in the derived vtable match the native layout.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000120-A8F2-4877-BA0A-FD2B6645FB94")]
    [SupportedOSPlatform("windows5.1.2600")]
    internal interface IWICBitmapSource
    {
        public void GetSize(
            [Out] out uint puiWidth,
            [Out] out uint puiHeight);
        public unsafe void GetPixelFormat(
            [Out] Guid* pPixelFormat);
        public void GetResolution(
            [Out] out double pDpiX,
            [Out] out double pDpiY);
        public void CopyPalette(
            [In] IWICPalette pIPalette);
        /// <summary>
        /// A null prc copies the whole image. SizeParamIndex 2 sizes the marshalled array from
        /// cbBufferSize. Copying a 30 by 40 rect at 4 bytes per pixel needs a stride of at least
        /// 120 and a buffer of 120 * 40 = 4800 bytes, filled in place since the array is [In, Out].
        /// </summary>
        public unsafe void CopyPixels(
            [In, Optional] WICRect* prc,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbBuffer);
    }

    /// <summary>
    /// Repeats the IWICBitmapSource members ahead of its own, because a COM-imported interface's
    /// vtable is laid out from its own declarations only.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3B16811B-6A43-4EC9-A813-3D930C13B940")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICBitmapFrameDecode : IWICBitmapSource
    {
        public void GetSize(
            [Out] out uint puiWidth,
            [Out] out uint puiHeight);
        public unsafe void GetPixelFormat(
            [Out] Guid* pPixelFormat);
        public void GetResolution(
  [Out] out double pDpiX,
  [Out] out double pDpiY);
        public void CopyPalette(
            [In] IWICPalette pIPalette);
        public unsafe void CopyPixels(
            [In, Optional] WICRect* prc,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbBuffer);
        public void GetMetadataQueryReader(
          [Out] out IWICMetadataQueryReader ppIMetadataQueryReader);
        /// <summary>
        /// Call with cCount 0 and a null array to get the count, then pass an array of that length.
        /// The array is [In, Out] because the callee fills context objects the caller supplies,
        /// typically made with CreateColorContext.
        /// </summary>
        public void GetColorContexts(
            [In] uint cCount,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IWICColorContext[] ppIColorContexts,
            [Out] out uint pcActualCount);
        public void GetThumbnail(
          [Out] out IWICBitmapSource ppIThumbnail);
    }

    /// <summary>
    /// Per frame, call Initialize first, then SetSize, SetResolution and SetPixelFormat, then
    /// WritePixels or WriteSource, and Commit last. The parent encoder commits only after its
    /// frames have.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000105-a8f2-4877-ba0a-fd2b6645fb94")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICBitmapFrameEncode
    {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'IWICBitmapFrameEncode.Initialize(IPropertyBag2)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        public void Initialize(
            [In] Windows.Win32.System.Com.StructuredStorage.IPropertyBag2 pIEncoderOptions);
        public void SetSize(
            [In] uint uiWidth,
            [In] uint uiHeight);
        public void SetResolution(
            [In] double dpiX,
            [In] double dpiY);
        /// <summary>
        /// The pointer is not marshalled, so the encoder can write back through it the format it
        /// will actually use. Callers should read the Guid after the call before laying out pixel
        /// data.
        /// </summary>
        public unsafe void SetPixelFormat(
            [In] Guid* pPixelFormat);
        public void SetColorContexts(
            [In] uint cCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IWICColorContext[] ppIColorContext);
        public void SetPalette(
            [In] IWICPalette pIPalette);
        public void SetThumbnail(
            [In] IWICBitmapSource pIThumbnail);
        /// <summary>
        /// lineCount rows of cbStride bytes each. SizeParamIndex 2 makes cbBufferSize the array
        /// length, so writing 10 rows at stride 400 passes a buffer of at least 4000 bytes.
        /// Repeated calls continue with the following rows.
        /// </summary>
        public void WritePixels(
            [In] uint lineCount,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbPixels);
        public unsafe void WriteSource(
            [In] IWICBitmapSource pIBitmapSource,
            [In, Optional] WICRect* prc);
        /// <summary>
        /// Finalizes this frame. Pixel and metadata setters should not be used on the frame
        /// afterwards.
        /// </summary>
        public void Commit();
        public void GetMetadataQueryWriter(
            [Out] out IWICMetadataQueryWriter ppIMetadataQueryWriter);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'IWICBitmapFrameEncode.Initialize(IPropertyBag2)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
    }

    /// <summary>
    /// Reads metadata by query path, and GetEnumerator lists the paths available at this level.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("30989668-E1C9-4597-B395-458EEDB808DF")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICMetadataQueryReader
    {
        public unsafe void GetContainerFormat(
             [Out] Guid* pguidContainerFormat);
        /// <summary>
        /// Uses the same two-call sizing as the component info strings: pass 0 and null to get
        /// pcchActualLength, then call again with a buffer of that size.
        /// </summary>
        public void GetLocation(
            [In] uint cchMaxLength,
            [In, Out, Optional] Windows.Win32.Foundation.PWSTR wzNamespace,
            [Out] out uint pcchActualLength);
        /// <summary>
        /// The caller passes an initialized PROPVARIANT, and it is filled in place. Because the
        /// callee may allocate memory owned by the variant, callers clear it with PropVariantClear
        /// when done.
        /// </summary>
        public void GetMetadataByName(
            [In] Windows.Win32.Foundation.PCWSTR wzName,
            ref Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pvarValue);
        public void GetEnumerator(
          [Out] out IEnumString ppIEnumString);
    }

    /// <summary>
    /// Redeclares the reader's members with new, in the reader's order, so SetMetadataByName and
    /// RemoveMetadataByName land at the vtable positions after them.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A721791A-0DEF-4D06-BD91-2118BF1DB10B")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICMetadataQueryWriter : IWICMetadataQueryReader
    {
        public new unsafe void GetContainerFormat(
             [Out] Guid* pguidContainerFormat);
        public new void GetLocation(
            [In] uint cchMaxLength,
            [In, Out, Optional] Windows.Win32.Foundation.PWSTR wzNamespace,
            [Out] out uint pcchActualLength);
        public new void GetMetadataByName(
            [In] Windows.Win32.Foundation.PCWSTR wzName,
            ref Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pvarValue);
        public new void GetEnumerator(
          [Out] out IEnumString ppIEnumString);
        /// <summary>
        /// The value is passed by read-only reference, so the variant is read in place and not
        /// copied. The caller still owns and clears it.
        /// </summary>
        public void SetMetadataByName(
            [In] Windows.Win32.Foundation.PCWSTR wzName,
            in Windows.Win32.System.Com.StructuredStorage.PROPVARIANT pvarValue);
        public void RemoveMetadataByName(
            [In] Windows.Win32.Foundation.PCWSTR wzName);
    }

    /// <summary>
    /// Obtained from IWICBitmap.Lock. Its members describe the locked region, and the region's
    /// memory belongs to the lock.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000123-a8f2-4877-ba0a-fd2b6645fb94")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICBitmapLock
    {
        public void GetSize(
             [Out] out uint puiWidth,
             [Out] out uint puiHeight);
        public void GetStride(
             [Out] out uint pcbStride);
        /// <summary>
        /// Writes the address of the locked pixels into *ppbData and their byte count into
        /// pcbBufferSize. The address is meaningful only while the lock object is alive, so the
        /// lock should be released only after every access through it is done.
        /// </summary>
        public unsafe void GetDataPointer(
             [Out] out uint pcbBufferSize,
             byte** ppbData);
        public unsafe void GetPixelFormat(
             [Out] Guid* pPixelFormat);
    }
    /// <summary>
    /// A source that resamples another source. Its IWICBitmapSource members are redeclared first
    /// for vtable order and return scaled data only after Initialize has bound a source.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000302-a8f2-4877-ba0a-fd2b6645fb94")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICBitmapScaler : IWICBitmapSource
    {
        public new void GetSize(
          [Out] out uint puiWidth,
          [Out] out uint puiHeight);
        public new unsafe void GetPixelFormat(
            [Out] Guid* pPixelFormat);
        public new void GetResolution(
            [Out] out double pDpiX,
            [Out] out double pDpiY);
        public new void CopyPalette(
            [In] IWICPalette pIPalette);
        public new unsafe void CopyPixels(
            [In, Optional] WICRect* prc,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbBuffer
        );
        /// <summary>
        /// Binds pISource and the target size. For example, 200 by 100 scaled with uiWidth 100 and
        /// uiHeight 50 makes GetSize report 100 by 50.
        /// </summary>
        public void Initialize(
            [In] IWICBitmapSource pISource,
            [In] uint uiWidth,
            [In] uint uiHeight,
            [In] WICBitmapInterpolationMode mode);
    }

    /// <summary>
    /// A source that converts pixels between two color contexts. Like the scaler, it redeclares the
    /// base members before its own Initialize.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("b66f034f-d0e2-40ab-b436-6de39e321a94")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICColorTransform : IWICBitmapSource
    {
        public new void GetSize(
          [Out] out uint puiWidth,
          [Out] out uint puiHeight);
        public new unsafe void GetPixelFormat(
            [Out] Guid* pPixelFormat);
        public new void GetResolution(
            [Out] out double pDpiX,
            [Out] out double pDpiY);
        public new void CopyPalette(
            [In] IWICPalette pIPalette);
        public new unsafe void CopyPixels(
            [In, Optional] WICRect* prc,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbBuffer
        );
        /// <summary>
        /// pixelFmtDest points to the output pixel format. Source and destination contexts are
        /// typically built with CreateColorContext and one of its InitializeFrom methods.
        /// </summary>
        public unsafe void Initialize(
            [In] IWICBitmapSource pIBitmapSource,
            [In] IWICColorContext pIContextSource,
            [In] IWICColorContext pIContextDest,
            [In] Guid* pixelFmtDest
        );
    }

    /// <summary>
    /// A source that yields the same image in another pixel format. Base members come first for
    /// vtable order, then Initialize and CanConvert.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICFormatConverter : IWICBitmapSource
    {
        public new void GetSize(
          [Out] out uint puiWidth,
          [Out] out uint puiHeight);
        public new unsafe void GetPixelFormat(
            [Out] Guid* pPixelFormat);
        public new void GetResolution(
            [Out] out double pDpiX,
            [Out] out double pDpiY);
        public new void CopyPalette(
            [In] IWICPalette pIPalette);
        public new unsafe void CopyPixels(
            [In, Optional] WICRect* prc,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbBuffer
        );
        /// <summary>
        /// dstFormat points to the target format. The palette and paletteTranslate matter for
        /// indexed targets, and alphaThresholdPercent is a percentage from 0 to 100 controlling how
        /// alpha maps to transparency in such formats.
        /// </summary>
        public unsafe void Initialize(
            [In] IWICBitmapSource pISource,
            [In] Guid* dstFormat,
            [In] WICBitmapDitherType dither,
            [In] IWICPalette pIPalette,
            [In] double alphaThresholdPercent,
            [In] WICBitmapPaletteType paletteTranslate
        );
        /// <summary>
        /// Both format pointers are read, and the answer is written to *pfCanConvert. Checking
        /// first lets callers choose another route before Initialize fails with an exception.
        /// </summary>
        public unsafe void CanConvert(
            [In] Guid* srcPixelFormat,
            [In] Guid* dstPixelFormat,
            [Out] BOOL* pfCanConvert);
    }


    /// <summary>
    /// Holds either an ICC profile or an EXIF color space value, set by exactly one InitializeFrom
    /// call.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3c613a02-34b2-44ea-9a7c-45aea9c6fd6d")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICColorContext
    {
        public void InitializeFromFilename(
            [In] Windows.Win32.Foundation.PCWSTR wzFilename);
        public void InitializeFromMemory(
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pbBuffer,
            [In] uint cbBufferSize);
        public void InitializeFromExifColorSpace(
            [In] uint value);
        public unsafe void GetType(
             [Out] WICColorContextType* pType);
        /// <summary>
        /// Uses two-call sizing: pass 0 and null to get pcbActual, then a buffer of that many
        /// bytes. SizeParamIndex 0 ties the array length to cbBuffer.
        /// </summary>
        public void GetProfileBytes(
            [In] uint cbBuffer,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] pbBuffer,
            [Out] out uint pcbActual);
        public void GetExifColorSpace(
             [Out] out uint pValue);
    }


    /// <summary>
    /// Redeclares every IStream member with new, in IStream's order, so the four InitializeFrom
    /// methods sit after them in the vtable. One InitializeFrom call picks the backing store before
    /// the stream is read or handed to a decoder or encoder.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("135FF860-22B7-4DDF-B0F6-218F4F299A43")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICStream : IStream
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so callers must check it. A short
        /// read can succeed with fewer bytes, reported through pcbRead when that pointer is not
        /// null.
        /// </summary>
        [PreserveSig]
        public new unsafe HRESULT Read(
                        [Out] void* pv,
                        [In] uint cb,
                        [Out, Optional] uint* pcbRead);
        /// <summary>
        /// Also PreserveSig. A failure comes back as the return value, and pcbWritten may be null
        /// when the count is not needed.
        /// </summary>
        [PreserveSig]
        public new unsafe HRESULT Write(
                        [In] void* pv,
                        [In] uint cb,
                        [Out, Optional] uint* pcbWritten);
        /// <summary>
        /// Reuses System.IO.SeekOrigin because Begin, Current and End are 0, 1 and 2, the same
        /// values as the native seek origins. The new absolute position is written through the
        /// pointer when it is not null.
        /// </summary>
        public new unsafe void Seek(
                        [In] long dlibMove,
                        [In] SeekOrigin dwOrigin,
                        [Out, Optional] ulong* plibNewPosition);
        public new void SetSize(
                        [In] ulong libNewSize);
        public new unsafe void CopyTo(
                        [In] IStream pstm,
                        [In] ulong cb,
                        [Out, Optional] ulong* pcbRead,
                        [Out, Optional] ulong* pcbWritten);
        public new void Commit(
                        [In, MarshalAs(UnmanagedType.U4)] STGC grfCommitFlags);
        public new void Revert();
        public new void LockRegion(
                        [In] ulong libOffset,
                        [In] ulong cb,
                        [In, MarshalAs(UnmanagedType.U4)] LOCKTYPE dwLockType);
        public new void UnlockRegion(
                        [In] ulong libOffset,
                        [In] ulong cb,
                        [In] uint dwLockType);
        public new unsafe void Stat(
                        [Out] STATSTG* pstatstg,
                        [In, MarshalAs(UnmanagedType.U4)] STATFLAG grfStatFlag);
        public new void Clone(
                        [Out] out IStream ppstm);
        public void InitializeFromIStream(
                        [In] IStream pIStream);
        /// <summary>
        /// dwDesiredAccess takes generic access rights as a plain uint and decides whether the
        /// stream reads, writes or both.
        /// </summary>
        public void InitializeFromFilename(
                        [In] Windows.Win32.Foundation.PCWSTR wzFileName,
                        [In] uint dwDesiredAccess);
        /// <summary>
        /// SizeParamIndex 1 makes cbBufferSize the marshalled length, so it should equal or be
        /// below pbBuffer.Length.
        /// </summary>
        public void InitializeFromMemory(
                        [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pbBuffer,
                        [In] uint cbBufferSize);
        /// <summary>
        /// Exposes a window of another stream starting at ulOffset and at most ulMaxSize bytes
        /// long. For example, offset 512 with max 1024 limits reads to bytes 512 to 1535 of the
        /// parent.
        /// </summary>
        public void InitializeFromIStreamRegion(
                        [In] IStream pIStream,
                        [In] ulong ulOffset,
                        [In] ulong ulMaxSize);
    }

    /// <summary>
    /// Declares no members of its own, so a clipper from CreateBitmapClipper is used only through
    /// IWICBitmapSource, which the runtime reaches by querying for that interface.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("e4fbcf03-223d-4e81-9333-d635556dd1b5")]

    internal interface IWICBitmapClipper : IWICBitmapSource
    {
    }

    /// <summary>
    /// The palette's colors are 32-bit values, one uint per color. One of the four Initialize
    /// methods fills it before the getters are useful.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000040-a8f2-4877-ba0a-fd2b6645fb94")]
    [SupportedOSPlatform("windows5.1.2600")]
    internal interface IWICPalette
    {
        public void InitializePredefined(
            [In] WICBitmapPaletteType ePaletteType,
            [In] BOOL fAddTransparentColor);
        /// <summary>
        /// SizeParamIndex 1 takes the marshalled length from cCount, so pColors must hold at least
        /// cCount entries.
        /// </summary>
        public void InitializeCustom(
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] uint[] pColors,
            [In] uint cCount);
        /// <summary>
        /// Builds a palette of up to cCount colors chosen from the pixels of pISurface.
        /// fAddTransparentColor reserves an entry for transparency.
        /// </summary>
        public void InitializeFromBitmap(
            [In] IWICBitmapSource pISurface,
            [In] uint cCount,
            [In] BOOL fAddTransparentColor);
        public void InitializeFromPalette(
            [In] IWICPalette pIPalette);
        public unsafe void GetType(
             [Out] WICBitmapPaletteType* pePaletteType);
        public void GetColorCount(
            [Out] out uint pcCount);
        /// <summary>
        /// Two-call pattern: GetColorCount sizes the array, then GetColors fills it and reports in
        /// pcActualColors how many entries were written.
        /// </summary>
        public void GetColors(
            [In] uint cCount,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] uint[] pColors,
            [Out] out uint pcActualColors);
        public unsafe void IsBlackWhite(
            [Out] BOOL* pfIsBlackWhite);
        public unsafe void IsGrayscale(
            [Out] BOOL* pfIsGrayscale);
        public unsafe void HasAlpha(
            [Out] BOOL* pfHasAlpha);
    }

    /// <summary>
    /// Edits metadata of an existing image in place. Changes made through its query writer are
    /// written out by Commit.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("b84e2c09-78c9-4ac4-8bd3-524ae1663a2f")]
    [SupportedOSPlatform("windows5.1.2600")]

    internal interface IWICFastMetadataEncoder
    {
        public void Commit();
        public void GetMetadataQueryWriter(
             [Out] out IWICMetadataQueryWriter ppIMetadataQueryWriter);
    }

    /// <summary>
    /// An in-memory source that can also be locked for direct pixel access.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000121-a8f2-4877-ba0a-fd2b6645fb94")]
    internal interface IWICBitmap : IWICBitmapSource
    {
        public new void GetSize(
          [Out] out uint puiWidth,
          [Out] out uint puiHeight);
        public new unsafe void GetPixelFormat(
            [Out] Guid* pPixelFormat);
        public new void GetResolution(
            [Out] out double pDpiX,
            [Out] out double pDpiY);
        public new void CopyPalette(
            [In] IWICPalette pIPalette);
        /// <summary>
        /// Unlike the other CopyPixels declarations, the array is [Out] only, so its contents are
        /// not marshalled to native code before the call.
        /// </summary>
        public new unsafe void CopyPixels(
            [In, Optional] WICRect* prc,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbBuffer
        );

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'IWICBitmap.Lock(ref WICRect, int, IWICBitmapLock)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        /// <summary>
        /// rcLock selects the region, and flags is a plain int of lock flags. The resulting
        /// IWICBitmapLock must be released before the same region is locked again.
        /// </summary>
        public void Lock([In] ref WICRect rcLock, [In] int flags, [Out] out IWICBitmapLock ppILock);
        public void SetPalette([In] IWICPalette pIPalette);
        public void SetResolution([In] double dpiX, [In] double dpiY);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'IWICBitmap.Lock(ref WICRect, int, IWICBitmapLock)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
    }


    /// <summary>
    /// Created by the factory's CreateDecoder methods. Those built from a filename, stream or
    /// handle are already initialized, while CreateDecoder needs Initialize with a stream before
    /// other calls.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf")]

    internal interface IWICBitmapDecoder
    {
        public void QueryCapability(
            [In] IStream pIStream,
            [Out] out uint pdwCapability);
        public void Initialize(
                [In] IStream pIStream,
                [In] WICDecodeOptions cacheOptions);
        public void GetContainerFormat(
                [Out] out Guid pguidContainerFormat);
        public void GetDecoderInfo(
                [Out] out IWICComponentInfo info);
        public void CopyPalette(
               [In] IWICPalette pIPalette);
        public void GetMetadataQueryReader(
               [Out] out IWICMetadataQueryReader ppIMetadataQueryReader);
        public void GetPreview(
               [Out] out IWICBitmapSource ppIBitmapSource);
        /// <summary>
        /// The array is nullable so the sizing call can pass 0 and null. pcActualCount then gives
        /// the length for the second call.
        /// </summary>
        public void GetColorContexts(
            [In] uint cCount,
            [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IWICColorContext[]? ppIColorContexts,
            [Out] out uint pcActualCount);
        /// <summary>
        /// The out value is nullable because an image may carry no thumbnail.
        /// </summary>
        public void GetThumbnail(
               [Out] out IWICBitmapSource? ppIThumbnail);
        /// <summary>
        /// Valid frame indexes for GetFrame run from 0 to puiFrames - 1. A three-frame image
        /// accepts 0, 1 and 2.
        /// </summary>
        public void GetFrameCount(
               [Out] out uint puiFrames);
        public void GetFrame(
               [In] uint uiFrame,
               [Out] out IWICBitmapFrameDecode ppIBitmapFrame);
    }

    /// <summary>
    /// Bind it to an output stream with Initialize, set container-wide properties, then call
    /// CreateNewFrame once per frame and commit the encoder after its frames.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000103-a8f2-4877-ba0a-fd2b6645fb94")]

    internal interface IWICBitmapEncoder
    {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'IWICBitmapEncoder.Initialize(IStream, WICBitmapEncoderCacheOption)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        public void Initialize(
            [In] IStream pIStream,
            [In] WICBitmapEncoderCacheOption cachOption);
        public void GetContainerFormat(
            [Out] out Guid pguidContainerFormat);
        public void GetEncoderInfo(
            [Out] out IWICComponentInfo ppIInfo);
        public void SetColorContexts(
            [In] uint cCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IWICColorContext[] ppIColorContext);
        public void SetPalette(
            [In] IWICPalette pIPalette);
        public void SetThumbnail(
            [In] IWICBitmapSource pIThumbnail);
        public void SetPreview(
            [In] IWICBitmapSource pIPreview);
        /// <summary>
        /// The second out value is an options bag. It can be set before being passed to the new
        /// frame's Initialize and may be null.
        /// </summary>
        public unsafe void CreateNewFrame(
            [Out] out IWICBitmapFrameEncode ppIFrameEncode,
            [Out, Optional] out Windows.Win32.System.Com.StructuredStorage.IPropertyBag2? ppIEncoderOptions);
        /// <summary>
        /// Writes the container to the stream. Frames must already be committed.
        /// </summary>
        public void Commit();
        public void GetMetadataQueryWriter(
            [Out] out IWICMetadataQueryWriter ppIMetadataQueryWriter);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'IWICBitmapEncoder.Initialize(IStream, WICBitmapEncoderCacheOption)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
    }

    /// <summary>
    /// A source that rotates and/or flips another source. Base members are redeclared first to keep
    /// vtable positions.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("5009834f-2d6a-41ce-9e1b-17c5aff7a782")]
    internal interface IWICBitmapFlipRotator : IWICBitmapSource
    {
        public new void GetSize(
           [Out] out uint puiWidth,
           [Out] out uint puiHeight);
        public new unsafe void GetPixelFormat(
             [Out] global::System.Guid* pPixelFormat);
        public new void GetResolution(
             [Out] out double pDpiX,
             [Out] out double pDpiY);
        public new void CopyPalette(
             [In] IWICPalette pIPalette);
        public new unsafe void CopyPixels(
            [In, Optional] WICRect* prc,
            [In] uint cbStride,
            [In] uint cbBufferSize,
            [In, Out] byte[] pbBuffer);
        /// <summary>
        /// options may combine one rotation with flip bits. A 90 or 270 degree rotation swaps the
        /// reported width and height, so a 200 by 100 source reports 100 by 200.
        /// </summary>
        public void Initialize(
            [In] IWICBitmapSource pIBitmapSource,
            [In] WICBitmapTransformOptions options);
    }
}
