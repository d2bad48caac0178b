// Stand-in for the Unity engine's UI Text (UnityEngine.UI); plain: keeps its text (the player's print shows it).
namespace UnityEngine.UI
{
	public class Text : MonoBehaviour
	{
		[SerializeField]
		string m_Text = "";

		public string text
		{
			get { return m_Text; }
			set { m_Text = value ?? ""; }
		}
	}
}
