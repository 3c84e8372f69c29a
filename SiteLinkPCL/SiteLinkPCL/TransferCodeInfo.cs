/*
 * Carries one authorization code string; the constructor sets nothing.
 */
using Newtonsoft.Json;
namespace SiteLinkPCL
{
	public class TransferCodeInfo
	{
		public string Authorization_Code { get;set;}

		public TransferCodeInfo ()
		{
		}
	}
}
