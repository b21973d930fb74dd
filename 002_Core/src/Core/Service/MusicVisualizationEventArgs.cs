/*
 * Carries one music update: frequency values, a decibel level and a mapped sensitivity, with the
 * array reference stored as given.
 */
namespace JALRELIX.V2.Core.Service;

public class MusicVisualizationEventArgs : System.EventArgs
{
	public float[] FrequencyData { get; }
	public double DecibelLevel { get; }
	public byte MappedSensitivity { get; }

	public MusicVisualizationEventArgs(float[] freqData, double db, byte sensitivity)
	{
		FrequencyData = freqData;
		DecibelLevel = db;
		MappedSensitivity = sensitivity;
	}
}
