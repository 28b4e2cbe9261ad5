// Stand-in for Visual Studio's automation model (EnvDTE) over a project folder on disk: a
// project's items are its folder's files and folders. Members that the package's commands do not
// call throw NotImplementedException. Source control: a read-only file is under source control
// and not checked out; checking it out makes it writable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;

namespace PackageManagerConsole
{
	public class VsProject : Project
	{
		private readonly string _fullPath;

		private readonly DTE _dte = new VsDte();

		public VsProject(string fullPath)
		{
			_fullPath = Path.GetFullPath(fullPath);
		}

		public DTE DTE
		{
			get { return _dte; }
		}

		public ProjectItems ProjectItems
		{
			get { return new VsProjectItems(_fullPath); }
		}

		public Properties Properties
		{
			// Only FullPath is given, as the folder with a trailing separator, as Visual Studio's
			// FullPath is; any other name throws from VsProperties.Item.
			get { return new VsProperties(new VsProperty("FullPath", _fullPath + Path.DirectorySeparatorChar)); }
		}

		string Project.Name { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		string Project.FileName { get { throw new NotImplementedException(); } }
		bool Project.IsDirty { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		EnvDTE.Projects Project.Collection { get { throw new NotImplementedException(); } }
		string Project.Kind { get { throw new NotImplementedException(); } }
		string Project.UniqueName { get { throw new NotImplementedException(); } }
		object Project.Object { get { throw new NotImplementedException(); } }
		object Project.ExtenderNames { get { throw new NotImplementedException(); } }
		string Project.ExtenderCATID { get { throw new NotImplementedException(); } }
		string Project.FullName { get { throw new NotImplementedException(); } }
		bool Project.Saved { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		EnvDTE.ConfigurationManager Project.ConfigurationManager { get { throw new NotImplementedException(); } }
		EnvDTE.Globals Project.Globals { get { throw new NotImplementedException(); } }
		EnvDTE.ProjectItem Project.ParentProjectItem { get { throw new NotImplementedException(); } }
		EnvDTE.CodeModel Project.CodeModel { get { throw new NotImplementedException(); } }
		void Project.SaveAs(string NewFileName) { throw new NotImplementedException(); }
		object Project.get_Extender(string ExtenderName) { throw new NotImplementedException(); }
		void Project.Save(string FileName) { throw new NotImplementedException(); }
		void Project.Delete() { throw new NotImplementedException(); }
	}

	public class VsProjectItems : ProjectItems
	{
		private readonly string _folder;

		public VsProjectItems(string folder)
		{
			_folder = folder;
		}

		/// <summary>
		/// By name, ignoring case as Windows does, or by 1-based position; an unknown item throws.
		/// </summary>
		public ProjectItem Item(object index)
		{
			List<ProjectItem> items = Items().ToList();
			ProjectItem item = index is int
				? items.ElementAtOrDefault((int)index - 1)
				: items.FirstOrDefault(i => string.Equals(i.Name, Convert.ToString(index), StringComparison.OrdinalIgnoreCase));
			if (item == null)
			{
				throw new ArgumentException(string.Format("No project item '{0}' in '{1}'", index, _folder));
			}

			return item;
		}

		public IEnumerator GetEnumerator()
		{
			return Items().GetEnumerator();
		}

		/// <summary>
		/// Returns an item for the full path and records nothing, unlike Visual Studio, which adds
		/// the file to the project. The item is listed later only because the folder listing finds
		/// the file on disk.
		/// </summary>
		public ProjectItem AddFromFile(string FileName)
		{
			return new VsProjectItem(Path.GetFullPath(FileName));
		}

		/// <summary>
		/// Creates the folder and returns an item for it alone, unlike Visual Studio, which adds
		/// the folder and the files under it to the project.
		/// </summary>
		public ProjectItem AddFromDirectory(string Directory)
		{
			System.IO.Directory.CreateDirectory(Directory);

			return new VsProjectItem(Path.GetFullPath(Directory));
		}

		/// <summary>
		/// Items are every file and folder on disk, in ordinal order of full path, unlike Visual
		/// Studio, which lists what the project file includes. A missing folder gives none, so a
		/// file item's ProjectItems is always empty.
		/// </summary>
		private IEnumerable<ProjectItem> Items()
		{
			if (!System.IO.Directory.Exists(_folder))
			{
				return Enumerable.Empty<ProjectItem>();
			}

			return System.IO.Directory.GetFileSystemEntries(_folder)
				.OrderBy(p => p, StringComparer.Ordinal)
				.Select(p => (ProjectItem)new VsProjectItem(p));
		}

		object ProjectItems.Parent { get { throw new NotImplementedException(); } }
		int ProjectItems.Count { get { throw new NotImplementedException(); } }
		EnvDTE.DTE ProjectItems.DTE { get { throw new NotImplementedException(); } }
		string ProjectItems.Kind { get { throw new NotImplementedException(); } }
		EnvDTE.Project ProjectItems.ContainingProject { get { throw new NotImplementedException(); } }
		EnvDTE.ProjectItem ProjectItems.AddFromTemplate(string FileName, string Name) { throw new NotImplementedException(); }
		EnvDTE.ProjectItem ProjectItems.AddFolder(string Name, string Kind) { throw new NotImplementedException(); }
		EnvDTE.ProjectItem ProjectItems.AddFromFileCopy(string FilePath) { throw new NotImplementedException(); }
	}

	public class VsProjectItem : ProjectItem
	{
		private readonly string _path;

		public VsProjectItem(string path)
		{
			_path = path;
		}

		public string Name
		{
			get { return Path.GetFileName(_path); }
			set { throw new NotImplementedException(); }
		}

		/// <summary>
		/// A file item has one file, which Visual Studio gives for index 0 and 1 alike.
		/// </summary>
		public string get_FileNames(short index)
		{
			return _path;
		}

		public ProjectItems ProjectItems
		{
			get { return new VsProjectItems(_path); }
		}

		/// <summary>
		/// Removes the item from the project and its file or folder from disk.
		/// </summary>
		public void Delete()
		{
			if (Directory.Exists(_path))
			{
				Directory.Delete(_path, true);
			}
			else
			{
				File.Delete(_path);
			}
		}

		EnvDTE.ProjectItems ProjectItem.Collection { get { throw new NotImplementedException(); } }
		bool ProjectItem.IsDirty { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		short ProjectItem.FileCount { get { throw new NotImplementedException(); } }
		EnvDTE.Properties ProjectItem.Properties { get { throw new NotImplementedException(); } }
		EnvDTE.DTE ProjectItem.DTE { get { throw new NotImplementedException(); } }
		string ProjectItem.Kind { get { throw new NotImplementedException(); } }
		object ProjectItem.Object { get { throw new NotImplementedException(); } }
		object ProjectItem.ExtenderNames { get { throw new NotImplementedException(); } }
		string ProjectItem.ExtenderCATID { get { throw new NotImplementedException(); } }
		bool ProjectItem.Saved { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		EnvDTE.ConfigurationManager ProjectItem.ConfigurationManager { get { throw new NotImplementedException(); } }
		EnvDTE.FileCodeModel ProjectItem.FileCodeModel { get { throw new NotImplementedException(); } }
		EnvDTE.Document ProjectItem.Document { get { throw new NotImplementedException(); } }
		EnvDTE.Project ProjectItem.SubProject { get { throw new NotImplementedException(); } }
		EnvDTE.Project ProjectItem.ContainingProject { get { throw new NotImplementedException(); } }
		bool ProjectItem.SaveAs(string NewFileName) { throw new NotImplementedException(); }
		bool ProjectItem.get_IsOpen(string ViewKind) { throw new NotImplementedException(); }
		EnvDTE.Window ProjectItem.Open(string ViewKind) { throw new NotImplementedException(); }
		void ProjectItem.Remove() { throw new NotImplementedException(); }
		void ProjectItem.ExpandView() { throw new NotImplementedException(); }
		object ProjectItem.get_Extender(string ExtenderName) { throw new NotImplementedException(); }
		void ProjectItem.Save(string FileName) { throw new NotImplementedException(); }
	}

	public class VsDte : DTE
	{
		private readonly SourceControl _sourceControl = new VsSourceControl();

		public SourceControl SourceControl
		{
			get { return _sourceControl; }
		}

		string DTE.Name { get { throw new NotImplementedException(); } }
		string DTE.FileName { get { throw new NotImplementedException(); } }
		string DTE.Version { get { throw new NotImplementedException(); } }
		object DTE.CommandBars { get { throw new NotImplementedException(); } }
		EnvDTE.Windows DTE.Windows { get { throw new NotImplementedException(); } }
		EnvDTE.Events DTE.Events { get { throw new NotImplementedException(); } }
		EnvDTE.AddIns DTE.AddIns { get { throw new NotImplementedException(); } }
		EnvDTE.Window DTE.MainWindow { get { throw new NotImplementedException(); } }
		EnvDTE.Window DTE.ActiveWindow { get { throw new NotImplementedException(); } }
		EnvDTE.vsDisplay DTE.DisplayMode { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		EnvDTE.Solution DTE.Solution { get { throw new NotImplementedException(); } }
		EnvDTE.Commands DTE.Commands { get { throw new NotImplementedException(); } }
		EnvDTE.SelectedItems DTE.SelectedItems { get { throw new NotImplementedException(); } }
		string DTE.CommandLineArguments { get { throw new NotImplementedException(); } }
		EnvDTE.DTE DTE.DTE { get { throw new NotImplementedException(); } }
		int DTE.LocaleID { get { throw new NotImplementedException(); } }
		EnvDTE.WindowConfigurations DTE.WindowConfigurations { get { throw new NotImplementedException(); } }
		EnvDTE.Documents DTE.Documents { get { throw new NotImplementedException(); } }
		EnvDTE.Document DTE.ActiveDocument { get { throw new NotImplementedException(); } }
		EnvDTE.Globals DTE.Globals { get { throw new NotImplementedException(); } }
		EnvDTE.StatusBar DTE.StatusBar { get { throw new NotImplementedException(); } }
		string DTE.FullName { get { throw new NotImplementedException(); } }
		bool DTE.UserControl { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		EnvDTE.ObjectExtenders DTE.ObjectExtenders { get { throw new NotImplementedException(); } }
		EnvDTE.Find DTE.Find { get { throw new NotImplementedException(); } }
		EnvDTE.vsIDEMode DTE.Mode { get { throw new NotImplementedException(); } }
		EnvDTE.ItemOperations DTE.ItemOperations { get { throw new NotImplementedException(); } }
		EnvDTE.UndoContext DTE.UndoContext { get { throw new NotImplementedException(); } }
		EnvDTE.Macros DTE.Macros { get { throw new NotImplementedException(); } }
		object DTE.ActiveSolutionProjects { get { throw new NotImplementedException(); } }
		EnvDTE.DTE DTE.MacrosIDE { get { throw new NotImplementedException(); } }
		string DTE.RegistryRoot { get { throw new NotImplementedException(); } }
		EnvDTE.DTE DTE.Application { get { throw new NotImplementedException(); } }
		EnvDTE.ContextAttributes DTE.ContextAttributes { get { throw new NotImplementedException(); } }
		bool DTE.SuppressUI { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		EnvDTE.Debugger DTE.Debugger { get { throw new NotImplementedException(); } }
		string DTE.Edition { get { throw new NotImplementedException(); } }
		void DTE.Quit() { throw new NotImplementedException(); }
		object DTE.GetObject(string Name) { throw new NotImplementedException(); }
		EnvDTE.Properties DTE.get_Properties(string Category, string Page) { throw new NotImplementedException(); }
		EnvDTE.Window DTE.OpenFile(string ViewKind, string FileName) { throw new NotImplementedException(); }
		bool DTE.get_IsOpenFile(string ViewKind, string FileName) { throw new NotImplementedException(); }
		void DTE.ExecuteCommand(string CommandName, string CommandArgs) { throw new NotImplementedException(); }
		EnvDTE.wizardResult DTE.LaunchWizard(string VSZFile, ref object[] ContextParams) { throw new NotImplementedException(); }
		string DTE.SatelliteDllPath(string Path, string Name) { throw new NotImplementedException(); }
	}

	public class VsSourceControl : SourceControl
	{
		private readonly HashSet<string> _checkedOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Asks no source control provider. A folder or a missing path counts only if it was
		/// checked out here, since File.Exists is false for both.
		/// </summary>
		public bool IsItemUnderSCC(string ItemName)
		{
			return IsItemCheckedOut(ItemName) || (File.Exists(ItemName) && new FileInfo(ItemName).IsReadOnly);
		}

		public bool IsItemCheckedOut(string ItemName)
		{
			return _checkedOut.Contains(Path.GetFullPath(ItemName));
		}

		/// <summary>
		/// Always returns true, while Visual Studio returns false when a checkout fails. A missing
		/// file throws from the FileInfo setter.
		/// </summary>
		public bool CheckOutItem(string ItemName)
		{
			new FileInfo(ItemName).IsReadOnly = false;
			_checkedOut.Add(Path.GetFullPath(ItemName));

			return true;
		}

		EnvDTE.DTE SourceControl.DTE { get { throw new NotImplementedException(); } }
		EnvDTE.DTE SourceControl.Parent { get { throw new NotImplementedException(); } }
		bool SourceControl.CheckOutItems(ref object[] ItemNames) { throw new NotImplementedException(); }
		void SourceControl.ExcludeItem(string ProjectFile, string ItemName) { throw new NotImplementedException(); }
		void SourceControl.ExcludeItems(string ProjectFile, ref object[] ItemNames) { throw new NotImplementedException(); }
	}

	public class VsProperties : Properties
	{
		private readonly Property[] _properties;

		public VsProperties(params Property[] properties)
		{
			_properties = properties;
		}

		public Property Item(object index)
		{
			// The index is matched only as a name, so a position such as 1 looks up the name "1"
			// and throws, unlike Visual Studio, which also takes a 1-based position.
			Property property = _properties.FirstOrDefault(p => p.Name == Convert.ToString(index));
			if (property == null)
			{
				throw new ArgumentException(string.Format("No property '{0}'", index));
			}

			return property;
		}

		public IEnumerator GetEnumerator()
		{
			return _properties.GetEnumerator();
		}

		object Properties.Application { get { throw new NotImplementedException(); } }
		object Properties.Parent { get { throw new NotImplementedException(); } }
		int Properties.Count { get { throw new NotImplementedException(); } }
		EnvDTE.DTE Properties.DTE { get { throw new NotImplementedException(); } }
	}

	public class VsProperty : Property
	{
		private readonly string _name;

		public VsProperty(string name, object value)
		{
			_name = name;
			Value = value;
		}

		/// <summary>
		/// Setting Value changes only this object, which Project.Properties builds anew on each
		/// call, so the change is lost, unlike Visual Studio, where it updates the project.
		/// </summary>
		public object Value { get; set; }

		public string Name
		{
			get { return _name; }
		}

		short Property.NumIndices { get { throw new NotImplementedException(); } }
		object Property.Application { get { throw new NotImplementedException(); } }
		EnvDTE.Properties Property.Parent { get { throw new NotImplementedException(); } }
		EnvDTE.Properties Property.Collection { get { throw new NotImplementedException(); } }
		object Property.Object { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		EnvDTE.DTE Property.DTE { get { throw new NotImplementedException(); } }
		void Property.let_Value(object lppvReturn) { throw new NotImplementedException(); }
		object Property.get_IndexedValue(object Index1, object Index2, object Index3, object Index4) { throw new NotImplementedException(); }
		void Property.set_IndexedValue(object Index1, object Index2, object Index3, object Index4, object Val) { throw new NotImplementedException(); }
	}
}
