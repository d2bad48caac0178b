/*
 * A header cell that shows a column's name at the column's width and can act as a sort button.
 * Setting HeaderData pushes its text and width into the label and widget. Child components are
 * looked up on first use, so properties work straight after instantiation. A click calls onClick,
 * to which SBTable subscribes when sorting is enabled.
 */
using UnityEngine;

public class SBTable_CellHeader : MonoBehaviour
{
	public SBTable_CellHeader.CellHeaderDelegate onClick;
  private SBTable_CellHeaderData mHeaderData;
  private UIWidget uiWidget;
	private UILabel mLabel;
	private UIButton mButton;

	public SBTable_CellHeaderData HeaderData
	{
		get
		{
			return mHeaderData;
		}
		set
		{
			// Writes to the label and widget at once; the Width and Text setters likewise change
			// both the data object and the widget.
			mHeaderData = value;
			if (uiWidget == null || mLabel == null)
			{
				getChildComponents();
			}
			mLabel.text = mHeaderData.Text;
			uiWidget.width = mHeaderData.Width;
		}
	}

	public int Width
	{
		get
		{
			if (uiWidget == null)
			{
				uiWidget = GetComponent<UIWidget>();
			}
			return uiWidget.width;
		}
		set
		{
      if (uiWidget == null)
			{
				uiWidget = GetComponent<UIWidget>();
			}
			mHeaderData.Width = value;
			uiWidget.width = value;
		}
	}

	public SBTable.CellType CellType
	{
		get
		{
			return mHeaderData.CellType;
		}
		set
		{
			mHeaderData.CellType = value;
		}
	}

	public NGUIText.Alignment Alignment
	{
		get
		{
			if (mLabel == null)
			{
				getChildComponents();
			}
			return mLabel.alignment;
		}
		// Only the header data changes here; the label's own alignment is not updated.
		set
		{
      if (mLabel == null)
			{
				getChildComponents();
			}
			mHeaderData.Alignment = value;
		}
	}
	
	public string Text
	{
		get
		{
			if (mLabel == null)
			{
				getChildComponents();
			}
			return mLabel.text;
		}
		set
		{
			if (mLabel == null)
			{
				getChildComponents();
			}
			mHeaderData.Text = value;
			mLabel.text = value;
		}
	}

	public void enableButton()
	{
		if (mButton == null)
		{
			getChildComponents();
		}
		// The button stays disabled until this call, so the header cell ignores clicks.
		mButton.enabled = true;
	}

	public void disableButton()
	{
		if (mButton == null)
		{
			getChildComponents();
		}
		mButton.enabled = false;
	}

	public void OnClick()
	{
		if (onClick == null)
			return;
		onClick(this);
	}

	private void getChildComponents()
	{
		uiWidget = base.GetComponent<UIWidget>();
		mButton = transform.GetComponent<UIButton>();
		// The prefab must have a child named Label holding a UILabel.
		mLabel = transform.Find("Label").GetComponent<UILabel>();
	}

	public delegate void CellHeaderDelegate(SBTable_CellHeader cell);
}
