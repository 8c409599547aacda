/*
 * Holds one row of the link-instance result set, pairing a From event with a To event.
 * ArtefactModel.Load fills the properties by ordinals 0 through 24 in declared order. Adding or
 * reordering a property means changing that reader code and the procedure's columns together.
 */
using System;
using System.Runtime.Serialization;

namespace BizTalkFlow.Model
{
    [DataContract]
    public class ArtefactLinkInstance
    {
        [DataMember]
        public string FowTemplate { get; set; }
        [DataMember]
        public long FromEventId { get; set; }
        [DataMember]
        public Guid FromMessageInstanceId { get; set; } 
        [DataMember]
        public Guid FromServiceInstanceId { get; set; }
        [DataMember]
        public int FromStatus { get; set; }
        [DataMember]
        public int FromComponentId { get; set; }
        [DataMember]
        public string FromComponentName { get; set; }
        [DataMember]
        public string FromServiceName { get; set; }
        [DataMember]
        public string FromServiceType { get; set; }
        [DataMember]
        public Guid FromActivityId { get; set; }
        [DataMember]
        public DateTime FromTimestamp { get; set; }
        /// <summary>
        /// FromIs2Way is an int from column 11, and only the From side carries this flag.
        /// </summary>
        [DataMember]
        public int FromIs2Way { get; set; }
        [DataMember]
        public long ToEventId { get; set; }
        [DataMember]
        public Guid ToMessageInstanceId { get; set; }
        [DataMember]
        public Guid ToServiceInstanceId { get; set; }
        [DataMember]
        public int ToStatus { get; set; }
        [DataMember]
        public int ToComponentId { get; set; }
        [DataMember]
        public string ToComponentName { get; set; }
        [DataMember]
        public string ToServiceName { get; set; }
        [DataMember]
        public string ToServiceType { get; set; }
        [DataMember]
        public Guid ToActivityId { get; set; }
        [DataMember]
        public DateTime ToTimestamp { get; set; }
        /// <summary>
        /// MessageServiceInstance, FlowId and Generation come from the last three columns, 22 to
        /// 24, after the To side.
        /// </summary>
        [DataMember]
        public Guid MessageServiceInstance { get; set; }
        [DataMember]
        public Guid FlowId { get; set; }
        [DataMember]
        public int Generation { get; set; }
    }
}
