/*
 * Keeps at most one ReaderBackend and one KeystrokeInjector built on it, with all state guarded by
 * a single lock so that Start, Stop and the status queries see a consistent snapshot. The
 * constructor calls Start, so a new host is already running unless creating the backend threw.
 * Backend events are subscribed in Start and removed before the backend is disposed. Card reads
 * are passed on through CardRead, while device and status events only update statusMessage and the
 * heartbeat time that GetStatus reports. Dispose runs once and leaves the host stopped.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace SoldaLin.Services;

public sealed class TrayHost : IDisposable
{
	private const string TrayName = "SoldaLin (Tray)";
	private readonly object sync = new();
	private ReaderBackend? backend;
	private KeystrokeInjector? wedge;
	private string statusMessage = "Inicializando o tray.";
	private DateTime lastHeartbeat = DateTime.UtcNow;
	private bool disposed;

	public ReaderBackend? GetBackend()
	{
		lock (sync)
		{
			return backend;
		}
	}

	public bool TryGetBackend([NotNullWhen(true)] out ReaderBackend? reader)
	{
		lock (sync)
		{
			reader = backend;
			return reader is not null;
		}
	}

	public bool Running
	{
		get
		{
			lock (sync)
			{
				return backend is not null;
			}
		}
	}

	public TrayStatusResponse GetStatus()
	{
		lock (sync)
		{
			var current = backend;
			// The running and second flags both come from backend being non-null, so they always
			// agree.
			return new TrayStatusResponse(
				TrayName,
				current is not null,
				current is not null,
				current?.IsReading == true,
				current?.ActiveDeviceId,
				current?.DeviceName,
				statusMessage,
				current?.LicenseStatus,
				current?.LicenseMessage,
				lastHeartbeat);
		}
	}

	public TrayHost()
	{
		Start();
	}

	public string Start()
	{
		lock (sync)
		{
			if (backend is not null)
			{
				statusMessage = "Tray já está ativo.";
				UpdateHeartbeat();
				return statusMessage;
			}

			try
			{
				backend = new ReaderBackend(null);
				// Any earlier injector is disposed before a new one is bound to the fresh backend.
				wedge?.Dispose();
				wedge = new KeystrokeInjector(backend);

				backend.CardRead += OnCardRead;
				backend.StatusChanged += OnBackendStatusChanged;
				backend.DeviceDetected += OnBackendDeviceDetected;
				backend.DeviceDisconnected += OnBackendDeviceDisconnected;

				statusMessage = "Tray iniciado.";
			}
			catch (Exception ex)
			{
				// Resetting both fields to null leaves Running false after a failed start, so a
				// later Start retries from scratch.
				statusMessage = "Falha ao iniciar o tray: " + ex.Message;
				backend?.Dispose();
				backend = null;
				wedge?.Dispose();
				wedge = null;
			}

			UpdateHeartbeat();
			return statusMessage;
		}
	}

	public string Stop()
	{
		lock (sync)
		{
			if (backend is null)
			{
				statusMessage = "Tray já está parado.";
				UpdateHeartbeat();
				return statusMessage;
			}

			backend.CardRead -= OnCardRead;
			backend.StatusChanged -= OnBackendStatusChanged;
			backend.DeviceDetected -= OnBackendDeviceDetected;
			backend.DeviceDisconnected -= OnBackendDeviceDisconnected;

			wedge?.Dispose();
			wedge = null;
			backend.Dispose();
			backend = null;

			statusMessage = "Tray parado.";
			UpdateHeartbeat();
			return statusMessage;
		}
	}

	public event Action<string>? CardRead;

	/// <summary>
	/// No lock is taken here, so subscribers run on whichever thread the backend raises the event
	/// from.
	/// </summary>
	private void OnCardRead(string card)
	{
		CardRead?.Invoke(card);
	}

	private void OnBackendStatusChanged()
	{
		lock (sync)
		{
			UpdateHeartbeat();
		}
	}

	private void OnBackendDeviceDetected(string name)
	{
		lock (sync)
		{
			statusMessage = "Dispositivo conectado: " + name;
			UpdateHeartbeat();
		}
	}

	private void OnBackendDeviceDisconnected()
	{
		lock (sync)
		{
			statusMessage = "Dispositivo desconectado.";
			UpdateHeartbeat();
		}
	}

	/// <summary>
	/// Every caller shown already holds sync.
	/// </summary>
	private void UpdateHeartbeat() => lastHeartbeat = DateTime.UtcNow;

	public void Dispose()
	{
		lock (sync)
		{
			if (disposed)
			{
				return;
			}

			disposed = true;

			if (backend is not null)
			{
				backend.CardRead -= OnCardRead;
				backend.StatusChanged -= OnBackendStatusChanged;
				backend.DeviceDetected -= OnBackendDeviceDetected;
				backend.DeviceDisconnected -= OnBackendDeviceDisconnected;
			}

			wedge?.Dispose();
			backend?.Dispose();
			backend = null;
			wedge = null;

			statusMessage = "Tray finalizado.";
			UpdateHeartbeat();
		}
	}
}
