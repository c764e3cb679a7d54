/*
 * Runs the shared access-layer tests and some WebService-only checks through the service at the
 * configured address. These tests cover failover across a list of service addresses and server
 * errors passing through as exception messages. They also check that DateTime values survive a
 * service running in another time zone. A closed local port gives an address that refuses
 * connections.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Retail.DataAccess.Tests
{
    /// <summary>
    /// WebService through the RetailService stand-in.
    /// </summary>
    [Collection("Stand-ins")]
    public class WebServiceTests : AccessLayerTests
    {
        /// <summary>
        /// Set up with one working service address. xUnit makes a new instance for each test.
        /// </summary>
        private readonly WebService m_Db = new WebService(StandIns.Database(), new List<WebServiceInfo> { StandIns.Service() });

        protected override IAccessLayer Db { get { return m_Db; } }

        private static WebServiceInfo ClosedPort()
        {
            // Port 0 lets the system pick a free port. Once the listener stops, nothing listens
            // there and connections are refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return StandIns.Service(port.ToString());
        }

        [Fact]
        public void DeadServiceIsSkippedAndNoneAliveFails()
        {
            Assert.True(m_Db.CheckConnection());

            WebService failover = new WebService(StandIns.Database(), new List<WebServiceInfo> { ClosedPort(), StandIns.Service() });
            // The closed address is first in the list, so getting "7" shows that it was skipped
            // and the second address was used.
            Assert.Equal("7", failover.SelectOneValue("SELECT 7"));

            WebService dead = new WebService(StandIns.Database(), new List<WebServiceInfo> { ClosedPort() });
            // Adds a second dead address, so every entry in the list fails.
            dead.ServiceAdd(ClosedPort());
            Assert.False(dead.CheckConnection());
            // With no service reachable, calls throw a plain Exception with this fixed message.
            Assert.Equal("Backoffice Server Connection Fail!", Assert.Throws<Exception>(() => dead.ExecuteScalar("SELECT 1")).Message);
        }

        [Fact]
        public void ServerErrorsReachTheCaller()
        {
            Exception error = Assert.Throws<Exception>(() => m_Db.ExecuteScalar("SELECT * FROM NoSuchTable"));
            // The server's own error text comes back as the exception message.
            Assert.EndsWith("NoSuchTable' doesn't exist", error.Message);

            WebService wrongToken = new WebService(StandIns.Database(), new List<WebServiceInfo> { StandIns.Service(token: "wrong") });
            CommandParameter cmd = StandIns.AddCustomer("Refused");
            // The same procedure call is refused when the token is wrong, and the service's reply
            // becomes the message.
            Assert.Equal("Invalid token", Assert.Throws<Exception>(() => wrongToken.ExecProc(ref cmd)).Message);
        }

        [Fact]
        public void DateTimesKeepTheBackOfficeClockAcrossTimeZones()
        {
            // A random suffix keeps this row apart from rows that other tests or earlier inserts
            // added to the shared Customer table.
            string name = "Zone" + Guid.NewGuid().ToString("N").Substring(0, 8);
            CommandParameter insert = StandIns.Insert(name, 1m);
            m_Db.ExecSqlParam(ref insert);
            // Fails the test if both zones have the same offset, since then no shift would be
            // checked at all.
            Assert.NotEqual(TimeZoneInfo.Local.BaseUtcOffset, TimeZoneInfo.FindSystemTimeZoneById(StandIns.Get("SERVICE_TZ")).BaseUtcOffset);

            // Reads through the service whose zone is SERVICE_TZ, while the insert above went
            // through the default service.
            WebService other = new WebService(StandIns.Database(), new List<WebServiceInfo> { StandIns.Service(StandIns.Get("SERVICE_TZ_PORT")) });
            CommandParameter select = StandIns.Select(name);

            // The DataSet's transfer moves its DateTimes from the back office's zone into this
            // one; AdjustDSTimeZone shifts them back by the offset between the zones.
            Assert.Equal(StandIns.Joined, other.GetSqlParam(ref select).Tables[0].Rows[0]["Joined"]);
            // Also checks the other read path, which stores its result in the command's DataSet
            // instead of returning it.
            other.GetDataSetSql(ref select);
            Assert.Equal(StandIns.Joined, select.DataSet.Tables[0].Rows[0]["Joined"]);
        }
    }
}
