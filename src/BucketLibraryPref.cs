/*
 * Holds favorite bucket selections as two index lists, read from and written back to a
 * comma-separated string such as "4,9,3:2". A bare number is a shape-mode index, and an
 * "index:subIndex" pair is a BL-mode entry. Both getters look those indices up in
 * BucketLibrary.Instance, flag each bucket they find as favorite, and skip indices it does not
 * know.
 */
using UnityEngine;
using System.Collections.Generic;

public class BucketLibraryPref
{
	public List<Bucket> FavoriteBuckets_Shape{
		get{
			List<Bucket> favoriteBucketList = new List<Bucket>();
			foreach (var item in m_favoriteBucketIndexList_Shape) {
				Bucket bucket;
				// Indices missing from the library are skipped, so the result can be shorter than
				// the stored list.
				if(BucketLibrary.Instance.indexToCategoryDicForEasyMode.TryGetValue(item,out bucket)){
					bucket.IsFavoriteBucket = true;
					favoriteBucketList.Add(bucket);
				}
			}
			return favoriteBucketList;
		}
	}

	public List<Bucket> FavoriteBuckets_BL{
		get{
			List<Bucket> favoriteBucketList = new List<Bucket>();
			foreach (var indexPair in m_favoriteBucketIndexList_BL) {
				List<Bucket> buckets;
				if (BucketLibrary.Instance.subCategoryDicForBLMode.TryGetValue(indexPair.Key, out buckets)) {
					foreach (var item in buckets) {
						if (item.SubIndex == indexPair.Value) {
							item.IsFavoriteBucket = true;
							favoriteBucketList.Add(item);
						}
					}
				}
			}
			return favoriteBucketList;
		}
	}

	private List<int> m_favoriteBucketIndexList_Shape ;
	private List<KeyValuePair<int,int>> m_favoriteBucketIndexList_BL;


	public BucketLibraryPref(){
		m_favoriteBucketIndexList_Shape = new List<int> ();
		m_favoriteBucketIndexList_BL = new List<KeyValuePair<int, int>>();
	}

	public BucketLibraryPref(string contents): this()
	{
		if (string.IsNullOrEmpty (contents))
			return;
		string[] strArr = contents.Split (',');

		if (strArr.Length < 1) {
			return;
		}
		foreach (string item in strArr) {
			string[] itemArr = item.Split (':');
			if (itemArr.Length < 1)
				continue;
			try {
				// Exactly two parts make a BL pair; any other count uses only the first part, so
				// "7:1:2" stores shape index 7. An entry that fails int.Parse, such as the empty
				// one in "4,,5", is skipped by the catch.
				if (itemArr.Length == 2) {
					var intPair = new KeyValuePair<int,int > (int.Parse (itemArr [0]), int.Parse (itemArr [1]));
					this.m_favoriteBucketIndexList_BL.Add (intPair);
				} else {
					this.m_favoriteBucketIndexList_Shape.Add (int.Parse (itemArr [0]));
				}
			} catch {
			}
		}
	}

	public override string ToString ()
	{
		string contents = "";
		// Writes the favorites that BucketLibrary.Instance reports, not this object's own two
		// lists.
		foreach (Bucket bucket in BucketLibrary.Instance.FavoriteBuckets_Shape) {
			contents += bucket.Index.ToString () + ",";
		}
		foreach (var bucket in BucketLibrary.Instance.FavoriteBuckets_BL) {
			contents += bucket.Index.ToString () + ":"+ bucket.SubIndex.ToString() + ",";
		}

		if(contents.Length > 0){
			// Removes the trailing comma; with no favorites it returns the empty string.
			return contents.Substring(0,contents.Length-1);
		}

		return contents;
	}
}
