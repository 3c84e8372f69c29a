/*
 * Edits a support request's status and message and returns them as SupportRequestUpdateInfo JSON
 * together with the request UUID. The request arrives as JSON in the intent. After recreation, the
 * message and status from saved state replace it. Radio buttons set the status, and Apply sends
 * the result and finishes.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Support.Design.Widget;
using System;
using SiteLinkPCL;
using Newtonsoft.Json;

namespace RemoteSupport.Droid
{
	[Activity(Label = "Edit Request")]
	public class SupportRequestEditActivity : Activity
	{
		static String STATUS_KEY = "STATUS_KEY";
		static String MESSAGE_KEY = "MESSAGE_KEY";

		/// <summary>
		/// Current status selection, changed by the radio listener and saved as an int across
		/// recreation.
		/// </summary>
		SupportRequestStatus eStatus;

		protected override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			var messageEdit = FindViewById<EditText>(Resource.Id.edit_description);
			outState.PutString(MESSAGE_KEY, messageEdit.Text);
			outState.PutInt(STATUS_KEY, (int)eStatus);
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.activity_supportrequest_edit);

			String supportRequestJSON = Intent.GetStringExtra(MainActivity.SUPPORTREQUEST_KEY);
			SupportRequestValue supportRequest = JsonConvert.DeserializeObject<SupportRequestValue>(supportRequestJSON);
			EditText messageEdit = FindViewById<EditText>(Resource.Id.edit_description);
			messageEdit.ClearFocus();

			RadioGroup radioGroup = FindViewById<RadioGroup>(Resource.Id.edit_radiogroup);

			if (savedInstanceState != null)
			{
				messageEdit.Text = savedInstanceState.GetString(MESSAGE_KEY);
				eStatus = (SupportRequestStatus)savedInstanceState.GetInt(STATUS_KEY);
			} else {
				messageEdit.Text = supportRequest.Message;
				eStatus = SupportRequestUpdateInfo.StringToStatusEnum(supportRequest.Status);
			}
			// Button ids don't match status names: edit_new is OPEN, edit_open is PROGRESSING, and
			// edit_closed is DECLINED. This mapping must match the listener below. Any other
			// status leaves no button checked.
			if (eStatus == SupportRequestStatus.SL_REQ_OPEN)
			{
				radioGroup.Check(Resource.Id.edit_new);
			} else if (eStatus == SupportRequestStatus.SL_REQ_PROGRESSING)
			{
				radioGroup.Check(Resource.Id.edit_open);
			} else if (eStatus == SupportRequestStatus.SL_REQ_RESOLVED)
			{
				radioGroup.Check(Resource.Id.edit_resolved);
			} else if (eStatus == SupportRequestStatus.SL_REQ_DECLINED)
			{
				radioGroup.Check(Resource.Id.edit_closed);
			}

			// Ids other than the four buttons leave eStatus unchanged.
			radioGroup.CheckedChange += (object sender, RadioGroup.CheckedChangeEventArgs e) =>
			{
				switch(e.CheckedId)
				{
					case Resource.Id.edit_new:
						eStatus = SupportRequestStatus.SL_REQ_OPEN;
						break;
				case Resource.Id.edit_open:
						eStatus = SupportRequestStatus.SL_REQ_PROGRESSING;
						break;
				case Resource.Id.edit_resolved:
						eStatus = SupportRequestStatus.SL_REQ_RESOLVED;
						break;
				case Resource.Id.edit_closed:
						eStatus = SupportRequestStatus.SL_REQ_DECLINED;
						break;
				default:
					break;
				}
			};

			var applyButton = FindViewById<Button>(Resource.Id.edit_apply);
			// Reads the message text at click time, so edits made after creation are included.
			applyButton.Click += delegate
			{
				Intent intent = new Intent();
				var message = messageEdit.Text;
				var updateInfo = new SupportRequestUpdateInfo(eStatus, message);
				intent.PutExtra(MainActivity.UUID_KEY, supportRequest.UUID);
				intent.PutExtra(MainActivity.SUPPORTREQUESTUPDATE_KEY, JsonConvert.SerializeObject(updateInfo));
				SetResult(Result.Ok, intent);
				Finish();
			};
		}
	}
}
