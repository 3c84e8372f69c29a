/*
 * Wraps pairings, support requests, pair requests and unpair requests as flat, ordered lists of
 * display rows, each holding a value, a label and a date flag. Each subclass constructor fills in
 * missing client objects, stores the optional desk, then calls its SetupMetaData. SetupMetaData
 * lists fixed rows followed by one row per tag the desk defines. The static Convert methods turn a
 * whole list of records into wrappers that share one desk. Row positions form the index space that
 * MetaPref maps columns onto, and SerializationKey names which saved preference map belongs to
 * each kind of list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using SiteLinkPCL;

namespace RemoteSupport
{
    public abstract class MetaDataBase
    {
        /// <summary>
        /// Serialized under the name MetaList even though it is protected. Each subclass replaces
        /// it wholesale in SetupMetaData, and the order of its entries is what saved column maps
        /// point into.
        /// </summary>
        [JsonProperty("MetaList")]
        protected IList<MetaData> MetaList;

        /// <summary>
        /// Also selects which entry under a desk's PrefMaps holds this list's column map.
        /// DefaultValueHandling.Include keeps it in the JSON even when it holds a default value.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public readonly string SerializationKey;

        /// <summary>
        /// Reads MetaList directly, so it works only after a subclass has built the list. For a
        /// pairing whose desk defines two tags it returns 5 + 2 = 7.
        /// </summary>
        public int Count()
        {
            return MetaList.Count;
        }

        public MetaDataBase(string key)
        {
            SerializationKey = key;
        }

        /// <summary>
        /// An out-of-range index gives null instead of an exception. For example, index 7 on a
        /// seven-row list returns null, because the ArgumentOutOfRangeException from the List
        /// indexer is caught here.
        /// </summary>
        public MetaData GetMeta(int index)
        {
            try { return MetaList[index]; }
            catch (IndexOutOfRangeException) { return null; }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>
        /// MetaData does not override Equals, so this matches by reference. A new MetaData with the
        /// same values as an existing row yields -1.
        /// </summary>
        public int IndexOf(MetaData metaData)
        {
            try { return MetaList.IndexOf(metaData); }
            catch (IndexOutOfRangeException) { return -1; }
        }
    }

    public class MetaDataBaseInterJSON : MetaDataBase
    {
        /// <summary>
        /// Carries only the serialization key and, unlike the other subclasses, never builds
        /// MetaList itself.
        /// </summary>
        public MetaDataBaseInterJSON(string key) : base(key)
        {
        }
    }

    public class PairingClientMetaData : MetaDataBase
    {
        PairingValue Pairing;
        DeskInfo Desk;

        /// <summary>
        /// A null list yields an empty list rather than null. Otherwise there is one wrapper per
        /// record, in input order, and all of them share the same desk.
        /// </summary>
        public static IList<MetaDataBase> ConvertPairingListToMetaList(IList<PairingValue> pairingList, DeskInfo desk)
        {
            IList<MetaDataBase> toReturn = new List<MetaDataBase>();
            if (pairingList != null)
            {
                foreach (PairingValue pair in pairingList)
                {
                    toReturn.Add(new PairingClientMetaData(pair, desk));
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Relies on the constructor having replaced a null Client.
        /// </summary>
        public bool IsConnected()
        {
            return Pairing.Client.Connected;
        }

        /// <summary>
        /// A missing Client is replaced with an empty PairingClientDict on the caller's
        /// PairingValue itself, so the change is visible outside this wrapper. The desk may be
        /// null, in which case no tag rows are added.
        /// </summary>
        public PairingClientMetaData(PairingValue pairing, DeskInfo desk = null) : base("DevicePairingPrefKey")
        {
            this.Pairing = pairing;

            if (this.Pairing.Client == null)
            {
                this.Pairing.Client = new PairingClientDict();
            }

            this.Desk = desk;
            SetupMetaData();
        }

        /// <summary>
        /// Builds a fresh list on each call, so calling it again rebuilds the rows instead of
        /// appending. Rows 0-4 are fixed, and only the two connection timestamps are flagged as
        /// dates. Tag rows follow in the order of Desk.Pairing_Tag_Metadata. Reordering these Adds
        /// changes which rows the saved column maps point at, because validation checks only counts
        /// and ranges.
        /// </summary>
        public void SetupMetaData()
        {
            this.MetaList = new List<MetaData>();
            MetaList.Add(new MetaData(Pairing.Client.Client_Name, "Client Name", false));
            MetaList.Add(new MetaData(Pairing.Client.Machine_Name, "Machine Name", false));
            MetaList.Add(new MetaData(Pairing.Client.UUID, "Client ID", false));
            MetaList.Add(new MetaData(Pairing.Client.Last_Connection_Up_TS.ToString(), "Conn. Start", true));
            MetaList.Add(new MetaData(Pairing.Client.Last_Connection_Down_TS.ToString(), "Conn. End", true));

            if (Desk != null)
            {
                foreach (SLMetaData data in Desk.Pairing_Tag_Metadata)
                {
                    // Starts empty so the tag still gets a blank row when the pairing has no Tags.
                    // Each tag the desk defines yields exactly one row.
                    string value = "";
                    if (Pairing.Tags != null) { Pairing.Tags.TryGetValue(data.Key, out value); }
                    MetaList.Add(new MetaData(value, data.Display, false));
                }
            }
        }
    }

    public class SupportRequestMetaData : MetaDataBase
    {
        SupportRequestValue SupportRequest;
        DeskInfo Desk;

        /// <summary>
        /// Same shape as the pairing conversion: null gives an empty list, otherwise one wrapper
        /// per support request sharing the desk.
        /// </summary>
        public static IList<MetaDataBase> ConvertSupportRequestListToMetaList(IList<SupportRequestValue> supportRequestList, DeskInfo desk)
        {
            IList<MetaDataBase> toReturn = new List<MetaDataBase>();
            if (supportRequestList != null)
            {
                foreach (SupportRequestValue supportRequest in supportRequestList)
                {
                    toReturn.Add(new SupportRequestMetaData(supportRequest, desk));
                }
            }
            return toReturn;
        }

        public SupportRequestMetaData(SupportRequestValue supportRequest, DeskInfo desk = null)
            : base("SupportRequestPrefKey")
        {
            SupportRequest = supportRequest;

            // A placeholder Pairing or Client keeps SetupMetaData from dereferencing null.
            if (SupportRequest.Pairing == null)
            {
                SupportRequest.Pairing = new PairingValue();
            }
            if (SupportRequest.Pairing.Client == null)
            {
                SupportRequest.Pairing.Client = new PairingClientDict();
            }

            Desk = desk;
            SetupMetaData();
        }

        public bool IsConnected()
        {
            return SupportRequest.Pairing.Client.Connected;
        }

        /// <summary>
        /// Seven fixed rows come before the tag rows, so with two desk tags Count() is 9. The
        /// client and tag values come from the request's pairing.
        /// </summary>
        public void SetupMetaData()
        {
            MetaList = new List<MetaData>();
            MetaList.Add(new MetaData(SupportRequest.Status, "Status", false));
            MetaList.Add(new MetaData(SupportRequest.Priority, "Priority", false));
            MetaList.Add(new MetaData(SupportRequest.Message, "Message", false));
            MetaList.Add(new MetaData(SupportRequest.Pairing.Client.Client_Name, "Client Name", false));
            MetaList.Add(new MetaData(SupportRequest.Pairing.Client.Machine_Name, "Machine Name", false));
            MetaList.Add(new MetaData(SupportRequest.Pairing.Client.Last_Connection_Up_TS.ToString(), "Conn. Start", true));
            MetaList.Add(new MetaData(SupportRequest.Pairing.Client.Last_Connection_Down_TS.ToString(), "Conn. End", true));

            if (Desk != null)
            {
                foreach (SLMetaData data in Desk.Pairing_Tag_Metadata)
                {
                    string value = "";
                    if (SupportRequest.Pairing.Tags != null) { SupportRequest.Pairing.Tags.TryGetValue(data.Key, out value); }
                    MetaList.Add(new MetaData(value, data.Display, false));
                }
            }
        }
    }

    public class PairRequestMetaData : MetaDataBase
    {
        PairRequest PairRequest;
        DeskInfo Desk;

        public static IList<MetaDataBase> ConvertPairRequestListToMetaList(IList<PairRequest> pairRequestList, DeskInfo desk)
        {
            IList<MetaDataBase> toReturn = new List<MetaDataBase>();
            if (pairRequestList != null)
            {
                foreach (PairRequest pairRequest in pairRequestList)
                {
                    toReturn.Add(new PairRequestMetaData(pairRequest, desk));
                }
            }
            return toReturn;
        }

        /// <summary>
        /// A missing Client is filled in on the caller's PairRequest object, so the change persists
        /// outside this wrapper.
        /// </summary>
        public PairRequestMetaData(PairRequest pairRequest, DeskInfo desk = null) : base("PairRequestPrefKey")
        {
            PairRequest = pairRequest;

            if (PairRequest.Client == null)
            {
                PairRequest.Client = new PairingClientDict();
            }

            Desk = desk;
            SetupMetaData();
        }

        /// <summary>
        /// Three fixed rows, with only the request timestamp flagged as a date. Tag values are read
        /// from the pair request's own Tags.
        /// </summary>
        public void SetupMetaData()
        {
            MetaList = new List<MetaData>();
            MetaList.Add(new MetaData(PairRequest.Client.Client_Name, "Client Name", false));
            MetaList.Add(new MetaData(PairRequest.Client.Machine_Name, "Machine Name", false));
            MetaList.Add(new MetaData(PairRequest.Pair_Request_TS.ToString(), "Request Date", true));

            if (Desk != null)
            {

                foreach (SLMetaData data in Desk.Pairing_Tag_Metadata)
                {
                    string value = "";
                    if (PairRequest.Tags != null) { PairRequest.Tags.TryGetValue(data.Key, out value); }
                    MetaList.Add(new MetaData(value, data.Display, false));
                }
            }
        }
    }

    public class UnpairRequestMetaData : MetaDataBase
    {
        UnpairRequestValue UnpairRequest;
        DeskInfo Desk;

        public static IList<MetaDataBase> ConvertUnpairRequestListToMetaList(IList<UnpairRequestValue> unpairRequestList, DeskInfo desk)
        {
            IList<MetaDataBase> toReturn = new List<MetaDataBase>();
            if (unpairRequestList != null)
            {
                foreach (UnpairRequestValue unpairRequest in unpairRequestList)
                {
                    toReturn.Add(new UnpairRequestMetaData(unpairRequest, desk));
                }
            }
            return toReturn;
        }

        public UnpairRequestMetaData(UnpairRequestValue unpairRequest, DeskInfo desk = null) : base("UnpairRequestPrefKey")
        {
            UnpairRequest = unpairRequest;

            // A placeholder Pair_Request or Client keeps SetupMetaData from dereferencing null.
            if (UnpairRequest.Pair_Request == null)
            {
                UnpairRequest.Pair_Request = new PairRequest();
            }
            if (UnpairRequest.Pair_Request.Client == null)
            {
                UnpairRequest.Pair_Request.Client = new PairingClientDict();
            }

            Desk = desk;
            SetupMetaData();
        }

        /// <summary>
        /// The client and tag values come from the nested Pair_Request, while the date row uses the
        /// unpair request's own Unpair_Request_TS.
        /// </summary>
        public void SetupMetaData()
        {
            MetaList = new List<MetaData>();
            MetaList.Add(new MetaData(UnpairRequest.Pair_Request.Client.Client_Name, "Client Name", false));
            MetaList.Add(new MetaData(UnpairRequest.Pair_Request.Client.Machine_Name, "Machine Name", false));
            MetaList.Add(new MetaData(UnpairRequest.Unpair_Request_TS.ToString(), "Request Date", true));

            if (Desk != null)
            {

                foreach (SLMetaData data in Desk.Pairing_Tag_Metadata)
                {
                    string value = "";
                    if (UnpairRequest.Pair_Request.Tags != null) { UnpairRequest.Pair_Request.Tags.TryGetValue(data.Key, out value); }
                    MetaList.Add(new MetaData(value, data.Display, false));
                }
            }
        }
    }
}
