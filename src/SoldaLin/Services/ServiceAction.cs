/*
 * Names the three service control operations: start, stop and restart.
 */
namespace SoldaLin.Services;

internal enum ServiceAction { Start, Stop, Restart }
