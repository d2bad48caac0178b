/*
 * Shows a content object beside this widget by making it a child and offsetting it by half its
 * texture size. RightBottom places it to the right and below, LeftBottom to the left and below,
 * and the content is drawn at depth 100. Closing destroys whichever object was opened last.
 */
using UnityEngine;

public class SBpopupWidget : MonoBehaviour
{
  public SBpopupWidget.Position position = SBpopupWidget.Position.RightBottom;
  public int padding;
  public bool isOpened;
  private GameObject mChild;

  private void Start()
  {
  }

  public void openWidget(GameObject goContent)
  {
    // The content must carry a UITexture, whose size sets the offset.
    this.mChild = goContent;
    this.mChild.transform.parent = this.transform;
    int height = this.mChild.transform.GetComponent<UITexture>().height;
    int width = this.mChild.transform.GetComponent<UITexture>().width;
    if (this.position == SBpopupWidget.Position.RightBottom)
    {
      // Halves use integer division: width 201 and height 100 give (100, -50).
      this.mChild.transform.localPosition = new Vector3((float) (width / 2), (float) (height / 2 * -1), 0.0f);
      this.mChild.transform.localScale = new Vector3(1f, 1f, 1f);
    }
    if (this.position == SBpopupWidget.Position.LeftBottom)
    {
      this.mChild.transform.localPosition = new Vector3((float) (-(width / 2)), (float) (height / 2 * -1), 0.0f);
      this.mChild.transform.localScale = new Vector3(1f, 1f, 1f);
    }
    this.mChild.transform.GetComponent<UITexture>().depth = 100;
    this.isOpened = true;
  }

  public void closeWidget(GameObject goContent)
  {
    if (this.mChild == null)
      return;
    // A destroyed object compares equal to null in Unity, so closing a second time returns early.
    Object.DestroyImmediate(this.mChild);
    this.isOpened = false;
  }

  public enum Position
  {
    RightTop,
    RightBottom,
    LeftBottom,
  }
}
