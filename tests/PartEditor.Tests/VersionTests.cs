using Xunit;

public class VersionTests
{
	const string UpdateList = "2.1.4_10\n2.1.5_22\n2.1.6_30 mandatory\n2.2.0_40\n";

	[Fact]
	public void AnUpdateListTellsWhatIsNewerAndWhetherAnUpdateIsMandatory()
	{
		var list = new VersionInfoForClient();
		list.parseString(UpdateList);
		Assert.Equal("2.2.0_40", list.version.ToString());

		var mine = new Version_Date("2.1.5_22");
		Assert.True(list.isMyVersionIsValid(mine));
		Assert.Equal(new[] { "2.1.6_30", "2.2.0_40" }, list.getNewVersionDates(mine).ConvertAll(v => v.ToString()).ToArray());
		Assert.True(list.isHaveMandatory(mine));
		Assert.False(list.isHaveMandatory(new Version_Date("2.1.6_30")));

		Assert.False(list.isMyVersionIsValid(new Version_Date("2.1.5_21")));
		Assert.True(list.isMyVersionIsValid(new Version_Date("3.0_1")));
	}

	[Fact]
	public void VersionsCompareByNumberNotByText()
	{
		Assert.True(new Version_Date("2.10_1").CompareTo(new Version_Date("2.9_5")) > 0);
		Assert.Equal(0, new Version_Date("2.1").CompareTo(new Version_Date("2.1.0")));
		Assert.Equal("2.1.5 (22)", new Version_Date("2.1.5_22").ToStringForDisplay());
	}
}
