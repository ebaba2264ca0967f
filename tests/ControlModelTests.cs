using System.Linq;
using Xunit;

// Model parts of the controls that load without WPF. BottomButtonBar.ControllerImpl, TextLog (its entries hold a
// WPF Color) and the nested models of UtilizationBar/AdvancedEditableComboBox load WPF and cannot run here.
public class ControlModelTests
{
	// The rules ThrottledFilter/EnumValueFilter hand to the tree: an item matching the text shows with its subtree,
	// a group node shows if something below it matches, HideMatching expands the parents of matches until disposed.
	static LogLevel2 TextRule(TreeNode node, MatchingFilterBase.IFilterMatcher matcher)
		=> ThrottledFilter<ColoredBlocksViewModel>.EvaluateItem(node, matcher == null ? null : item => item.GetAvailability(matcher), LogLevel2.Medium);

	/// <summary>
	/// Walks every node whether or not its parent is collapsed, so it lists all that a rule left
	/// enabled, in tree order.
	/// </summary>
	static string Shown(NodeTree tree) => string.Join(",", tree.AllNodes().Where(n => !n.IsDisabled).Select(n => n.Label));

	[Fact]
	public void TreeFilterShowsMatchesWithTheirParentsAndSubtrees()
	{
		var tree = new NodeTree(null);
		TreeNode group = new TreeNode("core"), uart = new ColoredBlocksViewModel("uart0"), spi = new ColoredBlocksViewModel("spi"), flash = new ColoredBlocksViewModel("flash"), gpio = new ColoredBlocksViewModel("gpio");
		group.Children.Add(uart);
		group.Children.Add(spi);
		spi.Children.Add(flash);
		tree.SetRoots(new[] { group, gpio });
		// The group starts collapsed so the test can check that HideMatching expands it and that
		// disposing puts it back.
		group.IsCollapsed = true;

		var matcher = MatchingFilterBase.CreateMatcher("SPI");
		tree.ApplyRules(n => TextRule(n, matcher));
		// gpio and uart0 drop out. core stays because spi below it matches, and flash stays as
		// part of the matching spi's subtree.
		Assert.Equal("core,spi,flash", Shown(tree));

		using (tree.HideMatching(n => n is ColoredBlocksViewModel item && ThrottledFilter<ColoredBlocksViewModel>.IsOwnMatch(item.GetAvailability(matcher))))
			Assert.False(group.IsCollapsed);
		Assert.True(group.IsCollapsed);

		// With exclusions only, uart0 and flash pass and gpio is dropped. spi stays because flash
		// below it passes.
		tree.ApplyRules(n => TextRule(n, MatchingFilterBase.CreateMatcher("-spi;-gpio")));
		Assert.Equal("core,uart0,spi,flash", Shown(tree));

		// A null matcher gives no availability function, and every node shows.
		tree.ApplyRules(n => TextRule(n, null));
		Assert.Equal("core,uart0,spi,flash,gpio", Shown(tree));
	}

	[Fact]
	public void TreeFilterRulesCombine()
	{
		var tree = new NodeTree(null);
		TreeNode spi = new ColoredBlocksViewModel("spi"), flash = new ColoredBlocksViewModel("spi_flash"), uart = new ColoredBlocksViewModel("uart_spi");
		spi.Children.Add(flash);
		tree.SetRoots(new[] { spi, uart });
		var matcher = MatchingFilterBase.CreateMatcher("spi");

		// A second rule (keyFunc) that hides the "uart" items: both must let a node through.
		tree.ApplyRules(n => TextRule(n, matcher), n => ThrottledFilter<ColoredBlocksViewModel>.EvaluateItem(n, item => item.Label.StartsWith("uart") ? LogLevel2.Low : LogLevel2.None, LogLevel2.Medium));
		// uart_spi matches the text but the second rule rates it Low, so it is hidden.
		Assert.Equal("spi,spi_flash", Shown(tree));

		Assert.False(ThrottledFilter<ColoredBlocksViewModel>.IsOwnMatch(LogLevel2.Medium));
		Assert.False(ThrottledFilter<ColoredBlocksViewModel>.IsOwnMatch(LogLevel2.Low));
		// A plain TreeNode is not a ColoredBlocksViewModel, so the item function is not used and
		// the default Medium comes back.
		Assert.Equal(LogLevel2.Medium, ThrottledFilter<ColoredBlocksViewModel>.EvaluateItem(new TreeNode("group"), item => LogLevel2.Low, LogLevel2.Medium));
	}

	// The category filter drop-down toggles the categories of a CategoryFilterCollection; an item passes
	// if an enabled category takes it, and the summary counts the enabled categories.
	[Fact]
	public void CategoryFiltersMatchThroughEnabledCategories()
	{
		var filters = new CategoryFilterCollection<string, object>("files");
		int changes = 0;
		filters.FilterChanged += (s, e) => changes++;
		filters.AddFilter("ELF", null, f => f.EndsWith(".elf"));
		filters.AddFilter("Binary", null, ".bin", (f, ext) => f.EndsWith(ext));
		Assert.Equal("2/2 files", filters.Summary);
		Assert.True(filters.Matches("a.bin"));
		Assert.False(filters.Matches("a.hex"));

		filters.Filters.Single(f => f.Name == "Binary").IsEnabled = false;
		Assert.Equal("1/2 files", filters.Summary);
		// Three changes: one for each AddFilter and one for disabling "Binary".
		Assert.Equal(3, changes);
		Assert.False(filters.Matches("a.bin"));
		Assert.True(filters.Matches("a.elf"));

		filters.AddFilter("Other", null, null);
		// A filter added with no predicate takes a.hex, which no other filter takes.
		Assert.True(filters.Matches("a.hex"));
		foreach (var f in filters.Filters)
			f.IsEnabled = null;
		// A null IsEnabled counts as not enabled, both in the summary and in matching.
		Assert.Equal("0/3 files", filters.Summary);
		Assert.False(filters.Matches("a.elf"));
	}
}
