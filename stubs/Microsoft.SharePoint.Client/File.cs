// Stand-in for the CSOM files and folders (see ClientContext.cs): folders are directories, files are files, and
// a file's list-item fields and check-out state are kept beside it in ".<name>.item".
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.SharePoint.Client
{
	public enum CheckOutType
	{
		Online,
		None
	}

	public enum CheckinType
	{
		MajorCheckIn
	}

	public class FileCreationInformation
	{
		public byte[] Content { get; set; }
		public bool Overwrite { get; set; }
		public string Url { get; set; }
	}

	public class FileInformation
	{
		internal FileInformation(Stream stream)
		{
			Stream = stream;
		}

		public Stream Stream { get; }
	}

	public class Folder : ClientObject
	{
		internal Folder(ClientContext context, string serverRelativeUrl) : base(context)
		{
			ServerRelativeUrl = ClientContext.ServerRelative(serverRelativeUrl).TrimEnd('/');
			Folders = new FolderCollection(this);
			Files = new FileCollection(this);
		}

		/// <summary>
		/// Set when the object is made, so it can be read with no Load and ExecuteQuery; CSOM
		/// throws PropertyOrFieldNotInitializedException for a property not yet loaded.
		/// </summary>
		public string ServerRelativeUrl { get; }
		public FolderCollection Folders { get; }
		public FileCollection Files { get; }

		internal string LocalPath
		{
			get { return Context.PathOf(ServerRelativeUrl); }
		}

		internal override void Retrieve()
		{
			if (!Directory.Exists(LocalPath))
				throw new ServerException("File Not Found.");
		}

		/// <summary>
		/// Does nothing here, unlike CSOM, where Update queues the folder's changed properties for
		/// the next ExecuteQuery.
		/// </summary>
		public void Update() { }
	}

	public class FolderCollection
	{
		private readonly Folder _parent;

		internal FolderCollection(Folder parent)
		{
			_parent = parent;
		}

		public Folder Add(string url)
		{
			var folder = new Folder(_parent.Context, _parent.ServerRelativeUrl + "/" + url);
			_parent.Context.Enqueue(() =>
			{
				if (!Directory.Exists(_parent.LocalPath))
					throw new ServerException("File Not Found.");
				Directory.CreateDirectory(folder.LocalPath);
			});
			return folder;
		}
	}

	public class FileCollection
	{
		private readonly Folder _parent;

		internal FileCollection(Folder parent)
		{
			_parent = parent;
		}

		public File Add(FileCreationInformation parameters)
		{
			// Url is a name inside this folder, or a full or server-relative URL.
			var url = parameters.Url.Contains("/") ? parameters.Url : _parent.ServerRelativeUrl + "/" + parameters.Url;
			var file = new File(_parent.Context, url);
			_parent.Context.Enqueue(() => file.Write(new MemoryStream(parameters.Content), parameters.Overwrite));
			return file;
		}
	}

	public class File : ClientObject
	{
		private ListItem _item;

		internal File(ClientContext context, string serverRelativeUrl) : base(context)
		{
			ServerRelativeUrl = ClientContext.ServerRelative(serverRelativeUrl);
		}

		public string ServerRelativeUrl { get; }
		public bool Exists { get; private set; }
		public CheckOutType CheckOutType { get; private set; } = CheckOutType.None;

		public ListItem ListItemAllFields
		{
			get { return _item ?? (_item = new ListItem(Context, ServerRelativeUrl)); }
		}

		internal string LocalPath
		{
			get { return Context.PathOf(ServerRelativeUrl); }
		}

		internal override void Retrieve()
		{
			if (!System.IO.File.Exists(LocalPath))
				throw new ServerException("File Not Found.");
			Exists = true;
			CheckOutType = ListItem.ReadCheckOut(LocalPath);
		}

		/// <summary>
		/// The comment and check-in type are ignored in this stub; CSOM keeps the comment with the
		/// check-in and uses the type to choose a minor, major or overwriting check-in.
		/// </summary>
		public void CheckIn(string comment, CheckinType checkInType)
		{
			Context.Enqueue(() =>
			{
				Retrieve();
				if (CheckOutType == CheckOutType.None)
					throw new ServerException("The file " + ServerRelativeUrl + " is not checked out.");
				ListItem.WriteCheckOut(LocalPath, CheckOutType.None);
				CheckOutType = CheckOutType.None;
			});
		}

		/// <summary>Stores the content; in a list that requires check-out the file is left checked out.</summary>
		internal void Write(Stream content, bool overwrite)
		{
			var path = LocalPath;
			if (!Directory.Exists(Path.GetDirectoryName(path)))
				throw new WebException("The remote server returned an error: (409) Conflict.");
			if (System.IO.File.Exists(path) && !overwrite)
				throw new ServerException("A file with the name " + ServerRelativeUrl + " already exists.");
			using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
				content.CopyTo(fs);
			if (new List(Context, ClientContext.ListUrlOf(ServerRelativeUrl)).ForceCheckout)
				ListItem.WriteCheckOut(path, CheckOutType.Online);
		}

		public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
		{
			new File(context, serverRelativeUrl).Write(stream, overwriteIfExists);
		}

		public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
		{
			var path = new File(context, serverRelativeUrl).LocalPath;
			if (!System.IO.File.Exists(path))
				throw new WebException("The remote server returned an error: (404) Not Found.");
			return new FileInformation(new FileStream(path, FileMode.Open, FileAccess.Read));
		}
	}
}
