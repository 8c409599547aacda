/*
 * Loads the links between components from a stored procedure on the database named by the
 * BizTalkDTADb connection string, and can also load artefacts and per-message link instances. The
 * public Load overloads select either a time window or one service instance. Each forwards to a
 * private Load that builds the command and reads the result sets in order: links first, then
 * artefacts, then link instances. The three lists are data members, so they serialize; the
 * DateInterval enum and the static methods do not.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace BizTalkFlow.Model
{
    [DataContract]
    public class ArtefactModel
    {
        /// <summary>
        /// Unit for the relative-window overload; each value maps to one DateTime Add method in
        /// that overload's switch.
        /// </summary>
        public enum DateInterval { Day, Hour, Minute, Month, Second };

        [DataMember]
        public List<ArtefactLink> Links { get; set; }
        /// <summary>
        /// Stays null unless includeLinkInstances is true, whereas Links and Artefacts are always
        /// set to lists, possibly empty.
        /// </summary>
        [DataMember]
        public List<ArtefactLinkInstance> LinkInstances { get; set; }
        [DataMember]
        public List<Artefact> Artefacts { get; set; }

        /// <summary>
        /// Builds a window that ends now in UTC and reaches numberOfIntervalInPast units back, with
        /// no service instance filter. For example, 3 with Hour at 12:00 UTC gives a start of 09:00
        /// UTC.
        /// </summary>
        public static ArtefactModel Load(int numberOfIntervalInPast, DateInterval intervalType, bool includeArtefacts, bool includeLinkInstances)
        {
            DateTime? startDate = null;
            DateTime? endDate = DateTime.UtcNow;

            switch (intervalType)
            {
                case DateInterval.Day:
                    startDate = endDate.Value.AddDays(-numberOfIntervalInPast);
                    break;
                case DateInterval.Hour:
                    startDate = endDate.Value.AddHours(-numberOfIntervalInPast);
                    break;
                case DateInterval.Minute:
                    startDate = endDate.Value.AddMinutes(-numberOfIntervalInPast);
                    break;
                case DateInterval.Month:
                    startDate = endDate.Value.AddMonths(-numberOfIntervalInPast);
                    break;
                case DateInterval.Second:
                    startDate = endDate.Value.AddSeconds(-numberOfIntervalInPast);
                    break;
            }

            return Load(null, startDate, endDate, includeArtefacts, includeLinkInstances);
        }

        /// <summary>
        /// Filters by one service instance and passes no window, so both dates go through as null.
        /// </summary>
        public static ArtefactModel Load(Guid serviceInstanceId, bool includeArtefacts, bool includeLinkInstances)
        {
            return Load(serviceInstanceId, null, null, includeArtefacts, includeLinkInstances);
        }

        /// <summary>
        /// Explicit window; a null endDate is passed on as a null end bound.
        /// </summary>
        public static ArtefactModel Load(DateTime startDate, DateTime? endDate, bool includeArtefacts, bool includeLinkInstances)
        {
            return Load(null, startDate, endDate, includeArtefacts, includeLinkInstances);
        }

        /// <summary>
        /// Opens a connection, runs the procedure with the filters and flags, then walks the
        /// reader's result sets strictly in order. The flags must therefore match what the
        /// procedure returns, or a result set is mapped to the wrong type.
        /// </summary>
        private static ArtefactModel Load(Guid? serviceInstanceId, DateTime? startDate, DateTime? endDate, bool includeArtefacts, bool includeLinkInstances)
        {
            var model = new ArtefactModel();
            model.Links = new List<ArtefactLink>();
            model.Artefacts = new List<Artefact>();

            // The ConnectionStrings indexer returns null for a missing name, so an absent
            // BizTalkDTADb entry throws NullReferenceException here.
            var connectionString = ConfigurationManager.ConnectionStrings["BizTalkDTADb"].ConnectionString;

            using (var connection = new SqlConnection(connectionString))
            {
                using (var sqlCommand = new SqlCommand("Bridevio_GetServiceFlows", connection))
                {
                    sqlCommand.CommandType = CommandType.StoredProcedure;
                    // The timeout is in seconds, so the procedure may run up to ten minutes before
                    // the call fails.
                    sqlCommand.CommandTimeout = 600;

                    // The service instance parameter is added only when one is given; the
                    // window-based overloads omit it entirely.
                    if (serviceInstanceId.HasValue)
                    {
                        var param = new SqlParameter("serviceInstanceId", SqlDbType.UniqueIdentifier);
                        param.Value = serviceInstanceId;
                        sqlCommand.Parameters.Add(param);
                    }

                    sqlCommand.Parameters.AddWithValue("startDate", startDate);
                    sqlCommand.Parameters.AddWithValue("endDate", endDate);

                    // The same two flags decide below whether further result sets are read, so
                    // they are passed to the procedure as well.
                    sqlCommand.Parameters.AddWithValue("includeArtefacts", includeArtefacts);
                    sqlCommand.Parameters.AddWithValue("includeLinkInstances", includeLinkInstances);

                    connection.Open();

                    SqlDataReader reader = sqlCommand.ExecuteReader();

                    // First result set: one ArtefactLink per row, read by ordinals 0 to 10. The
                    // Get methods throw on a database NULL, so every column here must be non-null.
                    while (reader.Read())
                    {
                        model.Links.Add(new ArtefactLink()
                        {
                            FowTemplate = reader.GetString(0),
                            FromComponentId = reader.GetInt32(1),
                            FromComponentName = reader.GetString(2),
                            FromServiceName = reader.GetString(3),
                            FromServiceType = reader.GetString(4),
                            IsTwoWay = reader.GetInt32(5),
                            ToComponentId = reader.GetInt32(6),
                            ToComponentName = reader.GetString(7),
                            ToServiceName = reader.GetString(8),
                            ToServiceType = reader.GetString(9),
                            ArtefactCount = reader.GetInt32(10)
                        });
                    }

                    if (includeArtefacts)
                    {
                        // Advances to the second result set, which is mapped by ordinals 0 to 6
                        // into Artefact.
                        reader.NextResult();

                        while (reader.Read())
                        {
                            model.Artefacts.Add(new Artefact()
                            {
                                Id = reader.GetInt32(0),
                                Name = reader.GetString(1),
                                Type = reader.GetString(2),
                                BizTalkMgmtDbComponentId = reader.GetInt32(3),
                                ApplicationId = reader.GetInt32(4),
                                ApplicationName = reader.GetString(5),
                                TwoWay = reader.GetInt32(6)
                            });
                        }
                    }

                    if (includeLinkInstances)
                    {
                        model.LinkInstances = new List<ArtefactLinkInstance>();
                        // Advances once more. When includeArtefacts is false, this is the second
                        // result set, and it is mapped as link instances.
                        reader.NextResult();

                        while (reader.Read())
                        {
                            // Maps ordinals 0 to 24 in property order. GetInt64 and GetGuid need
                            // bigint and uniqueidentifier columns at those positions.
                            model.LinkInstances.Add(new ArtefactLinkInstance()
                            {
                                FowTemplate = reader.GetString(0),
                                FromEventId = reader.GetInt64(1),
                                FromMessageInstanceId = reader.GetGuid(2),
                                FromServiceInstanceId = reader.GetGuid(3),
                                FromStatus = reader.GetInt32(4),
                                FromComponentId = reader.GetInt32(5),
                                FromComponentName = reader.GetString(6),
                                FromServiceName = reader.GetString(7),
                                FromServiceType = reader.GetString(8),
                                FromActivityId = reader.GetGuid(9),
                                FromTimestamp = reader.GetDateTime(10),
                                FromIs2Way = reader.GetInt32(11),
                                ToEventId = reader.GetInt64(12),
                                ToMessageInstanceId = reader.GetGuid(13),
                                ToServiceInstanceId = reader.GetGuid(14),
                                ToStatus = reader.GetInt32(15),
                                ToComponentId = reader.GetInt32(16),
                                ToComponentName = reader.GetString(17),
                                ToServiceName = reader.GetString(18),
                                ToServiceType = reader.GetString(19),
                                ToActivityId = reader.GetGuid(20),
                                ToTimestamp = reader.GetDateTime(21),
                                MessageServiceInstance = reader.GetGuid(22),
                                FlowId = reader.GetGuid(23),
                                Generation = reader.GetInt32(24)
                            });
                        }
                    }

                    connection.Close();
                }
            }
            // Returned even when no rows came back, with Links and Artefacts empty.
            return model;
        }
    }
}
