/*
 * Draws two control sticks on screen each frame from the shared Context. Update first hides the
 * flat GUITexture sticks and this camera. It then re-enables either this camera, which shows a
 * jointed stick model, or the flat textures, depending on frame rate. It also moves the stick
 * cameras to follow the model object and decides whether the close-up camera shows. When this
 * camera is on, it sizes the viewport from the screen shape and tilts the gimbal transforms by two
 * input axes. trans picks those axes from the control mode and the model type.
 */
using UnityEngine;


public class CamStickControl : MonoBehaviour
{
	private Context ctx;
	private GameObject ls;
	private GameObject rs;
	private GameObject lsb;
	private GameObject rsb;
	private GameObject cls;
	private GameObject camLJS;
	private GameObject camRJS;

	private Transform rot1;
	private Transform rot2;

	private bool useNewStick = true;

	private Vector3 mpos;


	///For Thrustmaster HOTAS
	public int ch1 = 1; //1=X axis,2=Y axis,3=Z axis,4=W axis
	public int ch2 = 2;
	public int deg1 = 30;
	public int deg2 = 30;
	//

	int k = 0;

	/// <summary>
	/// Update uses ls, rs, lsb and rsb without null checks, so objects with those four names must
	/// exist in the scene. The stick cameras and the close-up camera may be absent. Setting fps to
	/// 100 makes the camera-based stick mode the starting choice.
	/// </summary>
	void Start()
	{
		ctx = Context.getContext();
		if (ctx == null)
			return;

		ls = GameObject.Find("LStick");
		rs = GameObject.Find("RStick");
		lsb = GameObject.Find("LStickBase");
		rsb = GameObject.Find("RStickBase");
		cls = GameObject.Find("CloseUpCam");
		camLJS = GameObject.Find("CamLJS");
		camRJS = GameObject.Find("CamRJS");
		ctx.fps = 100;
		ctx.timeleft = 0;
		useNewStick = true;
	}

	void Update()
	{
		// The context is fetched again every frame rather than trusted from Start.
		ctx = Context.getContext();
		if (ctx == null)
			return;

		if (ctx.ctl == null)
			return;


		// The two thresholds form a hysteresis band: between 15 and 25 fps the previous choice is
		// kept, so the stick mode does not flip every frame near one limit.
		if (ctx.fps <= 15) { useNewStick = false; }
		if (ctx.fps > 25) { useNewStick = true; }

		// This return comes after the fps check but before any visibility change, so the enabled
		// states left by the previous frame stay as they are.
		if (Context.noStart) return;

		if (ctx.getGX().getGameMode() == 1)
		{
			if (ctx.mobj != null)
			{
				// The model's local position is transformed by its own local-to-world matrix. Only
				// x and z are copied, because y is reset to each camera's current height before
				// assignment. The shared mpos therefore never carries one camera's height to the
				// other.
				mpos = ctx.mobj.transform.localToWorldMatrix.MultiplyPoint(ctx.mobj.transform.localPosition);
				if (camRJS != null)
				{
					mpos.y = camRJS.transform.localPosition.y;
					camRJS.transform.localPosition = mpos;
				}
				if (camLJS != null)
				{
					mpos.y = camLJS.transform.localPosition.y;
					camLJS.transform.localPosition = mpos;
				}
			}
		}


		// Everything starts hidden each frame. Only the branch below turns parts back on, so when
		// showControlSticks is not 1 both stick displays stay off.
		ls.GetComponent<GUITexture>().enabled = false;
		rs.GetComponent<GUITexture>().enabled = false;
		lsb.GetComponent<GUITexture>().enabled = false;
		rsb.GetComponent<GUITexture>().enabled = false;
		if (GetComponent<Camera>() != null)
			GetComponent<Camera>().enabled = false;


   		if (ctx.showControlSticks == 1)
		{
			if (useNewStick)
			{
				if (GetComponent<Camera>() != null)
					GetComponent<Camera>().enabled = true;
			}
			else
			{
				// The showCloseCam assignment further down runs afterwards and decides the
				// close-up camera's final state for this frame.
				if (cls != null) cls.GetComponent<Camera>().enabled = false;
				ls.GetComponent<GUITexture>().enabled = true;
				rs.GetComponent<GUITexture>().enabled = true;
				lsb.GetComponent<GUITexture>().enabled = true;
				rsb.GetComponent<GUITexture>().enabled = true;
			}
		}
					


	
		// The later checks override this: boats, cars and camera modes 3 or 4 switch the close-up
		// camera off whatever showCloseCam says.
		if (cls != null) cls.GetComponent<Camera>().enabled = ctx.showCloseCam;


		if (ctx.mType == ModelControl.M_BOAT || ctx.mType == ModelControl.M_CAR)
		{
			if (cls != null)
				cls.GetComponent<Camera>().enabled = false;
		}

		if (ctx.camMode == 4 || ctx.camMode == 3)
		{
			if (cls != null) cls.GetComponent<Camera>().enabled = false;
			if (ctx.mobj != null)
			{
				mpos = ctx.mobj.transform.localToWorldMatrix.MultiplyPoint(ctx.mobj.transform.localPosition);
				if (camRJS != null)
				{
					mpos.y = camRJS.transform.localPosition.y;
					camRJS.transform.localPosition = mpos;
				}
				if (camLJS != null)
				{
					mpos.y = camLJS.transform.localPosition.y;
					camLJS.transform.localPosition = mpos;
				}
			}
		}

		// Viewport sizing and gimbal rotation happen only when this camera was re-enabled above,
		// which means sticks are shown and useNewStick is true.
		if (!GetComponent<Camera>().enabled) return;


		float aspectRatio = (float)Screen.width / Screen.height;

		float newAspectRatio = (float)Screen.height / Screen.width;


		// Aspect is fixed at 1, and the rect below is sized to be square in pixels, so the stick
		// model is not stretched.
		GetComponent<Camera>().aspect = 1.0f;




		float w = 0.30f * newAspectRatio;
		float x = 0.1f;
		float h = 0.3f;




		// Worked example, portrait 720x1280: aspectRatio 0.5625 gives CamLJS rect (0.1, 0.05625,
		// 0.3, 0.16875), which is 216x216 pixels. Landscape 1920x1080: h becomes 0.16875, giving
		// rect (0.05625, 0.1, 0.16875, 0.3), which is 324x324 pixels. CamRJS uses the same size
		// placed against the right edge.
		if (aspectRatio < 1.0f)
		{
			if (this.name == "CamLJS") GetComponent<Camera>().rect = new Rect(x, x * aspectRatio, h, h * aspectRatio);
			if (this.name == "CamRJS") GetComponent<Camera>().rect = new Rect(1.0f - x - h, x * aspectRatio, h, h * aspectRatio);

		}
		else
		{
			h = h * newAspectRatio;
			if (this.name == "CamLJS") GetComponent<Camera>().rect = new Rect(x * newAspectRatio, x, h, h * aspectRatio);
			if (this.name == "CamRJS") GetComponent<Camera>().rect = new Rect(1.0f - x - h, x, h, h * aspectRatio);
		}


		// ch2 drives Aileron and ch1 drives the negated Elevator. deg1 and deg2 turn axis values
		// into degrees, so with deg1 at 30 an axis value of 0.5 tilts rot1 by 15 degrees about X.
		float Aileron = ctx.ctl.getAxis(trans(ctx,ch2));
		float Elevator = -ctx.ctl.getAxis(trans(ctx,ch1));

		// The gimbal transforms are searched for again each frame until they are found, and then
		// they are cached.
		if (rot1 == null)
			rot1 = transform.Find("stick8/YGimbal_mov/YGimbal_rot");

		if (rot2 == null)
			rot2 = transform.Find("stick8/YGimbal_mov/YGimbal_rot/XGimbal_mov/XGimbal_rot");

		if (rot1 == null && Context.debugFlag)
			Debug.Log(" rot1 is null");
		if (rot1 != null)
			rot1.localRotation = Quaternion.Euler(deg1 * Aileron, 0, 0);
		if (rot2 != null)
			rot2.localRotation = Quaternion.Euler(0, 0, deg2 * Elevator);


	}



	/// <summary>
	/// Control modes 1 to 4 each give a table from stick index to axis constant, and any other mode
	/// returns 0. If the model's ModelControl has modelTransCapab above 0, that table stands.
	/// Otherwise, outside demo mode, boats and cars with controlModeBoat 5 or 6 use their own table
	/// instead. For example, controlMode 2 maps index 2 to CH1Y, but a boat with controlModeBoat 5
	/// and no such model gets CH1Z.
	/// </summary>
	private int trans(Context ctx, int ind)
	{
		int ret = 0;

		if (ctx.controlMode == 1)
		{
			if (ind == 1) ret = ModelControl.CH1X;
			if (ind == 2) ret = ModelControl.CH1Z;
			if (ind == 3) ret = ModelControl.CH1Y;
			if (ind == 4) ret = ModelControl.CH1W;
		}
		if (ctx.controlMode == 2)
		{
			if (ind == 1) ret = ModelControl.CH1X;
			if (ind == 2) ret = ModelControl.CH1Y;
			if (ind == 3) ret = ModelControl.CH1Z;
			if (ind == 4) ret = ModelControl.CH1W;
		}
		if (ctx.controlMode == 3)
		{
			if (ind == 1) ret = ModelControl.CH1W;
			if (ind == 2) ret = ModelControl.CH1Z;
			if (ind == 3) ret = ModelControl.CH1Y;
			if (ind == 4) ret = ModelControl.CH1X;
		}
		if (ctx.controlMode == 4)
		{
			if (ind == 1) ret = ModelControl.CH1W;
			if (ind == 2) ret = ModelControl.CH1Y;
			if (ind == 3) ret = ModelControl.CH1Z;
			if (ind == 4) ret = ModelControl.CH1X;
		}


		bool hasTransMap = false;
		if (ctx.model != null)
		{
			ModelControl mc = ctx.model.GetComponent<ModelControl>();
			if (mc != null)
			{
				if (mc.modelTransCapab > 0)
				{
					hasTransMap = true;
				}
			}
		}
		if (hasTransMap) return ret;// & manual mapping for this model


		if (ctx.demoMode == 0)
		{
			if (ctx.mType == ModelControl.M_BOAT || ctx.mType == ModelControl.M_CAR)
			{
				if (ctx.controlModeBoat == 5)
				{
					if (ind == 1) ret = ModelControl.CH1X;
					if (ind == 2) ret = ModelControl.CH1Z;
					if (ind == 3) ret = ModelControl.CH1Y;
					if (ind == 4) ret = ModelControl.CH1W;
				}
			}
		}
		if (ctx.demoMode == 0)
		{
			if (ctx.mType == ModelControl.M_BOAT || ctx.mType == ModelControl.M_CAR)
			{
				if (ctx.controlModeBoat == 6)
				{
					if (ind == 1) ret = ModelControl.CH1W;
					if (ind == 2) ret = ModelControl.CH1Y;
					if (ind == 3) ret = ModelControl.CH1Z;
					if (ind == 4) ret = ModelControl.CH1X;
				}
			}
		}
		return ret;
	}//end trans


}
