using System;
using System.Threading;
using System.Threading.Tasks;

namespace JALRELIX.V2.Core.Service;

public interface ILightingService : IDisposable
{
	bool Initialize();

	Task<byte[]> ReadDataAsync(int command, int length);

	Task<bool> WriteDataAsync(int command, byte[] data);

	/// <summary>
	/// Byte parameters limit LED count, brightness and sensitivity to 0–255.
	/// </summary>
	Task<bool> SetFixedLedCountAsync(byte ledCount);

	Task<bool> SetBrightnessAsync(byte level);

	Task<bool> EnableRainbowModeAsync();

	/// <summary>
	/// Start breathing effect
	/// </summary>
	Task StartBreathingEffectAsync(CancellationToken cancellationToken = default);

	/// <summary>
	/// Stop breathing effect
	/// </summary>
	Task StopBreathingEffectAsync();

	/// <summary>
	/// Check if breathing effect is active
	/// </summary>
	bool IsBreathingActive { get; }

	Task<bool> EnableMusicModeAsync(bool enable, CancellationToken ct = default);

	Task<bool> SetMusicSensitivityAsync(byte sensitivity);

	/// <summary>
	/// The event is null until a handler subscribes, so raise it with a null check.
	/// </summary>
	event EventHandler<MusicVisualizationEventArgs>? MusicDataUpdated;
}
