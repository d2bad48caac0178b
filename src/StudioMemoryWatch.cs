/*
 * Logs growth of the managed heap as GC.GetTotalMemory reports it without forcing a collection,
 * measured from a baseline t that Reset sets. Check logs each rise of at least cutoff bytes. The
 * Sum variants add that rise to a running total, which LogSum prints in MB of 1e6 bytes. The
 * baseline moves only when a rise is recorded, so smaller rises add up until they pass cutoff.
 */
using UnityEngine;

public class StudioMemoryWatch
{
	private static long t;
	private static long sum;

	public static void Reset(bool isResetSum = false) {
		t = System.GC.GetTotalMemory(false);

		if (isResetSum)
			sum = 0;
	}

	public static void Check(string msg = null, long cutoff = 1000) {
		long sizeOfPreviousBlock = System.GC.GetTotalMemory(false);
		long memoryDifference = sizeOfPreviousBlock - t;
		if (memoryDifference < cutoff)
			return;

		if (msg != null) {
			Debug.Log (msg + ": " + memoryDifference + " (" + sizeOfPreviousBlock + ")");
		} else {
			Debug.Log (memoryDifference + " (" + sizeOfPreviousBlock + ")");
		}

		t = System.GC.GetTotalMemory(false);
	}

	public static void CheckSum(string msg = null, long cutoff = 1000) {
		long sizeOfPreviousBlock = System.GC.GetTotalMemory(false);
		long memoryDifference = sizeOfPreviousBlock - t;
		if (memoryDifference < cutoff)
			return;

		sum += memoryDifference;

		if (msg != null) {
			// Example: a sum of 2500000 prints as 2.5MB.
			Debug.Log (msg + ": " + sum /1e6f + "MB");
		} else {
			Debug.Log (sum /1e6f + "MB");
		}

		t = System.GC.GetTotalMemory(false);
	}

	public static void CheckSumWOLog(long cutoff = 1000) {
		long sizeOfPreviousBlock = System.GC.GetTotalMemory(false);
		long memoryDifference = sizeOfPreviousBlock - t;
		if (memoryDifference < cutoff)
			return;

		sum += memoryDifference;
		t = System.GC.GetTotalMemory(false);
	}

	public static void LogSum(string msg = null) {
		if (msg != null) {
			Debug.Log (msg + ": " + sum /1e6f + "MB");
		} else {
			Debug.Log (sum /1e6f + "MB");
		}
	}
}
