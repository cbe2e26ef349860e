/*
 * Declares managed mirrors of native USB reader structures, which are passed to unmanaged calls.
 * Each struct keeps the default sequential layout, so the field order here is the native memory
 * order and must not be rearranged. Text fields are raw byte arrays, so callers encode and pad
 * names, serials and passwords themselves. Each fixed array must be allocated at exactly its
 * SizeConst length before marshaling, because an array of another length fails.
 */
using System.Runtime.InteropServices;

namespace SoldaLin.Interop;

/// <summary>USB output buffer.</summary>
public struct USB_CONFIG_OUTPUT_INFO
{
    /// <summary>
    /// nint is pointer-sized, so this struct and the input struct change size between 32-bit and
    /// 64-bit processes.
    /// </summary>
    public nint lpOutBuffer;          // void*
    public int dwOutBufferSize;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 56)]
    public byte[] byRes;
}

/// <summary>USB config input.</summary>
public struct USB_CONFIG_INPUT_INFO
{
    public nint lpCondBuffer;         // void*
    public int dwCondBufferSize;
    /// <summary>
    /// There are two pointer and length pairs, one for a condition block and one for input data,
    /// and each int gives the length of the pointer above it.
    /// </summary>
    public nint lpInBuffer;           // void*
    public int dwInBufferSize;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public byte[] byRes;
}

/// <summary>USB device parameters, with a 32-byte name.</summary>
public struct USB_DEVICE_REG_RES
{
    /// <summary>
    /// Nothing here sets dwSize, so it stays zero until a caller fills it in.
    /// </summary>
    public int dwSize;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] szDeviceName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public byte[] szSerialNumber;
    public int dwSoftwareVersion;
    /// <summary>
    /// The date is split across a two-byte year and single-byte month and day fields rather than
    /// stored as one packed value.
    /// </summary>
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

/// <summary>One attached USB reader, as enumerated.</summary>
public struct USB_DEVICE_INFO
{
    public int dwSize;
    public int dwIndex;
    public int dwVID;
    public int dwPID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] szManufacturer;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] szDeviceName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public byte[] szSerialNumber;
    public byte byHaveAudio;
    public byte iColorType;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
    public byte[] szDevicePath;
    /// <summary>
    /// byDeviceType sits at offset 390, so the next free offset is 391, and dwBCD is aligned to 392
    /// after one padding byte.
    /// </summary>
    public byte byDeviceType;
    public int dwBCD;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 249)]
    public byte[] byRes;
}

/// <summary>USB login request; dwTimeout is in milliseconds.</summary>
public struct USB_USER_LOGIN_INFO
{
    public int dwSize;
    public int dwTimeout;
    public int dwDevIndex;
    public int dwVID;
    public int dwPID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] szUserName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] szPassword;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public byte[] szSerialNumber;
    public byte byLoginMode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] byRes2;
    public int dwFd;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 248)]
    public byte[] byRes;
}

/// <summary>The card on the reader: bySerialLen bytes of bySerial hold its serial.</summary>
public struct USB_ACTIVATE_CARD_RES
{
    public int dwSize;
    public byte byCardType;
    /// <summary>
    /// With bySerialLen 4, only bySerial[0] to bySerial[3] hold the serial, and the other six bytes
    /// are not part of it.
    /// </summary>
    public byte bySerialLen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
    public byte[] bySerial;
    public byte bySelectVerifyLen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] bySelectVerify;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
    public byte[] byRes;
}
