/*
 * Checks that Add, AddRange and Remove on SelectedTags all show up in SelectedValues in order, and
 * that a selected tag not yet among the box's tags, here "new", is appended to Tags.
 */
using Privobex.Web.Controls;
using Xunit;

namespace Privobex.Web.Tests
{
    public sealed class TagTextBoxTests
    {
        [Fact]
        public void TagsAddedToOrRemovedFromTheSelectionAreSelectedInTheBox()
        {
            var box = new TagTextBox(["web1", "web2", "db1"]);

            box.SelectedTags.Add("web1");
            box.SelectedTags.AddRange(["db1", "new"]);
            box.SelectedTags.Remove("web1");

            Assert.Equal(["db1", "new"], box.SelectedValues);
            Assert.Equal(["web1", "web2", "db1", "new"], box.Tags);
        }
    }
}
