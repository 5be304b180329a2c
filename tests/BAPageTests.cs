/*
 * Tests BAPage's view-state storage of fields and the Util list helpers. A nested page makes the
 * protected save and load calls public. The first test shows that only VSStored fields round-trip,
 * that one field can be saved and loaded by name, and that an unknown or unmarked name throws
 * BAError. Fill builds a list from four keyed titles, one of them repeated, and the other tests
 * use it to check sorting, the leading not-selected item and selection by value, index and title.
 */
using System;
using System.Collections;
using System.Web.UI.WebControls;
using BAUtil;
using Xunit;

namespace Tests
{
	public class BAPageTests
	{
		class Page : BAPage
		{
			[VSStored] public int m_nMarked;
			[VSStored] public string m_sMarked;
			public int m_nUnmarked;

			public void SaveAll() { vsSaveFields(); }
			public void LoadAll() { vsLoadFields(); }
			public void SaveOne(string s) { vsSaveField(s); }
			public void LoadOne(string s) { vsLoadField(s); }
		}

		[Fact]
		public void ViewStateFieldsRoundTripOnlyWhenMarked()
		{
			Page page = new Page();
			page.m_nMarked = 5;
			page.m_sMarked = "a";
			page.m_nUnmarked = 7;
			page.SaveAll();
			page.m_nMarked = 0;
			page.m_sMarked = null;
			page.m_nUnmarked = 0;
			page.LoadAll();
			Assert.Equal(5, page.m_nMarked);
			Assert.Equal("a", page.m_sMarked);
			// Still 0 after LoadAll, so the unmarked field was not stored.
			Assert.Equal(0, page.m_nUnmarked);

			page.m_sMarked = "b";
			page.SaveOne("m_sMarked");
			page.m_sMarked = "c";
			page.LoadOne("m_sMarked");
			Assert.Equal("b", page.m_sMarked);
			Assert.Contains("not found", Assert.Throws<BAError>(() => page.SaveOne("m_nMissing")).Message);
			Assert.Contains("not ViewState-storable", Assert.Throws<BAError>(() => page.LoadOne("m_nUnmarked")).Message);
		}

		static ListItemCollection Fill()
		{
			Hashtable ht = new Hashtable();
			ht["1"] = "pear";
			ht["2"] = "apple";
			ht["3"] = "plum";
			ht["4"] = "apple";
			ListItemCollection items = new ListItemCollection();
			Util.FillByHashlist(items, ht);
			return items;
		}

		[Fact]
		public void FillByHashlistSortsByTitleKeepingOneOfEachTitle()
		{
			ListItemCollection items = Fill();
			// Four titles with one duplicate give three items, sorted by title, plus the
			// not-selected item with an empty value.
			Assert.Equal(4, items.Count);
			Assert.Equal(Util.NOT_SEL_LST_ITEM_TITLE, items[0].Text);
			Assert.Equal("", items[0].Value);
			Assert.Equal(new[] {"apple", "pear", "plum"}, new[] {items[1].Text, items[2].Text, items[3].Text});
		}

		[Fact]
		public void SelectListItemByValueIndexAndTitle()
		{
			ListItemCollection items = Fill();
			Util.SelectListItem(items, "3");
			Assert.True(items.FindByValue("3").Selected);
			Util.SelectListItem(items, "9");
			foreach (ListItem li in items) Assert.False(li.Selected);
			Assert.Throws<ArgumentException>(() => Util.SelectListItem(items, "9", true));
			Util.SelectListItem(items, 2);
			Assert.True(items[2].Selected);
			Assert.Throws<ArgumentException>(() => Util.SelectListItem(items, 4));
			Util.SelectListTitle(items, "plum");
			Assert.True(items.FindByText("plum").Selected);
			// Selecting by title clears the earlier selection by index. An unknown title such as
			// fig leaves the selection as it was, while an unknown value such as "9" above cleared
			// it.
			Assert.False(items[2].Selected);
			Util.SelectListTitle(items, "fig");
			Assert.True(items.FindByText("plum").Selected);
		}
	}
}
