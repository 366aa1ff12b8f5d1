/*
 * Covers reading job files: resolving a job's log folder and following today's log there, checking
 * whether a job can run unattended, and the XML procedure written by WorkflowJobWriter with and
 * without line items. Dispose detaches Diag and turns it off because the log-tail test attaches it
 * to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Simple.FileFunctions;
using Xunit;

namespace Simple.Tests.FileFunctions
{
	[Collection("FileFunctions")]
	public class JobFileTests : IDisposable
	{
		private readonly string _folder = Scratch.Folder();

		public void Dispose()
		{
			Diag.Detach();
			Diag.Level = DiagLevel.Off;
		}

		[Fact]
		public void LogTailFollowsTheJobsLogFolder()
		{
			string logs = Path.Combine(_folder, "Logs %YEAR%");
			string job = Scratch.Job(_folder, "<BATCH><LOG>" + logs + "</LOG></BATCH>");
			string folder = JobLogFolder.Resolve(job);
			// The %YEAR% token in the job's LOG path is replaced by the current year.
			Assert.Equal(Path.Combine(_folder, "Logs " + DateTime.Now.Year), folder);

			string file = Path.Combine(folder, "Process_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
			Diag.Level = DiagLevel.Info;
			Diag.Attach(file);
			Diag.Info("before the tail");

			var lines = new List<string>();
			// Only lines added after the tail opens reach the callback; the line written before it
			// is expected to be skipped.
			using (var tail = new LogTail(folder, JobLogFolder.TodaysPattern(), lines.Add, null, 60000))
			{
				Diag.Info("after the tail");
				tail.Poll();
			}

			Assert.Single(lines);
			Assert.Contains("after the tail", lines[0]);
		}

		[Fact]
		public void UnattendedCheckRefusesPreIndexOffAndScannerInput()
		{
			string reason;
			// PRE-INDEX_BATCH set to 1 with scanner input off is accepted with an empty reason;
			// PRE-INDEX_BATCH False or SCAN_INPUT true is refused, and the reason names the
			// setting.
			Assert.True(UnattendedJob.CanRun(Scratch.Job(_folder, "<INDEX><PRE-INDEX_BATCH>1</PRE-INDEX_BATCH></INDEX><BATCH><SCAN_INPUT>false</SCAN_INPUT></BATCH>"), out reason));
			Assert.Equal(string.Empty, reason);

			Assert.False(UnattendedJob.CanRun(Scratch.Job(_folder, "<INDEX><PRE-INDEX_BATCH>False</PRE-INDEX_BATCH></INDEX>"), out reason));
			Assert.Contains("Pre-Index Batch", reason);

			Assert.False(UnattendedJob.CanRun(Scratch.Job(_folder, "<BATCH><SCAN_INPUT>true</SCAN_INPUT></BATCH>"), out reason));
			Assert.Contains("scanner", reason);
		}

		[Fact]
		public void QuickBooksJobLinksDocumentsAndLineItems()
		{
			string path = Path.Combine(_folder, "qb.wfs");
			WorkflowJobWriter.CreateQuickBooksJob(path, "Invoices", new[] { "Vendor", "Amount", " " }, new[] { "amount", "Item" });

			var doc = new XmlDocument();
			doc.Load(path);
			XmlNodeList steps = doc.SelectNodes("/SimpleQBProcedure/Step");
			Assert.Equal(3, steps.Count);
			// Of the three document fields only Vendor is kept as a source field: the blank name
			// is dropped, and so is Amount, which also appears among the line-item fields as
			// amount.
			Assert.Equal(new[] { "Vendor" }, doc.SelectNodes("/SimpleQBProcedure/SourceField").Cast<XmlNode>().Select(n => n.InnerText));

			XmlNode add = steps[2].SelectSingleNode("TypeData");
			Assert.Equal(steps[0].SelectSingleNode("StepName").InnerText, add.SelectSingleNode("DataSource").InnerText);
			Assert.Equal(steps[1].SelectSingleNode("StepName").InnerText, add.SelectSingleNode("LineItemDataSource").InnerText);
			Assert.Equal("Documents from " + Reg32.GetOEMName("JalnoNix"), add.SelectSingleNode("DataSource").InnerText);
			Assert.Equal("True", add.SelectSingleNode("UseLineItemDatabase").InnerText);
			Assert.Equal("%Vendor%", add.SelectSingleNode("Mapping/Field").InnerText);
		}

		[Fact]
		public void QuickBooksJobWithoutLineItemsHasNoLineItemStep()
		{
			string path = Path.Combine(_folder, "qb.wfs");
			WorkflowJobWriter.CreateQuickBooksJob(path, "", new[] { "Vendor" });

			var doc = new XmlDocument();
			doc.Load(path);
			Assert.Equal(2, doc.SelectNodes("/SimpleQBProcedure/Step").Count);
			// With an empty procedure name and no line-item fields, the writer uses a default
			// name, writes two steps and leaves the match field empty.
			Assert.Equal("Send to QuickBooks", doc.SelectSingleNode("/SimpleQBProcedure/ProcedureName").InnerText);
			Assert.Equal("False", doc.SelectSingleNode("//UseLineItemDatabase").InnerText);
			Assert.Equal("", doc.SelectSingleNode("//MainMatchField").InnerText);
		}
	}
}
