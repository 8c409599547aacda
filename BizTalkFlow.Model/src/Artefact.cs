/*
 * Carries one row of the artefact result set as a data contract; ArtefactModel.Load fills each
 * property by column position.
 */
using System.Runtime.Serialization;

namespace BizTalkFlow.Model
{
    [DataContract]
    public class Artefact
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public int BizTalkMgmtDbComponentId { get; set; }
        [DataMember]
        public int ApplicationId { get; set; }
        [DataMember]
        public string ApplicationName { get; set; }
        /// <summary>
        /// TwoWay is an int from column 6, not a bool.
        /// </summary>
        [DataMember]
        public int TwoWay { get; set; }
    }
}
