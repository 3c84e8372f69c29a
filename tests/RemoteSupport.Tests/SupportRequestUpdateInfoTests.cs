/*
 * Checks the mapping between support request statuses and the upper-case strings sent to the
 * service, in both directions.
 */
using SiteLinkPCL;
using Xunit;

namespace RemoteSupport.Tests
{
    public class SupportRequestUpdateInfoTests
    {
        [Theory]
        [InlineData(SupportRequestStatus.SL_REQ_OPEN, "OPEN")]
        [InlineData(SupportRequestStatus.SL_REQ_PROGRESSING, "PROGRESSING")]
        [InlineData(SupportRequestStatus.SL_REQ_RESOLVED, "RESOLVED")]
        [InlineData(SupportRequestStatus.SL_REQ_DECLINED, "DECLINED")]
        public void StatusMapsToTheWireStringAndBack(SupportRequestStatus status, string wire)
        {
            var update = new SupportRequestUpdateInfo(status, "msg");
            Assert.Equal(wire, update.Status);
            // The serialised JSON holds status then message, in that order, with no other
            // properties.
            Assert.Equal("{\"status\":\"" + wire + "\",\"message\":\"msg\"}", Newtonsoft.Json.JsonConvert.SerializeObject(update));
            Assert.Equal(status, SupportRequestUpdateInfo.StringToStatusEnum(wire));
        }

        [Fact]
        public void UnknownStatusStringIsOpen()
        {
            // Matching is case-sensitive, and any string that does not match, null included, falls
            // back to OPEN.
            Assert.Equal(SupportRequestStatus.SL_REQ_OPEN, SupportRequestUpdateInfo.StringToStatusEnum("resolved"));
            Assert.Equal(SupportRequestStatus.SL_REQ_OPEN, SupportRequestUpdateInfo.StringToStatusEnum(null));
        }
    }
}
