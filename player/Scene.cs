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
			LogInButton(Child(uiRoot, "ToolBar"));
			ToolBarButtons(Child(uiRoot, "ToolBar"));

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
			MainLoopPump();
			PopUpListTags();
		}

		/// <summary>
		/// The kit's pop-up list and item prefabs carry the tag their prefabs held, as the lists and items
		/// built here do (MenuList, MenuItem): a list closes on a release over an object of another tag,
		/// and holds the shortcuts while it is open.
		/// </summary>
		static void PopUpListTags()
		{
			foreach (string name in new[] { "PopUpList", "MenuItem", "MenuItem_Style1", "MenuItem_Style4", "MenuItem_Style6", "Separator", "Separator2" })
			{
				Tag(((GameObject)Resources.Load("Prefabs/PopUpList/" + name)).transform);
			}
		}

		static void Tag(Transform t)
		{
			t.gameObject.tag = "PopUpList";
			for (int i = 0; i < t.childCount; i++)
			{
				Tag(t.GetChild(i));
			}
		}

		/// <summary>
		/// The pump the loaders' and parsers' threads hand their results to, on its own object, so it
		/// is made here on the main loop and not by the first thread that asks for it.
		/// </summary>
		static void MainLoopPump()
		{
			new GameObject("ThreadPump").AddComponent<ThreadPump>();
		}

		/// <summary>
		/// The tool bar's log-in button: its fields are the blank objects named after them, with each
		/// button in the part of the bar that shows it (sign-in while signed out, sign-out beside the
		/// user's name).
		/// </summary>
		static void LogInButton(GameObject toolBar)
		{
			ToolBar_LogIntoPriviNex logIn = Child(toolBar, "LogIntoPriviNex").AddComponent<ToolBar_LogIntoPriviNex>();
			logIn.m_Button_SignIn.transform.SetParent(logIn.logIntoPriviNexTr, false);
			logIn.m_Button_SignOut.transform.SetParent(logIn.userNameTr, false);
		}

		/// <summary>
		/// What the prefabs hold that the code reaches only later or never names, so it can't fill in on
		/// demand: the viewport's brick control (it takes the viewport's hovers and presses, which the
		/// tools work through), its pane's corners (a zoom to fit measures the pane by them) and its
		/// menus, the import window's tab bar lists its three tabs, the preferences window has its
		/// general and shortcut pages and its length units, the windows' galleries, search boxes and image
		/// items, and the gizmo's handles. Set on the loaded placeholder prefabs, which every copy carries.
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
			CameraDropDownItems(viewport);
			GameObject importWindow = (GameObject)Resources.Load("Prefabs/Windows/Import/Import_Main");
			GameObject tabBar = Child(importWindow, "TabBar");
			SBTabControl tabs = tabBar.GetComponent<SBTabControl>();
			foreach (string tab in new[] { "3dObject", "StudioPart", "Deco" })
			{
				tabs.m_tabButtonList.Add(Child(tabBar, tab).GetComponent<SBButton>());
			}
			GameObject preferencesWindow = (GameObject)Resources.Load("Prefabs/Windows/Preferences/PreferencesWindow");
			Child(preferencesWindow, "Contents/General").AddComponent<Preference_General>();
			CatalogueAndAccessoryGalleries();
			SearchBoxes();
			WizardImageItems();
			PreferencesInputPage(preferencesWindow);
			ViewportRightClickMenu(viewport);
			OpenCustomPartsGallery();
			CustomConnTypes();
			MinifigImageItems();
			ActionPaletteHandles();
			LengthUnitItems(preferencesWindow);
		}

		/// <summary>
		/// The import window's catalogue tab holds its category tree and its gallery, each beside its
		/// scroll bar, and the accessory window holds the same pair for its buckets. A gallery tile
		/// shows its selection by its colour.
		/// </summary>
		static void CatalogueAndAccessoryGalleries()
		{
			((GameObject)Resources.Load("Prefabs/Windows/Import/Import_StudioGalleryItem")).AddComponent<SBButtonColor>();
			GameObject studio = Child((GameObject)Resources.Load("Prefabs/Windows/Import/Import_Main"), "Studio");
			Child(studio, "Category").AddComponent<Import_StudioCategory>();
			Child(studio, "Gallery").AddComponent<UIWidget>();
			Child(studio, "Gallery/Panel").AddComponent<GalleryPanel>();
			GameObject contents = Child((GameObject)Resources.Load("Prefabs/Windows/Accessory/AccessoryWindow"), "Contents");
			Child(contents, "Category/Panel").AddComponent<Accessory_Category>();
			Child(contents, "Gallery").AddComponent<UIWidget>();
			Child(contents, "Gallery/Panel").AddComponent<Accessory_Gallery>();
		}

		/// <summary>
		/// The catalogue tab of the import window and the custom parts window each hold a search box
		/// over their gallery.
		/// </summary>
		static void SearchBoxes()
		{
			Child((GameObject)Resources.Load("Prefabs/Windows/Import/Import_Main"), "Studio/SearchBox").AddComponent<SearchBox>();
			Child((GameObject)Resources.Load("Prefabs/Windows/OpenCustomParts_Main"), "SearchBox").AddComponent<SearchBox>();
		}

		/// <summary>
		/// The texture wizards' image items, each anchored to the frame it sits in: the one generic item
		/// of the Deco tab, of the texture-edit window and of the part wizard, and the item sets of the host folder's
		/// textured parts (one item each), which the wizards load by the part's name.
		/// </summary>
		static void WizardImageItems()
		{
			GameObject importWindow = (GameObject)Resources.Load("Prefabs/Windows/Import/Import_Main");
			GameObject editTexWindow = (GameObject)Resources.Load("Prefabs/Windows/TexWizard/EditTexWindow");
			GameObject[] items =
			{
				Child(importWindow, "Deco/Body/Images/Item"), Child(editTexWindow, "Body/Images/Item"),
				Child((GameObject)Resources.Load("Prefabs/Windows/TexWizard/WizardPartWindow"), "Body/Images/Item"),
				Child((GameObject)Resources.Load("Prefabs/Windows/WizardItems/3005tex"), "Item"),
				Child((GameObject)Resources.Load("Prefabs/Windows/WizardItems/3070btex"), "Item"),
			};
			foreach (GameObject item in items)
			{
				item.GetComponent<UIWidget>().SetAnchor(item.transform.parent);
			}
		}

		/// <summary>
		/// The minifig wizard's image items, one for each decorated piece it builds (the head's face, the
		/// torso's front), anchored to the container they sit in: each draws its whole image over the whole
		/// texture of its piece's textured file.
		/// </summary>
		static void MinifigImageItems()
		{
			GameObject container = Child((GameObject)Resources.Load("Prefabs/Windows/TexWizard/WizardMinifigWindow"), "Body/Images/Container");
			string[] names = { "Face", "Torso" };
			string[] files = { "3626tex.dat", "973tex.dat" };
			for (int i = 0; i < names.Length; i++)
			{
				WizardMinifig_Item item = Child(container, names[i]).AddComponent<WizardMinifig_Item>();
				item.m_targetFileList.Add(files[i]);
				item.m_inPngXywhList.Add(new Vector4(0f, 0f, 1f, 1f));
				item.m_inMapXywhList.Add(new Vector4(0f, 0f, 1f, 1f));
				item.GetComponent<UIWidget>().SetAnchor(container.transform);
			}
		}

		/// <summary>
		/// The tool bar's tool buttons, one for each tool of the shape group and of the connection group (the
		/// connection mode has no primitive, triangle or eraser tool). A press picks the tool's sub-mode with its
		/// first element as the detail, the one its sub-tool bar shows as pressed by default.
		/// </summary>
		static void ToolBarButtons(GameObject toolBar)
		{
			ToolSubModeT[] shapeModes =
			{
				ToolSubModeT.Select, ToolSubModeT.Element, ToolSubModeT.Primitive, ToolSubModeT.Triangle, ToolSubModeT.Brick,
				ToolSubModeT.Stud, ToolSubModeT.Bottom, ToolSubModeT.Acc, ToolSubModeT.Hole, ToolSubModeT.Eraser
			};
			string[] shapeDetails =
			{
				"select", "stud", "primitive", "TriangleSelection", "_drawBrick.part", "_stud.part", "_draw_bottom_tube.part",
				"_axleOpen.part", "_axle_punch.part", "shape"
			};
			string[] shapeNames = { "Select", "Element", "Primitive", "Triangle", "Brick", "Stud", "Bottom", "Accessory", "Hole", "Eraser" };
			string[] shapeDescs =
			{
				"Select parts", "Select studs, bottoms or accessories", "Select primitives", "Select triangles", "Draw bricks",
				"Draw studs", "Draw bottoms", "Draw accessories", "Cut holes", "Erase shapes"
			};
			ToolSubModeT[] connModes =
			{
				ToolSubModeT.Select, ToolSubModeT.Element, ToolSubModeT.Brick, ToolSubModeT.Stud, ToolSubModeT.Bottom, ToolSubModeT.Acc,
				ToolSubModeT.Hole
			};
			string[] connDetails = { "select", "stud", "_conn_part_axle.part", "_conn_part_stud.part", "_bottom_base.part", "_conn_part_axle.part", "_conn_hole_axle.part" };
			string[] connNames = { "Select", "Element", "Brick", "Stud", "Bottom", "Accessory", "Hole" };
			string[] connDescs =
			{
				"Select connectivities", "Select stud, bottom or accessory connectivities", "Draw axle connectivity", "Draw stud connectivity",
				"Draw bottom connectivity", "Draw accessory connectivity", "Draw hole connectivity"
			};
			Transform shape = Child(toolBar, "Shape").transform;
			int left = 0;
			for (int i = 0; i < shapeModes.Length; i++)
			{
				left = SubToolBar_Button.Instantiate(ToolModeT.Shape, shapeModes[i], shapeDetails[i], shapeNames[i], shapeDescs[i], null).SetParent(shape, left);
			}
			Transform conn = Child(toolBar, "Conn").transform;
			left = 0;
			for (int i = 0; i < connModes.Length; i++)
			{
				left = SubToolBar_Button.Instantiate(ToolModeT.Conn, connModes[i], connDetails[i], connNames[i], connDescs[i], null).SetParent(conn, left);
			}
		}

		/// <summary>
		/// The preferences window's keyboard-shortcut page: its behaviour, which fills the page with a row for
		/// each shortcut the user may set, and the rows' lock, hidden until a row of a fixed shortcut shows it.
		/// </summary>
		static void PreferencesInputPage(GameObject preferencesWindow)
		{
			Child(preferencesWindow, "Contents/Input").AddComponent<Preferences_Input>();
			GameObject row = (GameObject)Resources.Load("Prefabs/Windows/Preferences/KeyboardShortcutItem");
			Child(row, "m_LockSprite").SetActive(false);
		}

		/// <summary>
		/// The viewport's camera drop-down lists the views its handler switches on.
		/// </summary>
		static void CameraDropDownItems(GameObject viewport)
		{
			SBPopupListRoot views = Child(viewport, "DropDownMenuForCamera").GetComponent<SBPopupListRoot>();
			views.subItems.AddRange(new[] { "Free", "Front", "Back", "Left", "Right", "Top", "Bottom", "Orthogonal" });
			views.menuItemPrefabName = "Prefabs/PopUpList/MenuItem";
		}

		/// <summary>
		/// The custom connectivity window's drop-down makes its items (the joint types its own list fills
		/// in) from the pop-up list's item prefab.
		/// </summary>
		static void CustomConnTypes()
		{
			GameObject dropDown = Child((GameObject)Resources.Load("Prefabs/Windows/CustomConn_Main"), "DropDownMenu");
			dropDown.GetComponent<CustomConn_DropDown>().m_popupListRoot.menuItemPrefabName = "Prefabs/PopUpList/MenuItem";
		}

		/// <summary>
		/// The viewport's right-click menu is its own list of the items its handler (Viewport's
		/// OnPopUpMenuItemWithHistorySelected) takes, menu bar entries, with the component that disables
		/// Delete Viewport while one viewport is left; the brick control shows it at the pointer on a
		/// right click, so the list does not open on a click of its own.
		/// </summary>
		static void ViewportRightClickMenu(GameObject viewport)
		{
			SBPopupListRoot menu = viewport.GetComponent<SBPopupListRoot>();
			menu.popUpListPrefabName = "Prefabs/Viewport/PopUpList";
			GameObject items = MenuList(menu.popUpListPrefabName, typeof(PopUpListForViewportViewport));
			foreach (string text in new[] { "Front", "Back", "Left", "Right", "Top", "Bottom", "Add Viewport", "Delete Viewport", "Copy", "Cut", "Paste", "Delete", "Reset origin" })
			{
				MenuItem<SBMenuItem_Style6>(items, text);
			}
			menu.openOn = SBPopupListRoot.OpenOn.Manual;
			menu.position = SBPopupListRoot.Position.Mouse;
		}

		/// <summary>
		/// The preferences' length unit drop-down lists the units by the text the General page matches
		/// them with (LengthExtenstions.UnitStringToSelection).
		/// </summary>
		static void LengthUnitItems(GameObject preferencesWindow)
		{
			SBPopupListRoot units = Child(preferencesWindow, "Contents/General/LengthUnit/PanelforDropDownMenu/DropDownMenu").GetComponent<SBPopupListRoot>();
			units.subItems.AddRange(new[] { "studs", "millimeters", "inches", "LDU" });
			units.menuItemPrefabName = "Prefabs/PopUpList/MenuItem";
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

		// A menu's list prefab, tagged as a pop-up list, and the FlowLayout of its items. On a
		// placeholder the list's SBPopUpList finds its items under Scroll View/FlowLayout, so the
		// component that finds them under FlowLayout sits on Scroll View.
		static GameObject MenuList(string prefabName, System.Type states)
		{
			GameObject list = (GameObject)Resources.Load(prefabName);
			list.GetComponent<SBPopUpList>();
			GameObject scrollView = Child(list, "Scroll View");
			if (states != null)
			{
				scrollView.AddComponent(states);
			}
			GameObject items = Child(scrollView, "FlowLayout");
			Tag(list.transform);
			return items;
		}

		// A menu item named by its text, which its label shows, tagged as its list is.
		static void MenuItem<T>(GameObject items, string text) where T : SBMenuItem
		{
			GameObject item = Child(items, text);
			Child(item, "Text").GetComponent<UILabel>().text = text;
			item.AddComponent<T>();
			Tag(item.transform);
		}

		/// <summary>
		/// The custom parts window's gallery, on a child no code names (the children GalleryPanel looks
		/// up around it fill in); its tiles are the catalogue's, with their button colour.
		/// </summary>
		static void OpenCustomPartsGallery()
		{
			GameObject window = (GameObject)Resources.Load("Prefabs/Windows/OpenCustomParts_Main");
			Child(window, "Gallery/ScrollView").AddComponent<OpenCustomParts_GalleryPanel>();
		}

		/// <summary>
		/// The gizmo's handles, which ActionPalette hit-tests on its own layer: a box each, a slider's from its
		/// base at its pivot outward, and the rotation's dragging regions flat in the circle's plane, the finer
		/// step's region inside the coarser one's and a little nearer, so it is hit first.
		/// </summary>
		static void ActionPaletteHandles()
		{
			GameObject control = (GameObject)Resources.Load("Prefabs/ActionPalette/Action Palette Control");
			foreach (string name in new[] { "CenterCube", "Rotate_X", "Rotate_Y", "Rotate_Z" })
			{
				Handle(control, name);
			}
			for (int i = 0; i < 9; i++)
			{
				Handle(control, "Scale" + i);
			}
			foreach (string name in new[] { "Slider_X", "Slider_Y", "Slider_Z" })
			{
				Handle(control, name).center = Vector3.up * 0.5f;
			}
			string region = "DraggingRegionForRotation";
			string[] regions = { region, region + "/" + region + " 5", region + "/" + region + " 22.5" };
			for (int i = 0; i < regions.Length; i++)
			{
				Handle(control, regions[i]).size = new Vector3(1f - i / 4f, i / 100f, 1f - i / 4f);
			}
		}

		// A handle of the gizmo: its box, on the layer the gizmo hit-tests.
		static BoxCollider Handle(GameObject control, string path)
		{
			GameObject handle = Child(control, path);
			handle.layer = LayerMask.NameToLayer("ActionPalette");
			return handle.AddComponent<BoxCollider>();
		}

		// A placeholder's child by name or path, made as the engine stand-in makes a missing one.
		static GameObject Child(GameObject parent, string path)
		{
			return parent.transform.Find(path).gameObject;
		}
	}
}
