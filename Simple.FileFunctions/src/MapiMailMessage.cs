using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Simple.FileFunctions
{
	/// <summary>
	/// A file attached to a <see cref="MapiMailMessage"/>.
	/// </summary>
	public class MailAttachment
	{
		/// <summary>Attaches <paramref name="fileName"/> under its own name.</summary>
		public MailAttachment(string fileName)
		{
			FileName = fileName;
		}

		/// <summary>The full path of the attached file.</summary>
		public string FileName { get; private set; }
	}

	/// <summary>
	/// A mail message handed to the user's mail client through Simple MAPI (MAPISendMail), which
	/// opens its compose window for the user to finish and send.
	/// </summary>
	public class MapiMailMessage
	{
		private const int MAPI_LOGON_UI = 0x1;
		private const int MAPI_DIALOG = 0x8;
		private const int MAPI_TO = 1;
		private const int SUCCESS_SUCCESS = 0;
		private const int MAPI_USER_ABORT = 1;

		private readonly string _subject;
		private readonly string _body;
		private readonly List<MailAttachment> _attachments;
		private readonly List<string> _recipients;

		/// <summary>
		/// A message with the given subject, body, attachments and, optionally, "To" addresses.
		/// </summary>
		public MapiMailMessage(string subject, string body, List<MailAttachment> attachments, List<string> recipients = null)
		{
			_subject = subject ?? string.Empty;
			_body = body ?? string.Empty;
			_attachments = attachments ?? new List<MailAttachment>();
			_recipients = recipients ?? new List<string>();
		}

		/// <summary>
		/// Opens the mail client's compose window with this message and returns once the user has
		/// sent or closed it. Throws when the mail client refuses the message or can't be reached
		/// (the mail thread's error is thrown here); closing the window without sending is not an error.
		/// </summary>
		public void ShowDialog()
		{
			int result = SUCCESS_SUCCESS;
			ExceptionDispatchInfo error = null;

			// Simple MAPI wants a single-threaded apartment, which the caller's thread need not be.
			Thread thread = new Thread(() => { try { result = Send(); } catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); } });
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			error?.Throw();

			if (result != SUCCESS_SUCCESS && result != MAPI_USER_ABORT)
			{
				throw new InvalidOperationException("The mail client could not create the message (MAPI error " + result + ").");
			}
		}

		private int Send()
		{
			List<IntPtr> blocks = new List<IntPtr>();

			try
			{
				MapiMessage message = new MapiMessage();
				message.subject = _subject;
				message.noteText = _body;

				message.recipCount = _recipients.Count;
				message.recips = Pack(_recipients, address =>
					new MapiRecipDesc { recipClass = MAPI_TO, name = address, address = "SMTP:" + address }, blocks);

				message.fileCount = _attachments.Count;
				message.files = Pack(_attachments, attachment =>
					new MapiFileDesc { position = -1, pathName = attachment.FileName, fileName = Path.GetFileName(attachment.FileName) }, blocks);

				return MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
			}
			finally
			{
				foreach (IntPtr block in blocks)
				{
					Marshal.FreeHGlobal(block);
				}
			}
		}

		/// <summary>Lays the items out as an unmanaged array of MAPI structures.</summary>
		private static IntPtr Pack<TItem, TDesc>(List<TItem> items, Func<TItem, TDesc> describe, List<IntPtr> blocks)
		{
			if (items.Count == 0)
			{
				return IntPtr.Zero;
			}

			int size = Marshal.SizeOf(typeof(TDesc));
			IntPtr array = Marshal.AllocHGlobal(size * items.Count);
			blocks.Add(array);

			for (int i = 0; i < items.Count; i++)
			{
				Marshal.StructureToPtr(describe(items[i]), new IntPtr(array.ToInt64() + i * size), false);
			}

			return array;
		}

		[DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
		private static extern int MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, int flags, int reserved);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private class MapiMessage
		{
			public int reserved;
			public string subject;
			public string noteText;
			public string messageType;
			public string dateReceived;
			public string conversationID;
			public int flags;
			public IntPtr originator;
			public int recipCount;
			public IntPtr recips;
			public int fileCount;
			public IntPtr files;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct MapiRecipDesc
		{
			public int reserved;
			public int recipClass;
			public string name;
			public string address;
			public int eIDSize;
			public IntPtr entryID;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct MapiFileDesc
		{
			public int reserved;
			public int flags;
			public int position;
			public string pathName;
			public string fileName;
			public IntPtr fileType;
		}
	}
}
