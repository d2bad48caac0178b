/*
 * Logs an average frame rate through NGUIDebug once per updateInterval seconds.
 */
using UnityEngine;

public class HUDFPS : MonoBehaviour
{
	public float updateInterval = 0.5f;
	
	private float accum;
	private int frames;
	private float timeleft;
	
	// Use this for initialization
	void Start()
	{
		timeleft = updateInterval;
	}
	
	// Update is called once per frame
	void Update()
	{
		timeleft -= Time.deltaTime;
		// Adds each frame's instantaneous rate, so 30 frames at 60 FPS sum to 1800 and average 60.
		accum += Time.timeScale / Time.deltaTime;
		++frames;
		
		if (timeleft <= 0.0)
		{
			float fps = accum / frames;
			
			NGUIDebug.Log(string.Format("{0:F2} FPS",fps));
			
			timeleft = updateInterval;
			accum = 0f;
			frames = 0;
		}
	}
}
