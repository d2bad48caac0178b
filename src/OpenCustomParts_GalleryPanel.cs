/*
 * A GalleryPanel subclass whose Start and Update only call the base class versions.
 */
using EZObjectPools;
using Ionic.Zip;
using SimpleJSON;
using UnityEngine;

public class OpenCustomParts_GalleryPanel : GalleryPanel {
    protected override void Start() {
        base.Start();
    }

    protected override void Update() {
        base.Update();
    }
}
