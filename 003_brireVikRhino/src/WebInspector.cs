using System;
using System.Runtime.InteropServices;

namespace brireVik.Rhino;

/// <summary>Turns on the macOS WKWebView inspector for the panel web view. This binds the
/// Objective-C runtime directly: two calls, macOS-only.</summary>
internal static class WebInspector
{
    const string ObjC = "/usr/lib/libobjc.dylib";

    [DllImport(ObjC)]
    static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC)]
    static extern IntPtr object_getClassName(IntPtr instance);

    /// <summary>objc_msgSend typed for respondsToSelector:, returning a one-byte BOOL.</summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool RespondsToSelector(IntPtr receiver, IntPtr selector, IntPtr query);

    /// <summary>
    /// Each objc_msgSend binding fixes one argument layout; the BOOL is marshalled as one byte.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    static extern void SetBool(
        IntPtr receiver,
        IntPtr selector,
        [MarshalAs(UnmanagedType.I1)] bool value);

    /// <summary>Returns the state for the launch log: "on", or why it could not be
    /// enabled.</summary>
    public static string Enable(Eto.Forms.WebView web)
    {
        // This returns before any libobjc call, so the library is never loaded off macOS.
        if (!OperatingSystem.IsMacOS())
        {
            return "WebView2 default";
        }

        try
        {
            IntPtr native = NativeHandle(web.ControlObject);
            if (native == IntPtr.Zero)
            {
                return "unavailable (no native view)";
            }

            IntPtr selector = sel_registerName("setInspectable:");
            // Sending setInspectable: to a view that lacks it would raise an Objective-C exception
            // rather than a managed one, so the view is asked first.
            if (!RespondsToSelector(native, sel_registerName("respondsToSelector:"), selector))
            {
                var name = Marshal.PtrToStringUTF8(object_getClassName(native));
                return $"unavailable ({name} has no setInspectable:; macOS before 13.3?)";
            }

            SetBool(native, selector, true);
            return "on";
        }
        catch (Exception exception)
        {
            return $"failed: {exception.Message}";
        }
    }

    /// <summary>The control's reflected Handle; when that is an object rather than a
    /// pointer, that object's own reflected Handle is the fallback.</summary>
    static IntPtr NativeHandle(object? control)
    {
        // Handle may be the pointer itself or an object that wraps it; any other shape yields
        // Zero.
        var view = control?.GetType().GetProperty("Handle")?.GetValue(control);
        if (view is IntPtr handle)
        {
            return handle;
        }

        return view?.GetType().GetProperty("Handle")?.GetValue(view) is IntPtr viewHandle
            ? viewHandle
            : IntPtr.Zero;
    }
}
