/*
 * Builds a DGML directed-graph document from an artefact model, starting from a template file
 * whose Nodes and Links sections are emptied first. Render adds one node per distinct artefact and
 * one link per artefact link, then optionally adds flow group nodes, application group nodes, and
 * service-instance nodes joined to their artefacts by Contains links. The instance step looks up
 * artefact nodes by Id, so it relies on createArtefactNodes having run earlier in the same
 * document. RenderAsXmlDocument runs Render and copies the result into an XmlDocument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Xml;
using log4net;
using BizTalkFlow.Model;

namespace BizTalkFlow.Render
{
    public class DgmlRender
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Builds the graph with Render and loads it into an XmlDocument through an XmlReader over
        /// the XDocument, so both hold the same content.
        /// </summary>
        public XmlDocument RenderAsXmlDocument(string templateFilename, ArtefactModel artefactsLinks, bool createApplications, bool createFlows, bool includeFlowInstances)
        {
            XDocument xDocument = Render(templateFilename, artefactsLinks, createApplications, createFlows, includeFlowInstances);
            XmlDocument xmlDoc = new XmlDocument();
            using (var xmlReader = xDocument.CreateReader())
            {
                xmlDoc.Load(xmlReader);
            }
            return xmlDoc;
        }

        /// <summary>
        /// New elements are created in the root's default namespace so they match the template's
        /// namespace. The template must contain Nodes and Links under its root.
        /// </summary>
        public XDocument Render(string templateFilename, ArtefactModel portsLinksModel, bool createApplications, bool createFlows, bool includeFlowInstances)
        {
            XDocument doc = InitGraph(templateFilename);
            var ns = doc.Root.GetDefaultNamespace();

            XElement nodes = doc.Root.Element(ns + "Nodes");
            XElement links = doc.Root.Element(ns + "Links");

            createArtefactNodes(portsLinksModel.Artefacts, ns, nodes);
            createArtefactLinks(portsLinksModel.Links, ns, links);

            if (createFlows)
                createFlowContainers(portsLinksModel.Links, ns, nodes, links);

            if (createApplications)
                createApplicationContainers(portsLinksModel.Artefacts, ns, nodes, links);

            if (includeFlowInstances)
                createArtefactInstanceLinks(portsLinksModel.LinkInstances, ns, nodes, links);

            return doc;
        }

        private void createArtefactNodes(List<Artefact> artefacts, XNamespace ns, XElement nodes)
        {
            foreach (var artefact in artefacts)
            {
                // Ids are compared as strings, so a second artefact with an Id already present
                // adds no node. For example, two artefacts with Id 7 give one node, labelled and
                // categorised from the first.
                var artefactNode = nodes.Elements().Where(el => (string)el.Attribute("Id") == artefact.Id.ToString()).FirstOrDefault();

                if (artefactNode == null)
                {
                    artefactNode = new XElement(ns + "Node",
                                   new XAttribute("Id", artefact.Id),
                                   new XAttribute("Label", artefact.Name),
                                   new XAttribute("Category", artefact.Type));
                    nodes.Add(artefactNode);
                }
            }
        }

        private void createArtefactLinks(List<ArtefactLink> artefactLinks, XNamespace ns, XElement links)
        {
            foreach (var portLink in artefactLinks)
            {
                // Each model link becomes its own Link element with no check for duplicates, so
                // two identical model links give two DGML links.
                links.Add(new XElement(ns + "Link",
                                new XAttribute("Source", portLink.FromComponentId),
                                new XAttribute("Target", portLink.ToComponentId)));
            }
        }

        private void createArtefactInstanceLinks(List<ArtefactLinkInstance> artefactLinkInstances, XNamespace ns, 
                                                 XElement nodes, XElement links)
        {
            // Each instance link is processed in order of FromComponentId. Both service-instance
            // nodes are found or created, each is contained by its artefact, and then a direct
            // link joins the two instances.
            foreach (ArtefactLinkInstance artefactLink in artefactLinkInstances.OrderBy(t => t.FromComponentId))
            {
                var fromInstance = createInstanceFrom(ns, nodes, links, artefactLink);

                var toInstance = createInstanceTo(ns, nodes, links, artefactLink);

                links.Add(new XElement(ns + "Link",
                           new XAttribute("Source", fromInstance.Attribute("Id").Value),
                           new XAttribute("Target", toInstance.Attribute("Id").Value)));
            }
        }

        private static XElement createInstanceTo(XNamespace ns, XElement nodes, XElement links, ArtefactLinkInstance artefactLink)
        {
            var toArtefact = nodes.Elements().Where(el => (string)el.Attribute("Id") == artefactLink.ToComponentId.ToString()).FirstOrDefault();

            // Turning the artefact node into a collapsed group lets its Contains children, the
            // service instances, appear inside it. The attribute is added only once per node.
            if (toArtefact.Attribute("Group") == null)
                toArtefact.Add(new XAttribute("Group", "Collapsed"));

            // Instance Ids are matched against every node, artefact nodes included, so they share
            // one Id space. An instance that was already added, for example by an earlier link, is
            // reused.
            var toInstance = nodes.Elements().Where(el => (string)el.Attribute("Id") == artefactLink.ToServiceInstanceId.ToString()).FirstOrDefault();
            if (toInstance == null)
            {
                // For example, instance Id 42 gives a node with Id 42 and label "svc 42".
                toInstance = new XElement(ns + "Node",
                             new XAttribute("Id", artefactLink.ToServiceInstanceId),
                             new XAttribute("Label", "svc " + artefactLink.ToServiceInstanceId));
                nodes.Add(toInstance);
            }

            // A Contains link is added on every call, even when the instance node already existed.
            // Repeated use of the same instance therefore repeats this link.
            links.Add(new XElement(ns + "Link",
                           new XAttribute("Source", toArtefact.Attribute("Id").Value),
                           new XAttribute("Target", toInstance.Attribute("Id").Value),
                           new XAttribute("Category", "Contains")));
            return toInstance;
        }

        private static XElement createInstanceFrom(XNamespace ns, XElement nodes, XElement links, ArtefactLinkInstance artefactLink)
        {
            // This mirrors createInstanceTo for the source side, using FromComponentId and
            // FromServiceInstanceId.
            var fromArtefact = nodes.Elements().Where(el => (string)el.Attribute("Id") == artefactLink.FromComponentId.ToString()).FirstOrDefault();

            if (fromArtefact.Attribute("Group") == null)
                fromArtefact.Add(new XAttribute("Group", "Collapsed"));

            var fromInstance = nodes.Elements().Where(el => (string)el.Attribute("Id") == artefactLink.FromServiceInstanceId.ToString()).FirstOrDefault();
            if (fromInstance == null)
            {
                fromInstance = new XElement(ns + "Node",
                               new XAttribute("Id", artefactLink.FromServiceInstanceId),
                               new XAttribute("Label", "svc " + artefactLink.FromServiceInstanceId));
                nodes.Add(fromInstance);
            }

            links.Add(new XElement(ns + "Link",
                               new XAttribute("Source", fromArtefact.Attribute("Id").Value),
                               new XAttribute("Target", fromInstance.Attribute("Id").Value),
                               new XAttribute("Category", "Contains")));
            return fromInstance;
        }

        private void createFlowContainers(List<ArtefactLink> artefactLinks, XNamespace ns, XElement nodes, XElement links)
        {
            //Collapsed  
            var templates = artefactLinks.Select(a => a.FowTemplate).Distinct();
            // Distinct yields each template name once. Each name becomes a collapsed group node
            // whose Id is the name itself, so it shares the Id space with the artefact nodes.
            foreach (var flowTemplate in templates)
            {
                var flow = new XElement(ns + "Node",
                           new XAttribute("Id", flowTemplate),
                           new XAttribute("Label", "Flow: " + flowTemplate),
                           new XAttribute("Group", "Collapsed"));
                nodes.Add(flow);

                var artefactsInFlow = artefactLinks.Where(a => a.FowTemplate == flowTemplate);
                foreach (var a in artefactsInFlow)
                {
                    // Both ends of every link in the flow are made children of the flow. An
                    // artefact that appears in several links of one flow gets a Contains link for
                    // each, and one used by several flows is contained by each of them.
                    links.Add(new XElement(ns + "Link",
                               new XAttribute("Source", flow.Attribute("Id").Value),
                               new XAttribute("Target", a.FromComponentId),
                               new XAttribute("Category", "Contains")));
                    links.Add(new XElement(ns + "Link",
                               new XAttribute("Source", flow.Attribute("Id").Value),
                               new XAttribute("Target", a.ToComponentId),
                               new XAttribute("Category", "Contains")));
                }
            }
        }

        private void createApplicationContainers(List<Artefact> artefacts, XNamespace ns, XElement nodes, XElement links)
        {                   
            // Collapsed Applications
            var applications = artefacts.Select(a => new { ApplicationId = a.ApplicationId, ApplicationName = a.ApplicationName }).Distinct();
            // The anonymous type compares both ApplicationId and ApplicationName. Artefacts in
            // application 3 named "Sales" therefore give one group node.
            foreach (var application in applications)
            {
                // The "Application_" prefix keeps these Ids apart from artefact Ids. For example,
                // ApplicationId 3 gives Id "Application_3".
                var applicationNode = new XElement(ns + "Node",
                       new XAttribute("Id", "Application_" + application.ApplicationId),
                       new XAttribute("Label", application.ApplicationName),
                       new XAttribute("Group", "Collapsed"));
                nodes.Add(applicationNode);

                // Every artefact with this ApplicationId is linked as a child, including artefacts
                // whose name pairing produced another group.
                var artefactsInApplication = artefacts.Where(a => a.ApplicationId == application.ApplicationId);
                foreach (var a in artefactsInApplication)
                {
                    links.Add(new XElement(ns + "Link",
                               new XAttribute("Source", applicationNode.Attribute("Id").Value),
                               new XAttribute("Target", a.Id),
                               new XAttribute("Category", "Contains")));
                }
            }
        }

        private XDocument InitGraph(string templateFilename)
        {
            XDocument doc;
            // With DTD processing prohibited and no resolver, no external resources are fetched. A
            // template containing a DOCTYPE makes loading throw.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(templateFilename, settings))
            {
                doc = XDocument.Load(reader);
            }
            var ns = doc.Root.GetDefaultNamespace();

            // These are the same sections Render looks up. If either is missing, the calls below
            // fail.
            XElement nodes = doc.Root.Element(ns + "Nodes");
            XElement links = doc.Root.Element(ns + "Links");

            // RemoveAll clears the children and attributes of Nodes and Links. The root and any
            // other sections of the template stay as they are.
            nodes.RemoveAll();
            links.RemoveAll();

            return doc;
        }
    }
}
