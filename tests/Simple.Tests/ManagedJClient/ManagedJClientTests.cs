using ManagedJClient;
using Xunit;

namespace Simple.Tests.ManagedJClient
{
	/// <summary>
	/// The jobs of 008 through its public classes, on the in-memory server of the VWClient stand-in,
	/// which these tests seed where 008 itself has no fetch call (nodes, document types, principals).
	/// </summary>
	public unsafe class ManagedJClientTests
	{
		const int Sid = 1;
		/// <summary>
		/// Static initializers run in textual order before the static constructor, so archive's id
		/// exists when invoices is created under it, and the documents exist when the constructor
		/// links them. Parent 0 matches no node, which makes Archive a top-level folder.
		/// </summary>
		static readonly int archive = VWServer.AddNode(0, "Archive");
		static readonly int invoices = VWServer.AddNode(archive, "Invoices");
		static readonly int invoiceType = VWServer.AddDocType("Invoice", "Number", "Customer");
		static readonly int invoice = VWServer.AddDocument(invoices, invoiceType, "Invoice 4711", 3, "2.0", "4711", "ACME");
		static readonly int note = VWServer.AddDocument(invoices, invoiceType, "Delivery note", 1, "1.0", "4712", "ACME");

		static ManagedJClientTests()
		{
			// Links invoice to note, which gives invoice a reference count of 1.
			VWServer.AddRef(invoice, note);
			VWServer.AddPrincipal("alice", 1);
			VWServer.AddPrincipal("staff", 2);
		}

		static JVWDocument Find(VWJClient client, string number)
		{
			return client.getDocumentByInfo(Sid, "Archive", "Invoice", "Number", number, true).GetAt(0);
		}

		[Fact]
		public void DocTypeIndicesAreListedSetAndReplaced()
		{
			JVWDocType type = new JVWDocType(VWServer.DocType(invoiceType));
			JVWIndexArray indices = type.getIndices();
			Assert.Equal(2, indices.getSize());
			Assert.Equal("Number", indices.GetAt(0).getName());
			Assert.True(indices.GetAt(0).isKey());
			// The value set on the listed index shows up in a fresh getIndices call, so the test
			// expects the listed indices to share the type's data.
			indices.GetAt(1).setValue("Globex");
			Assert.Equal("Globex", type.getIndices().GetAt(1).getValue());

			JVWIndexArray customerOnly = new JVWIndexArray();
			customerOnly.Add(indices.GetAt(1));
			type.setIndices(customerOnly);
			Assert.Equal(1, type.getIndices().getSize());
			Assert.Equal("Customer", type.getIndices().GetAt(0).getName());
		}

		[Fact]
		public void DocumentIsFoundByIndexValueWithItsReferences()
		{
			using (VWJClient client = new VWJClient())
			{
				JVWDocumentArray found = client.getDocumentByInfo(Sid, "Archive", "Invoice", "Number", "4711", true);
				Assert.Equal(1, found.getSize());
				JVWDocument doc = found.GetAt(0);
				Assert.Equal("Invoice 4711", doc.getName());
				Assert.Equal(3, doc.getPageCount());
				Assert.Equal("2.0", doc.getVersion());
				Assert.Equal("ACME", doc.getIndices().GetAt(1).getValue());
				Assert.Equal(1, doc.getRefCount());

				JVWDocumentArray refs = client.getRefs(Sid, doc);
				Assert.Equal(1, refs.getSize());
				Assert.Equal("Delivery note", refs.GetAt(0).getName());
			}
		}

		[Fact]
		public void CommentsAreAddedListedAndDeleted()
		{
			using (VWJClient client = new VWJClient())
			{
				JVWDocument doc = Find(client, "4712");
				JVWDocComment comment = new JVWDocComment();
				comment.setDocId(doc.getId());
				comment.setComment("Checked");
				comment.setUser("alice");
				// The comment goes on the 4712 note, so the invoice's counts in the other tests
				// stay as seeded. The id check below expects setDocumentComment to write the new
				// id into the object that was passed in.
				Assert.Equal(0, client.setDocumentComment(Sid, comment));

				JVWDocCommentArray comments = client.getDocumentComments(Sid, doc);
				Assert.Equal(1, comments.getSize());
				Assert.Equal("Checked", comments.GetAt(0).getComment());
				Assert.Equal(comment.getId(), comments.GetAt(0).getId());

				client.deleteDocumentComment(Sid, comments.GetAt(0));
				Assert.Equal(0, client.getDocumentComments(Sid, doc).getSize());
			}
		}

		[Fact]
		public void FreeingNodesNeverFetchedAndDocumentsTwiceLeavesTheClientWorking()
		{
			using (VWJClient client = new VWJClient())
			{
				JVWNodeArray nodes = new JVWNodeArray();
				nodes.Add(new JVWNode(VWServer.Node(invoices)));
				// These nodes come straight from the server copy, not from the client, and the
				// documents below are freed twice; the final lookup must still succeed after both.
				client.FreeNodes(nodes);

				JVWDocumentArray found = client.getDocumentByInfo(Sid, "Archive", "Invoice", "Number", "4711", true);
				client.FreeDocuments(found);
				client.FreeDocuments(found);

				Assert.Equal("Delivery note", Find(client, "4712").getName());
			}
		}

		[Fact]
		public void NodeDisposedTwiceFreesItsNativeMemoryOnce()
		{
			JVWNode node = new JVWNode(VWServer.Node(archive));
			node.Dispose();
			node.Dispose();

			using (JVWNode other = new JVWNode(VWServer.Node(invoices)))
				Assert.Equal("Invoices", other.getName());
		}

		[Fact]
		public void EachAclEntryHasItsOwnId()
		{
			// A node created for this test starts with no ACL entries, so the two new entries are
			// the only ones compared.
			JVWNode node = new JVWNode(VWServer.Node(VWServer.AddNode(archive, "Contracts")));
			JVWPrincipal alice = new JVWPrincipal(VWServer.ListPrincipals()[0]);
			JVWPrincipal staff = new JVWPrincipal(VWServer.ListPrincipals()[1]);
			using (JVWAcl acl = new JVWAcl(node))
			{
				acl.newEntry(alice).setType(1);
				acl.newEntry(staff).setType(1);
			}

			using (JVWAcl acl = new JVWAcl(node))
				Assert.NotEqual(acl.getEntry(alice).getId(), acl.getEntry(staff).getId());
		}

		[Fact]
		public void AclRightsAreWrittenBackOnDispose()
		{
			JVWPrincipalArray principals = new JVWPrincipalArray();
			// The principal list is a null-terminated pointer array, so the loop stops at the
			// first null.
			for (jVWPrincipal** p = VWServer.ListPrincipals(); *p != null; p++)
				principals.Add(new JVWPrincipal(*p));
			Assert.Equal(2, principals.GetSize());
			JVWPrincipal alice = principals.GetAt(0);
			Assert.Equal("alice", alice.getName());
			JVWNode node = new JVWNode(VWServer.Node(invoices));

			// Going by the asserts below, type 1|4 (5) makes canModify return 1, and type 1 alone
			// gives canView 1 and canModify 0. Each using block writes its entries back on
			// dispose, and the next block reads them again.
			using (JVWAcl acl = new JVWAcl(node))
				acl.newEntry(alice).setType(1 | 4);
			using (JVWAcl acl = new JVWAcl(node))
			{
				JVWAclEntry entry = acl.getEntry(alice);
				Assert.Equal(1, entry.canModify());
				entry.setType(1);
			}
			using (JVWAcl acl = new JVWAcl(node))
			{
				Assert.Equal(1, acl.getEntry(alice).canView());
				Assert.Equal(0, acl.getEntry(alice).canModify());
			}
		}
	}
}
