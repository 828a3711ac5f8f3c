
/// <summary>
/// Keeps the current value of each controller channel (ModelControl.CH1X to CH1W); the input
/// device, or the host, sets them. Channel 0 is no channel and always reads 0.
/// </summary>
public class Controller
{
	private float[] axes = new float[ModelControl.CH1W + 1];

	public float getAxis(int channel)
	{
		return channel > 0 ? axes[channel] : 0;
	}

	public void setAxis(int channel, float value)
	{
		axes[channel] = value;
	}
}
