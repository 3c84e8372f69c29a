/*
 * Stores app state as strings and longs in the app's default shared preferences: auth manager
 * JSON, user info JSON and its timestamp, and desk preference JSON. One editor, made in the
 * constructor, is reused by every save and clear. Each call commits straight away, so a change is
 * on disk when the call returns.
 */
using System;

using Android.Content;
using Android.Preferences;

using Newtonsoft.Json;

namespace RemoteSupport.Droid
{
	public class Prefs
	{
		private readonly ISharedPreferences mSharedPrefs;
		/// <summary>
		/// The same editor serves every call, and each Commit writes only the change made just
		/// before it.
		/// </summary>
		private readonly ISharedPreferencesEditor mPrefsEditor;
		private readonly Context mContext;

		private static String AuthManagerKey = "AuthManager";
		private static String UserInfoKey = "UserInfo";
		private static String UserInfoTimeKey = "UserInfoTime";
		private static String StackTraceKey = "StackTrace";
		private static String DeskPrefKey = "DeskPrefs";
		private static String UUIDKey = "UUID";

		private static String UUIDString = "b9103050-044e-40ca-9cf9-e17655730f75";

		public Prefs (Context context)
		{
			mContext = context;
			mSharedPrefs = PreferenceManager.GetDefaultSharedPreferences (mContext);
			mPrefsEditor = mSharedPrefs.Edit ();
		}

		/****************************
		 * AUTH MANAGER
		 ****************************/

		public string LoadAMInfo()
		{
			// Returns null when nothing is saved.
			return mSharedPrefs.GetString (AuthManagerKey, null);
		}

		public void ClearAMInfo ()
		{
			mPrefsEditor.Remove (AuthManagerKey);
			mPrefsEditor.Commit ();
		}

		public void SaveAMInfo (string json)
		{
			mPrefsEditor.PutString (AuthManagerKey, json);
			mPrefsEditor.Commit ();
		}

		/****************************
		 * USERINFO
		 ****************************/
		public string LoadUserInfo ()
		{
			return mSharedPrefs.GetString (UserInfoKey, null);
		}

		public void ClearUserInfo ()
		{
			mPrefsEditor.Remove (UserInfoKey);
			mPrefsEditor.Commit ();
		}

		public void SaveUserInfo ()
		{
			// The user JSON comes from the SiteLinkClient singleton at call time, not from a
			// parameter.
			string json = SiteLinkPCL.SiteLinkClient.Instance ().GetUserJSON ();
			mPrefsEditor.PutString (UserInfoKey, json);
			mPrefsEditor.Commit ();
		}

		public void SaveUserInfoTime (long timestamp)
		{
			mPrefsEditor.PutLong(UserInfoTimeKey, timestamp );
			mPrefsEditor.Commit ();
		}

		public long LoadUserInfoTime ()
		{
			// Returns 0 when no time is saved, so callers must treat 0 as never saved.
			return mSharedPrefs.GetLong(UserInfoTimeKey,0);
		}

		/****************************
		 * DESK PREFS
		 ****************************/

		/// <summary>
		/// Gets the desk preferences JSON.
		/// </summary>
		/// <returns>The desk preference JSON.</returns>
		public string GetDeskPrefJSON ()
		{
			// Returns null when nothing is saved.
			return mSharedPrefs.GetString (DeskPrefKey, null);
		}

		/// <summary>
		/// Saves the desk preference JSON.
		/// </summary>
		/// <param name="json">JSON.</param>
		public void SaveDeskPrefJSON (string json)
		{
			mPrefsEditor.PutString (DeskPrefKey, json);
			mPrefsEditor.Commit ();
		}
	}
}
