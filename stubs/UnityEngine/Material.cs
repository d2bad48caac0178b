// Stand-in for the Unity engine's Material (UnityEngine); plain: keeps its named colours, numbers, textures and keywords, draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Material : Object
	{
		Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
		Dictionary<string, float> m_floats = new Dictionary<string, float>();
		Dictionary<string, int> m_ints = new Dictionary<string, int>();
		Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
		Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
		Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
		HashSet<string> m_keywords = new HashSet<string>();

		public int renderQueue = 2000;
		public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

		/// <summary>
		/// Unity's Material is built through public constructors from a shader or from another
		/// material. This stub can be made only from within its own assembly, takes no shader, and
		/// starts with no properties.
		/// </summary>
		internal Material()
		{
		}

		void CopyFrom(Material source)
		{
			m_colors = new Dictionary<string, Color>(source.m_colors);
			m_floats = new Dictionary<string, float>(source.m_floats);
			m_ints = new Dictionary<string, int>(source.m_ints);
			m_textures = new Dictionary<string, Texture>(source.m_textures);
			m_offsets = new Dictionary<string, Vector2>(source.m_offsets);
			m_scales = new Dictionary<string, Vector2>(source.m_scales);
			m_keywords = new HashSet<string>(source.m_keywords);
			renderQueue = source.renderQueue;
			globalIlluminationFlags = source.globalIlluminationFlags;
		}

		internal override Object CloneAsset()
		{
			Material copy = (Material)base.CloneAsset();
			copy.CopyFrom(this);
			return copy;
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Color GetColor(string name)
		{
			Color c;
			return m_colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f);
		}

		public void SetColor(string name, Color value)
		{
			m_colors[name] = value;
		}

		public float GetFloat(string name)
		{
			float f;
			if (m_floats.TryGetValue(name, out f))
				return f;
			int i;
			return m_ints.TryGetValue(name, out i) ? i : 0f;
		}

		public void SetFloat(string name, float value)
		{
			m_floats[name] = value;
			m_ints.Remove(name);
		}

		public int GetInt(string name)
		{
			int i;
			if (m_ints.TryGetValue(name, out i))
				return i;
			float f;
			return m_floats.TryGetValue(name, out f) ? (int)f : 0;
		}

		public void SetInt(string name, int value)
		{
			m_ints[name] = value;
			m_floats.Remove(name);
		}

		public Texture GetTexture(string name)
		{
			Texture t;
			return m_textures.TryGetValue(name, out t) ? t : null;
		}

		public void SetTexture(string name, Texture value)
		{
			m_textures[name] = value;
		}

		public Vector2 GetTextureOffset(string name)
		{
			Vector2 v;
			return m_offsets.TryGetValue(name, out v) ? v : Vector2.zero;
		}

		public void SetTextureOffset(string name, Vector2 value)
		{
			m_offsets[name] = value;
		}

		public Vector2 GetTextureScale(string name)
		{
			Vector2 v;
			return m_scales.TryGetValue(name, out v) ? v : Vector2.one;
		}

		public void SetTextureScale(string name, Vector2 value)
		{
			m_scales[name] = value;
		}

		public void EnableKeyword(string keyword)
		{
			m_keywords.Add(keyword);
		}

		public void DisableKeyword(string keyword)
		{
			m_keywords.Remove(keyword);
		}

		public bool IsKeywordEnabled(string keyword)
		{
			return m_keywords.Contains(keyword);
		}
	}
}
