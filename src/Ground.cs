/// <summary>
/// Sizes, places and textures the ground plate under the loaded model, and picks its material from
/// the tool mode and the cull setting. Part, model and base-plate events only set mNeedUpdate.
/// Update then runs OnNeedUpdate at most once per frame, and only while a model is loaded, so a
/// burst of events costs one rebuild. OnNeedUpdate fits the plate to the model bounds or to the
/// default stud size, moves and scales the transform, sets the texture tiling and writes the stud
/// counts back to the base-plate preferences.
/// </summary>
public class Ground : UnityEngine.MonoBehaviour {
	public UnityEngine.Material mMaterialCull;
	public UnityEngine.Material mMaterialCullOff;
	public UnityEngine.Material mMaterialConnCull;
	public UnityEngine.Material mMaterialConnCullOff;

	/// <summary>
	/// Dirty flag shared by every event handler and by UpdateCullAndMode; only Update clears it,
	/// after a rebuild.
	/// </summary>
	bool mNeedUpdate;

	void initEventHandler(){
		BLPartEditor.Instance.onTransformPart += delegate(PEPart part) {
			this.mNeedUpdate = true;
		};

		BLPartEditor.Instance.onCompleteOpenModel += delegate() {
			this.mNeedUpdate = true;
		};

		GameWorld.Current.onRemovedPart += delegate(PEPart part) {
			this.mNeedUpdate = true;
		};

		GameWorld.Current.onAddedPart += delegate(PEPart part) {
			this.mNeedUpdate = true;
		};

		Preferences.Instance.BasePlate.onChangedCurrentBasePlateSizebyStud += delegate() {
			this.mNeedUpdate = true;
		};
		
		Preferences.Instance.BasePlate.onChangedAutoResize += delegate() {
			this.mNeedUpdate = true;
		};
		
		Preferences.Instance.BasePlate.onChangedDefaultSize += delegate() {
			this.mNeedUpdate = true;
		};

		// Mode and cull changes call UpdateCullAndMode directly because they swap the material
		// instead of only marking the plate dirty.
		ToolManager.Instance.onModeChanged += this.UpdateCullAndMode;
		Preferences.Instance.BasePlate.onChangedCull += this.UpdateCullAndMode;
	}

	void Start(){
		gameObject.layer = UnityEngine.LayerMask.NameToLayer("GameWorld");
		this.initEventHandler();
		this.UpdateCullAndMode();
	}

	void UpdateCullAndMode(){
		bool cull = Preferences.Instance.BasePlate.Cull;
		UnityEngine.Material mat = null;
		// Build mode uses the plain pair of materials and any other mode uses the Conn pair; the
		// cull preference picks within the pair. An unassigned material leaves the renderer
		// unchanged and triggers no rebuild.
		if(ToolManager.Instance.Mode == ToolModeT.Build){
			if(cull){ mat = this.mMaterialCull; }
			else { mat = this.mMaterialCullOff; }
		}else{
			if(cull){ mat = this.mMaterialConnCull; }
			else { mat = this.mMaterialConnCullOff; }
		}

		if(mat != null){
			this.transform.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = mat;
			// Renderer.material in OnNeedUpdate works on a per-renderer copy of the shared
			// material, so the texture tiling has to be applied again after a swap.
			this.mNeedUpdate = true;
		}
	}

	void Update(){
		// With no loaded model the flag stays set, so the rebuild runs on the first frame that has
		// a model.
		if(this.mNeedUpdate && BLPartEditor.Instance.LoadedModel != null) {
			this.OnNeedUpdate();
			mNeedUpdate = false;
		}
	}

	void OnNeedUpdate(){
		UnityEngine.Vector3 currentMin, currentMax;
		if(Preferences.Instance.BasePlate.IsAutoResizable)
		{
			var bounds = new UnityEngine.Bounds(BLPartEditor.Instance.LoadedModel.Center, BLPartEditor.Instance.LoadedModel.Size);			
			currentMin = bounds.min;
			currentMax = bounds.max;
			// Whatever the model's size, the plate reaches at least five coarse units from the
			// origin in each direction on x and z.
			int unit = Extenstions.UnitValueXZ(GridType.Coarse) * 5;
			if(currentMin.x > -unit) currentMin.x = -unit;
			if(currentMin.z > -unit) currentMin.z = -unit;
			if(currentMax.x < unit) currentMax.x = unit;
			if(currentMax.z < unit) currentMax.z = unit;

			// Rounding outward to the CoarseX2 grid puts both edges on whole grid cells, and the
			// plate still covers the model.
			currentMin = Extenstions.FloorToGridUnit(GridType.CoarseX2, currentMin);
			currentMax = Extenstions.CeilToGridUnit(GridType.CoarseX2, currentMax);

			currentMax.y = currentMin.y = 0.0f;
		}else{
			// Fixed size centred on the origin: a default of 32 studs on x gives min x of -16
			// coarse units, and the negation gives max x of +16.
			currentMin = new UnityEngine.Vector3(-Preferences.Instance.BasePlate.DefaultStudSizeX / 2 * Extenstions.UnitValueXZ(GridType.Coarse), 0.0f, -Preferences.Instance.BasePlate.DefaultStudSizeZ / 2 * Extenstions.UnitValueXZ(GridType.Coarse));
			currentMax = currentMin * -1;
		}
		
		UnityEngine.Vector3 minVector = currentMin * 1;
		UnityEngine.Vector3 maxVector = currentMax * 1;
		
		//convert the game unit to ldraw unit, we use half-stud unit, so just need just divided by the half-stud
		minVector.x /= Extenstions.UnitValueXZ(GridType.CoarseX2);
		minVector.z /= Extenstions.UnitValueXZ(GridType.CoarseX2);
		maxVector.x /= Extenstions.UnitValueXZ(GridType.CoarseX2);
		maxVector.z /= Extenstions.UnitValueXZ(GridType.CoarseX2);

		UnityEngine.Vector3 newCenter = (currentMin + currentMax) / 2.0f;
		// The scale is the extent divided by 10 on x and z. y is held at 1, and the current y
		// position is kept below, so the plate's height does not change.
		UnityEngine.Vector3 newScale = (currentMax - currentMin) / 10.0f;
		newScale.y = 1.0f;

		newCenter.y = this.transform.localPosition.y;

		this.transform.localPosition = newCenter;
		this.transform.localScale = newScale;

		UnityEngine.Vector3 tiling = maxVector - minVector;
		this.gameObject.GetComponent<UnityEngine.Renderer>().material.SetTextureScale("_Texture1", new UnityEngine.Vector2(tiling.x, tiling.z));

		// The half-stud counts are truncated to int and then doubled, so a tiling of 40 on x
		// stores 80.
		Preferences.Instance.BasePlate.CurrentStudSizeX = ((int)(maxVector.x - minVector.x)) * 2;
		Preferences.Instance.BasePlate.CurrentStudSizeZ = ((int)(maxVector.z - minVector.z)) * 2;
	}
}
