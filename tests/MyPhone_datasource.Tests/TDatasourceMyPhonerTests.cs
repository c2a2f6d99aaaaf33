using System;
using RUCS2017DatasourceMyPhoner;
using Xunit;

namespace MyPhone_datasource.Tests
{
    public class TDatasourceMyPhonerTests
    {
        [Fact]
        public void EmptySettingsAreRefused()
        {
            var exception = Assert.Throws<ArgumentException>(() => new TDatasourceMyPhoner().Initialize("", true));
            Assert.Equal("Invalid settings.", exception.Message);
        }
    }
}
