using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// The OcrEngine calls themselves, through the vtable slots the other half names. Every pointer
/// taken here goes to an Owned list, so all are released when a call returns.
/// </summary>
internal sealed partial class WindowsMediaOcr
{
    /// <summary>
    /// The lines of one image, each with the box around its words, or null when no engine can be
    /// built, the image is larger than the engine takes, or recognition fails or outlasts the
    /// timeout.
    /// </summary>
    private unsafe IReadOnlyList<RecognizedLine>? RecognizeLines(BgraImage image)
    {
        using Owned owned = new Owned();
        nint statics = owned.Add(Factory("Windows.Media.Ocr.OcrEngine", OcrEngineStatics));
        if (statics == nint.Zero) return null;
        uint maximum;
        if (((delegate* unmanaged[Stdcall]<nint, uint*, int>)Method(statics, MaxImageDimensionSlot))(statics, &maximum) < 0
            || image.Width > maximum || image.Height > maximum)
            return null;
        nint engine = owned.Add(Engine(statics));
        nint buffers = owned.Add(Factory("Windows.Security.Cryptography.CryptographicBuffer", CryptographicBufferStatics));
        nint bitmaps = owned.Add(Factory("Windows.Graphics.Imaging.SoftwareBitmap", SoftwareBitmapStatics));
        if (engine == nint.Zero || buffers == nint.Zero || bitmaps == nint.Zero) return null;

        nint buffer;
        fixed (byte* pixels = image.Pixels)
        {
            if (((delegate* unmanaged[Stdcall]<nint, uint, byte*, nint*, int>)Method(buffers, CreateFromByteArraySlot))(
                    buffers, (uint)image.Pixels.Length, pixels, &buffer) < 0)
                return null;
        }
        owned.Add(buffer);
        nint bitmap;
        if (((delegate* unmanaged[Stdcall]<nint, nint, int, int, int, int, nint*, int>)Method(bitmaps, CreateCopyFromBufferSlot))(
                bitmaps, buffer, Bgra8, image.Width, image.Height, AlphaIgnore, &bitmap) < 0)
            return null;
        owned.Add(bitmap);

        nint operation;
        if (((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Method(engine, RecognizeAsyncSlot))(engine, bitmap, &operation) < 0)
            return null;
        owned.Add(operation);
        if (Marshal.QueryInterface(operation, in AsyncInfo, out nint info) < 0) return null;
        owned.Add(info);
        // The operation completes on a pool thread; it is polled here until it leaves Started or
        // the timeout passes, and then cancelled.
        int status = Started;
        long startedAt = Stopwatch.GetTimestamp();
        while (true)
        {
            if (((delegate* unmanaged[Stdcall]<nint, int*, int>)Method(info, StatusSlot))(info, &status) < 0) return null;
            if (status != Started) break;
            if (Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds >= timeoutMilliseconds)
            {
                ((delegate* unmanaged[Stdcall]<nint, int>)Method(info, CancelSlot))(info);
                return null;
            }
            Thread.Sleep(10);
        }
        if (status != Completed) return null;
        nint result;
        if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(operation, GetResultsSlot))(operation, &result) < 0
            || result == nint.Zero)
            return null;
        owned.Add(result);

        nint lines = owned.Add(Get(result, LinesSlot));
        if (lines == nint.Zero) return null;
        var recognized = new List<RecognizedLine>();
        for (uint index = 0, count = Count(lines); index < count; index++)
        {
            nint line = owned.Add(At(lines, index));
            if (line == nint.Zero) return null;
            nint text;
            if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(line, LineTextSlot))(line, &text) < 0) return null;
            string lineText = TakeString(text);
            nint words = owned.Add(Get(line, WordsSlot));
            if (words == nint.Zero) return null;
            // The line's box is the union of its words' boxes.
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            for (uint wordIndex = 0, wordCount = Count(words); wordIndex < wordCount; wordIndex++)
            {
                nint word = owned.Add(At(words, wordIndex));
                Rect box;
                if (word == nint.Zero
                    || ((delegate* unmanaged[Stdcall]<nint, Rect*, int>)Method(word, BoundingRectSlot))(word, &box) < 0)
                    return null;
                left = Math.Min(left, box.X);
                top = Math.Min(top, box.Y);
                right = Math.Max(right, box.X + box.Width);
                bottom = Math.Max(bottom, box.Y + box.Height);
            }
            if (left > right) (left, top, right, bottom) = (0, 0, 0, 0);
            recognized.Add(new RecognizedLine(lineText, left, top, right, bottom));
        }
        return recognized;
    }

    /// <summary>
    /// The engine for one BCP-47 tag, or zero when the tag is not an installed OCR language. The
    /// caller releases it.
    /// </summary>
    private static unsafe nint EngineFor(nint statics, string tag)
    {
        using Owned owned = new Owned();
        nint languages = owned.Add(Factory("Windows.Globalization.Language", LanguageFactory));
        nint text = String(tag);
        if (languages == nint.Zero || text == nint.Zero)
        {
            if (text != nint.Zero) WindowsDeleteString(text);
            return nint.Zero;
        }
        nint language;
        try
        {
            if (((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Method(languages, CreateLanguageSlot))(languages, text, &language) < 0)
                return nint.Zero;
        }
        finally
        {
            WindowsDeleteString(text);
        }
        owned.Add(language);
        nint engine;
        return ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Method(statics, TryCreateFromLanguageSlot))(statics, language, &engine) < 0
            ? nint.Zero
            : engine;
    }

    /// <summary>
    /// The engine for the first of the user's profile languages OCR supports, or zero. The caller
    /// releases it.
    /// </summary>
    private static unsafe nint ProfileEngine(nint statics)
    {
        nint engine;
        return ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(statics, TryCreateFromProfileSlot))(statics, &engine) < 0
            ? nint.Zero
            : engine;
    }

    /// <summary>
    /// The BCP-47 tag of the engine's language, or null when it cannot be read.
    /// </summary>
    private static unsafe string? RecognizerLanguageOf(nint engine)
    {
        using Owned owned = new Owned();
        nint language = owned.Add(Get(engine, RecognizerLanguageSlot));
        nint tag;
        if (language == nint.Zero
            || ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(language, LanguageTagSlot))(language, &tag) < 0)
            return null;
        return TakeString(tag);
    }

    /// <summary>
    /// A getter returning an interface pointer, or zero when it fails.
    /// </summary>
    private static unsafe nint Get(nint instance, int slot)
    {
        nint value;
        return ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Method(instance, slot))(instance, &value) < 0 ? nint.Zero : value;
    }

    private static unsafe uint Count(nint vector)
    {
        uint size;
        return ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Method(vector, SizeSlot))(vector, &size) < 0 ? 0 : size;
    }

    private static unsafe nint At(nint vector, uint index)
    {
        nint item;
        return ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Method(vector, GetAtSlot))(vector, index, &item) < 0 ? nint.Zero : item;
    }
}
