using System.Runtime.InteropServices;

namespace SoldaLin.Interop;

/// <summary>USB output buffer.</summary>
public struct USB_CONFIG_OUTPUT_INFO
{
    /// <summary>
    /// Only the pointer is marshaled; the memory it points to must stay allocated, with at least
    /// dwOutBufferSize bytes, for the whole call.
    /// </summary>
    public nint lpOutBuffer;          // void*
    public int dwOutBufferSize;
    /// <summary>
    /// Assign an array of exactly 56 bytes here; a shorter one makes marshaling throw.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 56)]
    public byte[] byRes;
}

/// <summary>USB config input.</summary>
public struct USB_CONFIG_INPUT_INFO
{
    public nint lpCondBuffer;         // void*
    public int dwCondBufferSize;
    public nint lpInBuffer;           // void*
    public int dwInBufferSize;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public byte[] byRes;
}

/// <summary>USB device parameters, with a 32-byte name.</summary>
public struct USB_DEVICE_REG_RES
{
    /// <summary>
    /// Field order and widths set the native offsets, so don't reorder or retype fields.
    /// </summary>
    public int dwSize;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] szDeviceName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public byte[] szSerialNumber;
    public int dwSoftwareVersion;
    public ushort wYear;
    public byte byMonth;
    public byte byDay;
    public byte byRetryLoginTimes;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] byRes1;
    public byte bySurplusLockTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] byRes;
}

/// <summary>USB wait-second.</summary>
public struct USB_WAIT_SECOND
{
    public int dwSize;
    public byte byWait;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
    public byte[] byRes;
}
