using UnityEngine;
using System.Collections;

public class RenderTextureWorld : MonoBehaviour 
{
	private static object syncRoot = new object();
	public static RenderTextureWorld current;
	private Camera mCamera;
	
	private static Vector3 s_partPosition = new Vector3(-200000, 0, 0);
	
	private GameObject partGameObject;
	private Drawable m_drawable;
	private MeshFilter m_textureMeshFilter;
	private MeshRenderer m_textureMeshRenderer;
	
	private void getChildren()
	{
		mCamera = GameObject.Find("RenderTextureCamera").GetComponent<Camera>();
	}
	
	public CameraControlInfo RenderToRenderTexture(IBLModel model, CameraControlInfo cameraInfo, RenderTexture renderTexture, Camera targetCamera = null, float offset = 0.15f)
	{
		PEPart iPart = new PEPart();
		iPart.IModel = model;
		
		return RenderToRenderTexture(iPart, cameraInfo, renderTexture, targetCamera, offset);
	}

	public delegate void VoidCallback();
	public static System.Collections.IEnumerator LoadTextureOfPartCo(UITexture uiTexture, PEPart part, int width, int height, VoidCallback onComplete = null)
	{
		while (false == PEModelLibrary.Instance.IsPartLoaded(part)) {
			yield return null;
		}
		while (RenderTextureWorld.current == null) {
			yield return null;
		}
		
		RenderTexture rt = RenderTextureGenerator.generateRenderTexture(width, height);
		rt.name = "RenderTexture for UITexture";

		Texture2D texture = new Texture2D(rt.width, rt.height);
		RenderTextureWorld.current.RenderToRenderTexture(part, null, rt);

		while(!rt.IsCreated())
		{
			yield return null;
		}

		RenderTexture currentRenderTexture = RenderTexture.active;

		RenderTexture.active = rt;
		texture.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
		texture.Apply();

		RenderTexture.active = currentRenderTexture;
		
		uiTexture.mainTexture = texture;
		
		rt.Release();
		
		if (onComplete != null) {
			onComplete();
		}
	}
	
	void ClearDrawable() {
		for(int i = m_drawable.transform.childCount - 1; 0 <= i; i--)
		{
			Transform temp = m_drawable.transform.GetChild(i);
			if (temp.GetComponent<Drawable>() != null)
			{
				GameObject.DestroyImmediate(temp.gameObject);
			}
		}
	}
	
	public CameraControlInfo RenderToRenderTexture(IBLPart iPart, CameraControlInfo cameraInfo, RenderTexture renderTexture, Camera targetCamera = null, float offset = 0.15f)
	{
		if (iPart == null)
		{
			return null;
		}
		if (iPart.IModel == null)
		{
			return null;
		}
		
		gameObject.SetActive(true);
		
		lock(syncRoot)
		{
			if (iPart == null)
			{
				#if LOG_PaintingWorld && UNITY_EDITOR
				Debug.LogError("iPart is null");
				#endif
				return null;
			}
			
			// asign model and draw
			if (iPart is PEPart) {
				m_drawable.DrawForRenderTexture(iPart as PEPart);
			} else if (iPart is LDrawPart) {
				m_drawable.DrawLDrawForRenderTexture(iPart as LDrawPart);
			}
			
			// set position
			Vector3 position = iPart.Center + iPart.Size.y * offset * Vector3.up;
			Vector3 size = iPart.Size;
			
			if (cameraInfo == null) {
				cameraInfo = new CameraControlInfo();
				cameraInfo.zoomDistance = Mathf.Max(0.6f, size.magnitude * 1.2f);
			}
			cameraInfo.targetPos = position + s_partPosition;
			
			cameraInfo.updateCameraTransform(mCamera.transform);
			cameraInfo.isChanged = false;

			mCamera.targetTexture = renderTexture;
			mCamera.Render();
			mCamera.Render();
			mCamera.targetTexture = null;
			
			MeshFilter[] meshFilters = m_drawable.GetComponentsInChildren<MeshFilter>();
			foreach(MeshFilter temp in meshFilters)
			{
				temp.mesh = null;
			}
			ClearDrawable();
		}
		
		gameObject.SetActive(false);
		return cameraInfo;
	}
	
	// Use this for initialization
	void Start () {
		RenderTextureWorld.current = this;
		
		InitDrawable();
		getChildren();
	}
	
	void InitDrawable()
	{
		if (m_drawable != null)
		{
			return;
		}
		
		m_drawable = Drawable.CreateDrawableForRenderTexture(this.transform, null);
		partGameObject = m_drawable.gameObject;
		partGameObject.name = "Part for texture";
		partGameObject.transform.localScale = Vector3.one;
		partGameObject.tag = "RenderTextureWorld";
		partGameObject.transform.localPosition = s_partPosition;
		
		GameObject.Destroy(partGameObject.GetComponent<Rigidbody>());
		GameObject.Destroy(partGameObject.GetComponent<MeshCollider>());
		
		var targetTextureObject = Instantiate(Resources.Load("Prefabs/GameWorld/TextureRT")) as GameObject;
		targetTextureObject.name = "Object for Texture Part";
		targetTextureObject.tag = "RenderTextureWorld";
		targetTextureObject.transform.SetParent(this.transform);
		targetTextureObject.transform.localScale = Vector3.one;
		targetTextureObject.transform.localPosition = s_partPosition;

		m_textureMeshFilter = targetTextureObject.transform.GetComponent<MeshFilter>();
		m_textureMeshRenderer = targetTextureObject.transform.GetComponent<MeshRenderer>();
	}

	public void RenderMeshWithOverwriting (Mesh mesh, Texture2D meshTexture, Texture2D targetTexture, float targetHeight, Vector3 textureCenter, Vector3 textureUp, Vector3 textureDirection){

		RenderMeshWithOverwriting(mesh, meshTexture,targetTexture,targetHeight, Vector2.zero, Vector2.one, textureCenter, textureUp, textureDirection);
	}

	Texture2D ScaleTexture(Texture2D source, RenderTexture destination) {
		RenderTexture.active = destination;
		Graphics.Blit(source, destination);
		RenderTexture.active = null;

		Texture2D result = new Texture2D(destination.width, destination.height);
		RenderTexture.active = destination;
		result.ReadPixels(new Rect(0, 0, destination.width, destination.height), 0, 0);
		result.Apply();
		RenderTexture.active = null;

		return result;
	}

	public void RenderMeshWithOverwriting (Mesh mesh, Texture2D meshTexture, Texture2D targetTexture, float targetHeight, Vector2 minUV, Vector2 maxUV, Vector3 textureCenter, Vector3 textureUp, Vector3 textureDirection){

		gameObject.SetActive(true);

		Vector2 diffUV = maxUV - minUV;
		int width = Mathf.RoundToInt(targetTexture.width * diffUV.x);
		int height = Mathf.RoundToInt(targetTexture.height * diffUV.y);
		int offsetU = Mathf.RoundToInt(targetTexture.width * minUV.x);
		int offsetV = Mathf.RoundToInt(targetTexture.height * minUV.y);

		int scaleFactor = Mathf.Clamp(Mathf.FloorToInt (SystemInfo.maxTextureSize/(int) Mathf.Max(targetTexture.width, targetTexture.height)), 1, 4);

		RenderTexture rt = RenderTextureGenerator.generateRenderTexture (width * scaleFactor, height * scaleFactor);
		lock(syncRoot)
		{
			FilterMode tempFilterMode = meshTexture.filterMode;
			meshTexture.filterMode = FilterMode.Point;
			m_textureMeshFilter.sharedMesh = mesh;
			m_textureMeshRenderer.sharedMaterial.SetTexture ("_PrintTex", meshTexture);
			m_textureMeshRenderer.sharedMaterial.color = Color.clear;
			
			var storedOrthographic = mCamera.orthographic;
			var storedOrthographicSize = mCamera.orthographicSize;
			mCamera.orthographic = true;
			mCamera.orthographicSize = targetHeight / 2.0f;
			
			Vector3 projectedDot = textureCenter + s_partPosition;
			mCamera.transform.position = projectedDot;
			mCamera.transform.rotation = Quaternion.identity;
			mCamera.transform.LookAt(projectedDot + 10 * textureDirection, textureUp);

			mCamera.targetTexture = rt;
			mCamera.Render();
			mCamera.targetTexture = null;

			m_textureMeshFilter.mesh = null;
			mCamera.orthographic = storedOrthographic;
			mCamera.orthographicSize = storedOrthographicSize;
			meshTexture.filterMode = tempFilterMode;
		}
		
		gameObject.SetActive(false);
		
		if (rt.IsCreated()) {
			// Read texture from render texture
			Texture2D renderedTexture = new Texture2D(rt.width, rt.height);
			RenderTexture currentRT = RenderTexture.active;

			RenderTexture.active = rt;
			renderedTexture.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
			renderedTexture.Apply();
			renderedTexture.filterMode = FilterMode.Bilinear;
			rt.Release();

			rt = RenderTextureGenerator.generateRenderTexture (width, height);
			Texture2D scaledTexture = ScaleTexture(renderedTexture, rt);

			GameObject.Destroy(renderedTexture);
			RenderTexture.active = currentRT;

			int sourceU = 0, sourceV = 0;
			Color[] sourcePixels = scaledTexture.GetPixels();
			Color[] targetPixels = targetTexture.GetPixels();
			for(int v = 0; v < scaledTexture.height; v++) {
				sourceV = v + offsetV;
				for(int u = 0; u < scaledTexture.width; u++) {
					var sourceColor = sourcePixels[sourceU];
					var targetColor = targetPixels[sourceV * targetTexture.width + u + offsetU];
					if(sourceColor.a == 0f) {
						targetPixels[sourceV * targetTexture.width + u + offsetU] = targetColor;
					}
					else if(targetColor.a == 0f) {
						targetPixels[sourceV * targetTexture.width + u + offsetU] = sourceColor;
					}
					else {
						targetPixels[sourceV * targetTexture.width + u + offsetU] = sourceColor * (1 - targetColor.a) + targetColor * targetColor.a;
					}
					sourceU++;
				}
			}

			targetTexture.SetPixels(targetPixels);
			targetTexture.Apply();
			GameObject.Destroy(scaledTexture);
		}
		
		rt.Release();
	}

	//Render a brick with it's current rotation
	public Texture2D RenderToTexture(IBLModel model, RenderTexture renderTexture, CameraControlInfo cameraInfo = null, Camera targetCamera = null, float offset = 0.15f)
	{
		if (targetCamera == null)
		{
			RenderToRenderTexture(model, cameraInfo, renderTexture, targetCamera, offset);
		}
		else
		{
			targetCamera.targetTexture = renderTexture;
			targetCamera.Render();
			targetCamera.targetTexture = null;
		}

		Texture2D resultTexture = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.ARGB32, false);
		RenderTexture currentRT = RenderTexture.active;
		RenderTexture.active = renderTexture;
		resultTexture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);
		resultTexture.Apply();
		
		RenderTexture.active = currentRT;
		
		return resultTexture;
	}
}
