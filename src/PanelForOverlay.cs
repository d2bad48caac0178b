using UnityEngine;
using System.Collections.Generic;

public class PanelForOverlay : MonoBehaviour
{
	public static PanelForOverlay Current;
	static GameObject s_prefabShadow;
	System.Collections.Generic.Queue<GameObject> m_GameObjectQueue_shadows;
	
	private void Start()
	{
		PanelForOverlay.Current = this;
		
		m_GameObjectQueue_shadows = new Queue<GameObject>();
		
		if (s_prefabShadow == null) {
			s_prefabShadow = Resources.Load("Prefabs/Shadow") as GameObject;
		}
	}
	
	void OnDestroy()
	{
		PanelForOverlay.Current = null;
	}
	
	public static void ShowShadow()
	{
		if (PanelForOverlay.Current == null) {
			return;
		}
		
		if (s_prefabShadow != null) {
			GameObject newGameObject = MonoBehaviour.Instantiate(s_prefabShadow) as GameObject;
			newGameObject.transform.SetParent (PanelForOverlay.Current.transform);
			newGameObject.transform.localScale = Vector3.one;
			
			UISprite s_shadow = newGameObject.GetComponent<UISprite>();
			s_shadow.leftAnchor.target = s_shadow.rightAnchor.target = s_shadow.topAnchor.target = s_shadow.bottomAnchor.target = PanelForOverlay.Current.transform;
			s_shadow.updateAnchors = UIRect.AnchorUpdate.OnUpdate;

			s_shadow.rightAnchor.absolute = s_shadow.leftAnchor.absolute = 0;
			s_shadow.topAnchor.absolute = s_shadow.bottomAnchor.absolute = 0;
			
			PanelForOverlay.Current.m_GameObjectQueue_shadows.Enqueue(newGameObject);
		}
	}
	
	public static void HideShadow()
	{
		if (PanelForOverlay.Current == null) {
			return;
		}
		
		if (1 <= PanelForOverlay.Current.m_GameObjectQueue_shadows.Count)
		{
			Destroy(PanelForOverlay.Current.m_GameObjectQueue_shadows.Dequeue());
		}
		else
		{
			#if UNITY_EDITOR
			Debug.LogError("ShadowQueue is empty. Error");
			#endif	
		}
	}
}
