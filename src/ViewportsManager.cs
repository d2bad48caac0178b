/*
 * Holds the single shared list of Viewport objects, the selected viewport and a hover flag, and
 * edits the saved viewport layout in Preferences. AddNewViewport splits one viewport into two
 * halves. removeViewport hands a removed viewport's space back to its neighbours. Both write
 * layout positions and camera orientations and then call applyChanges. Other code fills the list
 * through ViewportList, and selection changes go through CurrentViewport, which unmarks the old
 * viewport before marking the new one.
 */
using System.Collections.Generic;
using UnityEngine;

/**
 * Keeps track of current available viewports.
 */
public class ViewportsManager {
    public delegate void VoidDelegate ();
    public VoidDelegate onViewportChanged;

	  /// <summary>
	  /// Raised by the IsHoverViewport setter after the cursor update, and only when the value
	  /// actually changes.
	  /// </summary>
	  public VoidDelegate onIsHoverViewportChanged;

    private List<Viewport> viewportList;

    private static ViewportsManager _instance = null;
    private static System.Object syncRoot = new System.Object();
    
    public bool IsHoverViewport {
        get
        {
            return m_isHoverViewport;
        }
        set
        {
            //Only set cursor on Change

            if (m_isHoverViewport == value)
            {
                return;
            }
            m_isHoverViewport = value;

            // Each real change resets the cursor to the Normal state; listeners are still notified
            // when no MouseCursorManager exists.
            if (MouseCursorManager.Current != null)
            {
                MouseCursorManager.Current.UpdateDesiredCursor(MouseCursorManager.MouseState.Normal);
            }

            if (onIsHoverViewportChanged != null)
            {
                onIsHoverViewportChanged ();
            }
        }
    }

    private bool m_isHoverViewport = false;

    public static ViewportsManager Instance
    {
        get
        {
 
            // Created lazily under syncRoot. The null check sits inside the lock, so every access
            // takes the lock and two threads can't create two instances.
            lock(syncRoot) 
            {
                if (_instance == null)
                {
                    _instance = new ViewportsManager();
                }
            }
            
            return _instance;
        }
    }
    
    /**
     * Returns the current active Viewport.
     */
    public Viewport CurrentViewport {
        get {
            // This should never happen, but if it does then make sure we return a valid viewport.
            if(mCurrentViewport == null && viewportList.Count > 0) {
                // Assigning through the setter rather than the field marks the fallback viewport
                // as selected. With an empty list the getter returns null.
                CurrentViewport = viewportList[0];
            }
            
            return mCurrentViewport;
        }
        set {
            // Setting the same viewport again does nothing. Null is accepted and clears the
            // selection after deselecting the old viewport.
            if(mCurrentViewport != value) {
                if(mCurrentViewport != null) {
                    mCurrentViewport.setSelected(false);   
                }
                
                mCurrentViewport = value;
                
                if(mCurrentViewport != null) {
                    mCurrentViewport.setSelected(true);   
                }   
            }
        }
    }

    private Viewport mCurrentViewport;
    
    public List<Viewport> ViewportList {
        get {
            // Returns the live list, not a copy; ViewportsPanel clears and refills it directly.
            return viewportList;
        }
    }

    /// <summary>
    /// Splits the viewport at selectingViewportIndex and appends the new half at the end of the
    /// layout arrays. Example: Positions [Single] with index 0 becomes [Left, Right]; splitting
    /// index 0 again gives [LeftTop, Right, LeftBottom].
    /// </summary>
    public void AddNewViewport(int selectingViewportIndex) {
        
        ViewportsLayoutInfo viewportsLayoutInfo = Preferences.Instance.ViewportsLayoutInfo;
        ViewportsLayoutInfo.ViewportLayoutT currentLayout = viewportsLayoutInfo.Positions[selectingViewportIndex];

        // Only Single, Left and Right viewports can be split.
        if (currentLayout != ViewportsLayoutInfo.ViewportLayoutT.Single
            && currentLayout != ViewportsLayoutInfo.ViewportLayoutT.Left
            && currentLayout != ViewportsLayoutInfo.ViewportLayoutT.Right) {
            return;
        }

        // At four viewports nothing changes and applyChanges is not called.
        if (viewportsLayoutInfo.NumOfViewport < 4) {
            // Builds new arrays one slot longer and copies the old entries in, because the stored
            // arrays are replaced rather than grown.
            ViewportsLayoutInfo.ViewportLayoutT[] prevLayouts = new ViewportsLayoutInfo.ViewportLayoutT[viewportsLayoutInfo.NumOfViewport + 1];
            CameraOrientationT[] prevOrientations = new CameraOrientationT[viewportsLayoutInfo.NumOfViewport + 1];

            for (int i = 0; i < viewportsLayoutInfo.NumOfViewport; ++i) {
                prevLayouts[i] = viewportsLayoutInfo.Positions [i];
                prevOrientations[i] = viewportsLayoutInfo.CameraOrientations [i];
            }

            // The selected viewport keeps its index and becomes the first half. The extra slot at
            // index NumOfViewport gets the matching second half.
            switch (currentLayout) {
                case ViewportsLayoutInfo.ViewportLayoutT.Single:
                    prevLayouts [selectingViewportIndex] = ViewportsLayoutInfo.ViewportLayoutT.Left;
                    prevLayouts [viewportsLayoutInfo.NumOfViewport] = ViewportsLayoutInfo.ViewportLayoutT.Right;
                    break;
                case ViewportsLayoutInfo.ViewportLayoutT.Left:
                    prevLayouts [selectingViewportIndex] = ViewportsLayoutInfo.ViewportLayoutT.LeftTop;
                    prevLayouts [viewportsLayoutInfo.NumOfViewport] = ViewportsLayoutInfo.ViewportLayoutT.LeftBottom;
                    break;
                case ViewportsLayoutInfo.ViewportLayoutT.Right:
                    prevLayouts [selectingViewportIndex] = ViewportsLayoutInfo.ViewportLayoutT.RightTop;
                    prevLayouts [viewportsLayoutInfo.NumOfViewport] = ViewportsLayoutInfo.ViewportLayoutT.RightBottom;
                    break;
            }
            // save split position setting.
			viewportsLayoutInfo.SplitPosX = Screen.width / 2;
			// Resets the split point to the screen centre, taking 100 off the height first.
			// Integer division gives 960 and 490 on a 1920x1080 screen.
			viewportsLayoutInfo.SplitPosY = (Screen.height - 100) / 2;

            // The new viewport starts with a Free camera; the others keep their copied
            // orientations.
            prevOrientations [viewportsLayoutInfo.NumOfViewport] = CameraOrientationT.Free;
            
            viewportsLayoutInfo.Positions           = prevLayouts;
            viewportsLayoutInfo.CameraOrientations  = prevOrientations;            
            // The count rises only after both arrays are swapped in, so it never exceeds their
            // length.
            viewportsLayoutInfo.NumOfViewport      += 1;
            Preferences.Instance.ViewportsLayoutInfo.applyChanges();
        }
    }

    /// <summary>
    /// Removes the viewport at selectingViewportIndex. Viewports on the other side of the split
    /// first grow to fill its space, then later entries shift down one slot. Unlike AddNewViewport,
    /// this edits the existing Positions and CameraOrientations arrays in place.
    /// </summary>
    public void removeViewport(int selectingViewportIndex) {

        ViewportsLayoutInfo viewportsLayoutInfo = Preferences.Instance.ViewportsLayoutInfo;

        // The last remaining viewport, or any viewport laid out as Single, is never removed.
        if (viewportsLayoutInfo.NumOfViewport == 1) {
            return;
        }

        ViewportsLayoutInfo.ViewportLayoutT currentLayout = viewportsLayoutInfo.Positions[selectingViewportIndex];
        if (currentLayout == ViewportsLayoutInfo.ViewportLayoutT.Single) {
            return;
        }

        // Example: removing index 0 from [Left, RightTop, RightBottom] turns RightTop into Left
        // and RightBottom into Right, giving [Left, Left, Right] before the shift. Removing one of
        // a top/bottom pair only turns its partner back into the full half.
        switch (currentLayout) {
            case ViewportsLayoutInfo.ViewportLayoutT.Left:
                for (int j = 0; j < viewportsLayoutInfo.NumOfViewport; ++j) {
                    if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.Right) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Single;
                    }
                    else if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.RightTop) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Left;
                    }
                    else if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.RightBottom) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Right;
                    }
                }
                break;

            case ViewportsLayoutInfo.ViewportLayoutT.LeftTop:
                for (int j = 0; j < viewportsLayoutInfo.NumOfViewport; ++j) {
                    if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.LeftBottom) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Left;
                    }
                }
                break;

            case ViewportsLayoutInfo.ViewportLayoutT.LeftBottom:
                for (int j = 0; j < viewportsLayoutInfo.NumOfViewport; ++j) {
                    if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.LeftTop) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Left;
                    }
                }
                break;

            case ViewportsLayoutInfo.ViewportLayoutT.Right:
                for (int j = 0; j < viewportsLayoutInfo.NumOfViewport; ++j) {
                    if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.Left) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Single;
                    }
                    else if (viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.LeftTop) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Left;
                    }
                    else if (viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.LeftBottom) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Right;
                    }
                }
                break;

            case ViewportsLayoutInfo.ViewportLayoutT.RightTop:
                for (int j = 0; j < viewportsLayoutInfo.NumOfViewport; ++j) {
                    if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.RightBottom) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Right;
                    }
                }
                break;

            case ViewportsLayoutInfo.ViewportLayoutT.RightBottom:
                for (int j = 0; j < viewportsLayoutInfo.NumOfViewport; ++j) {
                    if(viewportsLayoutInfo.Positions[j] == ViewportsLayoutInfo.ViewportLayoutT.RightTop) {
                        viewportsLayoutInfo.Positions[j] = ViewportsLayoutInfo.ViewportLayoutT.Right;
                    }
                }
                break;
        }


        // move next viewport
        
        for (int i = selectingViewportIndex; i < viewportsLayoutInfo.NumOfViewport - 1; ++i) {
            // Continuing the example, the shift gives [Left, Right, Right] and the count drops to
            // 2, so the active layout is [Left, Right]. The array length is unchanged, so the
            // entry past the new count stays as it was.
            viewportsLayoutInfo.Positions[i] = viewportsLayoutInfo.Positions [i+1];
            viewportsLayoutInfo.CameraOrientations[i] = viewportsLayoutInfo.CameraOrientations [i+1];
        }

        viewportsLayoutInfo.NumOfViewport -= 1;

        Preferences.Instance.ViewportsLayoutInfo.applyChanges();
    }
        
    /// <summary>
    /// Private, so Instance is the only way to obtain a manager; it starts with an empty list.
    /// </summary>
    private ViewportsManager ()  {
        viewportList = new List<Viewport>();
    }
    
    /// <summary>
    /// Nothing in this class calls this when CurrentViewport or the list changes; callers fire it
    /// themselves.
    /// </summary>
    public void NotifyViewportChanged() {
        if(onViewportChanged != null) {
            onViewportChanged();   
        }
    }
}
