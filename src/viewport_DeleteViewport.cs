using UnityEngine;

/// <summary>
/// Tooltip for the delete viewport button.
/// </summary>
public class Viewport_DeleteViewport : MonoBehaviour
{
    /// <summary>
    /// show tooltip
    /// </summary>
    /// <param name="isShow">is show</param>
    private void OnTooltip(bool isShow)
    {
        if (isShow == true)
        {
            UITooltip.Show("Delete viewport");
        }
    }
}
