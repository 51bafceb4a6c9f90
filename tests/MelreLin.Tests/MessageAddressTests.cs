/*
 * Pins down the MessageAddress text form: a path with an optional channel prefix, then an optional
 * command and new path separated by '|', or a '?' query. It also covers the static path helpers
 * that split, combine and re-extend addresses. Cases check the parsed parts and that ToString
 * gives back the exact text.
 */
using Context.Interfaces.Communication;
using Xunit;

namespace MelreLin.Tests
{
	public class MessageAddressTests
	{
		// Channels store ToString in .txt buffers and the hub index and parse it back; names may
		// hold ';', '=', '#', '&' and spaces.
		[Theory]
		[InlineData("docs/a b;c=d#e&f.txt", "docs/a b;c=d#e&f.txt", null, null, false)]
		[InlineData("docs/sub/", "docs/sub/", null, null, false)]
		[InlineData("docs/sub/|Delete", "docs/sub/", "Delete", null, false)]
		[InlineData("docs/a;1.txt|Rename|docs/b=2#.txt", "docs/a;1.txt", "Rename", "docs/b=2#.txt", false)]
		[InlineData("skydrive://docs/a.txt|Move|other/a.txt", "docs/a.txt", "Move", "other/a.txt", false)]
		[InlineData("docs/?IsRecursive=TRUE", "docs/", null, null, true)]
		[InlineData("?", "", null, null, true)]
		public void ParsesAndRoundTripsEveryForm(string text, string resource, string command, string newResource, bool isQuery)
		{
			// A prefix ending in :// is dropped from ResourceAddress yet kept by ToString, and a
			// trailing '?' marks a query even with no parameters.
			var address = new MessageAddress(text);
			Assert.Equal(resource, address.ResourceAddress);
			Assert.Equal(command, address.Command);
			Assert.Equal(newResource, address.NewResourceAddress);
			Assert.Equal(isQuery, address.IsQuery);
			Assert.Equal(text, address.ToString());
		}

		[Fact]
		public void QueryParametersAreReadAndCommandsBuiltByChannelsParseBack()
		{
			// Only the first '=' splits a parameter, so x=a=b gives the value a=b.
			var query = new MessageAddress("docs/?IsRecursive=true&x=a=b");
			Assert.Equal("true", query.Parameters["IsRecursive"]);
			Assert.Equal("a=b", query.Parameters["x"]);

			// Built with the two-argument constructor, printed and parsed back; a folder Delete
			// has no query parameters.
			var delete = new MessageAddress(new MessageAddress("docs/sub/", "Delete").ToString());
			Assert.True(delete.IsDelete && delete.IsFolder && !delete.IsMoveOrRename);
			Assert.Equal(0, delete.Parameters.Count);

			// For a folder Rename, NewName is the last segment, so docs/new/ gives new; for a Move
			// it is the whole new path.
			var rename = new MessageAddress(new MessageAddress("docs/old/", "docs/new/", "Rename").ToString());
			Assert.True(rename.IsMoveOrRename);
			Assert.Equal("new", rename.NewName);
			Assert.Equal("other/a.txt", new MessageAddress("docs/a.txt|Move|other/a.txt").NewName);
		}

		// HubIndex.RenameRows rewrites the path of stored addresses and keeps their command.
		[Fact]
		public void ChangedResourceAddressKeepsCommand()
		{
			var address = new MessageAddress("old/a.txt|Delete");
			address.ResourceAddress = "new/a.txt";
			// Setting ResourceAddress rewrites only the path part of the text.
			Assert.Equal("new/a.txt|Delete", address.ToString());
		}

		[Theory]
		[InlineData("a/x\u2024cs", "a/x.cs")]
		[InlineData("a/x\u2024cs|Delete", "a/x.cs|Delete")]
		[InlineData("a/x\u2024cs|Rename|a/y\u2024cs", "a/x.cs|Rename|a/y.cs")]
		[InlineData("a/x\u2024cs/", "a/x\u2024cs/")]
		[InlineData("a/x\u2024csv", "a/x\u2024csv")]
		public void ChangeExtensionReplacesOnlyATrailingExtensionOfThePaths(string address, string expected)
		{
			// Only a path that ends in the old extension changes, on both sides of a rename; a
			// folder with a trailing slash, or a longer extension, is left as it is.
			Assert.Equal(expected, MessageAddress.ChangeExtension(address, "\u2024cs", ".cs"));
		}

		[Theory]
		[InlineData("a/b/f.txt", "a/b/", "f.txt", "a/b/")]
		[InlineData("a/b/", "a/b/", "", "a/")]
		[InlineData("a", "", "a", "")]
		[InlineData("a/", "a/", "", "")]
		public void SplitsPaths(string path, string folder, string file, string parent)
		{
			// GetFolderName keeps the trailing slash and returns a folder path unchanged;
			// GetParentFolderName goes up one level, so a/b/ gives a/ and a/ gives an empty
			// string.
			Assert.Equal(folder, MessageAddress.GetFolderName(path));
			Assert.Equal(file, MessageAddress.GetFileName(path));
			Assert.Equal(parent, MessageAddress.GetParentFolderName(path));
		}

		[Theory]
		[InlineData("a/", "f", "a/f")]
		[InlineData("a", "f", "a/f")]
		[InlineData("", "f", "f")]
		[InlineData(null, "f", "f")]
		public void CombinesFolderAndName(string folder, string name, string expected)
		{
			// Combine adds a slash only when the folder lacks one, and treats null and empty
			// alike.
			Assert.Equal(expected, MessageAddress.Combine(folder, name));
		}
	}
}
