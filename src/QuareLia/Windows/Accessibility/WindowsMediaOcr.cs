/*
 * Runs Windows.Media.Ocr through raw WinRT: activation factories and HSTRINGs from combase.dll,
 * with interface methods called by vtable slot. Each entry point checks for Windows 10 and then
 * runs its body inside InApartment, which initializes the Windows Runtime on the thread, turns COM
 * and interop failures into a null result, and uninitializes only if its own initialization
 * succeeded. Within a body, interface pointers are registered with an Owned list that releases
 * them in reverse order. Engine picks a forced language tag first, then the profile languages, and
 * falls back to en-US only for the profile-based recognizer.
 */
using System.Runtime.InteropServices;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// The <see cref="ITextRecognizer"/> over Windows.Media.Ocr, reached through
/// WinRT activation factories exported by combase.dll and COM vtable slots
/// rather than a projection.
/// </summary>
internal sealed partial class WindowsMediaOcr : ITextRecognizer
{
    /// <summary>The recognizer forced to the en-US engine.</summary>
    internal static readonly WindowsMediaOcr Shared = new("en-US");

    /// <summary>The recognizer built from the user's profile languages rather than a forced tag.</summary>
    internal static readonly WindowsMediaOcr UserLanguages = new(null);

    /// <summary>
    /// Default tag for the constructor, and Engine's last try when LanguageTag is null and no
    /// profile engine can be built.
    /// </summary>
    private const string FallbackLanguage = "en-US";

    // IOcrEngineStatics: MaxImageDimension get, TryCreateFromLanguage,
    // TryCreateFromUserProfileLanguages.
    private const int MaxImageDimensionSlot = 6;

    /// <summary>
    /// Slots count from the start of the vtable: IUnknown and IInspectable fill 0 to 5, so an
    /// interface's first member sits at 6 and later members follow in declaration order.
    /// </summary>
    private const int TryCreateFromLanguageSlot = 9;

    private const int TryCreateFromProfileSlot = 10;

    // ILanguageFactory: CreateLanguage.
    private const int CreateLanguageSlot = 6;

    // ILanguage: LanguageTag get.
    private const int LanguageTagSlot = 6;

    // ICryptographicBufferStatics: CreateFromByteArray.
    private const int CreateFromByteArraySlot = 9;

    // ISoftwareBitmapStatics: CreateCopyFromBuffer.
    private const int CreateCopyFromBufferSlot = 10;

    private const int RecognizeAsyncSlot = 6;

    // IOcrEngine: RecognizerLanguage get.
    private const int RecognizerLanguageSlot = 7;

    /// <summary>
    /// The async operation's GetResults, after its Completed setter and getter.
    /// </summary>
    private const int GetResultsSlot = 8;

    // IAsyncInfo: Status get, Cancel.
    private const int StatusSlot = 7;

    private const int CancelSlot = 9;

    // IOcrResult: Lines get.
    private const int LinesSlot = 6;

    // IOcrLine: Words get.
    private const int WordsSlot = 6;

    // IOcrLine: Text get.
    private const int LineTextSlot = 7;

    // IOcrWord: BoundingRect get.
    private const int BoundingRectSlot = 6;

    // IVectorView: GetAt, Size get.
    private const int GetAtSlot = 6;

    private const int SizeSlot = 7;

    /// <summary>
    /// BitmapPixelFormat.Bgra8, matching BgraImage's four bytes per pixel.
    /// </summary>
    private const int Bgra8 = 87;

    /// <summary>
    /// BitmapAlphaMode.Ignore: the fourth byte is not treated as transparency.
    /// </summary>
    private const int AlphaIgnore = 2;

    /// <summary>
    /// AsyncStatus values as read through the IAsyncInfo Status slot.
    /// </summary>
    private const int Started = 0;

    private const int Completed = 1;

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoInitialize(int initType);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern void RoUninitialize();

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(nint activatableClassId, in Guid iid, out nint factory);

    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out nint text);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(nint text);

    /// <summary>
    /// The pointer refers into the HSTRING and is only valid until it is deleted, so TakeString
    /// copies from it first.
    /// </summary>
    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern unsafe char* WindowsGetStringRawBuffer(nint text, out uint length);

    private static readonly Guid OcrEngineStatics = new("5bffa85a-3384-3540-9940-699120d428a8");

    private static readonly Guid LanguageFactory = new("9b0252ac-0c27-44f8-b792-9793fb66c63e");

    private static readonly Guid CryptographicBufferStatics = new("320b7e22-3cb0-4cdf-8663-1d28910065eb");

    private static readonly Guid SoftwareBitmapStatics = new("df0385db-672f-4a9d-806e-c2442f343e86");

    private static readonly Guid AsyncInfo = new("00000036-0000-0000-c000-000000000046");

    private int timeoutMilliseconds;

    /// <summary>
    /// A null tag selects the profile-languages path in Engine.
    /// </summary>
    public WindowsMediaOcr(string? languageTag = FallbackLanguage, int timeoutMilliseconds = 5000)
    {
        this.timeoutMilliseconds = timeoutMilliseconds;
        LanguageTag = languageTag;
    }

    /// <summary>The forced tag, or null for the UserLanguages recognizer.</summary>
    internal string? LanguageTag { get; }

    public IReadOnlyList<RecognizedLine>? Recognize(BgraImage image)
    {
        // The buffer must be exactly width × height × 4 bytes, so a 3×2 image needs 24. The
        // product is taken in long so that large sizes such as 50000×50000 do not overflow int.
        if (image.Width <= 0 || image.Height <= 0 || image.Pixels.Length != (long)image.Width * image.Height * 4 || !OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            return null;
        }
        // A COM or interop failure inside the body surfaces here as null.
        return InApartment<IReadOnlyList<RecognizedLine>?>(() => RecognizeLines(image));
    }

    /// <summary>
    /// The language of the engine this recognizer builds, or null when none
    /// can be built.
    /// </summary>
    internal string? RecognizerLanguage()
    {
        if (OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            return InApartment<string?>(() =>
            {
                using Owned owned = new Owned();
                nint statics = owned.Add(Factory("Windows.Media.Ocr.OcrEngine", OcrEngineStatics));
                // The engine is only built once a factory was obtained; a Zero factory
                // short-circuits to a null language.
                nint engine = statics == nint.Zero ? nint.Zero : owned.Add(Engine(statics));
                return engine == nint.Zero ? null : RecognizerLanguageOf(engine);
            });
        }
        return null;
    }

    /// <summary>
    /// The language of the engine built from the user's profile languages.
    /// </summary>
    internal static string? ProfileRecognizerLanguage()
    {
        if (OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            return InApartment<string?>(() =>
            {
                using Owned owned = new Owned();
                nint statics = owned.Add(Factory("Windows.Media.Ocr.OcrEngine", OcrEngineStatics));
                // This ignores LanguageTag and has no en-US fallback, so it can return null where
                // UserLanguages.RecognizerLanguage reports en-US.
                nint engine = statics == nint.Zero ? nint.Zero : owned.Add(ProfileEngine(statics));
                return engine == nint.Zero ? null : RecognizerLanguageOf(engine);
            });
        }
        return null;
    }

    /// <summary>
    /// With "en-US" forced, the en-US engine is tried and, if it fails, the profile engine is
    /// returned even when that is Zero. With a null tag, the profile engine is tried and, if that
    /// is Zero, the en-US engine is tried.
    /// </summary>
    private nint Engine(nint statics)
    {
        nint engine;
        if (LanguageTag != null)
        {
            engine = EngineFor(statics, LanguageTag);
            if (engine != nint.Zero)
            {
                return engine;
            }
        }
        nint profile = ProfileEngine(statics);
        return profile == nint.Zero && LanguageTag == null ? EngineFor(statics, FallbackLanguage) : profile;
    }

    private static T InApartment<T>(Func<T> body)
    {
        // 1 asks for a multithreaded apartment. A negative HRESULT, such as when the thread
        // already has another apartment type, still runs the body but skips the matching
        // RoUninitialize.
        bool initialized = RoInitialize(1) >= 0;
        try
        {
            // Only the listed exception types become default, which is null for the result types
            // used here; any other exception propagates.
            return body();
        }
        catch (Exception error) when (error is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException)
        {
            // No WinRT surface in combase, or a class that rejects the interface.
            return default!;
        }
        finally
        {
            if (initialized)
            {
                RoUninitialize();
            }
        }
    }

    /// <summary>
    /// The class-name HSTRING is deleted in finally whether or not activation succeeds. A returned
    /// factory is a reference the caller must release, which is why callers pass it to Owned.Add.
    /// </summary>
    private static nint Factory(string className, in Guid iid)
    {
        nint name = String(className);
        if (name == nint.Zero)
        {
            return nint.Zero;
        }
        try
        {
            return RoGetActivationFactory(name, iid, out nint factory) < 0 ? nint.Zero : factory;
        }
        finally
        {
            WindowsDeleteString(name);
        }
    }

    /// <summary>
    /// A failed HRESULT yields Zero, which Factory treats as failure.
    /// </summary>
    private static nint String(string value)
    {
        return WindowsCreateString(value, value.Length, out nint text) < 0 ? nint.Zero : text;
    }

    /// <summary>
    /// Takes ownership of the HSTRING and deletes it after copying length characters; a Zero handle
    /// is not deleted.
    /// </summary>
    private static unsafe string TakeString(nint text)
    {
        try
        {
            char* buffer = WindowsGetStringRawBuffer(text, out uint length);
            return buffer == null ? "" : new string(buffer, 0, (int)length);
        }
        finally
        {
            if (text != nint.Zero)
            {
                WindowsDeleteString(text);
            }
        }
    }

    /// <summary>
    /// A COM object's first pointer-sized field points to its vtable, so slot 6 is the seventh
    /// function pointer. The caller must call it with the instance as the first argument and the
    /// right signature.
    /// </summary>
    private static unsafe nint Method(nint instance, int slot)
    {
        return (*(nint**)instance)[slot];
    }

    /// <summary>COM references this apartment owns; Dispose releases them in reverse order.</summary>
    private sealed class Owned : IDisposable
    {
        private readonly List<nint> pointers = [];

        /// <summary>
        /// Zero is not recorded but is still returned, so failed calls can be wrapped inline, as in
        /// owned.Add(Factory(...)).
        /// </summary>
        internal nint Add(nint pointer)
        {
            if (pointer != nint.Zero)
            {
                pointers.Add(pointer);
            }
            return pointer;
        }

        public void Dispose()
        {
            // Reverse order releases the engine before the statics that produced it.
            for (int index = pointers.Count - 1; index >= 0; index--)
            {
                Marshal.Release(pointers[index]);
            }
            // Clearing makes a second Dispose release nothing.
            pointers.Clear();
        }
    }

    /// <summary>
    /// Matches the layout of Windows.Foundation.Rect: four 32-bit floats for X, Y, Width and
    /// Height.
    /// </summary>
    private struct Rect
    {
        public float X;

        public float Y;

        public float Width;

        public float Height;
    }
}
