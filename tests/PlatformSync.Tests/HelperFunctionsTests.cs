using System;
using Platform.ServiceModel.External;
using Xunit;

namespace PlatformSync.Tests
{
    public class HelperFunctionsTests
    {
        [Fact]
        public void GenUrl_appends_the_api_path_to_the_server_path()
        {
            Assert.Equal("http://host/sync/api/v2/x", HelperFunctions.GenUrl("http://host/sync", "api/v2/x"));
        }
    }
}
