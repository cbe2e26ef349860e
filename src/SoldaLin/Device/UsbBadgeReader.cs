using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using SoldaLin.Interop;
using SoldaLin.Services;

namespace SoldaLin.Device;

/// <summary>
/// A USB badge reader driven through its maker's native SDK (HCUsbSDK). Cards are read on a
/// background loop, and events are raised from it; no event is raised while this class holds its
/// lock, so a handler may take a lock of its own that StopReading's caller holds.
/// </summary>
public sealed class UsbBadgeReader : IDisposable
{
    private const string SdkLibrary = "HCUsbSDK";
    private const uint ReadCardCommand = 1004;
    private const uint ErrorNoCard = 262;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
    private readonly TimeSpan readInterval;
    private readonly object sync = new();
    private int userId = -1;
    private string? username;
    private string? password;
    private CancellationTokenSource? readingCts;

    public event Action<string>? CardRead;
    public event Action<string>? LogMessage;
    public event Action<string>? DeviceDetected;
    public event Action? DeviceDisconnected;

    /// <summary>
    /// The serial of the logged-in reader. It stays while that reader is unplugged, so the loop
    /// can find it again, and is cleared by StopReading.
    /// </summary>
    public string? DeviceSerialNumber { get; private set; }

    public bool IsReading => readingCts is not null;

    /// <param name="readInterval">The pause after each card read before the reader is asked again.</param>
    public UsbBadgeReader(TimeSpan readInterval)
    {
        this.readInterval = readInterval;
    }

    public void InitializeSdk()
    {
        if (!USB_Init())
        {
            LogMessage?.Invoke($"Falha ao inicializar o SDK USB. Erro: {USB_GetLastError()}");
            return;
        }

        var devices = Enumerate();
        if (devices.Length > 0)
            DeviceDetected?.Invoke(Text(devices[0].szDeviceName));
    }

    /// <summary>
    /// A USB reader has no IP, so Ip carries its device path.
    /// </summary>
    public DeviceInfo[] GetDevices()
    {
        lock (sync)
        {
            return Enumerate().Select(d => new DeviceInfo(
                d.dwIndex,
                Text(d.szDeviceName),
                $"{d.dwVID:X4}:{d.dwPID:X4}",
                Text(d.szDevicePath),
                userId >= 0 && Text(d.szSerialNumber) == DeviceSerialNumber ? "Em uso" : "Conectado",
                Text(d.szSerialNumber))).ToArray();
        }
    }

    /// <summary>
    /// Logs in to the reader whose index is deviceId, or to the first one when deviceId is null.
    /// </summary>
    public bool TryLogin(string? username, string? password, int? deviceId, out string loginDevice)
    {
        loginDevice = string.Empty;
        lock (sync)
        {
            var device = Enumerate().FirstOrDefault(d => deviceId is null || d.dwIndex == deviceId);
            if (device.szSerialNumber is null)
            {
                LogMessage?.Invoke("Nenhum leitor USB encontrado.");
                return false;
            }

            Logout();
            if (!Login(device, username, password, out var result))
                return false;

            this.username = username;
            this.password = password;
            loginDevice = Text(result.szDeviceName);
            DeviceSerialNumber = Text(result.szSerialNumber);
            return true;
        }
    }

    public bool StartReading()
    {
        lock (sync)
        {
            if (userId < 0)
                return false;

            if (readingCts is null)
            {
                readingCts = new CancellationTokenSource();
                var token = readingCts.Token;
                new Thread(() => ReadLoop(token)) { IsBackground = true, Name = "UsbBadgeReader" }.Start();
            }
            return true;
        }
    }

    /// <summary>
    /// Does not wait for the loop: it is told to stop, and the session it reads from is closed.
    /// </summary>
    public void StopReading()
    {
        lock (sync)
        {
            readingCts?.Cancel();
            readingCts = null;
            Logout();
            DeviceSerialNumber = null;
        }
    }

    public void Dispose()
    {
        StopReading();
        USB_Cleanup();
    }

    /// <summary>
    /// Asks for a card, raises it, then waits readInterval. When the reader is no longer
    /// enumerated, the session is closed and DeviceDisconnected raised once; the loop then looks
    /// for the same serial and logs in again with the same user and password.
    /// </summary>
    private void ReadLoop(CancellationToken token)
    {
        var connected = true;
        while (!token.IsCancellationRequested)
        {
            if (!connected)
            {
                connected = Reconnect(token);
                if (!connected)
                    token.WaitHandle.WaitOne(RetryDelay);
                continue;
            }

            var card = ReadCard(out var error);
            if (token.IsCancellationRequested)
                break;

            if (card is not null)
            {
                CardRead?.Invoke(card);
                token.WaitHandle.WaitOne(readInterval);
            }
            else if (error != ErrorNoCard)
            {
                if (Enumerate().Any(d => Text(d.szSerialNumber) == DeviceSerialNumber))
                {
                    LogMessage?.Invoke($"Falha na leitura do cartão. Erro: {error}");
                    token.WaitHandle.WaitOne(RetryDelay);
                    continue;
                }

                lock (sync)
                {
                    if (token.IsCancellationRequested)
                        break;
                    Logout();
                }
                connected = false;
                LogMessage?.Invoke("Leitor USB desconectado.");
                DeviceDisconnected?.Invoke();
            }
        }
    }

    private bool Reconnect(CancellationToken token)
    {
        string name;
        lock (sync)
        {
            var device = Enumerate().FirstOrDefault(d => Text(d.szSerialNumber) == DeviceSerialNumber);
            if (token.IsCancellationRequested || device.szSerialNumber is null || !Login(device, username, password, out var result))
                return false;
            name = Text(result.szDeviceName);
        }

        LogMessage?.Invoke($"Leitor USB reconectado: {name}");
        DeviceDetected?.Invoke(name);
        return true;
    }

    /// <summary>
    /// The card's serial bytes are one unsigned big-endian number, written in decimal.
    /// </summary>
    private string? ReadCard(out uint error)
    {
        var wait = new USB_WAIT_SECOND { dwSize = Marshal.SizeOf<USB_WAIT_SECOND>(), byWait = 1, byRes = new byte[27] };
        var card = new USB_ACTIVATE_CARD_RES
        {
            dwSize = Marshal.SizeOf<USB_ACTIVATE_CARD_RES>(),
            bySerial = new byte[10],
            bySelectVerify = new byte[3],
            byRes = new byte[12]
        };
        var inBuffer = Marshal.AllocHGlobal(wait.dwSize);
        var outBuffer = Marshal.AllocHGlobal(card.dwSize);
        try
        {
            Marshal.StructureToPtr(wait, inBuffer, false);
            Marshal.StructureToPtr(card, outBuffer, false);
            var input = new USB_CONFIG_INPUT_INFO { lpInBuffer = inBuffer, dwInBufferSize = wait.dwSize, byRes = new byte[48] };
            var output = new USB_CONFIG_OUTPUT_INFO { lpOutBuffer = outBuffer, dwOutBufferSize = card.dwSize, byRes = new byte[56] };
            if (!USB_GetDeviceConfig(userId, ReadCardCommand, ref input, ref output))
            {
                error = USB_GetLastError();
                return null;
            }

            error = 0;
            card = Marshal.PtrToStructure<USB_ACTIVATE_CARD_RES>(outBuffer);
            return new BigInteger(card.bySerial.AsSpan(0, card.bySerialLen), isUnsigned: true, isBigEndian: true).ToString(CultureInfo.InvariantCulture);
        }
        finally
        {
            Marshal.FreeHGlobal(inBuffer);
            Marshal.FreeHGlobal(outBuffer);
        }
    }

    /// <summary>
    /// Callers hold sync. On success userId holds the session.
    /// </summary>
    private bool Login(USB_DEVICE_INFO device, string? user, string? pass, out USB_DEVICE_REG_RES result)
    {
        var login = new USB_USER_LOGIN_INFO
        {
            dwSize = Marshal.SizeOf<USB_USER_LOGIN_INFO>(),
            dwTimeout = 5000,
            dwDevIndex = device.dwIndex,
            dwVID = device.dwVID,
            dwPID = device.dwPID,
            szUserName = Bytes(user, 32),
            szPassword = Bytes(pass, 16),
            szSerialNumber = device.szSerialNumber,
            byRes2 = new byte[3],
            byRes = new byte[248]
        };
        result = new USB_DEVICE_REG_RES
        {
            dwSize = Marshal.SizeOf<USB_DEVICE_REG_RES>(),
            szDeviceName = new byte[32],
            szSerialNumber = new byte[48],
            byRes1 = new byte[3],
            byRes = new byte[256]
        };

        userId = USB_Login(ref login, ref result);
        if (userId >= 0)
            return true;

        LogMessage?.Invoke($"Falha no login do leitor USB. Erro: {USB_GetLastError()}");
        return false;
    }

    private void Logout()
    {
        if (userId < 0)
            return;
        USB_Logout(userId);
        userId = -1;
    }

    private static USB_DEVICE_INFO[] Enumerate()
    {
        var count = USB_GetDeviceCount();
        var devices = new USB_DEVICE_INFO[count];
        for (var i = 0; i < devices.Length; i++)
        {
            devices[i] = new USB_DEVICE_INFO
            {
                dwSize = Marshal.SizeOf<USB_DEVICE_INFO>(),
                szManufacturer = new byte[32],
                szDeviceName = new byte[32],
                szSerialNumber = new byte[48],
                szDevicePath = new byte[260],
                byRes = new byte[249]
            };
        }
        return count > 0 && USB_EnumDevices(count, devices) ? devices : [];
    }

    private static string Text(byte[] bytes)
    {
        var length = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, length < 0 ? bytes.Length : length);
    }

    private static byte[] Bytes(string? text, int size)
    {
        var bytes = new byte[size];
        var encoded = Encoding.UTF8.GetBytes(text ?? string.Empty);
        Array.Copy(encoded, bytes, Math.Min(encoded.Length, size - 1));
        return bytes;
    }

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool USB_Init();

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool USB_Cleanup();

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint USB_GetLastError();

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint USB_GetDeviceCount();

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool USB_EnumDevices(uint count, [In, Out] USB_DEVICE_INFO[] list);

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern int USB_Login(ref USB_USER_LOGIN_INFO login, ref USB_DEVICE_REG_RES result);

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool USB_Logout(int userId);

    [DllImport(SdkLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool USB_GetDeviceConfig(int userId, uint command, ref USB_CONFIG_INPUT_INFO input, ref USB_CONFIG_OUTPUT_INFO output);
}
