/*
 * Returns the summed height of the object's direct children, repositioning each UIFlow first so
 * its height is current; other children add their UIWidget height, or nothing.
 */
using UnityEngine;

public class CollapsableWidget_Container : MonoBehaviour {
		
	public int getHeight()
	{

		int height = 0;
		for(int i=0;i<transform.childCount;i++)
		{
			UIFlow flow = transform.GetChild(i).GetComponent<UIFlow>();
			if(flow != null)
			{
				flow.Reposition();
				height+=flow.height;
			}else
			{
				UIWidget widget = transform.GetChild(i).GetComponent<UIWidget>();
				if(widget != null)
				{
					height+=widget.height;
				}


			}
		}
		return height;
	}
}
