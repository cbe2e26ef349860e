/*
 * Checks the badge reader end to end against a stub folder whose devices file lists readers and
 * whose cards file feeds reads, then checks that the API's devices route returns the reader names.
 */
using System.Collections.Concurrent;
using SoldaLin.Device;

namespace SoldaLin.Tests;

public class UsbBadgeReaderTests
{
    /// <summary>
    /// Fields are name, serial, user and password, in that order, as the login assertions below
    /// rely on.
    /// </summary>
    private const string ReaderA = "Leitor A;SN-A;admin;123";
    private const string ReaderB = "Leitor B;SN-B;op;456";

    [Fact]
    public void Lists_logs_in_reads_cards_and_follows_the_plug()
    {
        var folder = ReaderStub.CreateFolder(ReaderA, ReaderB);
        var devicesFile = Path.Combine(folder, "devices");
        using var reader = new UsbBadgeReader(TimeSpan.Zero);
        reader.InitializeSdk();
        // The reader's callbacks are collected here so the test can wait on each one with a
        // timeout.
        var cards = new BlockingCollection<string>();
        var detected = new BlockingCollection<string>();
        var disconnected = new ManualResetEventSlim();
        reader.CardRead += cards.Add;
        reader.DeviceDetected += detected.Add;
        reader.DeviceDisconnected += disconnected.Set;

        Assert.Equal(["SN-A", "SN-B"], reader.GetDevices().Select(d => d.SerialNumber));
        // A wrong password must fail before the right one selects reader B and sets its serial.
        Assert.False(reader.TryLogin("op", "errada", 1, out _));
        Assert.True(reader.TryLogin("op", "456", 1, out var name));
        Assert.Equal("Leitor B", name);
        Assert.Equal("SN-B", reader.DeviceSerialNumber);

        Assert.True(reader.StartReading());
        // Cards are written as hex and reported in decimal, so 0x00BC614E becomes 12345678 and
        // 0x0A becomes 10.
        File.AppendAllLines(Path.Combine(folder, "cards"), ["00BC614E", "0A"]);
        Assert.True(cards.TryTake(out var first, 5000));
        Assert.Equal("12345678", first);
        Assert.True(cards.TryTake(out var second, 5000));
        Assert.Equal("10", second);

        // Dropping SN-B from the list must raise the disconnect, and restoring it must raise
        // detection by name and leave reading active.
        File.WriteAllLines(devicesFile, [ReaderA]);
        Assert.True(disconnected.Wait(5000));
        File.WriteAllLines(devicesFile, [ReaderA, ReaderB]);
        Assert.True(detected.TryTake(out var again, 5000));
        Assert.Equal("Leitor B", again);
        Assert.True(reader.IsReading);
    }

    [Fact]
    public async Task Devices_route_lists_the_readers()
    {
        ReaderStub.CreateFolder(ReaderA, ReaderB);
        using var api = new ApiHost();

        var devices = await api.Json("devices");
        Assert.Equal(["Leitor A", "Leitor B"], devices.EnumerateArray().Select(d => d.GetProperty("name").GetString()));
    }
}
