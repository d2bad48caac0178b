/*
 * Lets Unity serialize a dictionary of string lists by flattening it into keys, all values end to
 * end, and per-key value counts. The ith count says how many values belong to the ith key.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections.Generic;

[System.Serializable]
public class SerializableDictionaryStringListString : ISerializationCallbackReceiver
{
    [SerializeField]
    private List<string> values = new List<string>();
    [SerializeField]
    private List<string> keys = new List<string>();
    [SerializeField]
    private int[] numOfValues = new int[100];     

    public Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();

    public void OnBeforeSerialize()
    {
        values.Clear();
        keys.Clear();
        if (numOfValues == null || numOfValues.Length < dictionary.Count)
            numOfValues = new int[dictionary.Count];
        int i = 0;
        int j = 0;
        foreach (KeyValuePair<string, List<string>> kvp in dictionary)
       {
            i = 0;
            keys.Add(kvp.Key);
            for (int k = 0; k < kvp.Value.Count; k++)
            {
                values.Add(kvp.Value[k]);
                i++;
            }
            numOfValues[j] = i;
            j++;
        }
    }

    public void OnAfterDeserialize()
    {
        dictionary.Clear();
        int i = 0;
        int j = 0;
        foreach (string key in keys)
        {
            dictionary.Add(key, new List<string>());
            // Example: keys [a, b], counts [2, 1] and values [x, y, z] rebuild a→[x, y] and b→[z].
            for (int k = 0; k < numOfValues[i]; k++)
            {
                dictionary[key].Add(values[j++]);
            }
            i++;            
        }
    }
}
