/*
 * Holds one shared search keyword for the building palette and calls onChanged whenever the
 * keyword really changes; the instance is created lazily on first read of Instance.
 */
using MEC;
using UnityEngine;

public class BuildingPaletteSearch {
    public delegate void VoidDelegate();
    public VoidDelegate onChanged;

    public BuildingPaletteSearch() { }
    private static BuildingPaletteSearch _instance = null;
    private static readonly object syncRoot = new object();

    public static BuildingPaletteSearch Instance {
        get {
            // The lock makes concurrent first reads of Instance create just one object.
            lock (syncRoot) {
                if (_instance == null) {
                    _instance = new BuildingPaletteSearch();
                }
            }
            return _instance;
        }
    }

    private string searchKeyword = "";

    public string SearchKeyword {
        get { return searchKeyword; }
        set {
            // Assigning the same string again raises no event, so listeners run only on an actual
            // change.
            if (searchKeyword != value) {
                searchKeyword = value;
                if (onChanged != null) {
                    onChanged();
                }
            }
        }
    }
}
