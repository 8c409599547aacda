/*
 * Holds one row of the first result set that ArtefactModel.Load reads: a link from one component
 * to another, with every property marked for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace BizTalkFlow.Model
{
    [DataContract]
    public class ArtefactLink
    {
        [DataMember]
        public string FowTemplate { get; set; }
        [DataMember]
        public int FromComponentId { get; set; }
        [DataMember]
        public string FromComponentName { get; set; }
        [DataMember]
        public string FromServiceName { get; set; }
        [DataMember]
        public string FromServiceType { get; set; }
        /// <summary>
        /// IsTwoWay and ArtefactCount are ints taken as-is from columns 5 and 10, with no
        /// conversion to bool.
        /// </summary>
        [DataMember]
        public int IsTwoWay { get; set; }
        [DataMember]
        public int ToComponentId { get; set; }
        [DataMember]
        public string ToComponentName { get; set; }
        [DataMember]
        public string ToServiceName { get; set; }
        [DataMember]
        public string ToServiceType { get; set; }
        [DataMember]
        public int ArtefactCount { get; set; }
    }
}
