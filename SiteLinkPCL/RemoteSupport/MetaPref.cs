/*
 * Stores, per desk, which row of a MetaDataBase list each display column shows, and reads and
 * writes that choice as JSON. A MetaPref starts with an identity map for its list.
 * ImportMapFromJSON may replace it with a saved map found under the lower-cased desk ID and the
 * list's SerializationKey. Any map that then fails IsValidAgainst is reset to identity, and
 * GeneratePrefsJSON writes the current map back in the nested shape DeskPrefsRoot reads.
 */
using Newtonsoft.Json;
using SiteLinkPCL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteSupport
{
    public class PrefMapInfo
    {
        public PrefMapInfo()
        {
            Map = new Dictionary<int,int>();
        }
        public Dictionary<int, int> Map { get; set; }
    }

    public class PrefInfo
    {
        public PrefInfo()
        {
            PrefMaps = new Dictionary<string, PrefMapInfo>();
        }
        public Dictionary<string, PrefMapInfo> PrefMaps { get; set; }
    }

    /// <summary>
    /// The JSON shape is
    /// {"DeskPrefs":{"desk1":{"PrefMaps":{"DevicePairingPrefKey":{"Map":{"0":2,"1":0}}}}}}. Here
    /// column 0 shows row 2 and column 1 shows row 0.
    /// </summary>
    public class DeskPrefsRoot
    {
        public Dictionary<string, PrefInfo> DeskPrefs;

        public DeskPrefsRoot()
        {
            DeskPrefs = new Dictionary<string, PrefInfo>();
        }

        /// <summary>
        /// Any parse failure yields null, which ImportMapFromJSON treats the same as having no
        /// saved map.
        /// </summary>
        public static DeskPrefsRoot FromJSON(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<DeskPrefsRoot>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// One display row. IsDate marks values produced by a timestamp's ToString().
    /// </summary>
    public class MetaData
    {
        public string Data;
        public string Description;
        public bool IsDate;

        public MetaData(string data, string description, bool isDate = false)
        {
            Data = data;
            Description = description;
            IsDate = isDate;
        }
    }

    public sealed class MetaPref
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public readonly string SerializationKey;
        /// <summary>
        /// Private, but serialized as "Map" because of JsonProperty. Keys are column numbers and
        /// values are row indexes into the MetaDataBase list.
        /// </summary>
        [JsonProperty("Map")]
        private IDictionary<int, int> Map { get; set; }

        /// <summary>
        /// Clears first so columns from an earlier map do not survive. The keys come from a
        /// dictionary, so Add never meets a duplicate.
        /// </summary>
        private void ImportMap(Dictionary<int,int> mapImport)
        {
            Map.Clear();
            foreach (var key in mapImport.Keys)
            {
                Map.Add(key, mapImport[key]);
            }
        }

        /// <summary>
        /// Builds an identity map over every row: for seven rows, columns 0..6 show rows 0..6.
        /// </summary>
        private void DefaultMap(MetaDataBase metaFields)
        {
            Map.Clear();
            for (int i = 0; i < metaFields.Count(); i++)
            {
                this.SetColumnMetaIndex(i, i);
            }
        }

        /// <summary>
        /// deskID must be non-null. Lower-casing it matches the key GeneratePrefsJSON writes, so
        /// the lookup ignores the desk ID's case. Validation runs after the import, so a stale
        /// saved map is still replaced. For example, a saved five-entry map checked against seven
        /// rows fails and becomes a seven-entry identity map. When no saved entry is found, the
        /// current map is kept and only validated.
        /// </summary>
        public void ImportMapFromJSON(string json, string deskID, MetaDataBase metaFields)
        {
            DeskPrefsRoot prefRoot = DeskPrefsRoot.FromJSON(json);
            PrefInfo deskPref;
            PrefMapInfo mapInfo;
            if (prefRoot != null && 
                prefRoot.DeskPrefs.TryGetValue(deskID.ToLower(), out deskPref) &&
                deskPref != null && 
                deskPref.PrefMaps.TryGetValue(SerializationKey, out mapInfo) &&
                mapInfo != null && mapInfo.Map != null)
            {
                ImportMap(mapInfo.Map);
            }

            if (!this.IsValidAgainst(metaFields))
            {
                this.DefaultMap(metaFields);
            }
        }

        public string GeneratePrefsJSON(string deskID)
        {
            PrefMapInfo mapInfo = new PrefMapInfo();
            int index;
            // Assumes keys run 0..Count()-1; a map with gaps would write 0 for a missing key.
            for (int i = 0; i < Count(); i++)
            {
                this.GetColumnMetaIndex(i, out index);
                mapInfo.Map[i] = index;
            }

            PrefInfo deskPref = new PrefInfo();
            deskPref.PrefMaps[SerializationKey] = mapInfo;

            DeskPrefsRoot prefRoot = new DeskPrefsRoot();
            prefRoot.DeskPrefs[deskID.ToLower()] = deskPref;
            return JsonConvert.SerializeObject(prefRoot);
        }

        /// <summary>
        /// Rejects an empty map, a map whose size differs from the row count, or any present column
        /// pointing at a row at or past the row count. For example, with 7 rows, a column mapped to
        /// 7 returns false.
        /// </summary>
        public bool IsValidAgainst(MetaDataBase metaFields)
        {
            int mapCount = Count();
            int metaCount = metaFields.Count();
            if (mapCount == 0 || (mapCount != metaCount))
            {
                return false;
            }

            for (int i = 0; i < mapCount; i++)
            {
                int index;
                if (this.GetColumnMetaIndex(i, out index) && index >= metaCount)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null metaFields leaves the map empty under "INVALID_METAPREF_KEY", so IsValidAgainst
        /// returns false while the map stays empty.
        /// </summary>
        public MetaPref(MetaDataBase metaFields)
        {
            Map = new Dictionary<int, int>();
            if (metaFields != null)
            {
                SerializationKey = metaFields.SerializationKey;
                DefaultMap(metaFields);
                return;
            }
            SerializationKey = "INVALID_METAPREF_KEY";
        }
        public void SetColumnMetaIndex(int column, int index)
        {
            this.Map[column] = index;
        }

        /// <summary>
        /// Returns false when the column has no entry. The out value is whatever TryGetValue leaves
        /// in that case.
        /// </summary>
        public bool GetColumnMetaIndex(int column, out int index)
        {
            index = column;
            return Map.TryGetValue(column, out index);
        }

        public int Count()
        {
            return this.Map.Count;
        }

        public void RestorePref()
        {
        }
    }
}
