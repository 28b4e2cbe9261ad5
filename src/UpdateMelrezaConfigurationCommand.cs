/*
 * Adds a custom configuration section and membership and profile provider entries to a project's
 * web.config or app.config, after a dialog lets the user confirm a services URI and a store GUID.
 * The constructor does all of the work. It reads the project and the owner window handle from
 * AppDomain data, loads the config as XML, and seeds the dialog from values already in the file.
 * It then shows the dialog on its own STA thread and writes the entries under either a location
 * path="." element or the document root. A file under source control must be checked out before
 * the save. The ProjectExtensions helpers resolve project items, folders, type GUIDs and COM
 * services through the DTE automation model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using EnvDTE;

namespace Melreza.WebStore.Client.Nuget.Powershell
{
    public class UpdateMelrezaConfigurationCommand
    {
        /// <summary>
        /// The constructor is the whole command. Every exception, including the ones wrapped below,
        /// ends in the outer catch and goes to Logger.Instance.WriteError, so whoever creates the
        /// object never sees a failure.
        /// </summary>
        public UpdateMelrezaConfigurationCommand()
        {
            try
            {
                // Both AppDomain slots must be filled before construction. If "handle" is missing,
                // the unboxing cast to int throws, and the outer catch logs it.
                var project = (Project) AppDomain.CurrentDomain.GetData("project");
                var windowHandle = (int) AppDomain.CurrentDomain.GetData("handle");
                var dte = project.DTE;

                var item = FindConfigFile(project);

                // With no config item in the project, only a trace is written and no file is
                // touched.
                if (item == null)
                {
                    System.Diagnostics.Trace.Write("Config file not found");
                    return;
                }

                var configFilePath = item.FileNames[0];
                System.Diagnostics.Trace.Write(String.Format("Adding melreza config to {0}", configFilePath));

                var doc = XDocument.Load(configFilePath);

                // These defaults reach the dialog only when the file holds no parseable
                // servicesPath or storeId.
                var servicesUri = new Uri("http://localhost/admin/services");
                var storeId = new Guid("dcafd470-b122-11e0-a00b-0800200c9a66");


                // Only the first "melreza" element anywhere in the document that has a
                // webStoreClient child is read, so its values seed the dialog instead of the
                // defaults.
                var webStoreClientNode = (from node in doc.Descendants("melreza")
                                          select node.Element("webStoreClient")
                                              into webStoreClientElt
                                              where webStoreClientElt != null
                                              select webStoreClientElt)
                    .FirstOrDefault();
                if (webStoreClientNode != null)
                {
                    // A malformed value is dropped by the empty catch and the default stays. For
                    // example, storeId="abc" makes new Guid throw, so the dialog opens with the
                    // default Guid.
                    if (webStoreClientNode.Attribute("servicesPath") != null)
                    {
                        try
                        {
                            servicesUri = new Uri(webStoreClientNode.Attribute("servicesPath").Value);
                        }
                        catch { }
                    }
                    if (webStoreClientNode.Attribute("storeId") != null)
                    {
                        try
                        {
                            storeId = new Guid(webStoreClientNode.Attribute("storeId").Value);
                        }
                        catch { }
                    }
                }

                // The values are passed by ref, so the dialog's choices replace them here. If the
                // dialog throws, the exception goes to the outer catch and the file is not saved.
                InitializeMelrezaSection(windowHandle, ref servicesUri, ref storeId);

                // The section declaration always goes under the document root's configSections.
                // The section values and providers go under FindRoot's element, which may be a
                // location element.
                AddConfigSection(doc.Root);
                var melrezaRoot = FindRoot(doc);

                AddMelrezaSection(melrezaRoot, servicesUri, storeId);
                AddMembershipInformation(melrezaRoot);
                // A checkout is tried only when a source control object exists, the file is under
                // it, and the file is not already checked out. Otherwise the file is saved
                // directly.
                if(dte.SourceControl != null && dte.SourceControl.IsItemUnderSCC(configFilePath) && !dte.SourceControl.IsItemCheckedOut(configFilePath))
                {
                    bool haveCheckout;
                    try
                    {
                        haveCheckout = dte.SourceControl.CheckOutItem(configFilePath);
                    }
                    catch(Exception ex)
                    {
                        throw new Exception(string.Format("An unexpected exception occured while trying to checkout '{0}' for saving configuration.", configFilePath), ex);                    
                    }
                    // A checkout that returns false also aborts before the save, so the file on
                    // disk keeps its old content.
                    if(!haveCheckout)
                    {
						throw new Exception(string.Format("Unable to checkout '{0}' for saving configuration.", configFilePath));                    
                    }
			    }
                    
                try
                {
                    // Every save failure is wrapped with the same access-denied message, whatever
                    // its real cause. The original exception is kept as the inner exception.
                    doc.Save(configFilePath);
                }
                catch(Exception ex)
                {
                    throw new Exception(string.Format("Access is denied to '{0}' for saving configuration.", configFilePath), ex);
                }

            }
            catch (Exception ex)
            {

                Logger.Instance.WriteError(ex, ex.ToString());
            }
        }

        /// <summary>
        /// Shows the StoreSelector window on a new STA thread, which WPF windows need, and blocks
        /// on Join until the window closes. The ref parameters are copied into locals because C#
        /// lambdas cannot capture ref parameters. The results are copied back only when no
        /// exception was raised.
        /// </summary>
        private void InitializeMelrezaSection(int handle, ref Uri servicesPath, ref Guid storeId)
        {
            var servicesPathValue = servicesPath;
            var storeIdValue = storeId;
            Exception threadUIException = null;
            var thread = new System.Threading.Thread(
                    () =>
                    {
                        try
                        {
                            var selector = new StoreSelector(servicesPathValue, storeIdValue);
                            // Setting Owner to the host's window handle parents the dialog to that
                            // window.
                            var interopHelper = new System.Windows.Interop.WindowInteropHelper(selector) { Owner = new IntPtr(handle) };
                            selector.ShowDialog();

                            // Both properties are read after ShowDialog returns, whatever the
                            // dialog result was.
                            servicesPathValue = selector.ServicesPath;
                            storeIdValue = selector.StoreId;
                        }
                        catch(Exception e)
                        {
                            threadUIException = e;
                        }
                    });
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            thread.Join();
            if(threadUIException != null)
            {
                // The exception caught on the UI thread is rethrown on the calling thread, and the
                // ref arguments keep their incoming values.
                throw threadUIException;
            }
            storeId = storeIdValue;
            servicesPath = servicesPathValue;

        }

        /// <summary>
        /// Only top-level project items are searched, so a config file inside a folder is not
        /// found. The name match ignores case, and if both files exist, whichever ProjectItems
        /// yields first wins.
        /// </summary>
        private ProjectItem FindConfigFile(Project project)
        {

            var configFiles = from pi in project.ProjectItems.OfType<ProjectItem>()
                              where
                                  pi.Name.Equals("web.config", StringComparison.OrdinalIgnoreCase) ||
                                  pi.Name.Equals("app.config", StringComparison.OrdinalIgnoreCase)
                              select pi;

            return configFiles.FirstOrDefault();
        }

        private XElement FindRoot(XDocument doc)
        {
            // Only a direct child location whose path attribute is exactly "." qualifies. For
            // example, a file with <location path="."> wrapping its system.web gets every setting
            // written inside that element.
            XElement melrezaRoot = doc.Root.Elements("location").FirstOrDefault(e => e.Attributes("path").Any(a => a.Value == "."));
            if (melrezaRoot == null)
            {
                melrezaRoot = doc.Root;
            }

            return melrezaRoot;
        }


        /// <summary>
        /// Builds configSections, then a sectionGroup, then a section, one level at a time. Each
        /// step uses the element returned by the previous EnsureNode. The predicates look for an
        /// existing element by its name attribute, and the lambdas add the name, type and
        /// requirePermission attributes.
        /// </summary>
        private void AddConfigSection(XElement root)
        {
            root
                .EnsureNode("configSections", null, null, true)
                .EnsureNode("sectionGroup", e => e.Attributes("name").Any(a => a.Value == "melreza"),
                            e => e.Add(new XAttribute("name", "melreza")))
                .EnsureNode("section", e => e.Attributes("name").Any(a => a.Value == "webStoreClient"),
                            e => e.Add(new XAttribute("name", "webStoreClient"),
                                       new XAttribute("type", "Melreza.WebStore.Configuration.WebStoreClientConfiguration, Melreza.WebStore.Client"),
                            new XAttribute("requirePermission", "false"))
                );
        }

        private void AddMelrezaSection(XElement root, Uri servicesPath, Guid storeId)
        {
            var webStoreClient =
                root
                .EnsureNode("melreza")
                .EnsureNode("webStoreClient", null, e => e.AddBeforeSelf(
                    new XComment("see http://www.store-docs.example to get help on how to modify theses value "))
                );
            // ReplaceAttributes first removes every attribute already on webStoreClient. Any
            // attribute other than these two is therefore lost on each run.
            webStoreClient.ReplaceAttributes(new XAttribute("servicesPath", servicesPath.ToString()),
                                             new XAttribute("storeId", storeId));
        }

        /// <summary>
        /// Runs two chains from system.web, one for membership and one for profile. Each chain sets
        /// a defaultProvider in its initializer lambda and registers an add entry that is looked up
        /// by its name attribute. The provider names match those defaultProvider values.
        /// </summary>
        private void AddMembershipInformation(XElement root)
        {
            root.EnsureNode("system.web")
                .EnsureNode("membership", null, e => e.Add(new XAttribute("defaultProvider", "WebStoreMembership")))
                .EnsureNode("providers")
                .EnsureNode("add", a=> a.Attributes("name").Any(a2 => a2.Value == "WebStoreMembership"),e => e.Add(new XAttribute("name", "WebStoreMembership"),
                                       new XAttribute("type", "Melreza.WebStore.Client.Web.Security.WebStoreMembershipProvider, Melreza.WebStore.Client"))
                );
            root.EnsureNode("system.web")
                .EnsureNode("profile", null, e => e.Add(new XAttribute("defaultProvider", "WebStoreProfile")))
                .EnsureNode("providers")
                .EnsureNode("add", a => a.Attributes("name").Any(a2 => a2.Value == "WebStoreProfile"), e => e.Add(new XAttribute("name", "WebStoreProfile"),
                                       new XAttribute("type", "Melreza.WebStore.Client.Web.Profile.WebStoreProfileProvider, Melreza.WebStore.Client"))
                );
        }

    }

    internal static class ProjectExtensions
    {

        /// <summary>
        /// Returns true when any of the project's aggregate type GUIDs equals either listed GUID,
        /// ignoring case.
        /// </summary>
        public static bool IsWebProject(this Project project)
        {
            return GetProjectTypes(project).Any(g => g.Equals("{349C5851-65DF-11DA-9384-00065B846F21}", StringComparison.OrdinalIgnoreCase) || g.Equals("{E24C65DC-7377-472B-9ABA-BC803B73C61A}", StringComparison.OrdinalIgnoreCase));
        }

        public static string GetProjectDir(this Project project)
        {
            // FullPath is read through the project's Properties collection.
            return project.GetPropertyValue<string>("FullPath");
        }

        public static string GetFileName(this Project project, string projectItemName)
        {
            ProjectItem item = project.GetProjectItem(projectItemName);
            if (item != null)
            {
                // We fetch the filename from the project if possible, just in case it's different from what we've assumed
                return item.FileNames[0];
            }
            // The fallback joins the project folder and the name without checking that the file
            // exists.
            return Path.Combine(project.GetProjectDir(), projectItemName);
        }

        public static ProjectItem GetProjectItem(this Project project, string projectItemName)
        {
            ProjectItem item;
            try
            {
                // A name separated by backslashes or slashes is walked folder by folder; a missing
                // step stops the walk and yields null.
                if (projectItemName.IndexOfAny(new[] { '\\', '/' }) != -1)
                {
                    // For example, "Content/Site.css" splits into "Content" and "Site.css". If
                    // "Content" is not found, item becomes null, the loop breaks, and null is
                    // returned.
                    var itemNames = projectItemName.Split('\\', '/');
                    item = project.ProjectItems.GetProjectItem(itemNames[0]);
                    for (int i = 1; i < itemNames.Length; i++)
                    {
                        if (item == null)
                        {
                            break;
                        }
                        item = item.ProjectItems.GetProjectItem(itemNames[i]);
                    }
                }
                else
                {
                    item = project.ProjectItems.GetProjectItem(projectItemName);
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception that carries only the original
                // message.
                throw new Exception(ex.Message);
            }
            return item;
        }


        /// <summary>
        /// Does nothing when the file is missing on disk. Otherwise it makes sure every folder on
        /// the path and the file itself are in the project, then checks the file out when that is
        /// needed. A checkout failure is logged and not thrown.
        /// </summary>
        public static void AddOrEditFile(this Project project, string relativePath)
        {
            Logger.Instance.WriteVerbose(string.Format("Add or edit '{0}' for edit", relativePath));
            string path = Path.Combine(project.GetProjectDir(), relativePath);

            if(!File.Exists(path))
            {
                return;
            }

            // This check runs after the existence check, and Path.Combine returns a rooted second
            // argument unchanged. A rooted path to an existing file therefore reaches this throw,
            // while one to a missing file returns silently.
            if(Path.IsPathRooted(relativePath))
            {
                throw new ArgumentException(string.Format("Path should not be rooted. relativePath : '{0}'", relativePath), "relativePath");
            }
            
            var projectItems = project.ProjectItems;
            // path is reset to the project folder so that the loop can rebuild it one folder at a
            // time.
            path = project.GetProjectDir();
            // Only Path.DirectorySeparatorChar splits the path. For example, "App_Data\a\x.xml"
            // visits App_Data, then a, and leaves "x.xml" for the file step.
            while(relativePath.Contains(Path.DirectorySeparatorChar))
            {
                var indexOfSeparator = relativePath.IndexOf(Path.DirectorySeparatorChar);
                var dir = relativePath.Substring(0, indexOfSeparator);
                relativePath = relativePath.Substring(indexOfSeparator + 1);
                
                path = Path.Combine(path, dir);

                try
                {
                    // When the folder already exists, continue skips the add. An exception from
                    // Item falls through to AddFromDirectory, which puts the folder into the
                    // project.
                    projectItems = projectItems.Item(dir).ProjectItems;
                    continue;
                }
                catch {}
                System.Diagnostics.Trace.Write("path : " + path);
                var projectItem = projectItems.AddFromDirectory(path);
                projectItems = projectItem.ProjectItems;
            }


            path = Path.Combine(path, relativePath);
            // The lookup uses the bare file name inside the innermost folder's items. A file that
            // is not found is added from its full path.
            var configItem = projectItems.GetProjectItem(relativePath);

            if (configItem == null)
            {
                configItem = projectItems.AddFromFile(path);
            }
            DTE dte = project.DTE;
            if (dte.SourceControl != null && dte.SourceControl.IsItemUnderSCC(path) && !dte.SourceControl.IsItemCheckedOut(path))
            {
                try
                {
                    dte.SourceControl.CheckOutItem(path);
                }
                catch (Exception x)
                {
                    Logger.Instance.WriteError(x, "ErrorCheckout");
                }
            }     
            else
            {
                if(dte.SourceControl == null)
                {
                    Logger.Instance.WriteDebug(string.Format("'{0}' relativePath has not been check-out, dte.SourceControl is null", relativePath));
                    return;
                }
                
                if (!dte.SourceControl.IsItemUnderSCC(path))
                {    
                    Logger.Instance.WriteDebug(string.Format("'{0}' relativePath (Path : '{1}') has not been check-out, file not under source control", relativePath, path));
                    return;
                }
                
                if (dte.SourceControl.IsItemCheckedOut(path))
                {
                    Logger.Instance.WriteDebug(string.Format("'{0}' relativePath (Path : '{1}') has not been check-out, file already checkout", relativePath, path));
                }
            }
            
        }

        /// <summary>
        /// Turns any failure of Item into null, so callers test for null instead of catching.
        /// </summary>
        static ProjectItem GetProjectItem(this ProjectItems projectItems, string itemName)
        {
            try
            {
                return projectItems.Item(itemName);
            }
            catch
            {
                return null;
            }
        }

        static T GetPropertyValue<T>(this Project project, string propertyName)
        {
            var property = project.Properties.Item(propertyName);
            if (property == null)
                return default(T);

            // The value is cast directly, so it must already be a T. A null property returns
            // default(T).
            return (T)property.Value;
        }

        /// <summary>
        /// Resolves the project's IVsHierarchy from its UniqueName and reads the
        /// semicolon-separated type GUID string. For example, "{A};{B}" becomes two braced GUIDs,
        /// which are what IsWebProject compares against. A failing HRESULT becomes an exception
        /// through Marshal.ThrowExceptionForHR.
        /// </summary>
        static IEnumerable<string> GetProjectTypes(this Project project)
        {
            // Get the project type GUIDs
            var serviceProvider = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)(project.DTE);
            var solution = (Microsoft.VisualStudio.Shell.Interop.IVsSolution)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.IVsSolution));
            Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy;
            int hr = solution.GetProjectOfUniqueName(project.UniqueName, out hierarchy);
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);
            var aggregatableProject = (Microsoft.VisualStudio.Shell.Interop.IVsAggregatableProject)hierarchy;
            string projectTypeGuids;
            hr = aggregatableProject.GetAggregateProjectTypeGuids(out projectTypeGuids);
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);
            return projectTypeGuids.Split(';');
        }
        /// <summary>
        /// Asks the COM service provider for the service, keyed by serviceType's GUID, and requests
        /// it as IID_IUNKNOWN. A failed HRESULT or a null pointer yields null instead of an
        /// exception.
        /// </summary>
        static object GetService(this Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, Type serviceType)
        {
            object service = null;
            IntPtr servicePointer = IntPtr.Zero;
            Guid serviceGuid = serviceType.GUID;
            Guid tagType = IID_IUNKNOWN;
            int hr = serviceProvider.QueryService(ref serviceGuid, ref tagType, out servicePointer);
            if (hr >= 0 && servicePointer != IntPtr.Zero)
            {
                try
                {
                    // GetObjectForIUnknown takes its own reference for the returned wrapper. The
                    // finally then releases the reference that QueryService handed back, even if
                    // the wrapping throws.
                    service = Marshal.GetObjectForIUnknown(servicePointer);
                }
                finally
                {
                    Marshal.Release(servicePointer);
                }
            }
            return service;
        }

        /// <summary>
        /// This is the interface id passed to QueryService. It is copied into a local first, so the
        /// ref call never receives the shared static field.
        /// </summary>
        static Guid IID_IUNKNOWN = new Guid("{00000000-0000-0000-C000-000000000046}");
    }

}
