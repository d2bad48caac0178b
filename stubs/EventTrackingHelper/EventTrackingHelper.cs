// Stand-in for the usage-report (analytics) client; plain: records and sends nothing.
using System;

/// <summary>
/// Takes the usage reports the editor makes and drops them. IsReportLaunch keeps the value it is
/// given, so the launch is reported (to nobody) once a run.
/// </summary>
public class EventTrackingHelper
{
	private static EventTrackingHelper _instance = null;

	private static object syncRoot = new object();

	public static EventTrackingHelper Instance
	{
		get
		{
			lock (syncRoot)
			{
				if (_instance == null)
				{
					_instance = new EventTrackingHelper();
				}
			}
			return _instance;
		}
	}

	private EventTrackingHelper()
	{
		IsReportLaunch = false;
	}

	public bool IsReportLaunch { get; set; }

	public void ReportLaunch(string state)
	{
	}

	public void ReportUpdate()
	{
	}

	public void ReportLogIn()
	{
	}

	public void ReportExportOrSubmit(bool isSubmit)
	{
	}

	public void SendExceptionLog(Exception exception)
	{
	}

	public void terminate()
	{
	}
}
