/*
 * Shows a sign-in dialog with name and password fields and reports the result through two events.
 * The positive button passes the typed text to DidLogin, and the negative button cancels the
 * dialog and then raises DidCancel.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;

namespace RemoteSupport.Droid
{
    public class AuthFrag : Android.Support.V4.App.DialogFragment
    {
        
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
            LayoutInflater inflater = RequireActivity().LayoutInflater;
            View v = inflater.Inflate(Resource.Layout.login_dialog, null);
            EditText userEdit = (EditText)v.FindViewById(Resource.Id.pcNameEditText);
            EditText passEdit = (EditText)v.FindViewById(Resource.Id.passwlbl);
            builder.SetView(v);
            builder.SetPositiveButton("Sign-in", (senderAlert, args) => {
                // The fields are read when the button is clicked, so the handler gets whatever the
                // user typed last.
                string user = userEdit.Text;
                string pw = passEdit.Text;
                // With no subscriber, the null-conditional call does nothing and the input is
                // dropped.
                this.DidLogin?.Invoke(user, pw);
            });
            builder.SetNegativeButton("Cancel", (senderAlert, args) => {
                Dialog.Cancel();
                this.DidCancel?.Invoke();
            });

            var d = builder.Create();
            // A touch outside the dialog does not cancel it.
            d.SetCanceledOnTouchOutside(false);
            return d;
        }

        public event LoginNotification DidLogin;
        public delegate void LoginNotification(string username, string password);

        public event CancelNotification DidCancel;
        public delegate void CancelNotification();
    }
}
