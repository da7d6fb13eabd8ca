/*
 * Checks the rules that tie media plan statuses to permission flags. Each status number maps to a
 * permission bit, and the default config grants every bit. JSON config replaces only the
 * permissions it names. Status extension methods fill reservation fields and versions, and
 * ActionValidator gates create, modify, spot edits and status changes per status. The validator
 * tests run every status through both an empty and a full Permissions object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MediaIntegration.Application;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.ApiModels.Enums;
using Newtonsoft.Json;
using Xunit;

namespace MediaIntegration.Tests
{
    public class StatusRulesTests
    {
        /// <summary>
        /// Union of all seven status bits; since statuses run 1 to 7, bit 0 stays out, so this is
        /// 254.
        /// </summary>
        private const MediaPlanPermission ALL = MediaPlanPermission.New | MediaPlanPermission.Agreed
            | MediaPlanPermission.Reserved | MediaPlanPermission.Approved | MediaPlanPermission.OnAir
            | MediaPlanPermission.Blocked | MediaPlanPermission.Closed;

        [Fact]
        public void Each_status_keeps_its_stored_number_and_owns_the_permission_bit_of_that_number()
        {
            var statuses = Enum.GetValues(typeof(MediaPlanStatus)).Cast<MediaPlanStatus>().ToList();
            // GetValues returns values sorted by number, so this also pins the order New, Agreed,
            // Reserved, Approved, OnAir, Blocked, Closed to the numbers 1 to 7.
            Assert.Equal(Enumerable.Range(1, 7), statuses.Select(x => (int) x));
            foreach (var status in statuses)
            {
                // Parsing by name requires a permission with the same name for every status; a
                // missing one makes Parse throw.
                var permission = Enum.Parse<MediaPlanPermission>(status.ToString());
                // For example, Reserved is 3, so its permission must equal 1 << 3 = 8.
                Assert.Equal(1 << (int) status, (int) permission);
            }
        }

        [Fact]
        public void Default_permissions_allow_every_status_and_every_transition()
        {
            var permissions = new IntegrationApiConfig().Permissions;

            Assert.Equal(ALL, permissions.CreateMediaPlan);
            Assert.Equal(ALL, permissions.ModifyMediaPlan);
            Assert.Equal(ALL, permissions.ModifyMediaPlanSpots);
            // Sorting the keys and comparing with all statuses proves the map has exactly one
            // entry per status.
            Assert.Equal(Enum.GetValues(typeof(MediaPlanStatus)).Cast<MediaPlanStatus>(),
                permissions.ChangeMediaPlanStatusMap.Keys.OrderBy(x => x));
            Assert.All(permissions.ChangeMediaPlanStatusMap.Values, x => Assert.Equal(ALL, x));
        }

        [Fact]
        public void Permissions_read_from_config_json_replace_only_what_is_given()
        {
            // Flags are accepted either as an array of names or as a raw number; 6 is bits 2 and
            // 4, which are New (1) and Agreed (2).
            var config = JsonConvert.DeserializeObject<IntegrationApiConfig>(
                "{\"permissions\":{\"createMediaPlan\":[\"New\",\"Reserved\"],\"modifyMediaPlanSpots\":6," +
                "\"changeMediaPlanStatusMap\":{\"Reserved\":[\"New\",\"Approved\"]}}}");
            var permissions = config.Permissions;

            Assert.Equal(MediaPlanPermission.New | MediaPlanPermission.Reserved, permissions.CreateMediaPlan);
            Assert.Equal(MediaPlanPermission.New | MediaPlanPermission.Agreed, permissions.ModifyMediaPlanSpots);
            // ModifyMediaPlan is absent from the JSON, so it keeps its full default.
            Assert.Equal(ALL, permissions.ModifyMediaPlan);
            Assert.Equal(MediaPlanPermission.New | MediaPlanPermission.Approved,
                permissions.ChangeMediaPlanStatusMap[MediaPlanStatus.Reserved]);
            // A setting outside the permissions block keeps its default value when the JSON omits
            // it.
            Assert.Equal(24, config.ReserveIntervalLimit);

            var json = JsonConvert.SerializeObject(config.Permissions);
            Assert.Contains("\"createMediaPlan\":[\"New\", \"Reserved\"]", json);
        }
        [Fact]
        public void Only_a_reserved_plan_carries_reservation_fields_and_reserved_or_later_gives_version_1()
        {
            foreach (var status in Enum.GetValues(typeof(MediaPlanStatus)).Cast<MediaPlanStatus>())
            {
                var reserved = status == MediaPlanStatus.Reserved;
                Assert.Equal(reserved, status.GetReservedFrom() != null);
                // Only Reserved echoes the given hour count back; every other status yields null.
                Assert.Equal(reserved ? 12 : (int?) null, status.GetReservedHours(12));
                // Version 1 covers Reserved and every status numbered after it, so New and Agreed
                // give 0.
                Assert.Equal(status >= MediaPlanStatus.Reserved ? 1 : 0, status.GetVersion());
            }
            // The reservation start is taken from the local clock at call time, so it must fall
            // within the last minute.
            Assert.InRange(MediaPlanStatus.Reserved.GetReservedFrom().Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void Action_validator_checks_the_status_against_its_permission_bit()
        {
            // Grants no flags and allows a single transition, New to Reserved.
            var none = new Permissions
            {
                CreateMediaPlan = MediaPlanPermission.None, ModifyMediaPlan = MediaPlanPermission.None,
                ModifyMediaPlanSpots = MediaPlanPermission.None,
                ChangeMediaPlanStatusMap = new Dictionary<MediaPlanStatus, MediaPlanPermission>
                    { { MediaPlanStatus.New, MediaPlanPermission.Reserved } }
            };
            var all = new Permissions();
            // Each helper reduces a validator result to a pass flag, where pass means no errors.
            bool Create(MediaPlanStatus s, Permissions p) => !ActionValidator.CheckCreateMediaPlanPermission(s, p).HasErrors;
            bool Modify(MediaPlanStatus s, Permissions p) => !ActionValidator.CheckUpdateDeleteMediaPlanPermission(s, p).HasErrors;
            bool Spots(MediaPlanStatus s, Permissions p) => !ActionValidator.CheckEditMediaPlanSpotsPermission(s, p).HasErrors;

            // New, Agreed and Reserved are open; Approved and OnAir need their bit; Blocked and Closed
            // are never created; Reserved spots need the Reserved bit; Closed spots are never edited.
            var statuses = Enum.GetValues(typeof(MediaPlanStatus)).Cast<MediaPlanStatus>().ToList();
            Assert.Equal(new[] { true, true, true, false, false, false, false }, statuses.Select(x => Create(x, none)));
            Assert.Equal(new[] { true, true, true, true, true, false, false }, statuses.Select(x => Create(x, all)));
            Assert.Equal(new[] { true, true, true, false, false, false, false }, statuses.Select(x => Modify(x, none)));
            Assert.All(statuses, x => Assert.True(Modify(x, all)));
            Assert.Equal(new[] { true, true, false, false, false, false, false }, statuses.Select(x => Spots(x, none)));
            Assert.Equal(new[] { true, true, true, true, true, true, false }, statuses.Select(x => Spots(x, all)));

            // From New with the empty set, only the Reserved target passes, matching the single
            // map entry.
            Assert.Equal(statuses.Select(x => x == MediaPlanStatus.Reserved),
                statuses.Select(x => !ActionValidator.CheckChangeMediaPlanStatusPermissions(MediaPlanStatus.New, x, none).HasErrors));
            // Agreed has no entry in the map, so any change from it fails.
            Assert.True(ActionValidator.CheckChangeMediaPlanStatusPermissions(MediaPlanStatus.Agreed, MediaPlanStatus.Reserved, none).HasErrors);
        }
    }
}
