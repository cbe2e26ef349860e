/*
 * Declares immutable records for a device's details and for a service install's success flag, HTTP
 * status and message.
 */
using System.Net;

namespace SoldaLin.Services;

public record DeviceInfo(
    int Id,
    string Name,
    string Model,
    string Ip,
    string Status,
    string SerialNumber);

public record ServiceInstallResult(
    bool Success,
    HttpStatusCode StatusCode,
    string Message);
