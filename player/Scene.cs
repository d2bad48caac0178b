using UnityEngine;

namespace PartEditor.Player
{
	/// <summary>
	/// The objects the editor's scene would hold: those the code finds by name, and the project's scene
	/// behaviours on them. They are placeholders, as the engine stand-in makes an object the editor would
	/// have built: a child or component the code asks for is made then. Only the roots, the objects that
	/// carry a behaviour and the lights are named here; the layout follows the code's own paths.
	/// </summary>
	public static class Scene
	{
		static readonly string[] s_lightNames =
		{
			"Point light_Top_1", "Point light_Top_2", "Point light_Top_3", "Point light_Top_4", "Point light_Bottom_2"
		};

		/// <summary>
		/// Builds the scene. Each behaviour gets Awake as it is added, so the objects a behaviour's Awake
		/// looks up are built before it; every Start runs on the first frame, in the order added.
		/// </summary>
		public static void Build()
		{
			PrefabContents();

			// The 3D world: the lights GameWorld dims, the baseplate it moves, the world that renders parts
			// into textures with its own camera.
			foreach (string name in s_lightNames)
			{
				GameObject.CreatePlaceholder(name).AddComponent<Light>();
			}
			// Ground tiles the baseplate's own material, which the scene would give its renderer.
			GameObject basePlate = GameObject.CreatePlaceholder("BasePlatePlane");
			basePlate.AddComponent<MeshRenderer>().sharedMaterial = Resources.Load("Materials/BasePlatePlane") as Material;
			basePlate.AddComponent<Ground>();
			GameObject renderTextureWorld = GameObject.CreatePlaceholder("RenderTextureWorld");
			Child(renderTextureWorld, "RenderTextureCamera").AddComponent<Camera>();
			renderTextureWorld.AddComponent<RenderTextureWorld>();

			// The widget kit's root: its camera, the bars from top to bottom (MenubarForWindow reads MainBar,
			// ToolBar and SubToolBar beside itself, ViewportsPanel reads Camera_UI beside itself), and the
			// overlay panels the windows open in.
			GameObject uiRoot = GameObject.CreatePlaceholder("UI Root");
			uiRoot.AddComponent<UIRoot>();
			GameObject uiCamera = Child(uiRoot, "Camera_UI");
			uiCamera.AddComponent<Camera>();
			uiCamera.AddComponent<UICamera>();

			Child(uiRoot, "MenuBar").AddComponent<MenubarForWindow>();
			MenuBarMenus(Child(uiRoot, "MenuBar"));

			GameObject mainBar = Child(uiRoot, "MainBar");
			Child(mainBar, "Import").AddComponent<MainBar_Import>();
			Child(mainBar, "Export").AddComponent<MainBar_Export>();
			// Shown by MainBar_Export only when there are new internal parts.
			GameObject exportInternal = Child(mainBar, "ExportInternal");
			exportInternal.SetActive(false);
			exportInternal.AddComponent<MainBar_ExportInternal>();
			Child(mainBar, "Upload").AddComponent<MainBar_Upload>();
			// The mode tab's control lists its two tab buttons, as the scene holds them; it is set up while
			// inactive, so its Awake sees the list.
			GameObject modeTab = Child(mainBar, "ModeTab");
			modeTab.SetActive(false);
			SBTabControl modeTabs = modeTab.AddComponent<SBTabControl>();
			modeTabs.m_tabButtonList.Add(Child(modeTab, "Shape").AddComponent<SBButton>());
			modeTabs.m_tabButtonList.Add(Child(modeTab, "Connectivity").AddComponent<SBButton>());
			modeTab.AddComponent<MainBar_ModeTab>();
			modeTab.SetActive(true);

			Child(uiRoot, "ToolBar").AddComponent<ToolBar_Main>();

			// SubToolBar_Main shows the bar that fits the tool mode, by these children's names.
			GameObject subToolBar = Child(uiRoot, "SubToolBar");
			subToolBar.AddComponent<SubToolBar_Main>();
			Child(subToolBar, "Size").AddComponent<SubToolBar_EraserSize>();
			Child(subToolBar, "EraseOption").AddComponent<SubToolBar_EraseOption>();
			Child(subToolBar, "Position").AddComponent<SubToolBar_Position>();
			Child(subToolBar, "Select").AddComponent<SubToolBar_Select>();
			// The boolean operations' drop-down lists its four operations, as the scene holds them.
			SBPopupListRoot operations = Child(subToolBar, "Select/CSG/DropDown").GetComponent<SBPopupListRoot>();
			operations.subItems.AddRange(new[] { "Union", "Subtract", "Intersect", "Difference" });
			operations.menuItemPrefabName = "Prefabs/PopUpList/MenuItem";
			Child(subToolBar, "Primitive").AddComponent<SubToolBar_SelectPrimitive>();
			Child(subToolBar, "Triangle").AddComponent<SubToolBar_SelectTriangle>();
			Child(subToolBar, "Capped").AddComponent<SubToolBar_Capped>();
			Child(subToolBar, "BrickHeight").AddComponent<SubToolBar_BrickHeight>();

			// ViewportsPanel makes its viewports from the Viewport prefab.
			Child(uiRoot, "Viewports").AddComponent<ViewportsPanel>();

			GameObject statusBar = Child(uiRoot, "StatusBar");
			statusBar.AddComponent<StatusBar>();
			Child(statusBar, "Container/Size").AddComponent<StatusBar_Size>();

			Child(uiRoot, "PanelForOverlay").AddComponent<PanelForOverlay>();
			Child(uiRoot, "PanelForOverlayDepth1");

			// The editor's world: its children are the parts' drawables the code makes, so it is a plain
			// object, not a placeholder that would make children for the fields the editor leaves unset.
			new GameObject("GameWorld").AddComponent<GameWorld>();

			// The editor's managers.
			GameObject managers = GameObject.CreatePlaceholder("Managers");
			managers.AddComponent<MenuHandler>();
			managers.AddComponent<KeyboardShortCutManager>();
			managers.AddComponent<MouseCursorManager>();
			managers.AddComponent<PEMeshGenerator>();
			managers.AddComponent<LDrawMeshGenerator>();
		}

		/// <summary>
		/// What three prefabs hold that the code reaches only later or never names, so it can't fill in
		/// on demand: the viewport's brick control (it takes the viewport's hovers and presses, which the
		/// tools work through) and its pane's corners (a zoom to fit measures the pane by them), the
		/// import window's tab bar lists its three tabs, and the preferences window has its general
		/// page. Set on the loaded placeholder prefabs, which every copy carries.
		/// </summary>
		static void PrefabContents()
		{
			GameObject viewport = (GameObject)Resources.Load("Prefabs/Viewport/Viewport");
			viewport.AddComponent<Viewport_BrickControl>();
			// The pane's corners, widgets the kit anchors to the pane, at the whole screen's corners as the
			// UI camera (at the origin, looking along z with its field of view) sees them one unit away.
			float halfHeight = (float)System.Math.Tan(30f * Mathf.Deg2Rad);
			float halfWidth = halfHeight * Screen.width / Screen.height;
			Transform topLeft = Child(viewport, "topLeft").transform;
			Transform bottomRight = Child(viewport, "bottomRight").transform;
			topLeft.localPosition = new Vector3(-halfWidth, halfHeight, 1f);
			bottomRight.localPosition = new Vector3(halfWidth, -halfHeight, 1f);
			foreach (string cameraName in new[] { "ViewportCamera", "ViewportCameraForActionPalette" })
			{
				UIViewport pane = Child(viewport, cameraName).GetComponent<UIViewport>();
				pane.topLeft = topLeft;
				pane.bottomRight = bottomRight;
			}
			GameObject importWindow = (GameObject)Resources.Load("Prefabs/Windows/Import/Import_Main");
			GameObject tabBar = Child(importWindow, "TabBar");
			SBTabControl tabs = tabBar.GetComponent<SBTabControl>();
			foreach (string tab in new[] { "3dObject", "StudioPart", "Deco" })
			{
				tabs.m_tabButtonList.Add(Child(tabBar, tab).GetComponent<SBButton>());
			}
			GameObject preferencesWindow = (GameObject)Resources.Load("Prefabs/Windows/Preferences/PreferencesWindow");
			Child(preferencesWindow, "Contents/General").AddComponent<Preference_General>();
			OpenCustomPartsGallery();
		}

		// The menu bar's menus from left to right: each its title, then its items' texts.
		static readonly string[][] s_menus =
		{
			new[] { "File", "New", "Open", "Open Recent", "Open Custom Parts", "Save", "Save As", "Import", "Export", "Exit" },
			new[] { "Edit", "Undo", "Redo", "Cut", "Copy", "Paste", "Duplicate", "Delete", "Preferences" },
			new[] { "Model", "Group", "Ungroup", "Ungroup All", "Put in Near Group", "Remove from Group", "Generate Outlines", "Remove All Outlines" },
			new[] { "View", "Zoom In", "Zoom Out", "Zoom to Fit", "Hide Ground" },
			new[] { "Help", "Help", "User Forum", "Terms of Service", "LDraw", "About" },
		};

		/// <summary>
		/// The menu bar's menus, as the scene and the lists' prefabs hold them. Each title is a pop-up
		/// list root that only MenubarForWindow opens and closes (Manual, so the title's own click
		/// doesn't open it again), with no parent panel set, so its list opens on the overlay; the list
		/// prefab names its items and carries the component that disables those that can't run. File's
		/// Export entry opens its sub-list, and its Open Recent entry builds one of the recent files on
		/// the kit's pop-up list prefab.
		/// </summary>
		static void MenuBarMenus(GameObject menuBar)
		{
			System.Type[] states = { typeof(Menubar_File), typeof(Menubar_Edit), typeof(Menubar_Model), typeof(MenuBar_View), null };
			for (int i = 0; i < s_menus.Length; i++)
			{
				SBPopupListRoot title = Child(menuBar, s_menus[i][0]).GetComponent<SBPopupListRoot>();
				title.openOn = SBPopupListRoot.OpenOn.Manual;
				title.ParentPanelGo = null;
				title.popUpListPrefabName = "Prefabs/MenuBar/" + s_menus[i][0];
				GameObject items = MenuList(title.popUpListPrefabName, states[i]);
				for (int j = 1; j < s_menus[i].Length; j++)
				{
					MenuItem<SBMenuItem_Style6>(items, s_menus[i][j]);
				}
			}
			GameObject fileItems = MenuList("Prefabs/MenuBar/File", null);
			Child(fileItems, "Export").GetComponent<SBMenuItem_Style6>().subPopUpListPreFabName = "Prefabs/MenuBar/Export";
			GameObject exportItems = MenuList("Prefabs/MenuBar/Export", typeof(Menubar_File_Export));
			foreach (string text in new[] { "Export As LDraw", "Export As Obj", "Export As Conn", "Export to Studio" })
			{
				MenuItem<SBMenuItem_Style3>(exportItems, text);
			}
			Child(fileItems, "Open Recent").AddComponent<OpenRecentMenuItem>();
			// A sub-list built from an entry's sub-items goes into the first FlowLayout of the kit's list.
			Child((GameObject)Resources.Load("Prefabs/PopUpList/PopUpList"), "Scroll View/FlowLayout");
		}

		// A menu's list prefab and the FlowLayout of its items. On a placeholder the list's SBPopUpList
		// finds its items under Scroll View/FlowLayout, so the component that finds them under
		// FlowLayout sits on Scroll View.
		static GameObject MenuList(string prefabName, System.Type states)
		{
			GameObject list = (GameObject)Resources.Load(prefabName);
			list.GetComponent<SBPopUpList>();
			GameObject scrollView = Child(list, "Scroll View");
			if (states != null)
			{
				scrollView.AddComponent(states);
			}
			return Child(scrollView, "FlowLayout");
		}

		// A menu item named by its text, which its label shows.
		static void MenuItem<T>(GameObject items, string text) where T : SBMenuItem
		{
			GameObject item = Child(items, text);
			Child(item, "Text").GetComponent<UILabel>().text = text;
			item.AddComponent<T>();
		}

		/// <summary>
		/// The custom parts window's gallery, on a child no code names (the children GalleryPanel looks
		/// up around it fill in), and the gallery tile's button colour, which its selection is read from.
		/// </summary>
		static void OpenCustomPartsGallery()
		{
			GameObject window = (GameObject)Resources.Load("Prefabs/Windows/OpenCustomParts_Main");
			Child(window, "Gallery/ScrollView").AddComponent<OpenCustomParts_GalleryPanel>();
			((GameObject)Resources.Load("Prefabs/Windows/Import/Import_StudioGalleryItem")).GetComponent<SBButtonColor>();
		}

		// A placeholder's child by name or path, made as the engine stand-in makes a missing one.
		static GameObject Child(GameObject parent, string path)
		{
			return parent.transform.Find(path).gameObject;
		}
	}
}
