/*
 * Lease that supplies the signing JSON and secret, the request host and the desk UUID.
 */
namespace SiteLinkPCL
{
    public interface ICredential {

		string GetCredentialJSON();
		string GetSecret();
		string DirectoryHost();
		string UUID();

    }
}
