using Xunit;

public class LogInTests
{
	[Fact]
	public void TheToolBarsLogInButtonOpensTheDialogWhichRefuses()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		editor.Run("click UI Root/ToolBar/LogIntoPriviNex/logIntoPriviNexTr/m_Button_SignIn");
		Assert.NotNull(LogInDialog.current);

		editor.Run("type UI Root/PanelForOverlay/LogInDialog(Clone)/Panel/UsernameInputField = someone",
			"type UI Root/PanelForOverlay/LogInDialog(Clone)/Panel/PasswordInputField = secret", "frames 2");
		Assert.False(PriviNexManager.Instance.IsLoggedIn);
		Assert.DoesNotContain("Successfully signed into PriviNex.", editor.Screen());
	}
}
