/*
 * Exercises user sync against a live server process. The constructor gives each test a fresh
 * server, host and sync device, and saves three card templates, two of them ranked through a
 * custom field; Dispose tears down the connection and server. Tests save host users, start the
 * connection, and count RowVersion log lines to know how many sync batches have finished. They
 * then query the server through its client for users, cards, PINs, group memberships and the ids
 * written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IR.Integriti;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Xunit;
using CQRiTUser = VelreLix.CQReXchange.GenericInterface.Contracts.User;

namespace CQRiTPlugin.Tests
{
    public sealed class UserSyncTests : IDisposable
    {
        private readonly CQRiTServer _server = new CQRiTServer().Start();
        private readonly InMemoryHost _host = new InMemoryHost();
        private readonly CQRiTGenericDeviceData _settings;
        private readonly DeviceInfo _device;
        /// <summary>
        /// Distinct facility codes let the server's FacilityCode show which template's card was
        /// sent: _first ranks "1", _second "2", and _unranked has no ranking.
        /// </summary>
        private readonly CardTemplate _second = new CardTemplate { FacilityCode = 20 };
        private readonly CardTemplate _first = new CardTemplate { FacilityCode = 10 };
        private readonly CardTemplate _unranked = new CardTemplate { FacilityCode = 30 };
        private CQRiTPluginDescription.ConnectionDetails _connection;

        public UserSyncTests()
        {
            var plugin = Plugin.Load(_host);
            _settings = Plugin.SyncSettings(_server.Port);
            _device = Plugin.Device(plugin, _settings);
            _second.CustomFields[CQRiTPluginDescription.CQRIT_CARD_TEMPLATE_RANKING] = "2";
            _first.CustomFields[CQRiTPluginDescription.CQRIT_CARD_TEMPLATE_RANKING] = "1";
            // Saved in the order second, first, unranked, so any ranking the tests see cannot come
            // from save order.
            foreach (var template in new[] { _second, _first, _unranked })
                _host.Save(template, null);
        }

        private User Save(string firstName, bool flagged, string group, params Card[] cards)
        {
            // Every user gets the same last name, notes and PIN 1234, plus the given flag and
            // group custom fields; saving assigns the ID that the server lookups use.
            var user = new User { FirstName = firstName, LastName = "Last", Description = "notes", PIN = "1234", Cards = cards.ToList() };
            user.CustomFields["IsCQRiTUser"] = flagged;
            user.CustomFields["CQRiTUserGroup"] = group;
            _host.Save(user, null);
            return user;
        }

        private static Card Card(string number, CardTemplate template, CredentialState state = CredentialState.Active)
        {
            return new Card { CardNo = number, CardTemplate = template, EntityState = state };
        }

        private void Start(bool pinFromCustomField = false)
        {
            // The attributes are serialized again because the connection reads its settings from
            // them, not from _settings.
            _settings.CustomFieldCQRiTUserPIN = pinFromCustomField ? "CQRiTPIN" : null;
            _device.Attributes = new CQRiTPluginDescription().SerializeDeviceAttributes(_device, _settings);
            _connection = new CQRiTPluginDescription.ConnectionDetails(_device, _host);
            Assert.True(_connection.Start());
        }

        private void WaitForSync(int batches)
        {
            // The count is cumulative over the host log, so WaitForSync(2) means a second batch
            // has completed since the test began.
            Plugin.WaitUntil(() => _host.Log.Copy().Count(l => l.Contains("CQRiT RowVersion") && l.Contains(" updated to ")) >= batches);
        }

        /// <summary>
        /// The server is queried by the host ID cast to uint and returns null for users never sent.
        /// </summary>
        private CQRiTUser OnServer(User user) => _server.Client().GetUserByID((uint)user.ID);

        private bool IsMember(User user, string group)
        {
            var client = _server.Client();
            // Single fails if the group is missing or listed twice on the server; only active
            // memberships count.
            var groupId = client.GetAllUserGroups(true).Single(g => g.GroupName == group).ThirdPartyGroupID;
            return client.GetUserGroupMemberships().Any(m => m.ThirdPartyUserID == (uint)user.ID && m.ThirdPartyGroupID == groupId && m.Active);
        }

        public void Dispose()
        {
            // _connection is null if the test never started.
            _connection?.Shutdown();
            _server.Dispose();
        }

        [Fact]
        public void Start_up_sync_sends_the_flagged_users_and_writes_their_CQRiT_ids_back()
        {
            var ann = Save("Ann", true, "Day", Card("1001", _second), Card("1002", _first));
            // 200 characters of notes, which the sync cuts to 128 as asserted below.
            ann.Description = new string('x', 200);
            _host.Save(ann, null);
            var bob = Save("Bob", true, "Night", Card("2001", _second));
            var cid = Save("Cid", false, "Day", Card("3001", _first));

            Start();
            WaitForSync(1);

            var sentAnn = OnServer(ann);
            // Ann's cards are 1001 on rank 2 and 1002 on rank 1; 1002 with facility 10 is sent, so
            // the lower ranking wins, and PIN "1234" becomes 1234.
            Assert.Equal(("Ann", "Last", new string('x', 128), 1234UL, 10L, 1002L, true),
                (sentAnn.FirstName, sentAnn.LastName, sentAnn.Notes, sentAnn.CQRiTUserPIN.Value, sentAnn.FacilityCode.Value, sentAnn.CardID.Value, sentAnn.Active));
            Assert.Equal((20L, 2001L), (OnServer(bob).FacilityCode.Value, OnServer(bob).CardID.Value));
            // Cid is not flagged, so the server never sees him.
            Assert.Null(OnServer(cid));
            Assert.True(IsMember(ann, "Day"));
            Assert.True(IsMember(bob, "Night"));
            // The id the server assigns is written back into the host's custom field as an int.
            Assert.Equal((int)sentAnn.CQRiTUserID.Value, ann.CustomFields["CQRiTUserID"]);
            Assert.Equal((int)OnServer(bob).CQRiTUserID.Value, bob.CustomFields["CQRiTUserID"]);
            Assert.NotEqual(ann.CustomFields["CQRiTUserID"], bob.CustomFields["CQRiTUserID"]);
            // The saved row version equals Bob's, the last user saved, stored as JSON under the
            // device id.
            Assert.Equal("{\"LastRowVersion\":" + bob.RowVersion + "}", _host.CustomValues[_device.Id]);
            Assert.Contains(_host.DeviceStates.Copy(), s => s.Message.EndsWith("UserMonitorState: Online"));
        }

        [Fact]
        public void Live_changes_reach_the_server_and_the_write_back_is_not_sent_again()
        {
            var ann = Save("Ann", true, "Day", Card("1001", _first));
            var bob = Save("Bob", false, "Day", Card("2001", _first));
            Start();
            WaitForSync(1);

            // Flagging Bob after start is a live change and makes the second batch.
            bob.CustomFields["IsCQRiTUser"] = true;
            _host.Save(bob, null);
            WaitForSync(2);
            Assert.NotNull(OnServer(bob).CQRiTUserID);
            Assert.True(IsMember(bob, "Day"));

            ann.CustomFields["CQRiTUserGroup"] = "Night";
            _host.Save(ann, null);
            WaitForSync(3);
            Assert.True(IsMember(ann, "Night"));
            Assert.False(IsMember(ann, "Day"));
            // Three single-user sends (Ann at start, then Bob, then Ann's group change), so
            // writing ids back into the host triggered no further sends.
            Assert.Equal(3, _host.Log.Copy().Count(l => l.Contains("Sending 1 users to CQRiT")));
        }

        [Fact]
        public void A_deleted_user_is_deactivated_on_the_server()
        {
            var ann = Save("Ann", true, "Day", Card("1001", _first));
            Start();
            WaitForSync(1);

            _host.Delete(ann.ID);
            WaitForSync(2);

            var sent = OnServer(ann);
            // Deletion sends the user inactive with card and CQRiT id cleared, and drops the group
            // membership.
            Assert.Equal((false, null, null), (sent.Active, sent.CardID, sent.CQRiTUserID));
            Assert.False(IsMember(ann, "Day"));
        }

        [Fact]
        public void Cards_pins_and_the_saved_row_version_follow_the_rules()
        {
            // Ann's 1001 is inactive and 1002's template has no ranking, so 1003 on _second
            // (facility 20) is sent; her PIN comes from the CQRiTPIN field.
            var ann = Save("Ann", true, "Day", Card("1001", _first, CredentialState.Inactive), Card("1002", _unranked), Card("1003", _second));
            var bob = Save("Bob", true, "Day", Card("2001", _first, CredentialState.Inactive));
            var cid = Save("Cid", true, "Day", Card("ABC", _first));
            ann.CustomFields["CQRiTPIN"] = "4321";
            _host.Save(ann, null);

            Start(pinFromCustomField: true);
            WaitForSync(1);

            Assert.Equal((20L, 1003L, false, 4321UL), (OnServer(ann).FacilityCode.Value, OnServer(ann).CardID.Value, OnServer(ann).IgnoreBiometricData, OnServer(ann).CQRiTUserPIN.Value));
            // Bob's only card is inactive, so no card is sent and biometric data is ignored; he
            // has no CQRiTPIN value, so no PIN either.
            Assert.Equal((true, null, null), (OnServer(bob).IgnoreBiometricData, OnServer(bob).CardID, OnServer(bob).CQRiTUserPIN));
            // The unparsable card number is logged as an error while the batch still completes.
            Assert.Contains("Error: CQRiT: Card HID Number is ABC and will not parse into a long", _host.Log.Copy());

            // The row version saved by the first run carries over, so the restart picks up only
            // Bob's later change and announces one user in the review.
            _connection.Shutdown();
            bob.FirstName = "Robert";
            _host.Save(bob, null);
            // The default argument clears the PIN custom-field setting for this run.
            Start();
            Assert.Equal("High: Updaing 1 users to CQRiT.", _host.Review.Copy().Last());
            WaitForSync(2);
            Assert.Equal("Robert", OnServer(bob).FirstName);
        }
    }
}
