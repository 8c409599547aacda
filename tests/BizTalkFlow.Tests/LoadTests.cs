using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BizTalkFlow.Model;
using Stubs.SqlServer;
using Xunit;

namespace BizTalkFlow.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port of the test's App.config, over the hops below.
    /// </summary>
    public class StandInFixture
    {
        /// <summary>
        /// Eight ids that differ only in their first field, so a failing assertion shows which
        /// instance it was.
        /// </summary>
        public static readonly Guid[] Instances = Enumerable.Range(1, 8).Select(i => new Guid(i, 0, 0, new byte[8])).ToArray();

        /// <summary>
        /// T1 runs 1 to 2 an hour ago and three hours ago; T2 runs 2 to 3 in January 2020,
        /// through the service instance that received the recent T1 hop, and 3 to 1 later on.
        /// </summary>
        public static readonly List<ArtefactLinkInstance> Hops = new List<ArtefactLinkInstance>()
        {
            Hop("T1", 1, 2, Instances[0], Instances[1], DateTime.UtcNow.AddHours(-1)),
            Hop("T1", 1, 2, Instances[2], Instances[3], DateTime.UtcNow.AddHours(-3)),
            Hop("T2", 2, 3, Instances[1], Instances[4], new DateTime(2020, 1, 10, 12, 34, 56, 500)),
            Hop("T2", 3, 1, Instances[5], Instances[6], new DateTime(2020, 1, 20))
        };

        public StandInFixture()
        {
            // The data file gets this same list, so tests can compare what comes back with the
            // objects in Hops.
            var data = new FlowData() { LinkInstances = Hops };
            // Artefact 4 has no hop, so WriteProcedure never returns it; ApplicationId is id % 2,
            // so artefact 3 gets application 1, "A1".
            data.Artefacts.AddRange(Enumerable.Range(1, 4).Select(id => new Artefact()
            {
                Id = id, Name = "C" + id, Type = "SendPort", BizTalkMgmtDbComponentId = 100 + id, ApplicationId = id % 2, ApplicationName = "A" + id % 2, TwoWay = 1
            }));
            // A new Guid in the name keeps separate runs from reading each other's file.
            var dataFile = Path.Combine(Path.GetTempPath(), "BizTalkFlow.Tests." + Guid.NewGuid() + ".json");
            File.WriteAllText(dataFile, JsonSerializer.Serialize(data));
            // Start returns as soon as the listener is open; connections are accepted in the
            // background.
            SqlServerStandIn.Start(dataFile, 14331);
        }

        private static ArtefactLinkInstance Hop(string template, int from, int to, Guid fromInstance, Guid toInstance, DateTime timestamp)
        {
            // The event ids are beyond int range, which makes them go out as bigint columns.
            // FromIs2Way is from % 2 (1 for component 1, 0 for component 2), and WriteProcedure
            // copies it into the link's IsTwoWay from the group's first hop.
            return new ArtefactLinkInstance()
            {
                FowTemplate = template, FromEventId = 5000000000L + from, FromMessageInstanceId = Guid.NewGuid(), FromServiceInstanceId = fromInstance,
                FromStatus = 1, FromComponentId = from, FromComponentName = "C" + from, FromServiceName = "S" + from, FromServiceType = "Port",
                FromActivityId = Guid.NewGuid(), FromTimestamp = timestamp, FromIs2Way = from % 2, ToEventId = 6000000000L + to,
                ToMessageInstanceId = Guid.NewGuid(), ToServiceInstanceId = toInstance, ToStatus = 2, ToComponentId = to, ToComponentName = "C" + to,
                ToServiceName = "S" + to, ToServiceType = "Orchestration", ToActivityId = Guid.NewGuid(), ToTimestamp = timestamp.AddSeconds(1),
                MessageServiceInstance = Guid.NewGuid(), FlowId = Guid.NewGuid(), Generation = to
            };
        }
    }

    public class LoadTests : IClassFixture<StandInFixture>
    {
        private static readonly List<ArtefactLinkInstance> hops = StandInFixture.Hops;

        private static string[] Links(ArtefactModel model)
        {
            return model.Links.Select(l => $"{l.FowTemplate} {l.FromComponentId}>{l.ToComponentId} x{l.ArtefactCount}").OrderBy(l => l).ToArray();
        }

        [Fact]
        public void LoadForARecentWindowKeepsTheHopsOfThatManyUnits()
        {
            // With a two-hour window, hop 0 (one hour ago) is kept and hop 1 (three hours ago) is
            // not.
            var model = ArtefactModel.Load(2, ArtefactModel.DateInterval.Hour, true, true);

            Assert.Equal(new[] { "T1 1>2 x1" }, Links(model));
            Assert.Equal(new[] { hops[0].FromEventId }, model.LinkInstances.Select(h => h.FromEventId));
            Assert.Equal(new[] { 1, 2 }, model.Artefacts.Select(a => a.Id).OrderBy(id => id));

            // A one-day window keeps both T1 hops, so they group into one link with count 2.
            Assert.Equal(new[] { "T1 1>2 x2" }, Links(ArtefactModel.Load(1, ArtefactModel.DateInterval.Day, false, false)));
        }

        [Fact]
        public void LoadForAServiceInstanceKeepsTheHopsFromOrToIt()
        {
            // Instances[1] is the receiving instance of hop 0 and the sending instance of hop 2,
            // so only those two hops match.
            var model = ArtefactModel.Load(StandInFixture.Instances[1], true, true);

            Assert.Equal(new[] { "T1 1>2 x1", "T2 2>3 x1" }, Links(model));
            Assert.Equal(new[] { 1, 2, 3 }, model.Artefacts.Select(a => a.Id).OrderBy(id => id));
            Assert.Equal(2, model.LinkInstances.Count);
        }

        [Fact]
        public void LoadForADateRangeKeepsTheHopsFromStartToEndOrOpenEnded()
        {
            // Only hop 2 falls inside the range; hop 3 is after its end.
            var model = ArtefactModel.Load(new DateTime(2020, 1, 1), new DateTime(2020, 1, 15), true, true);

            Assert.Equal(new[] { "T2 2>3 x1" }, Links(model));
            Assert.Equal(new[] { 2, 3 }, model.Artefacts.Select(a => a.Id).OrderBy(id => id));
            // With no end, everything from the start date on is kept: hop 3 and both T1 hops, but
            // not hop 2.
            Assert.Equal(new[] { "T1 1>2 x2", "T2 3>1 x1" }, Links(ArtefactModel.Load(new DateTime(2020, 1, 15), null, false, false)));
        }

        [Fact]
        public void LoadReadsOnlyTheResultSetsItAsksFor()
        {
            var withoutArtefacts = ArtefactModel.Load(new DateTime(2020, 1, 1), null, false, true);
            Assert.Empty(withoutArtefacts.Artefacts);
            Assert.Equal(4, withoutArtefacts.LinkInstances.Count);

            var withoutInstances = ArtefactModel.Load(new DateTime(2020, 1, 1), null, true, false);
            // A result set that is not asked for leaves LinkInstances null, not empty.
            Assert.Null(withoutInstances.LinkInstances);
            Assert.Equal(new[] { 1, 2, 3 }, withoutInstances.Artefacts.Select(a => a.Id).OrderBy(id => id));
            // Covers every Artefact column, string and int alike, after the round trip through the
            // tabular stream.
            Assert.Equal("C3|SendPort|103|1|A1|1", string.Join("|", withoutInstances.Artefacts.Where(a => a.Id == 3)
                .Select(a => $"{a.Name}|{a.Type}|{a.BizTalkMgmtDbComponentId}|{a.ApplicationId}|{a.ApplicationName}|{a.TwoWay}")));
        }

        [Fact]
        public void LoadKeepsEveryFieldOfALinkInstance()
        {
            // Instances[4] appears only as the receiving instance of hop 2.
            var model = ArtefactModel.Load(StandInFixture.Instances[4], false, true);

            // Serializing both sides compares every property. The 500 ms timestamp survives
            // because SqlDateTime counts time in 1/300-second ticks, and 500 ms is exactly 150 of
            // them.
            Assert.Equal(JsonSerializer.Serialize(hops[2]), JsonSerializer.Serialize(model.LinkInstances.Single()));
            var link = model.Links.Single();
            Assert.Equal("T2|2|C2|S2|Port|0|3|C3|S3|Orchestration|1", string.Join("|", link.FowTemplate, link.FromComponentId, link.FromComponentName,
                link.FromServiceName, link.FromServiceType, link.IsTwoWay, link.ToComponentId, link.ToComponentName, link.ToServiceName, link.ToServiceType, link.ArtefactCount));
        }
    }
}
