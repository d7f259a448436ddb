namespace QuareLia.Windows.Controller;

internal static partial class SystemAccountName
{
    /// <summary>
    /// The Windows user's display name (Windows.System.User, property "DisplayName"), read through
    /// the WinRT ABI with the slots declared beside the imports; empty when any step fails.
    /// </summary>
    static unsafe string WindowsDisplayName()
    {
        // RO_INIT_MULTITHREADED; only a successful initialization is balanced.
        var initialized = RoInitialize(1) >= 0;
        try
        {
            var className = String("Windows.System.User");
            if (className == IntPtr.Zero) return "";
            IntPtr statics;
            try
            {
                if (RoGetActivationFactory(className, UserStatics, out statics) < 0) return "";
            }
            finally { WindowsDeleteString(className); }
            IntPtr users;
            try
            {
                // IUserStatics.FindAllAsync → IAsyncOperation<IVectorView<User>>.
                users = Await(Call(statics, FindAllAsyncSlot));
            }
            finally { Release(statics); }
            if (users == IntPtr.Zero) return "";
            try
            {
                uint count;
                if (((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)Method(users, SizeSlot))(users, &count) < 0) return "";
                for (uint index = 0; index < count; index++)
                {
                    IntPtr user;
                    if (((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Method(users, GetAtSlot))(users, index, &user) < 0) continue;
                    try
                    {
                        if (DisplayNameOf(user) is { Length: > 0 } name) return name;
                    }
                    finally { Release(user); }
                }
                return "";
            }
            finally { Release(users); }
        }
        finally
        {
            if (initialized) RoUninitialize();
        }
    }

    /// <summary>IUser.GetPropertyAsync("DisplayName"), its boxed value read as a string.</summary>
    static unsafe string DisplayNameOf(IntPtr user)
    {
        var property = String("DisplayName");
        if (property == IntPtr.Zero) return "";
        IntPtr operation = IntPtr.Zero;
        try
        {
            if (((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)Method(user, GetPropertyAsyncSlot))(user, property, &operation) < 0) return "";
        }
        finally { WindowsDeleteString(property); }
        var boxed = Await(operation);
        if (boxed == IntPtr.Zero) return "";
        try
        {
            var value = QueryInterface(boxed, PropertyValue);
            if (value == IntPtr.Zero) return "";
            try
            {
                IntPtr text;
                if (((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Method(value, GetStringSlot))(value, &text) < 0) return "";
                try
                {
                    var buffer = WindowsGetStringRawBuffer(text, out var length);
                    return buffer is null ? "" : new string(buffer, 0, (int)length);
                }
                finally { WindowsDeleteString(text); }
            }
            finally { Release(value); }
        }
        finally { Release(boxed); }
    }

    /// <summary>A method that only hands back an interface: the interface, or zero.</summary>
    static unsafe IntPtr Call(IntPtr instance, int slot)
    {
        IntPtr result;
        return ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Method(instance, slot))(instance, &result) < 0
            ? IntPtr.Zero
            : result;
    }

    /// <summary>
    /// Waits (at most two seconds) for an IAsyncOperation to complete and returns its result;
    /// the operation is released either way.
    /// </summary>
    static unsafe IntPtr Await(IntPtr operation)
    {
        if (operation == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            var info = QueryInterface(operation, AsyncInfo);
            if (info == IntPtr.Zero) return IntPtr.Zero;
            try
            {
                var deadline = Environment.TickCount64 + 2000;
                var status = 0;
                // AsyncStatus: Started 0, Completed 1, Canceled 2, Error 3.
                while (((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)Method(info, StatusSlot))(info, &status) >= 0
                    && status == 0 && Environment.TickCount64 < deadline)
                {
                    Thread.Sleep(10);
                }
                if (status != Completed) return IntPtr.Zero;
            }
            finally { Release(info); }
            return Call(operation, GetResultsSlot);
        }
        finally { Release(operation); }
    }

    static unsafe IntPtr QueryInterface(IntPtr instance, Guid iid)
    {
        IntPtr result;
        return ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)Method(instance, 0))(instance, &iid, &result) < 0
            ? IntPtr.Zero
            : result;
    }

    static unsafe void Release(IntPtr instance)
        => ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Method(instance, 2))(instance);
}
