/*
 * Reduces a model file name to a base name by lowercasing it and cutting out a pattern-matched
 * variant token. Each result is cached, keyed by the name without its extension. Callers use the
 * one lazily created instance through Instance, and only getTypicalModelFileName fills that
 * instance's cache.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class AliasedPartsMap {

	private static AliasedPartsMap _instance = null;
	private static object syncRoot = new object ();
	private Dictionary<string, string> knownedMaping;
	
	public static AliasedPartsMap Instance
	{
		get
		{
			lock( syncRoot )
			{
				if( _instance == null )
				{
					_instance = new AliasedPartsMap();
				}
			}

			return _instance;
		}
	}

	private AliasedPartsMap() {
		knownedMaping = new Dictionary<string, string>();
	}

	/// <summary>
	/// Drops everything from the last dot on, so "a.b.c" becomes "a.b"; a name with no dot comes
	/// back unchanged.
	/// </summary>
	public static string excludeExt(string fileName) {

		if (fileName.Contains (".")) {
			return fileName.Substring (0, fileName.LastIndexOf (".") );
		}
		return fileName;
	}
	public string getTypicalModelFileName( string modelFileName ) {
		if (modelFileName == null) {
			return null;
		}
		if (modelFileName == "") {
			return "";
		}
		modelFileName = modelFileName.ToLower ();
		string withoutExt = modelFileName;

		string result = modelFileName;
		string ext = null;

		// Only the last dot splits off the extension, and ext keeps that dot so it can be appended
		// to the mapped base name.
		if (modelFileName.Contains (".")) {
			ext = modelFileName.Substring (modelFileName.LastIndexOf (".") );
			withoutExt = modelFileName.Substring (0, modelFileName.LastIndexOf (".") );
		}

		result = withoutExt;

		// The cache key has no extension, so "part.dat" and "part.ldr" share one entry and each
		// gets its own extension back.
		if (knownedMaping.ContainsKey (withoutExt)) {
			if (ext == null) {
				return knownedMaping[withoutExt];
			}
			return knownedMaping[withoutExt] + ext;
		} else {
			// Patterns go from most to least specific. Only the first match is checked, and it is
			// skipped if it starts the name. Example: in "brickp01d02" the match is at index 5,
			// the six matched characters are cut, and "brick" is left.
			MatchCollection mcollection = Regex.Matches(withoutExt, "[p][0-9][0-9][d][0-9][0-9]");

			if (mcollection.Count > 0 && mcollection[0].Index != 0) {
				result = withoutExt.Substring (0, mcollection[0].Index) + withoutExt.Substring(mcollection[0].Index + 6, withoutExt.Length - mcollection[0].Index - 6);
				knownedMaping[withoutExt] = result;

				if (ext == null) {
					return result;
				}
				return result + ext;
			}
			mcollection = Regex.Matches(withoutExt, "[p][0-9][0-9]");
			if (mcollection.Count > 0 && mcollection[0].Index != 0) {
				result = withoutExt.Substring (0, mcollection[0].Index) + withoutExt.Substring(mcollection[0].Index + 3, withoutExt.Length - mcollection[0].Index - 3);
				knownedMaping[withoutExt] = result;

				if (ext == null) {
					return result;
				}
				return result + ext;
			}
			// From here the match and everything after it are cut, so "3626bpx1" becomes "3626b".
			mcollection = Regex.Matches(withoutExt, "[p][a-z0-9]");
			if (mcollection.Count > 0 && mcollection[0].Index != 0) {
				result = withoutExt.Substring (0, mcollection[0].Index);
				knownedMaping[withoutExt] = result;

				if (ext == null) {
					return result;
				}
				return result + ext;
			}
			mcollection = Regex.Matches(withoutExt, "[pd][a-z0-9]");
			if (mcollection.Count > 0 && mcollection[0].Index != 0) {
				result = withoutExt.Substring (0, mcollection[0].Index);
				knownedMaping[withoutExt] = result;

				if (ext == null) {
					return result;
				}
				return result + ext;
			} 
		}
		// If no pattern applies, the name maps to itself, and the lowercased input is returned
		// with its extension.
		knownedMaping[withoutExt] = withoutExt;
		return modelFileName;
	}
}
