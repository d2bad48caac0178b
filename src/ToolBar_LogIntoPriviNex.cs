/*
 * Switches the toolbar between a sign-in control and a user name with a profile picture, depending
 * on PriviNexManager's login state. Start wires the two buttons, subscribes to login-state
 * changes, draws the current state and, when signed out, tries an automatic login on a background
 * thread. Login-state callbacks only set a flag, and Update then rebuilds the UI on the main
 * thread. OnDestroy removes the subscription that Start added.
 */
using System;
using System.Threading;
using UnityEngine;

public class ToolBar_LogIntoPriviNex : MonoBehaviour
{
	public delegate void VoidDelegate();
	public static ToolBar_LogIntoPriviNex Current;
	public VoidDelegate OnShow;

	public SBButton 
		m_Button_SignIn,
		m_Button_SignOut;

	public Transform
		logIntoPriviNexTr,
		userNameTr;

	private bool m_isNeedToUpdate;

	private void OnClickLogIntoPriviNex()
	{
		// A new dialog opens only if none is already open, but OnShow is raised either way.
		if (LogInDialog.current == null) {
			LogInDialog.Instantiate().onSuccessLogIn += delegate {
				OkayWindow.Instantiate("Successfully signed into PriviNex.", "Sign into PriviNex", false);
			};
		}

		if (OnShow != null) {
			OnShow();
		}
	}

	private void OnClickLogOut()
	{
		PriviNexManager.Instance.logOut();
	}

	private void OnLoginStateChanged()
	{
		if (PriviNexManager.Instance.IsLoggedIn) {
			userNameTr.Find("Label").GetComponent<UILabel>().text = PriviNexManager.Instance.UserId;

			var profileIcon = userNameTr.Find("Texture").GetComponent<UITexture>();
			var photoInBytes = PriviNexManager.Instance.getProfileImageInBytes();
			// LoadImage replaces the 2x2 placeholder size with the dimensions of the decoded
			// image.
			var textureFromBytes = new Texture2D(2, 2);
			textureFromBytes.LoadImage(photoInBytes);

			try {
				profileIcon.mainTexture = textureFromBytes;
			}
			catch (Exception e) {
				Debug.LogException(e);
			}

			EventTrackingHelper.Instance.ReportLogIn();
			logIntoPriviNexTr.gameObject.SetActive(false);
			userNameTr.gameObject.SetActive(true);
		} else {
			userNameTr.gameObject.SetActive(false);
			logIntoPriviNexTr.gameObject.SetActive(true);
		}
	}

	private void Update()
	{
		if (m_isNeedToUpdate) {
			m_isNeedToUpdate = false;
			OnLoginStateChanged();
		}
	}

	// This is called from different thread than main thread.
	private void HandleLogInStateChanged()
	{
		// Update picks this flag up on a later frame and redraws from the main thread.
		m_isNeedToUpdate = true;
	}
	
	void OnDestroy()
	{
		PriviNexManager.Instance.onLogInStateChanged -= HandleLogInStateChanged;
	}

	private void Start()
	{
		EventDelegate.Add(m_Button_SignIn.onClick, OnClickLogIntoPriviNex);
		EventDelegate.Add(m_Button_SignOut.onClick, OnClickLogOut);

		PriviNexManager.Instance.onLogInStateChanged += HandleLogInStateChanged;
		OnLoginStateChanged();

		if (!PriviNexManager.Instance.IsLoggedIn) {
			// These values are read before the thread starts and are passed into it as arguments.
			var userId = Preferences.Instance.PriviNexConfig.UserId;
			var password = SecurityPlayerPrefs.GetString("password", "");
			var machineID = SystemInfo.deviceUniqueIdentifier;

			new Thread(() => KeepMeLoggedIntoPrivinex(userId, password, machineID)).Start();
		} 

		Current = this;
	}

	private void KeepMeLoggedIntoPrivinex(string id, string password, string machineID)
	{
		// Logs in only when keep-logged-in is set and the service answers as online; otherwise the
		// thread ends without doing anything.
		if (Preferences.Instance.PriviNexConfig.IsKeepLoggedIn && PriviNexAPIClient.Instance.checkOnline()) {
			PriviNexManager.Instance.login(id, password, machineID);
		}
	}
}
