/*
 * Edits a project's web.config or app.config in place through the Visual Studio automation model.
 * The constructor finds the file among the project's top-level items, loads it as XML, and adds a
 * section declaration, a client settings section, and membership and profile provider entries. The
 * declaration goes under the document root. The other additions go under a location element with
 * path "." when one exists, otherwise under the root. The file is saved once, at the end.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using EnvDTE;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
    public class MelrezaClientConfigurator
    {
        /// <summary>
        /// Adds the Melreza Web Store client configuration to the project's main configuration file (app.config or web.config)
        /// </summary>
        /// <param name="project">Project on wich to apply configuration changes</param>
        public MelrezaClientConfigurator(Project project)
        {
            // Find configuration file
            ProjectItem configFile = FindConfigFile(project);
            // A project with neither file is left untouched, because the constructor returns
            // before loading anything.
            if (configFile == null)
                return;

            // Index 1 asks for the item's file path on disk, which XDocument.Load then reads.
            string filename = configFile.get_FileNames(1);

            // Load file
            XDocument doc = XDocument.Load(filename);

            // Add Config section
            AddConfigSection(doc.Root);

            // Find root element
            XElement root = FindRoot(doc);

            // Add melreza section
            AddMelrezaSection(root);

            // Add Membership whould normally go in the Tranformarion.config file
            // as it does not, add information to them make it possible to override this setting
            // with the default provider from this package
            AddMembershipInformation(root);
   
            // All additions are written in one step, so if an earlier step throws, the file on
            // disk is unchanged.
            doc.Save(filename);
        }

        private ProjectItem FindConfigFile(Project project)
        {
            // Only top-level project items are searched, so a config file inside a folder is not
            // found. Names match case-insensitively, and if both files exist the first one listed
            // wins.
            var configFile = project.ProjectItems.OfType<ProjectItem>()
                .Where(pi=> pi.Name.Equals("web.config",StringComparison.OrdinalIgnoreCase) || pi.Name.Equals("app.config",StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            return configFile;
        }

        private XElement FindRoot(XDocument doc)
        {
            // Only a path attribute exactly equal to "." matches.
            XElement root = doc.Root.Elements("location").FirstOrDefault(e => e.Attributes("path").Any(a => a.Value == "."));
            return root ?? doc.Root;
        }

        private void AddConfigSection(XElement root)
        {
            // This runs against doc.Root rather than the location root, because configSections
            // must sit directly under the configuration element.
            root
            .EnsureNode("configSections", null, null, true)
            .EnsureNode("sectionGroup", e => e.Attributes("name").Any(a => a.Value == "melreza"), e => e.Add(new XAttribute("name", "melreza")))
            .EnsureNode("section", e => e.Attributes("name").Any(a => a.Value == "webStoreClient"), e => e.Add(
                new XAttribute("name", "webStoreClient"),
                new XAttribute("type", "Melreza.WebStore.Configuration.WebStoreClientConfiguration, Melreza.WebStore.Client"),
                new XAttribute("requirePermission", "false")))
                ;
        }

        private void AddMelrezaSection(XElement root)
        {
            // The melreza and webStoreClient names must match the sectionGroup and section
            // declared in AddConfigSection, or the configuration system cannot bind the section.
            root
                .EnsureNode("melreza")
                .EnsureNode("webStoreClient", null, e =>
                    {
                        e.AddBeforeSelf(new XComment("see http://www.help-center.example to get help on how to modify theses value "));
                        e.Add(new XAttribute("servicesPath", "http://localhost/admin/services/"), new XAttribute("storeId", "00000000-0000-0000-0000-000000000000"));
                    })
                ;
        }

        private void AddMembershipInformation(XElement root)
        {
            // The provider name added here must equal the defaultProvider set on membership, since
            // that attribute refers to it.
            root
                .EnsureNode("system.web")
                .EnsureNode("membership", null, e => e.Add(new XAttribute("defaultProvider", "WebStoreMembership")))
                .EnsureNode("providers")
                .EnsureNode("add", e => e.Attributes("name").Any(a => a.Value == "WebStoreMembership"), e => e.Add(
                    new XAttribute("name", "WebStoreMembership"),
                    new XAttribute("type", "Melreza.WebStore.Client.Web.Security.WebStoreMembershipProvider, Melreza.WebStore.Client")
                    ))
                ;

            // The profile entries follow the same chain, reusing system.web if the membership step
            // just created it.
            root
                .EnsureNode("system.web")
                .EnsureNode("profile", null, e => e.Add(new XAttribute("defaultProvider", "WebStoreProfile")))
                .EnsureNode("providers")
                .EnsureNode("add", e => e.Attributes("name").Any(a => a.Value == "WebStoreProfile"), e => e.Add(
                    new XAttribute("name", "WebStoreProfile"),
                    new XAttribute("type", "Melreza.WebStore.Client.Web.Security.WebStoreProfileProvider, Melreza.WebStore.Client")
                    ))
                ;
        }
    }
}
