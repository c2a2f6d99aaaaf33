using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CloudCTI.Datasource2;
using MyPhonerServer;
using Newtonsoft.Json.Linq;
using RUCS2017DatasourceMyPhoner;
using Xunit;

namespace MyPhone_datasource.Tests
{
    public class TDatasourceMyPhonerTests : IDisposable
    {
        private readonly TMyPhonerServer _server;
        private readonly String _settings;
        private readonly TDatasourceMyPhoner _datasource = new TDatasourceMyPhoner();

        // List 1: 55 leads over two pages; lead 0 has no url, 1 no name, 2 an empty phone, 3 no mobile.
        // List 2 shares the phone column and adds fax.
        public TDatasourceMyPhonerTests()
        {
            var leads = new JArray();
            for (int i = 0; i < 55; ++i)
            {
                var data = new JObject { ["phone"] = i == 2 ? "" : "p" + i, ["note"] = "t" + i };
                if (i != 3)
                {
                    data["mobile"] = "m" + i;
                }
                leads.Add(Lead(i == 0 ? "" : "u" + i, i == 1 ? null : "n" + i, data));
            }
            var lists = new JArray(
                List(1, leads, Column("phone", "tel"), Column("mobile", "tel"), Column("note", "text")),
                List(2, new JArray(Lead("v", "Supplier", new JObject { ["phone"] = "sp", ["fax"] = "sf" })), Column("phone", "tel"), Column("fax", "tel")));
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            String url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            // HttpListener prefixes must end in a slash, so the server gets the url with one,
            // while the settings get the bare url.
            _server = new TMyPhonerServer(url + "/", "key", lists);
            _server.Start();
            _settings = new JObject { ["ServerUrl"] = url, ["APIKey"] = "key" }.ToString();
        }

        /// <summary>
        /// Closing the listener ends the server's background thread, so no server outlives its
        /// test.
        /// </summary>
        public void Dispose()
        {
            _server.Stop();
        }

        private static JObject Lead(String aUrl, String aName, JObject aData)
        {
            return new JObject { ["url"] = aUrl, ["primary_identifier"] = aName, ["lead_data"] = aData };
        }

        private static JObject Column(String aKey, String aInputType)
        {
            return new JObject { ["key"] = aKey, ["input_type"] = aInputType };
        }

        private static JObject List(int aId, JArray aLeads, params JObject[] aColumns)
        {
            return new JObject { ["id"] = aId, ["name"] = "list " + aId, ["columns"] = new JArray(aColumns), ["leads"] = aLeads };
        }

        [Fact]
        public void EmptySettingsAreRefused()
        {
            var exception = Assert.Throws<ArgumentException>(() => new TDatasourceMyPhoner().Initialize("", true));
            Assert.Equal("Invalid settings.", exception.Message);
        }

        [Fact]
        public void ReadsFieldsTotalAndRowsOfAllLists()
        {
            _datasource.Initialize(_settings, true);

            // The columns of both lists are merged. phone appears once, mobile and fax follow in
            // list order, and the text column note gives no field.
            Assert.Equal(new[] { "DisplayName", "PopUpUri", "phone", "mobile", "fax" }, _datasource.Fields.Select(aField => aField.Identifier));
            Assert.Equal(new[] { TDatasourceFieldTypeEnum.dftString, TDatasourceFieldTypeEnum.dftPopUpUri, TDatasourceFieldTypeEnum.dftPhoneNumber, TDatasourceFieldTypeEnum.dftPhoneNumber, TDatasourceFieldTypeEnum.dftPhoneNumber }, _datasource.Fields.Select(aField => aField.FieldType));
            // 56 is the sum of leads_count over both lists: 55 in list 1 plus 1 in list 2.
            Assert.Equal(56, _datasource.Total);

            List<string[]> rows = _datasource.ReadRows(56);
            // Lead 0 has an empty url and gives no row, so 54 rows come from list 1 and 1 from
            // list 2. For k below 54, rows[k] is lead k+1.
            Assert.Equal(55, rows.Count);
            Assert.DoesNotContain(rows, aRow => aRow[0] == "n0");
            // A missing name, an empty phone and a missing data key all read as empty strings, and
            // fax is empty for every lead of list 1.
            Assert.Equal(new[] { "", "u1", "p1", "m1", "" }, rows[0]);
            Assert.Equal(new[] { "n2", "u2", "", "m2", "" }, rows[1]);
            Assert.Equal(new[] { "n3", "u3", "p3", "", "" }, rows[2]);
            Assert.Equal(new[] { "n54", "u54", "p54", "m54", "" }, rows[53]);
            Assert.Equal(new[] { "Supplier", "v", "sp", "", "sf" }, rows[54]);
        }

        [Fact]
        public void ReadsBatchesOfNoMoreRowsThanRequestedInTurn()
        {
            _datasource.Initialize(_settings, true);

            // Lead 0 is skipped, so these 50 rows are leads 1 to 50 and reaching them takes both
            // pages of list 1. The next calls carry on from there, so the datasource keeps its
            // place between calls to ReadRows.
            Assert.Equal(50, _datasource.ReadRows(50).Count);
            Assert.Equal(new[] { "n51", "n52", "n53", "n54" }, _datasource.ReadRows(4).Select(aRow => aRow[0]));
            // Only one row is left, so a request for 10 returns just that one.
            Assert.Equal(new[] { "Supplier" }, _datasource.ReadRows(10).Select(aRow => aRow[0]));
        }

        [Fact]
        public void FailsAndLogsWhenTheServerIsGone()
        {
            var errors = new List<String>();
            _datasource.LogEvent += (aLevel, aMessage) =>
            {
                if (aLevel == TDatasourceLogLevelEnum.llError)
                {
                    errors.Add(aMessage);
                }
            };
            _datasource.Initialize(_settings, true);
            // Initialize has already finished while the server was up, so only the row reads meet
            // the stopped server.
            _server.Stop();

            _datasource.ReadRows(56);

            Assert.True(_datasource.Failed);
            // Assert.Single requires exactly one error message, so the failure is logged once and
            // reading stops with Failed set.
            Assert.StartsWith("Exception in AddDatasourceRowsContacts", Assert.Single(errors));
        }
    }
}
