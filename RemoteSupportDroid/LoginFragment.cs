/*
 * Shows the current organization on the setup tab and sends the login, organization and desk
 * buttons to MainActivity. The organization name is written to the label, the OrgName field and
 * Arguments all at once. It is restored first from saved state, then from Arguments, then from the
 * SiteLinkClient account name. The desk label can be set from outside but is not saved.
 */
using System;

using Android.Support.V4.App;
using Android.OS;
using Android.Views;
using Android.Widget;

using SiteLinkPCL;

namespace RemoteSupport.Droid
{
	public class LoginFragment : Android.Support.V4.App.Fragment
	{
		private TextView OrgLabel;
		private TextView DeskLabel;

		private ImageButton OrgButton;
		private ImageButton DeskButton;

		static string ORG_NAME_KEY = "ORG_NAME_KEY";

		string OrgName = "";
		string DeskName = "";

		/// <summary>
		/// Needs OrgLabel, so it works only after OnCreateView. Writing the name into Arguments
		/// lets a later view rebuild that has no saved state pick it up.
		/// </summary>
		public void UpdateOrgLabel(string orgNameStr)
		{
			OrgLabel.Text = orgNameStr;
			OrgName = orgNameStr;
			// Arguments must be non-null; NewInstance gives it an empty Bundle for this reason.
			Arguments.PutString (ORG_NAME_KEY, orgNameStr);
		}

		public void UpdateDeskLabel(string deskNameStr)
		{
			DeskLabel.Text = deskNameStr;
			DeskName = deskNameStr;
		}

		public override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			outState.PutString (ORG_NAME_KEY, OrgName);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate (Resource.Layout.FragmentLogin, container, false);
			Button loginButton = view.FindViewById<Button> (Resource.Id.FragmentLogin_OrgButton);

			OrgLabel = view.FindViewById<TextView> (Resource.Id.FragmentLogin_OrgLabel);

			OrgButton = view.FindViewById<ImageButton> (Resource.Id.FragmentLogin_OrgClear);
			OrgButton.SetImageResource (Resource.Drawable.material_manageorgs);
			OrgButton.Click += delegate {
				((MainActivity)Activity).LaunchOrgSelection();
			};

			DeskLabel = view.FindViewById<TextView> (Resource.Id.FragmentLogin_DeskLabel);
			DeskButton = view.FindViewById<ImageButton> (Resource.Id.FragmentLogin_DeskButton);
			DeskButton.Click += delegate {
				((MainActivity)Activity).LaunchDeskSelection();
			};

			// Saved state comes first, so a restored fragment never falls back to the account
			// name.
			if (savedInstanceState != null) {
				//update labels from saved instance states
				string OrgStr = savedInstanceState.GetString (ORG_NAME_KEY);
				if (OrgStr != null) {
					UpdateOrgLabel (OrgStr);
				}
			} else {
				//update labels from arguments
				string OrgStr = this.Arguments.GetString (ORG_NAME_KEY);
				if (OrgStr != null) {
					UpdateOrgLabel (OrgStr);
				} else {
					//get from CLIENT
					OrgStr = SiteLinkClient.Instance().GetAccountName();
					// If no name is found anywhere, the label keeps its layout text.
					if (OrgStr != null) {
						UpdateOrgLabel (OrgStr);
					}
				}
			}

			loginButton.Click += delegate(object sender, EventArgs e) {
				((MainActivity)Activity).LaunchSSOLoginActivity();
			};

			return view;
		}

		public static LoginFragment NewInstance()
		{
			return new LoginFragment { Arguments = new Bundle () };
		}
	}
}
