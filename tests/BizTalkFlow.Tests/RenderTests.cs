/*
 * Renders a small hand-built model with DgmlRender through Template.dgml from the output directory
 * and flattens the result to strings. Nodes reads the root's first child element and Links its
 * last, so both helpers assume the node list comes before the link list. The tests cover all
 * options on, all options off with a duplicate artefact id, the XmlDocument variant, and a
 * template that is cleared of old content or refused because it carries a DTD.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BizTalkFlow.Model;
using BizTalkFlow.Render;
using Xunit;

namespace BizTalkFlow.Tests
{
    public class RenderTests
    {
        private static readonly string template = Path.Combine(AppContext.BaseDirectory, "Template.dgml");
        /// <summary>
        /// Fixed ids whose ToString appears verbatim in node ids and labels.
        /// </summary>
        private static readonly Guid receive = new Guid("00000000-0000-0000-0000-00000000000a");
        private static readonly Guid orchestration = new Guid("00000000-0000-0000-0000-00000000000b");
        private static readonly Guid send = new Guid("00000000-0000-0000-0000-00000000000c");
        private static readonly Guid secondReceive = new Guid("00000000-0000-0000-0000-00000000000d");

        /// <summary>
        /// Components 1 and 2 in application 10, 3 in application 20; flow F1 runs 1 to 2 to 3, and
        /// two receive instances feed one orchestration instance, so 1 and 2 are grouped twice.
        /// </summary>
        private static ArtefactModel Model()
        {
            // Component 2's orchestration instance is an end of all three link instances.
            return new ArtefactModel()
            {
                Artefacts = new List<Artefact>()
                {
                    new Artefact() { Id = 1, Name = "RP", Type = "ReceivePort", ApplicationId = 10, ApplicationName = "Orders" },
                    new Artefact() { Id = 2, Name = "Orch", Type = "Orchestration", ApplicationId = 10, ApplicationName = "Orders" },
                    new Artefact() { Id = 3, Name = "SP", Type = "SendPort", ApplicationId = 20, ApplicationName = "Backend" }
                },
                Links = new List<ArtefactLink>()
                {
                    new ArtefactLink() { FowTemplate = "F1", FromComponentId = 1, ToComponentId = 2 },
                    new ArtefactLink() { FowTemplate = "F1", FromComponentId = 2, ToComponentId = 3 }
                },
                LinkInstances = new List<ArtefactLinkInstance>()
                {
                    new ArtefactLinkInstance() { FromComponentId = 2, FromServiceInstanceId = orchestration, ToComponentId = 3, ToServiceInstanceId = send },
                    new ArtefactLinkInstance() { FromComponentId = 1, FromServiceInstanceId = receive, ToComponentId = 2, ToServiceInstanceId = orchestration },
                    new ArtefactLinkInstance() { FromComponentId = 1, FromServiceInstanceId = secondReceive, ToComponentId = 2, ToServiceInstanceId = orchestration }
                }
            };
        }

        private static string[] Nodes(XDocument doc)
        {
            // A missing attribute casts to null, and string.Join writes null as empty, so
            // "1|RP|ReceivePort|" means no Group.
            return doc.Root.Elements().First().Elements()
                .Select(n => string.Join("|", new[] { "Id", "Label", "Category", "Group" }.Select(a => (string)n.Attribute(a)))).ToArray();
        }

        private static string[] Links(XDocument doc)
        {
            // Sorted, because the test does not fix the order in which links are emitted.
            return doc.Root.Elements().Last().Elements()
                .Select(l => $"{(string)l.Attribute("Source")}>{(string)l.Attribute("Target")} {(string)l.Attribute("Category")}").OrderBy(l => l).ToArray();
        }

        [Fact]
        public void RenderWithAllOptionsDrawsApplicationsFlowsAndInstances()
        {
            var doc = new DgmlRender().Render(template, Model(), true, true, true);

            Assert.Equal("http://schemas.microsoft.com/vs/2009/dgml", doc.Root.Name.NamespaceName);
            // Artefact, flow and application nodes are Collapsed groups. Service instance nodes
            // get the label "svc " plus the id and have no category or group.
            Assert.Equal(new[]
            {
                "1|RP|ReceivePort|Collapsed", "2|Orch|Orchestration|Collapsed", "3|SP|SendPort|Collapsed",
                "F1|Flow: F1||Collapsed", "Application_10|Orders||Collapsed", "Application_20|Backend||Collapsed",
                $"{receive}|svc {receive}||", $"{orchestration}|svc {orchestration}||", $"{send}|svc {send}||", $"{secondReceive}|svc {secondReceive}||"
            }.OrderBy(n => n), Nodes(doc).OrderBy(n => n));
            // Contains links are not merged. F1>2 appears twice because component 2 ends one flow
            // link and starts the other. 2>orchestration appears three times, once for each link
            // instance that names that instance.
            Assert.Equal(new[]
            {
                "1>2 ", "2>3 ",
                "Application_10>1 Contains", "Application_10>2 Contains", "Application_20>3 Contains",
                "F1>1 Contains", "F1>2 Contains", "F1>2 Contains", "F1>3 Contains",
                $"1>{receive} Contains", $"1>{secondReceive} Contains", $"2>{orchestration} Contains", $"2>{orchestration} Contains",
                $"2>{orchestration} Contains", $"3>{send} Contains", $"{receive}>{orchestration} ", $"{secondReceive}>{orchestration} ", $"{orchestration}>{send} "
            }.OrderBy(l => l), Links(doc));
        }

        [Fact]
        public void RenderWithoutOptionsDrawsOneNodePerArtefactIdAndTheModelLinks()
        {
            var model = Model();
            // This repeats id 1 with different fields. The expected nodes show that only the first
            // artefact with a given id is drawn.
            model.Artefacts.Add(new Artefact() { Id = 1, Name = "RP again", Type = "SendPort", ApplicationId = 20 });

            var doc = new DgmlRender().Render(template, model, false, false, false);

            Assert.Equal(new[] { "1|RP|ReceivePort|", "2|Orch|Orchestration|", "3|SP|SendPort|" }, Nodes(doc));
            Assert.Equal(new[] { "1>2 ", "2>3 " }, Links(doc));
        }

        [Fact]
        public void RenderAsXmlDocumentGivesTheSameGraph()
        {
            var xmlDocument = new DgmlRender().RenderAsXmlDocument(template, Model(), true, true, true);
            var doc = new DgmlRender().Render(template, Model(), true, true, true);

            // Parsing OuterXml lets the same helpers compare both outputs.
            var copy = XDocument.Parse(xmlDocument.OuterXml);
            Assert.Equal(doc.Root.Name, copy.Root.Name);
            Assert.Equal(Nodes(doc), Nodes(copy));
            Assert.Equal(Links(doc), Links(copy));
        }

        [Fact]
        public void TemplateContentIsClearedAndADtdIsRefused()
        {
            var file = Path.GetTempFileName();
            // The Old attribute and the old node and link check that Render clears existing
            // content.
            File.WriteAllText(file, "<DirectedGraph xmlns='http://schemas.microsoft.com/vs/2009/dgml' Title='t'>"
                                  + "<Nodes Old='1'><Node Id='old' /></Nodes><Links><Link Source='old' Target='old' /></Links></DirectedGraph>");

            var doc = new DgmlRender().Render(file, Model(), false, false, false);

            // Attributes on the root survive, while the Nodes element loses its own attributes as
            // well as its children.
            Assert.Equal("t", (string)doc.Root.Attribute("Title"));
            Assert.Null(doc.Root.Elements().First().Attribute("Old"));
            // Only the model's three artefacts and two links remain.
            Assert.Equal(3, Nodes(doc).Length);
            Assert.Equal(2, Links(doc).Length);

            File.WriteAllText(file, "<!DOCTYPE DirectedGraph [<!ENTITY e 'x'>]><DirectedGraph><Nodes /><Links /></DirectedGraph>");
            // A template that declares a DTD with an entity makes Render throw rather than expand
            // it.
            Assert.Throws<XmlException>(() => new DgmlRender().Render(file, Model(), false, false, false));
            File.Delete(file);
        }
    }
}
