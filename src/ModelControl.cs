using UnityEngine;

public class ModelControl : MonoBehaviour
{
	//controller channels: 1=X axis,2=Y axis,3=Z axis,4=W axis; 0 is no channel
	public const int CH1X = 1;
	public const int CH1Y = 2;
	public const int CH1Z = 3;
	public const int CH1W = 4;

	//model types; 0 is any other model
	public const int M_BOAT = 1;
	public const int M_CAR = 2;

	// Above 0 the model maps its own controls, so the boat and car control modes do not apply.
	public int modelTransCapab = 0;
}
