/*
 * Each instance is one entry in a part list: a model file name and color code that together define
 * equality and the hash, plus a description from which numbers are pulled for matching. Setting
 * Description clears the lowercase, number-count and dimension-list caches and rebuilds the last
 * two at once; the lowercase copy is built on first read. The hash is stored in a field and
 * refreshed whenever ModelFileName or ColorCode is assigned. The copy constructor also maps color
 * code 16 to 19.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine;

public class BucketItem
{
    private string modelName = "";
    private string modelFileName = "";
    private string description = "";
    /// <summary>
    /// Null means "not built yet"; the DescriptionLowerCase getter fills it, and the Description
    /// setter resets it to null.
    /// </summary>
    private string descriptionLowerCase;
    private int colorCode;

    private Dictionary<int, int> numberCountMap; // key is the number, value is number count
    /// <summary>
    /// Holds only the numbers inside "a x b" or "a x b x c" patterns, in order of appearance,
    /// unlike the count map, which counts every number in the description.
    /// </summary>
    private List<int> numberList;

    public int qty { get; set; }

    public string ModelFileName
    {
        get { return modelFileName; }
        // The hash is refreshed here and also when ColorCode changes.
        set { modelFileName = value;
            updateHashCode();
        }
    }

    public string ModelName
    {
        get { return modelName; }
        set { modelName = value;
            if (modelName == null)
            {
                modelName = "";
            }
        }
    }

    public string Description
    {
        get { return description; }
        set { description = value;
            if (description == null)
            {
                description = "";
            }
            // All three caches are cleared before the rebuild because updateNumberCountMap only
            // builds a cache that is null, so stale data would otherwise survive.
            descriptionLowerCase = null;
            numberCountMap = null;
            numberList = null;
            updateNumberCountMap();
        }
    }

    public string DescriptionLowerCase
    {
        get
        {
            if (descriptionLowerCase == null)
            {
                if (description == null || description == "")
                {
                    descriptionLowerCase = "";
                } else
                {
                    descriptionLowerCase = description.ToLower() ;
                }
            }
            return descriptionLowerCase;
        }
    }
    
    public Dictionary<int, int> NumberCountMap
    {
        get {
            if (numberCountMap == null)
            {
                updateNumberCountMap();
            }
            return numberCountMap;
        }
    }

    public List<int> NumberList
    {
        get
        {
            if (numberList == null)
            {
                updateNumberCountMap();
            }
            return numberList;
        }
    }

    /// <summary>
    /// Returns true only if every key in numCountMap occurs in this item's description at least as
    /// often as requested. For example, with the description "Plate 2 x 4 with 2 Studs" (counts
    /// {2:2, 4:1}), the request {2:2} passes and {2:3} or {6:1} fails. An empty request returns
    /// true. It reads the numberCountMap field directly, not the lazy property.
    /// </summary>
    public bool isValidForNumberCount(Dictionary<int, int> numCountMap)
    {
        int _numCount;
        foreach (var num in numCountMap.Keys)
        {
            if(numberCountMap.TryGetValue(num, out _numCount)){
                if (numCountMap[num] <= _numCount)
                {
                    continue;
                }
                else
                {
                    return false;
                }
            } 
            return false;
        }
        return true;
    }

    private void updateNumberCountMap()
    {
        if (numberCountMap == null)
        {
            numberCountMap = new Dictionary<int, int>();
            // Counts every run of digits, for example "Brick 2 x 2 x 3" gives {2:2, 3:1}.
            MatchCollection matches = Regex.Matches(Description, @"\d+");
            int cacheCount = 0;
            int key;
            foreach (Match m in matches)
            {
                // A run of digits too large for int fails TryParse and is skipped rather than
                // counted.
                if (int.TryParse(m.Value, out key))
                {
                    if (numberCountMap.TryGetValue(key, out cacheCount))
                    {
                        numberCountMap[key] = cacheCount + 1;
                    }
                    else
                    {
                        numberCountMap[key] = 1;
                    }
                }
            }
        }

        if (numberList == null)
        {
            numberList = new List<int>();
            // Keeps the dimension numbers in order, e.g. "Brick 1 x 2 x 3" gives [1, 2, 3]; the
            // three-part pattern is tried first so it is not cut short at "1 x 2"; only the
            // numbers each match covers are added.
            MatchCollection numberList2DMatches = Regex.Matches(Description, @"\d+ x \d+ x \d+|\d+ x \d+");
            int tempKey;
            foreach (Match m in numberList2DMatches)
            {
                string[] split = m.Value.Split('x');
                foreach (string s in split)
                {
                    if (int.TryParse(s.Trim(), out tempKey))
                    {
                        numberList.Add(tempKey);
                    }
                }
            }
        }
    }

    public int ColorCode
    {
        get { return colorCode; }
        set { colorCode = value;
            updateHashCode();
        }
    }

    public BucketItem()
    {
        // The hash stays 0 until ModelFileName or ColorCode is assigned, since only those setters
        // call updateHashCode.
        colorCode = 16;
        hashCode = 0;
    }

    public BucketItem(BucketItem other)
    {
        Description = other.Description; // this string will be cached for faster search
        // A source color code of 16 becomes 19 in the copy; every other code is copied unchanged.
        if (other.ColorCode == 16)
        {
            ColorCode = 19;
        }
        else
        {
            ColorCode = other.ColorCode;
        }

        modelName = other.modelName;
        ModelFileName = other.ModelFileName;
    }

    private int hashCode;
    private void updateHashCode() {
        // For example, ModelFileName "3001.dat" with ColorCode 4 hashes the string "3001.dat_4",
        // matching the two fields that Equals compares.
        hashCode = (modelFileName + "_" + colorCode.ToString()).GetHashCode();
    }
    
    public override bool Equals(object obj)
    {
        BucketItem item = obj as BucketItem;
        return ModelFileName.Equals(item.ModelFileName) && ColorCode == item.ColorCode;
    }
    
    public override int GetHashCode()
    {
        return hashCode;
    }

    public IBLPart iPart;
}
