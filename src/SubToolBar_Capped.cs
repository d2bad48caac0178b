/*
 * Shows start and end cap checkboxes for a single selected axle or slider part and toggles them. A
 * click copies the part's connectivity, flips the chosen flag and builds a new part from the copy.
 * BLPartEditor then swaps the new part in, after which it is reselected and the checkboxes are
 * refreshed from it.
 */
using UnityEngine;

public class SubToolBar_Capped : MonoBehaviour
{
	private UISprite m_start;

	private UISprite m_end;

	private void Start()
	{
		Init();
	}

	private void Init()
	{
		// Guarded by m_start so the click handlers are attached once, whichever of Start or
		// OnEnable runs first.
		if (m_start == null)
		{
			m_start = base.transform.Find("Start").Find("Value").GetComponent<UISprite>();
			m_end = base.transform.Find("End").Find("Value").GetComponent<UISprite>();
			m_start.GetComponent<UIEventListener>().onClick += delegate
			{
				CappedChanged(true);
			};
			m_end.GetComponent<UIEventListener>().onClick += delegate
			{
				CappedChanged(false);
			};
		}
	}

	/// <summary>
	/// True only for a non-null part whose model is connectivity of type Axle or Slider; every
	/// other case, null included, returns false.
	/// </summary>
	public static bool IsCappedNeeded(PEPart part)
	{
		if (part == null)
		{
			return false;
		}
		if (!part.Model.IsConnectivity)
		{
			return false;
		}
		PhysicalT connType = ((PEModelConnectivity)part.Model).Connectivity.ConnType;
		if (connType == PhysicalT.Axle || connType == PhysicalT.Slider)
		{
			return true;
		}
		return false;
	}

	private void CappedChanged(bool isStart)
	{
		PEPart solePartSelected = SelectionManager.Instance.GetSolePartSelected();
		if (IsCappedNeeded(solePartSelected))
		{
			// Edits a copy rather than the live connectivity, so the change reaches the model only
			// through ReplacePart.
			Connectivity connectivity = Connectivity.copy(((PEModelConnectivity)solePartSelected.Model).Connectivity) as Connectivity;
			if (connectivity.ConnType == PhysicalT.Axle)
			{
				Axle axle = connectivity as Axle;
				if (isStart)
				{
					axle.IsStartCapped = !axle.IsStartCapped;
				}
				else
				{
					axle.IsEndCapped = !axle.IsEndCapped;
				}
				// Capping both ends of an axle also sets IsRequireGrabbing; unchecking a cap does
				// not clear it here.
				if (axle.IsStartCapped && axle.IsEndCapped)
				{
					axle.IsRequireGrabbing = true;
				}
			}
			else
			{
				if (connectivity.ConnType != PhysicalT.Slider)
				{
					return;
				}
				Slider slider = connectivity as Slider;
				if (isStart)
				{
					slider.IsStartCapped = !slider.IsStartCapped;
				}
				else
				{
					slider.IsEndCapped = !slider.IsEndCapped;
				}
			}
			PEPart newPart = PEPart.CreateConnPart(connectivity);
			// Copies the file names and transform so the replacement keeps the original's file and
			// placement.
			newPart.Model.FileName = solePartSelected.FileName;
			newPart.FileName = solePartSelected.FileName;
			newPart.TransformMatrix = solePartSelected.TransformMatrix;
			BLPartEditor.Instance.ReplacePart(solePartSelected, newPart);
			SelectionManager.Instance.AddToSelection(newPart);
			UpdateSprite(newPart);
		}
	}

	private void OnEnable()
	{
		Init();
		UpdateSprite(SelectionManager.Instance.GetSolePartSelected());
	}

	private void UpdateSprite(PEPart part)
	{
		// For parts that need no caps nothing changes, so the previous sprites and Start row
		// visibility stay as they were.
		if (IsCappedNeeded(part))
		{
			base.transform.Find("Start").gameObject.SetActive(true);
			Connectivity connectivity = ((PEModelConnectivity)part.Model).Connectivity;
			if (connectivity.ConnType == PhysicalT.Axle)
			{
				Axle axle = connectivity as Axle;
				if ((connectivity as Axle).IsStartCapped)
				{
					m_start.spriteName = "checkbox-on";
				}
				else
				{
					m_start.spriteName = "checkbox-off";
				}
				if (axle.IsEndCapped)
				{
					m_end.spriteName = "checkbox-on";
				}
				else
				{
					m_end.spriteName = "checkbox-off";
				}
				if (axle.SubType == 9)
				{
					base.transform.Find("Start").gameObject.SetActive(false);
				}
			}
			else if (connectivity.ConnType == PhysicalT.Slider)
			{
				Slider slider = connectivity as Slider;
				if ((connectivity as Slider).IsStartCapped)
				{
					m_start.spriteName = "checkbox-on";
				}
				else
				{
					m_start.spriteName = "checkbox-off";
				}
				if (slider.IsEndCapped)
				{
					m_end.spriteName = "checkbox-on";
				}
				else
				{
					m_end.spriteName = "checkbox-off";
				}
			}
		}
	}
}
