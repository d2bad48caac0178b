// Stand-in for the Unity engine's WWW (UnityEngine); plain: reads file:// addresses at once; other addresses give nothing (nothing is fetched).
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction
	{
		readonly byte[] m_bytes = new byte[0];

		public WWW(string url)
		{
			try
			{
				Uri uri = new Uri(url);
				if (uri.IsFile)
					m_bytes = File.ReadAllBytes(uri.LocalPath);
			}
			catch (Exception e)
			{
				Debug.LogError("WWW " + url + ": " + e.Message);
			}
		}

		public override bool keepWaiting
		{
			get { return false; }
		}

		public string text
		{
			get { return Encoding.UTF8.GetString(m_bytes); }
		}
	}
}
