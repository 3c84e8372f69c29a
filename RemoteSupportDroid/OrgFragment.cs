/*
 * Shows a single-choice list of organisation names built from a JSON array of accounts, and
 * reports the account id of a tapped row to subscribers of DataPass. NewInstance stores the JSON
 * in the fragment's arguments, and OnActivityCreated reads it back, fills AccountList and binds
 * the names to the list in the same order.
 */
using System.Collections.Generic;
using Android.OS;
using Android.Support.V4.App;
using Android.Widget;
using Newtonsoft.Json;
using SiteLinkPCL;

namespace RemoteSupport.Droid
{
    public class OrgFragment : ListFragment
    {
        public event DataPassHandler DataPass;
        public delegate void DataPassHandler(string uuid);

        /// <summary>
        /// Its order matches the adapter rows, so a clicked position indexes this list directly.
        /// </summary>
        IList<AccountInfo> AccountList;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            var names = new List<string>();
            var arg = Arguments;

            // With no arguments the list is empty and AccountList stays null, which
            // OnListItemClick checks before raising DataPass.
            if (arg != null)
            {
                var json = arg.GetString(MainActivity.JSON_KEY);
                AccountList = JsonConvert.DeserializeObject<List<AccountInfo>>(json);
                foreach (var account in AccountList)
                {
                    names.Add(account.Organisation_name);
                }

            }

            ListView.ChoiceMode = ChoiceMode.Single;
            var adapter = new ArrayAdapter<string>(Activity, Android.Resource.Layout.SimpleListItemChecked, names);
            ListAdapter = adapter;
        }
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        public override void OnListItemClick(ListView l, Android.Views.View v, int position, long id)
        {

            if(DataPass != null && AccountList != null)
            {
                DataPass(AccountList[position].Account_id);
            }
            ShowDetails(position);
        }

        void ShowDetails(int pos)
        {
          System.Console.WriteLine(pos.ToString());
        }

        /// <summary>
        /// Puts the JSON under the same key that OnActivityCreated reads, so it reaches the
        /// fragment through its arguments Bundle.
        /// </summary>
        public static OrgFragment NewInstance(string json)
        {
            var frag = new OrgFragment();
            var arg = new Bundle();

            arg.PutString(MainActivity.JSON_KEY, json);

            frag.Arguments = arg;
            return frag;
        }
    }
}
