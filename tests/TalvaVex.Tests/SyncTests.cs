/*
 * Drives the library's field update, queueing, batching and sync paths, as well as bus messaging,
 * credential checks and report upload, against the shared test server. Each test acts through
 * library calls, then compares the local database, read with SqlCeHelper queries, against the
 * server's copy, read from downloaded mobile data. WithSetting and WithSettingAsync swap a setting
 * temporarily to make the server unreachable or to change credentials. Rows persist between tests,
 * so several tests capture values before acting or write unique values.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.RemoteSync;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ElbeZo_Office_Plugin_Library.UI.CredentialWindow;
using Xunit;

namespace TalvaVex.Tests
{
    [Collection("Server")]
    public class SyncTests
    {
        /// <summary>
        /// A loopback address on port 1, used wherever a test needs server calls to fail.
        /// </summary>
        private const string Unreachable = "http://127.0.0.1:1/";
        private readonly ServerFixture _server;

        /// <summary>
        /// xUnit runs this constructor before every test. Tables are created only if missing, and
        /// job 8 and tenancy 3 are inserted only when absent, so repeated runs add no duplicate
        /// rows and earlier values stay.
        /// </summary>
        public SyncTests(ServerFixture server)
        {
            _server = server;
            SqlCeHelper._ExecNonQuery("CREATE TABLE IF NOT EXISTS Valuations (JobID INTEGER, LandArea DOUBLE, CapRate DOUBLE, ValuationDate TEXT, IsInspected TEXT, Comments TEXT, _Record_Action TEXT)");
            SqlCeHelper._ExecNonQuery("CREATE TABLE IF NOT EXISTS so_Tenancy (TenancyID INTEGER, JobID INTEGER, SubObjectGUID TEXT, TenantName TEXT, _Record_Action TEXT)");
            if (SqlCeHelper._ReadOne("SELECT JobID FROM Valuations WHERE JobID = 8") == null)
            {
                SqlCeHelper._ExecNonQuery("INSERT INTO Valuations (JobID) VALUES (8)");
            }
            if (SqlCeHelper._ReadOne("SELECT TenancyID FROM so_Tenancy WHERE TenancyID = 3") == null)
            {
                SqlCeHelper._ExecNonQuery("INSERT INTO so_Tenancy (TenancyID, JobID) VALUES (3, 8)");
            }
        }

        /// <summary>
        /// Restores the previous value in finally even when the action throws, so nested calls
        /// unwind in reverse order. The generic result passes the action's return value through.
        /// </summary>
        private static T WithSetting<T>(string key, string value, Func<T> action)
        {
            var old = Settings.GetSettingItem(key);
            Settings.SetSettingItem(key, value);
            try
            {
                return action();
            }
            finally
            {
                Settings.SetSettingItem(key, old);
            }
        }

        /// <summary>
        /// Awaiting before restoring keeps the setting in force for the whole asynchronous
        /// operation. Returning the task without awaiting it would reset the setting too early.
        /// </summary>
        private static async Task WithSettingAsync(string key, string value, Func<Task> action)
        {
            var old = Settings.GetSettingItem(key);
            Settings.SetSettingItem(key, value);
            try
            {
                await action();
            }
            finally
            {
                Settings.SetSettingItem(key, old);
            }
        }

        /// <summary>
        /// Example: Local("LandArea") runs "SELECT LandArea FROM Valuations WHERE JobID = 8". When
        /// no row matches, ?[0] yields null, and that null is what reaches ConvertToString.
        /// </summary>
        private static string Local(string field, string table = "Valuations", string key = "JobID", int keyValue = 8)
        {
            return Utils.ConvertToString(SqlCeHelper._ReadOne("SELECT " + field + " FROM " + table + " WHERE " + key + " = " + keyValue)?[0]);
        }

        /// <summary>
        /// Downloads the complete mobile data set for the master user and picks one table by name.
        /// Each call opens and disposes its own service.
        /// </summary>
        private static DataTable ServerTable(string table)
        {
            using (var ws = MobileWebServiceFactory.NewService())
            {
                return ws.DownloadMobileData(ServerFixture.UserName, ServerFixture.Password).Tables[table];
            }
        }

        /// <summary>
        /// Returns null when no row has the key, which the delete test relies on.
        /// </summary>
        private static string ServerValue(string field, string table = "Valuations", string key = "JobID", int keyValue = 8)
        {
            var row = ServerTable(table).Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToInt32(r[key]) == keyValue);
            return row == null ? null : Utils.ConvertToString(row[field]);
        }

        private static Task Update(string field, string dataType, string value, bool allowUpdate = true, bool online = true, bool instant = true,
            string table = "Valuations", string key = "JobID", string keyValue = "8")
        {
            // CheckBox maps to Boolean, while Date and Text map to themselves. Every other type,
            // for example Percentage, maps to Number.
            var baseType = dataType == "CheckBox" ? "Boolean" : dataType == "Date" ? "Date" : dataType == "Text" ? "Text" : "Number";
            return BackgroundUpdate.ValidateNUpdate(table, key, keyValue, field, baseType, dataType, allowUpdate, value, "8", "1", online, instant);
        }

        /// <summary>
        /// Counts queued rows for the field across all tables and keys.
        /// </summary>
        private static int Queued(string field)
        {
            return SqlCeHelper._ExecDataSet("SELECT * FROM CaptureFields WHERE FieldName = '" + field + "'").Tables[0].Rows.Count;
        }

        [Fact]
        public async Task ValueWrittenOnlineReachesLocalDatabaseAndServer()
        {
            await Update("LandArea", "Number", "1234.5");

            Assert.Equal("1234.5", Local("LandArea"));
            Assert.Equal("1234.5", ServerValue("LandArea"));
        }

        [Theory]
        [InlineData("ValuationDate", "Date", "31/31/2024", true)]
        [InlineData("LandArea", "Number", "large", true)]
        [InlineData("IsInspected", "CheckBox", "perhaps", true)]
        [InlineData("Comments", "Text", "Not allowed to change", false)]
        public async Task ValueThatIsInvalidOrNotAllowedIsNotWritten(string field, string dataType, string value, bool allowUpdate)
        {
            // The current values are captured first because earlier tests may already have changed
            // them. The assertions only require that nothing moved.
            var local = Local(field);
            var server = ServerValue(field);

            await Update(field, dataType, value, allowUpdate);

            Assert.Equal(local, Local(field));
            Assert.Equal(server, ServerValue(field));
        }

        [Theory]
        [InlineData("IsInspected", "CheckBox", "yes", "True")]
        [InlineData("ValuationDate", "Date", "2025-02-03", "2025-02-03")]
        [InlineData("CapRate", "Percentage", "4.5%", "0.045")]
        public async Task ValueIsStoredInTheFormTheDatabasesKeep(string field, string dataType, string value, string stored)
        {
            await Update(field, dataType, value);

            Assert.Equal(stored, Local(field));
            Assert.Equal(stored, ServerValue(field));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ValueThatCannotReachTheServerIsQueuedAndSyncFieldsSendsIt(bool online)
        {
            // The tick count makes the value unique, so a value left over from an earlier run
            // cannot satisfy the assertions.
            var value = (online ? "Online, server down " : "Offline ") + DateTime.Now.Ticks;

            // With online true, the update tries an unreachable URL. With online false, the real
            // URL stays but the update is flagged offline. Both cases expect a local write and
            // exactly one queued row.
            await WithSettingAsync("ServerUrl", online ? Unreachable : _server.Url, () => Update("Comments", "Text", value, online: online));

            Assert.Equal(value, Local("Comments"));
            Assert.NotEqual(value, ServerValue("Comments"));
            Assert.Equal(1, Queued("Comments"));

            // Runs after the real URL has been restored, so the queued row is sent and removed.
            await BackgroundUpdate.SyncFields();

            Assert.Equal(value, ServerValue("Comments"));
            Assert.Equal(0, Queued("Comments"));
        }

        [Fact]
        public async Task ValuesNotInstantWaitForSendBatch()
        {
            var value = "Batched " + DateTime.Now.Ticks;

            // With instant false the value is written without being sent. SendBatch with the same
            // two trailing arguments is what delivers it.
            await Update("Comments", "Text", value, instant: false);
            Assert.NotEqual(value, ServerValue("Comments"));

            await BackgroundUpdate.SendBatch("8", "1", true);
            Assert.Equal(value, ServerValue("Comments"));
        }

        [Fact]
        public async Task ClearCaptureFieldsDropsQueuedValuesOfRemovedRecords()
        {
            await Update("TenantName", "Text", "Kept", online: false, table: "so_Tenancy", key: "TenancyID", keyValue: "3");
            // Only tenancy 3 was seeded locally. The queued entry for 999 therefore belongs to a
            // record that does not exist, and ClearCaptureFields should discard it while keeping
            // the entry for 3.
            await Update("TenantName", "Text", "Dropped", online: false, table: "so_Tenancy", key: "TenancyID", keyValue: "999");

            BackgroundUpdate.ClearCaptureFields();

            var left = SqlCeHelper._ExecDataSet("SELECT KeyValue FROM CaptureFields WHERE FieldName = 'TenantName'").Tables[0];
            Assert.Equal(new[] { "3" }, left.Rows.Cast<DataRow>().Select(r => (string)r[0]));
            await BackgroundUpdate.SyncFields();
            Assert.Equal("Kept", ServerValue("TenantName", "so_Tenancy", "TenancyID", 3));
        }

        [Fact]
        public void ValueFromTheHubIsStoredInTheFieldsExtendedTable()
        {
            // Fields declares Tenure of Valuations as stored in Valuations2, so the hub value must
            // land in Valuations2 rather than in Valuations.
            SqlCeHelper._ExecNonQuery("CREATE TABLE IF NOT EXISTS Valuations2 (JobID INTEGER, Tenure TEXT)");
            SqlCeHelper._ExecNonQuery("DELETE FROM Valuations2");
            SqlCeHelper._ExecNonQuery("INSERT INTO Valuations2 (JobID) VALUES (8)");
            SqlCeHelper._ExecNonQuery("DELETE FROM Fields WHERE FieldName = 'Tenure'");
            SqlCeHelper._ExecNonQuery("INSERT INTO Fields (FieldID, [Table], FieldName, DataType, ExtendedTableName) VALUES (301, 'Valuations', 'Tenure', 'Text', 'Valuations2')");

            new BusClient().ValuesUpdated(new UpdateValueData { TableName = "Valuations", KeyValue = "8", FieldName = "Tenure", DataType = "Text", Value = "Freehold" });

            Assert.Equal("Freehold", Local("Tenure", "Valuations2"));
        }

        [Fact]
        public void RecordAddedGetsItsKeyAndARowMarkedDRemovesIt()
        {
            var ds = new DataSet();
            var table = ds.Tables.Add("so_Tenancy");
            foreach (var column in new[] { "TenancyID", "JobID", "SubObjectGUID", "TenantName", "_Record_Action" })
            {
                table.Columns.Add(column);
            }
            table.Rows.Add(null, "8", Guid.NewGuid().ToString(), "New tenant", "A");
            // Copy is needed because a DataTable can belong to only one DataSet.
            ds.Tables.Add(DataSetHelper.GetUserLogDataSet().Tables[0].Copy());

            int key;
            using (var ws = MobileWebServiceFactory.NewService())
            {
                key = Convert.ToInt32(ws.SaveMobileRecord(ds).Tables[0].Rows[0]["NewKey"]);
            }

            Assert.True(key > 4);
            Assert.Equal("New tenant", ServerValue("TenantName", "so_Tenancy", "TenancyID", key));

            // The same data set is resent with the key the server assigned and action "D", and
            // afterwards the server should no longer have the row.
            table.Rows[0]["TenancyID"] = key;
            table.Rows[0]["_Record_Action"] = "D";
            using (var ws = MobileWebServiceFactory.NewService())
            {
                ws.SendMobileData(ds);
            }
            Assert.Null(ServerValue("TenantName", "so_Tenancy", "TenancyID", key));
        }

        /// <summary>
        /// Pushes every callback into a blocking collection so the test thread can wait for
        /// messages and connection states.
        /// </summary>
        private class TestBusClient : BusClient
        {
            public readonly BlockingCollectionOf<UpdateValueData> Received = new BlockingCollectionOf<UpdateValueData>();
            public readonly BlockingCollectionOf<bool> States = new BlockingCollectionOf<bool>();

            public override void ValuesUpdated(UpdateValueData data)
            {
                Received.Add(data);
            }

            public override void ConnectionStateInfo(bool connected)
            {
                States.Add(connected);
            }
        }

        private class BlockingCollectionOf<T> : System.Collections.Concurrent.BlockingCollection<T>
        {
            /// <summary>
            /// Takes items until one matches or time runs out, dropping the ones that don't match.
            /// The remaining time is recomputed on each pass. Math.Max clamps it at 0 because a
            /// TryTake timeout of -1 would wait forever. Example: with 500 ms and a non-matching
            /// item at 100 ms, the next wait is about 400 ms.
            /// </summary>
            public bool Wait(Func<T, bool> match, int milliseconds)
            {
                var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
                while (TryTake(out var item, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                {
                    if (match(item))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        [Fact]
        public void ValueSentByOneBusClientReachesTheOthersOfTheJobGroupOnly()
        {
            var clients = new[] { new TestBusClient(), new TestBusClient(), new TestBusClient() };
            try
            {
                foreach (var client in clients)
                {
                    // Each client must report connected within 10 seconds before the next one
                    // connects.
                    client.Connect();
                    Assert.True(client.States.Wait(up => up, 10000));
                }
                clients[0].JoinGroup("7");
                clients[1].JoinGroup("7");
                clients[2].JoinGroup("9");

                // the joins travel on their own requests: send until the first value arrives
                var received = false;
                // Up to 20 sends with 500 ms waits each allow about 10 seconds for the group joins
                // to take effect.
                for (int i = 0; i < 20 && !received; i++)
                {
                    clients[0].SendValues("7", "Valuations", "7", "LandArea", "Land area", "Number", "700");
                    received = clients[1].Received.Wait(d => d.Value == "700", 500);
                }

                Assert.True(received);
                // Any message within 200 ms fails these checks: the sender must not get its own
                // value back, and the client in group 9 must get nothing.
                Assert.False(clients[0].Received.Wait(d => true, 200));
                Assert.False(clients[2].Received.Wait(d => true, 200));
            }
            finally
            {
                foreach (var client in clients)
                {
                    // Runs even when an assertion fails, so no connection outlives the test.
                    client.ForceCloseConnection();
                }
            }
        }

        [Fact]
        public void BusClientWithoutServerStaysOffline()
        {
            var client = new TestBusClient();

            // Connect runs while the URL is unreachable. The result of the wait is discarded, and
            // IsConnected decides the test.
            WithSetting("ServerUrl", Unreachable, () =>
            {
                client.Connect();
                return client.States.Wait(up => !up, 10000);
            });

            Assert.False(client.IsConnected);
            client.ForceCloseConnection();
        }

        [Theory]
        [InlineData(ServerFixture.UserName, ServerFixture.Password, true)]
        [InlineData("anna", "anna123", true)]
        [InlineData(ServerFixture.UserName, "wrong", false)]
        [InlineData("", "", false)]
        public void CredentialsAreCheckedWithTheServer(string userName, string password, bool valid)
        {
            // Both credentials are set for the call and then restored in reverse order. The empty
            // pair and the wrong password must fail.
            var result = WithSetting("UserName", userName, () => WithSetting("Password", password, () => CredentialModel.ValidCredentials(false)));

            Assert.Equal(valid, result);
        }

        [Theory]
        [InlineData("anna123", true)]
        [InlineData("guessed", false)]
        public void WithoutServerOnlyCredentialsTheServerAcceptedBeforePass(string password, bool valid)
        {
            // First validates the second user's credentials online. Once the server becomes
            // unreachable, only the password the server accepted before may pass.
            WithSetting("UserName", "anna", () => WithSetting("Password", "anna123", () => CredentialModel.ValidCredentials(false)));

            var result = WithSetting("ServerUrl", Unreachable, () => WithSetting("UserName", "anna", () => WithSetting("Password", password, () => CredentialModel.ValidCredentials(false))));

            Assert.Equal(valid, result);
        }

        [Fact]
        public async Task SavedReportIsUploadedAndAFailureIsPublished()
        {
            var file = Path.Combine(TestEnvironment.Root, "Report 7.xlsx");
            File.WriteAllText(file, "{\"Sheets\":[]}");
            var failures = 0;
            // Interlocked is used because the event may be raised on another thread.
            Action<bool> onFailure = failed => Interlocked.Increment(ref failures);
            EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Subscribe(onFailure);
            try
            {
                await SyncStarter.UploadSubreport(7, 1, 2, file);
                // The server stores the upload under uploads/7, with the two other numbers
                // prefixed to the file name.
                Assert.Equal("{\"Sheets\":[]}", File.ReadAllText(Path.Combine(_server.DataFolder, "uploads", "7", "1_2_Report 7.xlsx")));
                Assert.Equal(0, failures);

                await WithSettingAsync("ServerUrl", Unreachable, () => SyncStarter.UploadSubreport(7, 1, 2, file));
                Assert.Equal(1, failures);
            }
            finally
            {
                // The event aggregator is static, so the handler is removed even when the test
                // fails.
                EventAggregator.ev.GetEvent<FileUploadErrorMessage>().Unsubscribe(onFailure);
            }
        }
    }
}
