/*
 * Tracks COM objects registered through Own and releases them on Dispose, last owned first. The
 * static helpers take ownership of a BSTR or a one-dimensional SAFEARRAY, copy it into managed
 * values, and free the native memory even when conversion or validation throws.
 */
using System.Runtime.InteropServices;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.System.Com;

namespace QuareLia.Windows.Accessibility;

internal sealed class ComResources : IDisposable
{
    private readonly List<object> objects = [];

    /// <summary>
    /// Returns the value unchanged so it can be owned inline; owning an object twice releases it
    /// twice.
    /// </summary>
    internal T Own<T>(T value) where T : class
    {
        objects.Add(value);
        return value;
    }

    internal static unsafe string TakeString(BSTR value)
    {
        try
        {
            return value.ToString() ?? string.Empty;
        }
        finally
        {
            Marshal.FreeBSTR((nint)value);
        }
    }

    internal static unsafe T[] TakeArray<T>(SAFEARRAY* array) where T : unmanaged
    {
        // A null pointer is returned as an empty array without calling SafeArrayDestroy.
        if ((nuint)array == 0) return [];
        try
        {
            if (PInvoke.SafeArrayGetDim(array) != 1)
                throw new InvalidOperationException("InvalidArrayRank");
            // The element size must equal sizeof(T), for example 4 bytes for int.
            if ((uint)PInvoke.SafeArrayGetElemsize(array) != sizeof(T))
                throw new InvalidOperationException("InvalidArrayElementSize");
            PInvoke.SafeArrayGetLBound(array, 1, out var lower).ThrowOnFailure();
            PInvoke.SafeArrayGetUBound(array, 1, out var upper).ThrowOnFailure();
            // Bounds are inclusive: lower 0 and upper 2 give 3 elements, an empty array gives 0,
            // and overflow throws.
            var count = checked(upper - lower + 1);
            if (count < 0 || count > 4096)
                throw new InvalidOperationException("InvalidArrayLength");
            void* data;
            // The inner finally unaccesses the data before the outer Destroy, because a locked
            // array cannot be destroyed.
            PInvoke.SafeArrayAccessData(array, &data).ThrowOnFailure();
            try
            {
                // The span is copied out before the data is unlocked and freed.
                return new ReadOnlySpan<T>(data, count).ToArray();
            }
            finally
            {
                PInvoke.SafeArrayUnaccessData(array).ThrowOnFailure();
            }
        }
        finally
        {
            PInvoke.SafeArrayDestroy(array).ThrowOnFailure();
        }
    }

    /// <summary>
    /// A SAFEARRAY of VARIANTs as objects, taken like TakeArray: a null array gives an empty
    /// result, any other is destroyed on every path.
    /// </summary>
    internal static unsafe object[] TakeVariants(SAFEARRAY* array)
    {
        if ((nuint)array == 0) return [];
        try
        {
            // A VARIANT is a 16-bit type, three reserved words and two pointer-sized fields.
            if (PInvoke.SafeArrayGetDim(array) != 1)
                throw new InvalidOperationException("InvalidArrayRank");
            // That is 8 + 2 × 8 = 24 bytes in a 64-bit process and 16 in a 32-bit one.
            if ((uint)PInvoke.SafeArrayGetElemsize(array) != 8 + 2 * nint.Size)
                throw new InvalidOperationException("InvalidArrayElementSize");
            PInvoke.SafeArrayGetLBound(array, 1, out var lower).ThrowOnFailure();
            PInvoke.SafeArrayGetUBound(array, 1, out var upper).ThrowOnFailure();
            var count = checked(upper - lower + 1);
            if (count < 0 || count > 4096)
                throw new InvalidOperationException("InvalidArrayLength");
            void* data;
            PInvoke.SafeArrayAccessData(array, &data).ThrowOnFailure();
            try
            {
                // The objects are copies, so they outlive the array.
                return Marshal.GetObjectsForNativeVariants((nint)data, count)!;
            }
            finally
            {
                PInvoke.SafeArrayUnaccessData(array).ThrowOnFailure();
            }
        }
        finally
        {
            PInvoke.SafeArrayDestroy(array).ThrowOnFailure();
        }
    }

    public void Dispose()
    {
        // Reverse order releases the last owned object first; entries that are not COM objects are
        // only dropped.
        for (var index = objects.Count - 1; index >= 0; index--)
        {
            if (Marshal.IsComObject(objects[index]))
                Marshal.ReleaseComObject(objects[index]);
        }
        // Clearing the list makes a second Dispose release nothing.
        objects.Clear();
    }
}
