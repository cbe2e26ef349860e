/*
 * Immutable value pairing a LicenseValidationStatus from SoldaLin.Services with a message string.
 */
using SoldaLin.Services;

public readonly record struct LicenseValidationResult(LicenseValidationStatus Status, string Message);
