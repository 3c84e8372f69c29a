/*
 * Unit tests of MetaPref's saved column maps. A map is generated as JSON for a desk and read back
 * for that desk, whatever the case of its name. A map whose length or values don't fit the current
 * fields, or text that isn't JSON, leaves the columns in their given order.
 */
using System.Collections.Generic;
using RemoteSupport;
using SiteLinkPCL;
using Xunit;

namespace RemoteSupport.Tests
{
    public class MetaPrefTests
    {
        static PairingClientMetaData Fields(int tags = 0)
        {
            var desk = new DeskInfo { Pairing_Tag_Metadata = new List<SLMetaData>() };
            for (int i = 0; i < tags; i++) { desk.Pairing_Tag_Metadata.Add(new SLMetaData { Key = "k" + i, Display = "T" + i }); }
            return new PairingClientMetaData(new PairingValue(), desk);
        }

        static string Stored(string desk, params int[] map)
        {
            // Sizes the fields to the map: the tests rely on five columns without tags plus one
            // per tag, so a five-entry map means no tags.
            var pref = new MetaPref(Fields(map.Length - 5));
            for (int i = 0; i < map.Length; i++) { pref.SetColumnMetaIndex(i, map[i]); }
            return pref.GeneratePrefsJSON(desk);
        }

        static int Column(MetaPref pref, int column)
        {
            pref.GetColumnMetaIndex(column, out int index);
            return index;
        }

        [Fact]
        public void StoredMapIsImportedForItsDeskWhateverTheCase()
        {
            var pref = new MetaPref(Fields(1));
            pref.ImportMapFromJSON(Stored("DESK-A", 3, 0, 1, 2, 4, 5), "desk-a", Fields(1));
            Assert.Equal(new[] { 3, 0, 1 }, new[] { Column(pref, 0), Column(pref, 1), Column(pref, 2) });
        }

        [Fact]
        public void GeneratedJSONKeepsTheDeskLowerCaseUnderTheFieldsKey()
        {
            Assert.Contains("\"desk-a\":{\"PrefMaps\":{\"DevicePairingPrefKey\":{\"Map\":{\"0\":1,", Stored("DESK-A", 1, 0, 2, 3, 4));
        }

        [Fact]
        public void CountOrRangeMismatchFallsBackToIdentityOrder()
        {
            var pref = new MetaPref(Fields(2));
            // The map has six entries but two tags give seven fields, so each column keeps its own
            // index, 6 at column 6.
            pref.ImportMapFromJSON(Stored("d", 4, 3, 2, 1, 0, 5), "d", Fields(2));
            Assert.Equal(7, pref.Count());
            Assert.Equal(6, Column(pref, 6));

            var outOfRange = new MetaPref(Fields());
            // 9 is beyond the five fields, so the whole map is dropped.
            outOfRange.ImportMapFromJSON(Stored("d", 9, 1, 2, 3, 4), "d", Fields());
            Assert.Equal(0, Column(outOfRange, 0));

            var unreadable = new MetaPref(Fields());
            unreadable.ImportMapFromJSON("not json", "d", Fields());
            Assert.Equal(4, Column(unreadable, 4));
        }
    }
}
